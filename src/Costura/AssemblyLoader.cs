/*
 * Serves assembly load requests that the runtime cannot satisfy, using assemblies embedded as
 * manifest resources of the executing assembly. Attach subscribes ResolveAssembly to the current
 * AppDomain's AssemblyResolve event. Each request first checks a cache of names that failed
 * before, then looks for an already-loaded assembly with the same simple name and culture, and
 * only then looks up the name in tables filled by the static constructor. Resources whose names
 * end in ".zip" are inflated with Deflate into memory before loading, and a registered symbols
 * resource is loaded alongside the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Costura
{
    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    [CompilerGenerated]
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Full display names that found nothing embedded; later requests for them return null at
        /// once. Every read and write of this dictionary is made while holding a lock on it.
        /// </summary>
        static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a lookup key (lowercase simple name, with the culture name and a dot prepended for
        /// culture-specific requests) to the manifest resource name that holds the assembly.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();

        /// <summary>
        /// Uses the same keys as assemblyNames but maps them to debug-symbol resources; a key is
        /// absent when no symbols were embedded for that assembly.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Returns "" for a null culture, so a neutral name compares equal whether its culture is
        /// null or the invariant culture, whose Name is also empty.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name and culture match, ignoring case;
        /// version and public key token are not compared, so any loaded version satisfies the
        /// request.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0, and writes only the count actually
        /// read in each round.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A ".zip" resource holds raw Deflate data: it is fully inflated into a MemoryStream, and
        /// the compressed streams are disposed before returning. For any other name the resource
        /// stream itself is returned, and the caller disposes it.
        /// </summary>
        static Stream LoadStream(string fullname)
        {
            var assembly = Assembly.GetExecutingAssembly();

            if (fullname.EndsWith(".zip"))
            {
                using (var stream = assembly.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();

                    CopyTo(deflateStream, memStream);
                    // Rewinds so that ReadStream starts at byte 0; left at the end, the stream
                    // would yield no bytes.
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return assembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when no resource is registered under the key, which callers treat as "not
        /// embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length and fills it with a single Read call, so the stream
        /// must support Length.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Builds the lookup key from the request. For example, a neutral request for
        /// "Newtonsoft.Json" becomes the key "newtonsoft.json"; when a culture is present, its name
        /// is put in front, followed by a dot.
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }

            byte[] assemblyData;

            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            // The assembly stream is already read and disposed at this point; when no symbols
            // entry exists, the assembly is loaded from its bytes alone.
            using (var symbolsStream = LoadStream(symbolNames, assemblyName))
            {
                if (symbolsStream != null)
                {
                    var symbolsData = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyData, symbolsData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Returning null tells the runtime that this handler could not resolve the name, so the
        /// load fails as usual.
        /// </summary>
        public static Assembly ResolveAssembly(string assemblyName)
        {
            lock (nullCache)
            {
                if (nullCache.ContainsKey(assemblyName))
                {
                    return null;
                }
            }

            // Parses the display name, e.g. "Newtonsoft.Json, Version=..., Culture=neutral,
            // PublicKeyToken=...", into the simple name and culture used below.
            var name = new AssemblyName(assemblyName);

            var existing = ReadExistingAssembly(name);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                lock (nullCache)
                {
                    // Cached under the full display name, so a request that differs only in
                    // version or public key token is tried again.
                    nullCache[assemblyName] = true;
                }

                if (name.Flags == AssemblyNameFlags.Retargetable)
                {
                    // This is needed to load retargetable assemblies
                    // See http://blogs.msdn.com/b/suzcook/archive/2003/05/29/57143.aspx
                    // ReSharper disable once AssignNullToNotNullAttribute
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Keys are lowercase simple names; the ".zip" suffix of each resource name makes
        /// LoadStream inflate it. Only one key also has a symbols resource.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("google.protobuf", "costura.google.protobuf.dll.zip");
            assemblyNames.Add("jahelper", "costura.jahelper.dll.zip");
            symbolNames.Add("jahelper", "costura.jahelper.pdb.zip");
            assemblyNames.Add("monotorrent.dht", "costura.monotorrent.dht.dll.zip");
            assemblyNames.Add("monotorrent", "costura.monotorrent.dll.zip");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");
        }

        /// <summary>
        /// Created on the first Attach call and reused on later calls.
        /// </summary>
        static ResolveEventHandler eventHandler;

        /// <summary>
        /// Must run before any method that uses an embedded assembly's types is compiled, since the
        /// resolver helps only after it is subscribed.
        /// </summary>
        public static void Attach()
        {
            var currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += eventHandler ?? (eventHandler = (s, e) => ResolveAssembly(e.Name));
        }
    }
}

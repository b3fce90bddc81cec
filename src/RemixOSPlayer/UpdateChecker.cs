/*
 * Fetches the player's update description from a fixed URL and downloads its torrent file. Check
 * reads the JSON with a one-second timeout and hands it to ParseJson. GetTorrentFile saves the
 * torrent named in a parsed RemixOSPlayerVersion and then verifies its SHA-1. Network failures go
 * through HandleWebException, which throws ServerFailureException for a server error status and
 * InternetConnectionException otherwise; JSON problems also surface as ServerFailureException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RemixOSPlayer
{
    class UpdateChecker
    {
        public class InternetConnectionException : Exception
        {
            public InternetConnectionException()
                : base()
            {

            }
        }

        public class ServerFailureException : Exception
        {
            public ServerFailureException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// One release as described by the update JSON; totalUncompressedSize stays 0 when the JSON
        /// omits it or it does not parse.
        /// </summary>
        public class RemixOSPlayerVersion
        {
            public Version version;
            public string remixOSVersion;
            public string torrentUrl;
            public string buildNumber;
            public long size;
            public long totalUncompressedSize;
            public string sha1sum;
            public string torrentSha1sum;
            public string description;
            public string releaseDate;
        }

        public static RemixOSPlayerVersion ParseJson(string json)
        {
            var obj = JObject.Parse(json);
            RemixOSPlayerVersion serverVersion = new RemixOSPlayerVersion();

            // The string must parse as System.Version, e.g. "1.2.3"; a FormatException raised here
            // surfaces from Check as "json format error".
            serverVersion.version = new Version(obj["version"].ToString());
            serverVersion.remixOSVersion = obj["remixOSVersion"].ToString();
            serverVersion.torrentUrl = obj["torrentUrl"].ToString();
            serverVersion.buildNumber = obj["buildNumber"].ToString();

            // required fields
            bool ok = long.TryParse(obj["size"].ToString(), out serverVersion.size);
            if (!ok)
                return null;

            if (obj["totalUncompressedSize"] != null)
            {
                ok = long.TryParse(obj["totalUncompressedSize"].ToString(), out serverVersion.totalUncompressedSize);
                if (!ok)
                    serverVersion.totalUncompressedSize = 0;
            }

            serverVersion.sha1sum = obj["sha1sum"].ToString();
            serverVersion.torrentSha1sum = obj["torrentSha1sum"].ToString();
            serverVersion.description = obj["description"].ToString();
            serverVersion.releaseDate = obj["releaseDate"].ToString();

            return serverVersion;
        }

        /// <summary>
        /// Never returns normally, because every path throws. A 404, 403, 500 or 503 response
        /// becomes ServerFailureException carrying the status text. Any other status, no response
        /// at all, or a null argument becomes InternetConnectionException.
        /// </summary>
        static void HandleWebException(WebException e)
        {
            if (e != null)
            {
                // This is the server response
                HttpWebResponse webResponse = (HttpWebResponse)e.Response;
                if (webResponse != null)
                {
                    HttpStatusCode statusCode = webResponse.StatusCode;
                    switch (statusCode)
                    {
                        // For some unknown reason goo.gl is returning status code 404, when it should be instead 403.
                        case HttpStatusCode.NotFound:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.InternalServerError:
                        case HttpStatusCode.ServiceUnavailable:
                            throw new ServerFailureException(webResponse.StatusDescription);
                        default:
                            throw new InternetConnectionException();
                    }
                }
                else
                {
                    // When there is a potential issue with the Internet
                    throw new InternetConnectionException();
                }
            }
            else
            {
                //Unexpected exception
                throw new InternetConnectionException();
            }
        }

        public static void GetTorrentFile(RemixOSPlayerVersion remixOSPlayerVersion, string filePath)
        {
            try
            {
                // FileMode.CreateNew throws an IOException if filePath already exists, so each
                // call needs a fresh path.
                using (Stream data = WebRequest.Create(remixOSPlayerVersion.torrentUrl).GetResponse().GetResponseStream())
                using (var outFile = new FileStream(filePath, FileMode.CreateNew))
                {
                    data.CopyTo(outFile);
                }
            }
            catch (WebException e)
            {
                // HandleWebException always throws, so the hash check below runs only after a
                // completed download.
                HandleWebException(e);
            }

            using (var stream = File.OpenRead(filePath))
            {
                var sha = new SHA1CryptoServiceProvider();
                // Produces the lowercase hex of the digest without dashes; e.g. bytes AB 0C become
                // "ab0c". The comparison is case-sensitive, so torrentSha1sum must be in the same
                // form.
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLower();
                if (!hash.Equals(remixOSPlayerVersion.torrentSha1sum))
                {
                    throw new ServerFailureException("torrent sha1sum check fail");
                }
            }
        }

        static public RemixOSPlayerVersion Check()
        {
            String url = "https://config.player-updates.example/RemixOSPlayer/remixemu/windows/config.json";

            try
            {
                // Create the web request
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                // Measured in milliseconds; a timeout comes back as a WebException with no
                // response, which HandleWebException reports as InternetConnectionException.
                request.Timeout = 1000;

                string json;
                using (Stream data = request.GetResponse().GetResponseStream())
                using (var reader = new StreamReader(data))
                {
                    json = reader.ReadToEnd();
                }

                return ParseJson(json);
            }
            catch (WebException e)
            {
                HandleWebException(e);
            }
            catch (JsonReaderException)
            {
                throw new ServerFailureException("json parse failure");
            }
            catch (FormatException)
            {
                throw new ServerFailureException("json format error");
            }

            // Not reached in practice, since HandleWebException always throws; C# still requires a
            // return on this path.
            return null;
        }

    }
}

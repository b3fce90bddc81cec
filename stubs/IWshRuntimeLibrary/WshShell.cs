// Stand-in for Windows Script Host's WshShell (COM), compiled into the downloader: gives the desktop
// folder, and writes a shortcut as a small text file naming its target and description.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public WshSpecialFolders SpecialFolders { get; private set; }

        public WshShell()
        {
            SpecialFolders = new WshSpecialFolders();
        }

        public IWshShortcut CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshSpecialFolders
    {
        /// <summary>
        /// The path of the named special folder; as in Windows Script Host, an empty string for a
        /// name it does not know.
        /// </summary>
        public string Item(object index)
        {
            if (!"Desktop".Equals(index))
            {
                return "";
            }
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
            Directory.CreateDirectory(desktop);
            return desktop;
        }
    }

    class WshShortcut : IWshShortcut
    {
        public string FullName { get; private set; }
        public string Description { get; set; }
        public string TargetPath { get; set; }

        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public void Save()
        {
            File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "Description=" + Description });
        }
    }
}

/*
 * Helpers for showing byte counts, checking disk space before an install, and finding the folder
 * of the running program.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
namespace Utilities
{
    class Utility
    {
        public static string GetHumanReadableForBytes(long bytes)
        {
            double len = bytes;
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB; e.g. 1,572,864
            // bytes becomes 1536 and then 1.5, shown as "1.5 MB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }

            // Adjust the format string to your preferences. For example "{0:0.#}{1}" would
            // show a single decimal place, and no space.
            return String.Format("{0:0.##} {1}", len, sizes[order]);
        }

        /// <summary>
        /// Loops until the drive has enough free space or the user picks Cancel, and each Retry
        /// reads the free space again. Example: 10 GB required with 7 GB free reports an extra 3
        /// GB.
        /// </summary>
        public static bool CheckFreeSpaceAndComfirm(string targetFolder, long requiredSpace)
        {
            while (true)
            {
                DriveInfo harddrive = new DriveInfo(targetFolder);
                long extraSpace = requiredSpace - harddrive.AvailableFreeSpace;

                if (extraSpace <= 0)
                    break;

                if (MessageBox.Show(String.Format("To install Remix OS Player, an extra {0} of storage on {1} is required." +
                "Please free up enough storage and re-run the installation again.", GetHumanReadableForBytes(extraSpace), harddrive.Name),
                "Not enough space", MessageBoxButtons.RetryCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                {
                    return false;
                }
            }

            return true;
        }

        public static string getCurrentInstalledPath()
        {
            // Returns the folder of the entry assembly's file, not the current working directory.
            return Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
        }
    }

}

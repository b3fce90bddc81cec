/*
 * Gives each user a lasting anonymous id. The first call writes a new dashless GUID of 32 hex
 * characters to a fixed file under the roaming application-data folder. Later calls return that
 * file's text unchanged.
 */
using System;
using System.IO;
namespace Utilities
{
    class SerialNumber
    {
        public static string Get()
        {
            string serialNumberPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mellaro", "RemixOSPlayer", "serialno");
            if (File.Exists(serialNumberPath))
            {
                return File.ReadAllText(serialNumberPath);
            }
            else
            {
                DirectoryInfo parentFolder = Directory.GetParent(serialNumberPath);
                if (!Directory.Exists(parentFolder.FullName))
                {
                    Directory.CreateDirectory(parentFolder.FullName);
                }
                Guid g = Guid.NewGuid();
                string serialNumber = g.ToString().Replace("-", "");

                try
                {
                    // If the write fails with a missing file or folder, an empty id is returned
                    // and nothing is saved, so the next call tries again; other IO errors
                    // propagate.
                    File.WriteAllText(serialNumberPath, serialNumber);
                }
                catch (FileNotFoundException)
                {
                    return "";
                }
                catch (DirectoryNotFoundException)
                {
                    return "";
                }

                return serialNumber;
            }
        }
    }
}

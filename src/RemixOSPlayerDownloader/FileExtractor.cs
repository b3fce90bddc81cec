/*
 * Extracts an archive into a target folder by running a 7z executable that the constructor writes,
 * together with its DLL, from embedded resources into a new temporary folder. Run starts extract
 * on a new thread. extract launches the tool with progress sent to stdout and errors to stderr,
 * turns percentage lines into ProgressHandler calls and collects error lines, then raises
 * CompleteHandler with the outcome of the exit code. getTotalSize runs the same tool in list mode
 * and parses the total size from its summary line. The finalizer deletes the written files and
 * their folder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;

namespace RemixOSPlayerDownloader
{
    class FileExtractor
    {
        public delegate void OnCompleteHandler(bool success, string error);
        public delegate void OnProgressHandler(int percentage);
        /// <summary>
        /// Passed to the -o switch and also used as the working directory; extract creates it if it
        /// is missing.
        /// </summary>
        private string targetPath;
        private string packagePath;
        private string sevenZipDirectory;
        private string sevenZipPath;
       
        /// <summary>
        /// Filled by the stderr handler and read only after the process has exited; it is reported
        /// only for a nonzero exit code.
        /// </summary>
        private StringBuilder errorMessage = new StringBuilder();
        /// <summary>
        /// Temporary files to delete in the finalizer, in the order they were written: the
        /// executable first, then the DLL.
        /// </summary>
        private List<string> fileListToDelete=new List<string>();
        /// <summary>
        /// Raised on the extraction thread, not on the caller of Run; extract invokes it without a
        /// null check, so subscribe before calling Run.
        /// </summary>
        public event OnCompleteHandler CompleteHandler;
        public event OnProgressHandler ProgressHandler;

        public FileExtractor(string targetPath, string packagePath)
        {
            this.targetPath = targetPath;
            this.packagePath = packagePath;
            // Each instance writes its own copy of the tool into its own GUID-named temporary
            // folder.
            init7zipCommand();
        }

        public void Run()
        {
            Thread thread = new Thread(new ThreadStart(extract));
            thread.Start();
        }

        /// <summary>
        /// Runs the tool's "l" (list) command and blocks until it exits. The pattern targets the
        /// summary line: in "... 1048576 524288 3 files, 1 folders", group 1 captures the first of
        /// the three numbers, 1048576, as the total size. Returns 0 if no line matches.
        /// </summary>
        public Int64 getTotalSize()
        {
            ProcessStartInfo start = new ProcessStartInfo(sevenZipPath);
            Regex totalSizePattern = new Regex(".*\\s+(\\d+)\\s+\\d+\\s+\\d+\\s+files,\\s+\\d+\\s+folders");
            start.WorkingDirectory = targetPath;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;

            start.Arguments = "l \"" + packagePath + "\"";
            start.UseShellExecute = false;

            start.WindowStyle = ProcessWindowStyle.Hidden;
            Process proc = Process.Start(start);

            Int64 totalSize = 0;
            proc.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    if (e.Data != null)
                    {
                        Match match = totalSizePattern.Match(e.Data);
                        if (match.Success)
                        {
                            // A later matching line overwrites an earlier one, so the last summary
                            // line wins.
                            totalSize = Int64.Parse(match.Groups[1].Value);
                        }
                    }
                });
            proc.BeginOutputReadLine();

            // WaitForExit without a timeout also waits for the redirected output to be drained, so
            // totalSize is complete by the time it is returned.
            proc.WaitForExit();
            proc.Close();

            return totalSize;
        }

        public void extract()
        {
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }
            
            ProcessStartInfo start = new ProcessStartInfo(sevenZipPath);
            start.WorkingDirectory = targetPath;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // x extracts with paths into the -o folder, -y answers yes to every prompt, -bsp1
            // sends progress to stdout and -bse2 sends errors to stderr, where the two handlers
            // below read them.
            start.Arguments = "x -o\"" + targetPath + "\" -y -bsp1 -bse2 \"" + packagePath + "\"";
            start.UseShellExecute = false;

            start.WindowStyle = ProcessWindowStyle.Hidden;
            Console.WriteLine("{0} {1}", sevenZipPath, start.Arguments);
            Process proc = Process.Start(start);
            // Handlers are attached before the Begin...ReadLine calls, which start the
            // asynchronous reads, so no line arrives before a handler is in place.
            proc.ErrorDataReceived += new DataReceivedEventHandler(Process_ErrorDataReceived);
            proc.OutputDataReceived += new DataReceivedEventHandler(Process_OutputDataReceived);
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            proc.WaitForExit();
            // Exit code 0 means success; any other code reports the collected stderr text, which
            // may be empty.
            if (proc.ExitCode == 0)
            {
                CompleteHandler.Invoke(true, null);
                
            }
            else
            {
                CompleteHandler.Invoke(false, errorMessage.ToString());
            }
            proc.Close();
        }

        /// <summary>
        /// The unanchored pattern picks up the first run of digits followed by "%"; for example, "
        /// 42% 12 - a.bin" gives 42 to ProgressHandler. Lines without a percentage are only logged.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                Console.WriteLine("output:{0}", e.Data);
                Match match = Regex.Match(e.Data, "\\s*([0-9]+)%.*");
                if (match.Success)
                {
                    Console.WriteLine("match:{0}", match.Groups[1]);
                    int percentage;
                    if(Int32.TryParse(match.Groups[1].Value, out percentage))
                    {
                        ProgressHandler?.Invoke(percentage);
                    }
                }
            }
        }

        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {

            if (e.Data != null)
            {
                errorMessage.AppendLine(e.Data);
            }
            
        }

        private void init7zipCommand()
        {
            sevenZipDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(sevenZipDirectory);
            sevenZipPath = Path.Combine(sevenZipDirectory, "7z.exe");
            // FileMode.CreateNew throws if the file already exists, but the folder was created
            // just above under a new GUID.
            using (var fileStream = File.Open(sevenZipPath, FileMode.CreateNew))
            {
                fileStream.Write(Properties.Resources._7z_exe, 0, Properties.Resources._7z_exe.Length);

            }
            this.fileListToDelete.Add(sevenZipPath);

            string sevenZipDllPath = Path.Combine(sevenZipDirectory, "7z.dll");
            using (var fileStream = File.Open(sevenZipDllPath, FileMode.CreateNew))
            {
                fileStream.Write(Properties.Resources._7z_dll, 0, Properties.Resources._7z_dll.Length);

            }
            this.fileListToDelete.Add(sevenZipDllPath);
            
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the object, so the temporary files remain
        /// until then. Directory.Delete without recursion requires an empty folder, which holds
        /// once both recorded files are deleted.
        /// </summary>
        ~FileExtractor()
        {   
            //7z.dll must be deleted after 7z.exe
            foreach (var file in fileListToDelete)
            {
                if ( !string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            if(!string.IsNullOrEmpty(sevenZipDirectory) &&  Directory.Exists(sevenZipDirectory))
            {
                Directory.Delete(sevenZipDirectory);
            }
        }
    }
}

/*
 * A WinForms window that downloads the player package over a torrent, extracts it and finishes the
 * install. The constructor starts the download at once. TorrentDownloader and FileExtractor call
 * back from other threads, and each callback uses Invoke to run on the UI thread before it touches
 * controls. A successful download starts extraction; a successful extraction deletes the temporary
 * download folder, places a desktop shortcut and may launch the player. Analytics events with
 * durations in seconds are sent at each step, and closing the window while the install is
 * unfinished asks for confirmation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RemixOSPlayer;
using System.IO;
using System.Diagnostics;
using System.Threading;
using IWshRuntimeLibrary;

namespace RemixOSPlayerDownloader
{
    public class Downloader : Form
    {
        /// <summary>
        /// Created with the form, so the client id is read when the downloader window is built.
        /// </summary>
        GAnalytics ganalytics = new GAnalytics();
        private TorrentDownloader torrentDownloader;
        private FileExtractor fileExtractor;
        string torrentFilePath;
        string targetFolder;
        /// <summary>
        /// Folder the torrent downloads into, a subfolder of targetFolder that is deleted after
        /// extraction succeeds.
        /// </summary>
        string tempInstallPackagePath;
        const string REMIXOS_PLAYER_START_CMD = "RemixOSPlayer.exe";
        const string TEMP_DOWNLOAD_FOLDER = "tempInstall";

        Stopwatch downloadStopwatch = null;
        Stopwatch extractingStopwatch = null;

        public Downloader(string torrentPath, string targetFolder)
        {
            torrentFilePath = torrentPath;
            this.targetFolder = targetFolder;
            this.tempInstallPackagePath = Path.Combine(targetFolder, TEMP_DOWNLOAD_FOLDER);
            InitializeComponent();
            // Reports a crash anywhere in the app domain as an analytics event carrying the
            // exception text.
            AppDomain.CurrentDomain.UnhandledException += sendUnhandledException;
            // The download thread reports through Invoke, which needs the window handle.
            CreateHandle();
            // Runs inside the constructor, so callbacks may arrive before the window is shown.
            Run();
        }

        private void sendUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ganalytics.SendGaEvent("downloader", "unhandled_exception", e.ExceptionObject.ToString());
        }

        public void Run()
        {
            ganalytics.SendGaEvent("downloader", "start_download");

            downloadStopwatch = Stopwatch.StartNew();
            // Handlers are attached before start so that no event raised during start is missed.
            torrentDownloader = new TorrentDownloader(torrentFilePath, tempInstallPackagePath);
            torrentDownloader.FailedHandler += onFailed;
            torrentDownloader.ProgressHandler += onProgress;
            torrentDownloader.SucceedHandler += onSucceed;
            torrentDownloader.InformationUpdateHandler += UpdateInformation;
            torrentDownloader.start();
        }

        public void onFailed(string text)
        {
            long downloadDuration = 0;
            if (downloadStopwatch != null)
            {
                downloadStopwatch.Stop();
                // Converts to whole seconds by integer division; e.g. 125,400 ms is sent as "125".
                downloadDuration = downloadStopwatch.ElapsedMilliseconds / 1000;
            }
            ganalytics.SendGaEvent("downloader", "download_fail", text, downloadDuration.ToString());
            // Leaves the window open with a red bar and a Close button; closing from here still
            // goes through the download confirmation.
            this.Invoke(new MethodInvoker(() =>
            {
                buttonClose.Visible = true;
                progressBar.ForeColor = Color.Red;
            }));
        }

        public void onProgress(int percentage)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                progressBar.Value = percentage;
            }));
        }

        public void onSucceed(List<string> fileList)
        {
            long downloadDuration = 0;
            if (downloadStopwatch != null)
            {
                downloadStopwatch.Stop();
                downloadDuration = downloadStopwatch.ElapsedMilliseconds / 1000;
            }
            // Only the first file the torrent reports is treated as the package.
            string packageFilePath = fileList[0];
            ganalytics.SendGaEvent("downloader", "download_success", packageFilePath, downloadDuration.ToString());
            this.Invoke(new MethodInvoker(() =>
            {
                // When targetFolder already ends in the application's folder name, extraction goes
                // to its parent; e.g. C:\Games\RemixOSPlayer extracts into C:\Games.
                string extractFolder = targetFolder;
                DirectoryInfo dInfo = new DirectoryInfo(targetFolder);
                if (Utilities.Constants.APPLICATION_NAME.Equals(dInfo.Name))
                {
                    extractFolder = dInfo.Parent.FullName;
                }
                fileExtractor = new FileExtractor(extractFolder, packageFilePath);
                fileExtractor.CompleteHandler += OnExtractComplete;
                fileExtractor.ProgressHandler += FileExtractor_ProgressHandler;

                // The free-space check uses the package path and the extractor's total size. If
                // the user picks Cancel, the closing prompt is unhooked so the window closes
                // without asking.
                if (!Utilities.Utility.CheckFreeSpaceAndComfirm(packageFilePath, fileExtractor.getTotalSize()))
                {
                    this.FormClosing -= Downloader_FormClosing;
                    Close();
                    return;
                }

                ganalytics.SendGaEvent("downloader", "start_extract_files", packageFilePath);
                // The stopwatch starts just before Run, so the duration sent on success covers the
                // whole extraction.
                extractingStopwatch = Stopwatch.StartNew();
                fileExtractor.Run();
                labelDesc.Text = "Extracting files";
            }));
        }

        private void FileExtractor_ProgressHandler(int percentage)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // Setting Value outside the bar's range throws ArgumentOutOfRangeException; any
                // exception here is ignored, so a bad percentage cannot break the callback.
                try
                {
                    progressBar.Value = percentage;
                }
                catch (Exception)
                {

                }
            }));
        }

        // Create shortcuts
        private void CreateShortcut()
        {
            var shell = new WshShell();
            object refObject = "Desktop";
            // The shortcut file is placed on the current user's desktop and points at the player
            // executable in targetFolder.
            var shortcutAddress = System.IO.Path.Combine(shell.SpecialFolders.Item(refObject), "Remix OS Player.lnk");
            IWshShortcut shortcut = shell.CreateShortcut(shortcutAddress);
            shortcut.Description = "Remix OS Player";
            shortcut.TargetPath = Path.Combine(targetFolder, REMIXOS_PLAYER_START_CMD);
            shortcut.Save();
        }

        private void startPlayer()
        {
            String playerPath = Path.Combine(targetFolder, REMIXOS_PLAYER_START_CMD);

            ProcessStartInfo proc = new ProcessStartInfo(playerPath);
            proc.WorkingDirectory = targetFolder;
            // Without the shell, playerPath must name an executable file; the player starts with
            // targetFolder as its working directory.
            proc.UseShellExecute = false;
            try
            {
                // Any start failure, not only a missing file, gets the missing-executable message
                // and skips the success event.
                Process.Start(proc);
            }
            catch (Exception ex) // binary file error
            {
                ganalytics.SendGaEvent("downloader", "start_remixos_player_fail", ex.Message);
                MessageBox.Show(String.Format("Cannot find the executable of Remix OS Player at {0}", playerPath),
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            ganalytics.SendGaEvent("downloader", "start_remixos_player_success");
        }

        private void OnExtractComplete(bool success, string error)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                long extractingDuration = 0;
                if (extractingStopwatch != null)
                {
                    extractingStopwatch.Stop();
                    extractingDuration = extractingStopwatch.ElapsedMilliseconds / 1000;
                }
                if (success)
                {
                    ganalytics.SendGaEvent("downloader", "extract_files_success", extractingDuration.ToString());
                    labelDesc.Text = "Extract files successfully";

                    // Removes the downloaded package and the rest of the temporary folder before
                    // the shortcut is made and the player is started.
                    Directory.Delete(tempInstallPackagePath, true);
                    CreateShortcut();
                    if (StartPlayerAfterDownloadComplete)
                    {
                        startPlayer();
                    }

                    // Unhooked so a finished install closes without the confirmation prompt; Sleep
                    // then blocks the UI thread for a second while the window is already hidden.
                    this.FormClosing -= Downloader_FormClosing;
                    this.Hide();
                    Thread.Sleep(1000);
                    this.Close();
                }
                else
                {
                    ganalytics.SendGaEvent("downloader", "extract_files_fail", error, extractingDuration.ToString());
                    MessageBox.Show(error, "Failed to extracting files", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Closes without the confirmation prompt, because the download has already
                    // finished.
                    this.FormClosing -= Downloader_FormClosing;
                    this.Close();
                }
            }));
        }

        /// <summary>
        /// Stays attached while downloading, while extracting and after a download failure, so
        /// closing at those times asks first. On Yes it stops the torrent and lets the close go
        /// ahead; on No it cancels the close.
        /// </summary>
        private void Downloader_FormClosing(object sender, FormClosingEventArgs e)
        {
            ganalytics.SendGaEvent("downloader", "form_closing_during_downloading");

            // Confirm user wants to close
            if (MessageBox.Show("Are you sure to exit downloading Remix OS Player?",
                "Are you sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                ganalytics.SendGaEvent("downloader", "form_closing_during_downloading_closed");
                // stop torrent first
                torrentDownloader.stop();
                // It will stay in the message loop until it exits 
            }
            else
            {
                ganalytics.SendGaEvent("downloader", "form_closing_during_downloading_cancelled");
                // Cancelling the close keeps the form open and the download running.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Public field set by whoever creates the form; it is read only when extraction succeeds.
        /// </summary>
        public bool StartPlayerAfterDownloadComplete;

        public void UpdateInformation(string text)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                labelDesc.Text = text;
            }));
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            // Goes through Downloader_FormClosing like any other close.
            Close();
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Downloader));
            this.labelDesc = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.buttonClose = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // labelDesc
            // 
            this.labelDesc.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.labelDesc.Location = new System.Drawing.Point(0, 232);
            this.labelDesc.Name = "labelDesc";
            this.labelDesc.Size = new System.Drawing.Size(632, 21);
            this.labelDesc.TabIndex = 7;
            this.labelDesc.Text = "Loading Remix OS Player, please wait...";
            this.labelDesc.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(176, 264);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(290, 23);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 10;
            // 
            // buttonClose
            // 
            this.buttonClose.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.buttonClose.BackColor = System.Drawing.Color.Transparent;
            this.buttonClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonClose.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.buttonClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))));
            this.buttonClose.ForeColor = System.Drawing.Color.Transparent;
            this.buttonClose.Image = ((System.Drawing.Image)(resources.GetObject("buttonClose.Image")));
            this.buttonClose.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonClose.Location = new System.Drawing.Point(277, 305);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(98, 35);
            this.buttonClose.TabIndex = 11;
            this.buttonClose.UseVisualStyleBackColor = false;
            this.buttonClose.Visible = false;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBox1.Location = new System.Drawing.Point(0, 45);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(632, 107);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 13;
            this.pictureBox1.TabStop = false;
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(0, 168);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(632, 40);
            this.label1.TabIndex = 12;
            this.label1.Text = "Remix OS Player";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Downloader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(634, 362);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.labelDesc);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Downloader";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Remix OS Player Downloader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Downloader_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        private Label labelDesc;
        private ProgressBar progressBar;
        private Button buttonClose;
        private PictureBox pictureBox1;
        private Label label1;


        #endregion

    }

}

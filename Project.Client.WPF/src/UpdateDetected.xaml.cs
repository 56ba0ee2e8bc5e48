/*
 * Shows an available update's version and changelog in a window and, when the download command
 * runs, saves the file at UpdateURL into the temp folder. DownloadUpdateFile is passed to
 * ProgressDialog.Execute and expects its sender to be a BackgroundWorker. It picks a free local
 * name, streams the file in 32 KB chunks while reporting percentages, then opens Explorer on the
 * result.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CyroRix.WPF.CustomControls;


namespace Project.Client.WPF
{
    public partial class UpdateDetected : Window
    {
        /// <summary>
        /// Must be set before downloading; its last segment, cut at any '?', names the local file.
        /// </summary>
        public string UpdateURL;

        public UpdateDetected()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty UpdateVersionProperty =
            DependencyProperty.Register("UpdateVersion", typeof(string), typeof(UpdateDetected), new UIPropertyMetadata(String.Empty));
        public string UpdateVersion
        {
            get { return (string) GetValue(UpdateVersionProperty); }
            set { SetValue(UpdateVersionProperty, value); }
        }

        public static readonly DependencyProperty ChangelogProperty =
            DependencyProperty.Register("Changelog", typeof(string), typeof(UpdateDetected), new UIPropertyMetadata(String.Empty));
        public string Changelog
        {
            get { return (string) GetValue(ChangelogProperty); }
            set { SetValue(ChangelogProperty, value); }
        }


        private void CommandBinding_Download_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Download_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dialogMessage = string.Format("Downloading Update {0}...", UpdateVersion);
            ProgressDialog.Execute(this, DownloadUpdateFile, dialogMessage, dialogMessage, true);
            // Set only after ProgressDialog.Execute returns.
            DialogResult = true;

            e.Handled = true;
        }

        private void DownloadUpdateFile(object obj, DoWorkEventArgs e)
        {
            var backgroundWorker = obj as BackgroundWorker;

            var fileName = Path.GetFileName(UpdateURL);
            // For "app/setup%201.msi?v=2", GetFileName gives "setup%201.msi?v=2", trimmed here to
            // "setup%201.msi".
            var questionMarkPos = fileName.IndexOf('?');
            if (questionMarkPos != -1)
                fileName = fileName.Substring(0, questionMarkPos);

            var path = Path.Combine(Path.GetTempPath(), fileName);
            // Only the numbered fallback names use the unescaped base, so a clash turns
            // "setup%201.msi" into "setup 1(1).msi".
            var fileNameWithoutExt = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(fileName));
            var fileExt = Path.GetExtension(fileName);

            var i = 1;
            // Adds (1), (2) and so on until no existing file matches.
            while (File.Exists(path))
                path = Path.Combine(Path.GetTempPath(), fileNameWithoutExt + "(" + (i++) + ")" + fileExt);

            backgroundWorker.ReportProgress(0);

            const int bufferSize = 32768;
            var buffer = new byte[bufferSize];

            var webRequest = WebRequest.Create(UpdateURL);
            using (var response = webRequest.GetResponse())
            using (var httpStream = response.GetResponseStream())
            using (var fileStream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            {
                int readBytesCount;
                while ((readBytesCount = httpStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, readBytesCount);
                    // With no content length (-1) the percentage is unknown and is not reported.
                    if (response.ContentLength > 0)
                    {
                        // With 49152 of 98304 bytes written, 0.5 × 100 rounds up to 50.
                        var percentage = (int) Math.Ceiling((float)fileStream.Length/response.ContentLength*100);
                        backgroundWorker.ReportProgress(percentage);
                    }
                }
            }
            // Opens Explorer with the downloaded file selected.
            Process.Start("explorer.exe", "/select," + path);
        }
    }
}

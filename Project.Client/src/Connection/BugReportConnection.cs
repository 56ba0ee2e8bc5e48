/*
 * Sends a bug report to the bug-report endpoint. The attachments are zipped into a temp file, each
 * of the three free-text fields is stripped of reserved characters and cut to 1000 characters, and
 * everything is posted as form data through a new BugReportConnection. That instance keeps the
 * temp path, so its response handler can delete the zip and then pass success to the caller's
 * callback.
 */
using System;
using System.Linq;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using CyroRix.Net;

namespace Project.Client.Connection 
{
    public class BugReportConnection : Connection_PHP
    {
        private const string _connectionUrl = "https://services.example/projects/bugreport.php";
        private const int MaxLength_Attempting = 1000;
        private const int MaxLength_Expecting = 1000;
        private const int MaxLength_Actually = 1000;

        protected override string ConnectionUrl
        {
            get { return _connectionUrl; }
        }

        public delegate void BugReportResponseHandler(bool success);

        protected void SubmitBugReport(string projectName, string versionName, bool isManual,
            string attempting, string expecting, string actually, string[] attachFilePaths, 
            BugReportResponseHandler responseCallback, WWWOutputHandler outputCallback)
        {
            string tempCompressPath = CompressFiles(attachFilePaths);
            // A new instance per report gives each request its own _tempCompressPath and output
            // subscription, so concurrent reports don't delete each other's zip.
            BugReportConnection bc = new BugReportConnection();
            bc._tempCompressPath = tempCompressPath;
            if (outputCallback != null)
                bc.OutputHandler += outputCallback;

            bc.GenerateWWWRequest(bc.HandleSubmitBugReportResponse, responseCallback, null, WWWForm.ProgressKind.Read,
                new FormData("pn", projectName), new FormData("vn", versionName),
                new FormData("at", CleanInputString(attempting, MaxLength_Attempting)),
                new FormData("ex", CleanInputString(expecting, MaxLength_Expecting)),
                new FormData("ac", CleanInputString(actually, MaxLength_Actually)),
                new FormData(tempCompressPath));
        }

        private static string CompressFiles(string[] attachFilePaths)
        {
            byte[] buffer = new byte[4096];            
            // GetTempFileName creates an empty file. If zipping fails, that file is deleted and
            // the exception is rethrown, so the caller never gets a path to a partial zip.
            string tempAttachPath = Path.GetTempFileName();
            try
            {
                using (FileStream tempAttachStream = File.OpenWrite(tempAttachPath))
                using (ZipOutputStream tempAttach = new ZipOutputStream(tempAttachStream))
                {
                    // Level 3 of SharpZipLib's 0–9 scale favours speed over size.
                    tempAttach.SetLevel(3);
                    foreach (string path in attachFilePaths)
                    {
                        using (FileStream fileToZip = File.OpenRead(path))
                        {
                            // Only the file name is kept, so two attachments with the same name
                            // from different folders give two entries with one name. An empty path
                            // array gives a zip with no entries.
                            ZipEntry entry = new ZipEntry(ZipEntry.CleanName(Path.GetFileName(path)))
                            {
                                Size = fileToZip.Length
                            };

                            tempAttach.PutNextEntry(entry);

                            // Copies in 4096-byte chunks until Read returns 0.
                            int count = fileToZip.Read(buffer, 0, buffer.Length);
                            while (count > 0)
                            {
                                tempAttach.Write(buffer, 0, count);
                                count = fileToZip.Read(buffer, 0, buffer.Length);
                            }
                        }
                    }
                }
            }
            catch
            {
                File.Delete(tempAttachPath);
                throw;
            }

            return tempAttachPath;
        }

        private readonly string[] _reservedCharacters = new[] {"|", "`"};
        /// <summary>
        /// Reserved characters are removed before truncating, so the limit counts the cleaned text:
        /// 1005 characters holding 10 '|' keep all 995 that remain. A null string throws.
        /// </summary>
        private string CleanInputString(string str, int maxLength)
        {
            foreach (string s in _reservedCharacters)
            {
                str = str.Replace(s, string.Empty);
            }

            str = str.Substring(0, Math.Min(str.Length, maxLength));
            return str;
        }

        private string _tempCompressPath;
        /// <summary>
        /// The zip is deleted whether or not the request succeeded; the callback runs only if arg
        /// is a BugReportResponseHandler.
        /// </summary>
        private void HandleSubmitBugReportResponse(bool success, string response, object arg)
        {
            File.Delete(_tempCompressPath);
            BugReportResponseHandler cb = arg as BugReportResponseHandler;
            if (cb != null) cb(success);
        }
    }
}

/*
 * Sends bug reports in two modes: manual reports carry user-written text and the caller's
 * callbacks, while automatic reports carry empty text and callbacks that do nothing. Both refuse
 * to run until ProjectClient.Init has finished. Init supplies the project and version strings and
 * the optional handler stored here for extra report files.
 */
using System.Collections.Generic;
using System.Linq;
using Project.Client.Connection;
using CyroRix.Net;

namespace Project.Client
{
    public class BugReport : BugReportConnection
    {
        public static void SendManualBugReport(string attempting, string expecting, string actually, 
            BugReportResponseHandler responseCallback, WWWOutputHandler outputCallback)
        {
            if (!ProjectClient.InitDone)
                throw new Exceptions.ProjectUnitializedException();

            BugReport r = new BugReport();
            // The true flag marks this as the manual path. SendAutoBugReport passes false with
            // three empty strings.
            r.SubmitBugReport(ProjectClient.ProjectConst, ProjectClient.VersionConst,
                true, attempting, expecting, actually, GetBugReportFiles(),
                responseCallback, outputCallback);
        }

        public static void SendAutoBugReport()
        {
            if (!ProjectClient.InitDone)
                throw new Exceptions.ProjectUnitializedException();

            BugReport r = new BugReport();
            // The empty lambdas drop the response and output, so whoever triggers an automatic
            // report gets no feedback.
            r.SubmitBugReport(ProjectClient.ProjectConst, ProjectClient.VersionConst,
                false, string.Empty, string.Empty, string.Empty, GetBugReportFiles(),
                s => { }, m => { });
        }

        internal static void Init(GetExtraBugReportFilesHandler handler)
        {
            GetExtraBugReportFiles = handler;
        }

        /// <summary>
        /// This is set only through Init and stays null when no handler was given, so reports then
        /// carry an empty file array.
        /// </summary>
        private static GetExtraBugReportFilesHandler GetExtraBugReportFiles;
        private static string[] GetBugReportFiles()
        {
            List<string> files = new List<string>();

            if (GetExtraBugReportFiles != null)
                files.AddRange(GetExtraBugReportFiles());

            return files.ToArray();
        }
    }
}

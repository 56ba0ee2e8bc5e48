/*
 * Holds the client's configuration, which is set once. Init stores the project and version strings
 * and the output sink. It then hands the file handler to BugReport and only then sets InitDone.
 * Because of that order, other entry points see InitDone true only after every value is in place.
 */
using System;

namespace Project.Client
{
    public delegate string[] GetExtraBugReportFilesHandler();

    public static class ProjectClient
    {
        public delegate void OutputHandler(string message);

        private static OutputHandler _output;

        public static bool InitDone { get; private set; }

        public static string ProjectConst { get; private set; }
        public static string VersionConst { get; private set; }

        public static void Init(string projectConst, string versionConst, OutputHandler projectOutput,
            GetExtraBugReportFilesHandler getBugReportFiles = null)
        {
            // A second call throws, and nothing resets InitDone.
            if (InitDone)
                throw new Exception("Project.Init must be called exactly once");

            ProjectConst = projectConst;
            VersionConst = versionConst;
            _output = projectOutput;

            BugReport.Init(getBugReportFiles);
            InitDone = true;
        }

        public static void TryOutput(string message)
        {
            // A message is silently dropped when Init was given no output handler.
            if (_output == null) return;
            _output(message);
        }
    }
}

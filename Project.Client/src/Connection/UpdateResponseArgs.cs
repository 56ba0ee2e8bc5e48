/*
 * Holds the result of an update check. The constructor sets only Success and Error. The version,
 * changelog, URL and Outdated fields are left for direct assignment.
 */
namespace Project.Client.Connection 
{
    public class UpdateResponseArgs
    {
        public bool Success;
        public string Error;

        public bool Outdated;
        public string ServerVersion;
        public string Changelog;
        public string UpdateUrl;

        internal UpdateResponseArgs(bool success, string output = "")
        {
            Success = success;
            // Output is kept as Error only on failure. On success Error stays null and output is
            // discarded.
            if (!Success)
                Error = output;
        }
    }
}

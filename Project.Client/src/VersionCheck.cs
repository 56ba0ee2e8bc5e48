/*
 * Checks for updates once ProjectClient.Init has run. It passes the stored project and version
 * strings, with the caller's callbacks, to UpdateCheck on a new VersionCheck instance.
 */
using Project.Client.Connection;
using CyroRix.Net;

namespace Project.Client
{
    public class VersionCheck : UpdateConnection
    {
        public static void CheckForUpdates(VersionResponseHandler responseCallback, WWWOutputHandler outputCallback)
        {
            if (!ProjectClient.InitDone)
                throw new Exceptions.ProjectUnitializedException();

            VersionCheck v = new VersionCheck();
            v.UpdateCheck(ProjectClient.ProjectConst, ProjectClient.VersionConst, responseCallback, outputCallback);
        }
    }
}

/*
 * Asks the update endpoint whether a project's version is current and turns the reply into
 * UpdateResponseArgs for the callback. As in DonateConnection, each call adds the output handler
 * to this instance.
 */
using System;
using CyroRix.Net;

namespace Project.Client.Connection
{
    public class UpdateConnection : Connection_PHP
    {
        private const string _connectionUrl = "https://services.example/projects/update.php";

        protected override string ConnectionUrl
        {
            get { return _connectionUrl; }
        }

        public delegate void VersionResponseHandler(UpdateResponseArgs args);

        protected void UpdateCheck(string projectName, string versionName, VersionResponseHandler responseCallback, 
            WWWOutputHandler outputCallback)
        {
            if (outputCallback != null)
                OutputHandler += outputCallback;

            GenerateWWWRequest(HandleCheckVersionResponse, responseCallback, null, WWWForm.ProgressKind.Read,
                new FormData("pn", projectName), new FormData("vn", versionName));
        }

        private void HandleCheckVersionResponse(bool success, string response, object arg)
        {
            VersionResponseHandler cb = arg as VersionResponseHandler;
            UpdateResponseArgs ret = new UpdateResponseArgs(success);
            // An empty reply counts as a failure even when the request succeeded.
            if (success && response.Length == 0)
            {
                ret.Success = false;
                ret.Error = "Invalid Content Data";
            }
            else if (success)
            {
                // Only a leading '1' means outdated; any other first character counts as up to
                // date.
                ret.Outdated = response[0] == '1';
                if (ret.Outdated)
                {
                    string srv = response.Substring(1);
                    // "12.1|-|U|-|C" gives ServerVersion "2.1", UpdateUrl "U" and Changelog "C". A
                    // changelog that contains "|-|" makes more than three parts and fails, and
                    // Outdated then stays true beside Success false.
                    string[] split = srv.Split(new string[] {"|-|"}, StringSplitOptions.None);
                    if (split.Length != 3)
                    {
                        ret.Success = false;
                        ret.Error = "Invalid Content Data";
                    }
                    else
                    {
                        ret.ServerVersion = split[0];
                        ret.UpdateUrl = split[1];
                        ret.Changelog = split[2];
                    }
                }
            }
            else
            {
                // On failure the response text itself becomes the error.
                ret.Error = response;
            }
            if (cb != null) cb(ret);
        }
    }
}

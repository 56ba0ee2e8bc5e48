/*
 * Asks the donate endpoint for a donation link for a project and version. The request is sent from
 * this instance, so every call with an outputCallback adds one more subscription to OutputHandler.
 */
using CyroRix.Net;

namespace Project.Client.Connection 
{
    public class DonateConnection : Connection_PHP
    {
        private const string _connectionUrl = "https://services.example/projects/donate.php";

        protected override string ConnectionUrl
        {
            get { return _connectionUrl; }
        }

        public delegate void DonateResponseHandler(string donationUrl);

        protected void Donate(string projectName, string versionName, DonateResponseHandler responseCallback,
            WWWOutputHandler outputCallback)
        {
            if (outputCallback != null)
                OutputHandler += outputCallback;

            GenerateWWWRequest(HandleDonateResponse, responseCallback, null, WWWForm.ProgressKind.Read,
                new FormData("pn", projectName), new FormData("vn", versionName));
        }

        private void HandleDonateResponse(bool success, string response, object arg)
        {
            DonateResponseHandler cb = arg as DonateResponseHandler;
            // A failure reaches the callback as an empty string, so callers test for empty. On
            // success the raw response is passed on as the link, unchecked.
            string url = success ? response : string.Empty;
            if (cb != null) cb(url);
        }
    }
}

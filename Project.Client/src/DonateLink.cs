/*
 * Fetches the donation URL through DonateConnection.Donate and can open it in the default browser.
 * Unlike bug reports and update checks, it never checks InitDone. Before Init it sends whatever
 * ProjectConst and VersionConst hold.
 */
using System;
using System.Diagnostics;
using Project.Client.Connection;
using CyroRix.Net;

namespace Project.Client
{
    public class DonateLink : DonateConnection
    {
        public static void LaunchDefaultBrowserAtLink(WWWOutputHandler output)
        {
            GetDonateUrl(
                delegate(string u)
                {
                    Uri link;
                    // Only absolute http or https links are launched. An unparsable string or any
                    // other scheme is ignored without notice.
                    if (Uri.TryCreate(u, UriKind.Absolute, out link) &&
                        (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(link.AbsoluteUri);
                    }
                }, output);
        }

        public static void GetDonateUrl(DonateResponseHandler responseCallback, WWWOutputHandler outputCallback)
        {
            DonateLink d = new DonateLink();
            d.Donate(ProjectClient.ProjectConst, ProjectClient.VersionConst, responseCallback, outputCallback);
        }
    }
}

/*
 * Runs the update check, bug report, donate link and form-posting clients against a local
 * ServicesServer. A single fixture, shared through an xUnit collection, starts the server and
 * routes all web requests through it as a proxy. It also accepts only certificates that chain to
 * the server's own certificate and initializes ProjectClient once with a prepared log file. Tests
 * in the collection run one at a time and read the fixture's ReportsDir and LogFile. Each test
 * turns the callback API into a TaskCompletionSource and blocks on it with a timeout.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyroRix.Net;
using Project.Client;
using Project.Client.Connection;
using ProjectServices;
using Xunit;

namespace CTExplore.Tests
{
    /// <summary>
    /// Starts the web services stand-in on a free port, points the default proxy at it, trusts its
    /// certificate as the root for services.example and initializes ProjectClient once, as MainWindow does
    /// </summary>
    public class ServicesFixture : IDisposable
    {
        public readonly ServicesServer Server;
        /// <summary>
        /// A unique folder per run, so the bug report test can expect exactly one report folder
        /// inside it.
        /// </summary>
        public readonly string ReportsDir = Path.Combine(Path.GetTempPath(), "ctexplore_reports_" + Guid.NewGuid().ToString("N"));
        public readonly string LogFile = Path.Combine(Path.GetTempPath(), "ctexplore_services_" + Guid.NewGuid().ToString("N") + ".log");

        public ServicesFixture()
        {
            // Port 0 lets the OS choose a free port, and Server.Port is read after Start to build
            // the proxy address.
            Server = new ServicesServer(0, ReportsDir);
            Server.Start();
            // Setting the process-wide default proxy sends the clients' requests for the service
            // hosts to the local server.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.Port);
            // Chain errors against the system store are masked out and replaced by a chain built
            // with the server certificate as the only trusted root. Other errors, such as a name
            // mismatch, still fail; for example, chain errors alone pass only if trust.Build
            // succeeds.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                using (X509Chain trust = new X509Chain())
                {
                    trust.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    trust.ChainPolicy.CustomTrustStore.Add(Server.Certificate);
                    return (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None
                        && trust.Build(new X509Certificate2(certificate));
                }
            };

            // The content is fixed before Init so the bug report test can compare the zipped copy
            // byte for byte.
            File.WriteAllText(LogFile, "[log] Initializing\r\n");
            // Version 1.4 is older than the 1.5 the server reports, which the update test relies
            // on. The lambda supplies the log file list that the bug report test expects zipped as
            // file0.zip.
            ProjectClient.Init("CT_Explore", "1.4", m => { }, () => new[] { LogFile });
        }

        public void Dispose()
        {
            Server.Stop();
            File.Delete(LogFile);
            // The folder exists only if some test sent a report, hence the check before deleting.
            if (Directory.Exists(ReportsDir)) Directory.Delete(ReportsDir, true);
        }
    }

    /// <summary>
    /// Binds the fixture to every class marked with the "Services" collection, so it is created
    /// once and disposed after all of them finish.
    /// </summary>
    [CollectionDefinition("Services")]
    public class ServicesCollection : ICollectionFixture<ServicesFixture> { }

    [Collection("Services")]
    public class ServicesTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly ServicesFixture _fixture;

        public ServicesTests(ServicesFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Fails the test with a message instead of hanging when a callback never arrives.
        /// </summary>
        private static T Wait<T>(TaskCompletionSource<T> answer)
        {
            Assert.True(answer.Task.Wait(Timeout), "no callback in time");
            return answer.Task.Result;
        }

        [Fact]
        public void CheckForUpdates_OnOlderVersion_GivesOutdatedWithVersionLinkAndChangelog()
        {
            var answer = new TaskCompletionSource<UpdateResponseArgs>();
            // The update check runs against the version given to ProjectClient.Init in the
            // fixture.
            VersionCheck.CheckForUpdates(answer.SetResult, m => { });

            UpdateResponseArgs args = Wait(answer);
            Assert.True(args.Success, args.Error);
            Assert.True(args.Outdated);
            Assert.Equal("1.5", args.ServerVersion);
            Assert.Equal("https://services.example/files/CTExplore_1.5.zip", args.UpdateUrl);
            // The changelog starts with the version on its own line, followed by dash-prefixed
            // entries.
            Assert.StartsWith("1.5\n- ", args.Changelog);
        }

        [Fact]
        public void CheckForUpdates_WithNoServer_ReachesCallbackAsFailure()
        {
            // Binding port 0 and stopping at once leaves a port that was just free, so the
            // connection is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int deadPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // The proxy is process-wide, so it is restored in finally to keep later tests reaching
            // the server.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + deadPort);
            try
            {
                var answer = new TaskCompletionSource<UpdateResponseArgs>();
                VersionCheck.CheckForUpdates(answer.SetResult, m => { });

                UpdateResponseArgs args = Wait(answer);
                Assert.False(args.Success);
                Assert.False(string.IsNullOrEmpty(args.Error));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void SendManualBugReport_StoresCleanedTextsAndZippedLog()
        {
            var answer = new TaskCompletionSource<bool>();
            // The '|' and '`' characters are expected to be removed, which leaves the double space
            // in "opening  an archive".
            BugReport.SendManualBugReport("opening | an archive", "a `list", "nothing", answer.SetResult, m => { });

            Assert.True(Wait(answer));
            // Single holds only because this is the one test that sends a report into the
            // fixture's unique folder.
            string report = Directory.GetDirectories(_fixture.ReportsDir).Single();
            Assert.Equal("CT_Explore", File.ReadAllText(Path.Combine(report, "pn.txt")));
            Assert.Equal("1.4", File.ReadAllText(Path.Combine(report, "vn.txt")));
            Assert.Equal("opening  an archive", File.ReadAllText(Path.Combine(report, "at.txt")));
            Assert.Equal("a list", File.ReadAllText(Path.Combine(report, "ex.txt")));
            Assert.Equal("nothing", File.ReadAllText(Path.Combine(report, "ac.txt")));

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(report, "file0.zip")))
            using (var reader = new StreamReader(zip.GetEntry(Path.GetFileName(_fixture.LogFile)).Open()))
            {
                Assert.Equal(File.ReadAllText(_fixture.LogFile), reader.ReadToEnd());
            }
        }

        [Fact]
        public void GetDonateUrl_GivesTheProjectsLink()
        {
            var answer = new TaskCompletionSource<string>();
            DonateLink.GetDonateUrl(answer.SetResult, m => { });

            Assert.Equal("https://donate.example/ct_explore", Wait(answer));
        }

        /// <summary>
        /// Posts pn and vn to donate.php, as DonateConnection does, with the files named
        /// </summary>
        private class DonateForm : Connection_PHP
        {
            protected override string ConnectionUrl
            {
                get { return "https://services.example/projects/donate.php"; }
            }

            public void Post(TaskCompletionSource<string> answer, params string[] filePaths)
            {
                // A failed request is reported as null, so a test can assert on failure. Each path
                // becomes a file part, followed by the pn and vn fields.
                GenerateWWWRequest((success, response, arg) => answer.SetResult(success ? response : null), null, null,
                    WWWForm.ProgressKind.None, filePaths.Select(f => new FormData(f))
                        .Concat(new[] { new FormData("pn", "CT_Explore"), new FormData("vn", "1.4") }).ToArray());
            }
        }

        [Fact]
        public void GenerateWWWRequest_WithMissingFile_FailsAndLeavesConnectionUsable()
        {
            var connection = new DonateForm();
            var failed = new TaskCompletionSource<string>();
            // A random GUID path names no existing file, so the request fails.
            connection.Post(failed, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            Assert.Null(Wait(failed));

            var answer = new TaskCompletionSource<string>();
            // Reusing the same object with no files must succeed, showing that the earlier failure
            // left it usable.
            connection.Post(answer);
            Assert.Equal("https://donate.example/ct_explore", Wait(answer));
        }

        [Fact]
        public void PostToUpdateLink_SavesFileInTempUnderContentDispositionName()
        {
            var answer = new TaskCompletionSource<WWWFormPostResponse>();
            var form = new WWWForm();
            form.AddField("pn", "CT_Explore");
            form.SendPost("https://services.example/files/CTExplore_1.5.zip", answer.SetResult);

            WWWFormPostResponse response = Wait(answer);
            Assert.Equal(ResponseType.File, response.Result);
            // A file response is saved in the full temp path under the name taken from
            // Content-Disposition.
            Assert.Equal(Path.Combine(Path.GetFullPath(Path.GetTempPath()), "CTExplore_1.5.zip"), response.Response);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files", "CTExplore_1.5.zip")),
                File.ReadAllBytes(response.Response));
            // The downloaded file is removed so repeated runs do not find a leftover copy.
            File.Delete(response.Response);
        }
    }
}

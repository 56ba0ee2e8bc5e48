// Stand-in for the project's web services at https://services.example/projects/ (update.php,
// bugreport.php, donate.php) and the update files their answers link to, which can't be had here.
// It is not the real server: a small HTTP server on 127.0.0.1 that clients reach through their HTTP
// proxy setting; HTTPS comes as a CONNECT tunnel, inside which it answers with a self-signed
// certificate for services.example (services.example.pfx beside it, made on first start). It answers
// the scripts over HTTPS only, from projects.json beside it, serves files/ under /files/NAME and
// stores each bug report in a folder of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace ProjectServices
{
    public class ServicesServer
    {
        public class ProjectInfo
        {
            public string Version { get; set; }
            public string UpdateLink { get; set; }
            public string Changelog { get; set; }
            public string DonateLink { get; set; }
        }

        private static readonly byte[] HeaderEnd = Encoding.ASCII.GetBytes("\r\n\r\n");

        private readonly TcpListener _listener;
        private readonly Dictionary<string, ProjectInfo> _projects;
        private readonly string _filesDir;
        private readonly string _reportsDir;
        private int _reportCount;

        /// <summary>
        /// The certificate it shows for services.example; clients must trust it
        /// </summary>
        public readonly X509Certificate2 Certificate;

        public ServicesServer(int port, string reportsDir)
        {
            _projects = JsonSerializer.Deserialize<Dictionary<string, ProjectInfo>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "projects.json")));
            _filesDir = Path.Combine(AppContext.BaseDirectory, "files");
            _reportsDir = reportsDir;
            _listener = new TcpListener(IPAddress.Loopback, port);

            string pfxPath = Path.Combine(AppContext.BaseDirectory, "services.example.pfx");
            if (!File.Exists(pfxPath))
            {
                using (RSA key = RSA.Create(2048))
                {
                    CertificateRequest request = new CertificateRequest("CN=services.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName("services.example");
                    request.CertificateExtensions.Add(names.Build());
                    using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5)))
                        File.WriteAllBytes(pfxPath, made.Export(X509ContentType.Pfx));
                }
            }
            Certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch (SocketException)
            {
                // Stop was called.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream network = client.GetStream())
            {
                Stream stream = network;
                string status = "200 OK", contentType = "text/plain; charset=utf-8", disposition = null;
                byte[] body;
                try
                {
                    // Proxied requests name the whole URL, direct ones only the path.
                    string[] requestLine = ReadHead(stream, out Dictionary<string, string> headers);
                    if (requestLine[0] == "CONNECT")
                    {
                        network.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                        SslStream tls = new SslStream(network);
                        // Every CONNECT gets the services.example certificate, whatever host it
                        // names, and the tunnel ends here instead of being relayed, unlike a real
                        // HTTP proxy.
                        tls.AuthenticateAsServer(Certificate);
                        stream = tls;
                        requestLine = ReadHead(stream, out headers);
                    }
                    Uri url;
                    string path = Uri.TryCreate(requestLine[1], UriKind.Absolute, out url) ? url.AbsolutePath : requestLine[1].Split('?')[0];
                    string length;
                    // The body is read only by Content-Length; a chunked body, which HTTP/1.1
                    // servers decode, is left unread, so its form comes out empty.
                    byte[] content = new byte[headers.TryGetValue("content-length", out length) ? int.Parse(length) : 0];
                    stream.ReadExactly(content);

                    string fileName = path.StartsWith("/files/") ? Uri.UnescapeDataString(path.Substring(7)) : null;
                    if (fileName != null && fileName == Path.GetFileName(fileName) && File.Exists(Path.Combine(_filesDir, fileName)))
                    {
                        body = File.ReadAllBytes(Path.Combine(_filesDir, fileName));
                        contentType = "application/octet-stream";
                        disposition = string.Format("attachment; filename=\"{0}\"", fileName);
                    }
                    else if (fileName == null && path.StartsWith("/projects/") && !(stream is SslStream))
                    {
                        status = "403 Forbidden";
                        body = Encoding.UTF8.GetBytes("The services answer over HTTPS only");
                    }
                    else if (fileName == null && requestLine[0] == "POST" && path.StartsWith("/projects/"))
                    {
                        string contentTypeHeader;
                        headers.TryGetValue("content-type", out contentTypeHeader);
                        body = Encoding.UTF8.GetBytes(Answer(path.Substring(10), contentTypeHeader, content));
                    }
                    else
                    {
                        status = "404 Not Found";
                        body = Encoding.UTF8.GetBytes("Not found: " + path);
                    }
                }
                catch (Exception ex)
                {
                    status = "500 Internal Server Error";
                    body = Encoding.UTF8.GetBytes(ex.Message);
                }

                StringBuilder head = new StringBuilder();
                // One request per connection, always closed afterwards, where HTTP/1.1 servers
                // keep connections open by default.
                head.AppendFormat("HTTP/1.0 {0}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\nConnection: close\r\n", status, contentType, body.Length);
                if (disposition != null)
                    head.AppendFormat("Content-Disposition: {0}\r\n", disposition);
                head.Append("\r\n");
                try
                {
                    stream.Write(Encoding.ASCII.GetBytes(head.ToString()));
                    stream.Write(body);
                    stream.Dispose();
                }
                catch (IOException)
                {
                    // The client went away before the answer.
                }
            }
        }

        /// <summary>
        /// Reads up to the blank line; gives the request line's words and the headers, names in lower case
        /// </summary>
        private static string[] ReadHead(Stream stream, out Dictionary<string, string> headers)
        {
            List<byte> head = new List<byte>();
            while (head.Count < 4 || !head.Skip(head.Count - 4).SequenceEqual(HeaderEnd))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException("Connection closed inside the request head");
                head.Add((byte)b);
            }

            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            headers = new Dictionary<string, string>();
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    headers[lines[i].Substring(0, colon).Trim().ToLowerInvariant()] = lines[i].Substring(colon + 1).Trim();
            }
            return lines[0].Split(' ');
        }

        /// <summary>
        /// The reply body to a form posted to /projects/SCRIPT: '1' and the payload, or '0' and the reason
        /// </summary>
        private string Answer(string script, string contentType, byte[] content)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            // Only multipart bodies are parsed; a url-encoded form, which PHP also turns into
            // fields, gives none here, so the reply is "0Missing field pn".
            Match boundary = Regex.Match(contentType ?? string.Empty, "boundary=\"?([^\";]+)");
            if (boundary.Success)
                ReadForm(content, boundary.Groups[1].Value, fields, files);

            Func<string, string> field = name =>
            {
                string value;
                if (!fields.TryGetValue(name, out value)) throw new InvalidDataException("Missing field " + name);
                return value;
            };

            try
            {
                ProjectInfo project;
                if (!_projects.TryGetValue(field("pn"), out project))
                    throw new InvalidDataException("Unknown project " + fields["pn"]);
                string version = field("vn");

                switch (script)
                {
                case "update.php":
                    if (version == project.Version)
                        return "10";
                    return string.Format("11{0}|-|{1}|-|{2}", project.Version, project.UpdateLink, project.Changelog);
                case "donate.php":
                    return "1" + project.DonateLink;
                case "bugreport.php":
                    return "1" + StoreReport(fields["pn"], version, field("at"), field("ex"), field("ac"), files);
                default:
                    return "0Unknown script " + script;
                }
            }
            catch (InvalidDataException ex)
            {
                return "0" + ex.Message;
            }
        }

        private string StoreReport(string project, string version, string attempting, string expecting, string actually,
            Dictionary<string, byte[]> files)
        {
            byte[] zip;
            if (!files.TryGetValue("file0", out zip)) throw new InvalidDataException("Missing file file0");

            string name = string.Format("{0}_{1:yyyyMMdd_HHmmss}_{2}", project, DateTime.Now, Interlocked.Increment(ref _reportCount));
            string dir = Path.Combine(_reportsDir, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "pn.txt"), project);
            File.WriteAllText(Path.Combine(dir, "vn.txt"), version);
            File.WriteAllText(Path.Combine(dir, "at.txt"), attempting);
            File.WriteAllText(Path.Combine(dir, "ex.txt"), expecting);
            File.WriteAllText(Path.Combine(dir, "ac.txt"), actually);
            File.WriteAllBytes(Path.Combine(dir, "file0.zip"), zip);
            return name;
        }

        /// <summary>
        /// Splits a multipart/form-data body into fields and files; a part with no headers, as
        /// WWWForm writes between its fields and files, is skipped
        /// </summary>
        private static void ReadForm(byte[] content, string boundary, Dictionary<string, string> fields, Dictionary<string, byte[]> files)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            // A leading line break lets a body that starts with the bare boundary split the same way.
            byte[] data = new byte[content.Length + 2];
            data[0] = (byte)'\r';
            data[1] = (byte)'\n';
            content.CopyTo(data, 2);

            int start = IndexOf(data, delimiter, 0);
            while (start >= 0)
            {
                int partStart = start + delimiter.Length;
                int next = IndexOf(data, delimiter, partStart);
                // The closing delimiter is followed by "--", a part by a line break.
                if (next < 0 || data[partStart] != '\r')
                    break;

                byte[] part = new byte[next - partStart - 2];
                Array.Copy(data, partStart + 2, part, 0, part.Length);
                int headEnd = IndexOf(part, HeaderEnd, 0);
                if (headEnd >= 0)
                {
                    string head = Encoding.UTF8.GetString(part, 0, headEnd);
                    byte[] value = new byte[part.Length - headEnd - HeaderEnd.Length];
                    Array.Copy(part, headEnd + HeaderEnd.Length, value, 0, value.Length);

                    Match name = Regex.Match(head, "[; ]name=\"([^\"]*)\"");
                    if (name.Success && Regex.IsMatch(head, "filename=\""))
                        files[name.Groups[1].Value] = value;
                    else if (name.Success)
                        fields[name.Groups[1].Value] = Encoding.UTF8.GetString(value);
                }
                start = next;
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}

// Starts the stand-in for the project's web services (see ServicesServer.cs).
// Usage: dotnet run --project stubs/ProjectServices -- [port, default 8099] [reports folder]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ProjectServices
{
    /// <summary>
    /// Starts a ServicesServer on the given port and reports folder, exports its certificate, then
    /// blocks forever.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8099;
            string reportsDir = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "reports");

            ServicesServer server = new ServicesServer(port, reportsDir);
            server.Start();
            Console.WriteLine("Project services stand-in on 127.0.0.1:{0}; set it as the HTTP proxy. Bug reports go to {1}", server.Port, reportsDir);
            string cerPath = Path.Combine(AppContext.BaseDirectory, "services.example.cer");
            File.WriteAllBytes(cerPath, server.Certificate.Export(X509ContentType.Cert));
            Console.WriteLine("Its certificate for services.example is {0}; trust it, e.g. certutil -user -addstore Root {0}", cerPath);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

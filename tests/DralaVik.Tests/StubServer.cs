/*
 * Runs the server DLL named in an assembly metadata attribute as a dotnet child process on a free
 * loopback port. It polls /desktop-login every 200 ms for up to 60 seconds until the server
 * answers with success. If the process exits or the deadline passes, it kills the process and
 * throws. Client builds an ApiClient for the server's URL, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace DralaVik.Tests
{
    /// <summary>Starts the built Telrafen stand-in (stubs/TelrafenServer) on a free loopback port.</summary>
    sealed class StubServer : IDisposable
    {
        /// <summary>
        /// These values are passed to the server on its command line, so the default token used by
        /// Client matches the server's key.
        /// </summary>
        public const string ApiKey = "test-api-key-0123456789";
        public const string Email = "tester@example.com";
        public const string OrgName = "Test Org";

        private readonly Process _process;
        public string Url { get; private set; }

        public StubServer()
        {
            // First throws if the build has not added the TelrafenServer metadata entry.
            var dll = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "TelrafenServer").Value;
            Url = FreeLoopbackUrl();
            var start = new ProcessStartInfo("dotnet",
                "\"" + dll + "\" --urls " + Url + " --api-key " + ApiKey + " --email " + Email + " --org-name \"" + OrgName + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // No diagnostic pipes left in /tmp by the killed server.
            start.EnvironmentVariables["DOTNET_EnableDiagnostics"] = "0";
            _process = Process.Start(start);
            // Its output is read and dropped, so a full pipe never stalls it.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            using (var http = new HttpClient())
            {
                for (var deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
                {
                    try
                    {
                        // Calling .Result wraps connection failures in an AggregateException,
                        // which is caught and treated as the server not listening yet.
                        if (http.GetAsync(Url + "/desktop-login?challenge=ping").Result.IsSuccessStatusCode) return;
                    }
                    catch (AggregateException) { }
                    // An exited process ends the wait early instead of running out the full 60
                    // seconds.
                    if (_process.HasExited || DateTime.UtcNow > deadline)
                    {
                        Dispose();
                        throw new InvalidOperationException("Telrafen stand-in did not start: " + dll);
                    }
                }
            }
        }

        /// <summary>An http address on a loopback port that is free now.</summary>
        public static string FreeLoopbackUrl()
        {
            // Port 0 lets the operating system pick an unused port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped so the server process can bind to the same port.
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        public ApiClient Client(string token = ApiKey)
        {
            return new ApiClient(Url, token);
        }

        public void Dispose()
        {
            // Errors are ignored, and the wait for exit is capped at 5 seconds.
            try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(5000); } catch { }
        }
    }
}

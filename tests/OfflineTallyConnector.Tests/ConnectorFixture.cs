using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The collections run one after another: every connector of the test process shares the
// static state and the data folder of LocalServer, as one connector process would.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfflineTallyConnector.Tests
{
    // Starts the Tally stand-in (stubs/) with a seed of the tests' own and the real connector.
    // All fixtures share one temporary data folder in place of the user's; a job's tests may
    // derive a fixture with a seed of their own.
    public class ConnectorFixture : IDisposable
    {
        /// <summary>
        /// Static, so it is created once per test process and shared by every fixture. It also sets
        /// XDG_DATA_HOME, so data looked up from that variable lands in the temporary folder.
        /// </summary>
        public static readonly string DataFolder = CreateDataFolder();
        private readonly Process _tally;
        /// <summary>
        /// Each fixture instance gets its own pair of ports.
        /// </summary>
        public readonly int TallyPort = FreePort();
        public readonly int Port = FreePort();

        public ConnectorFixture() : this("tally-seed.xml") { }

        protected ConnectorFixture(string seed)
        {
            // Walks up from the test binaries to the folder that holds stubs; the web root is
            // taken from the same folder.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // The seed is read from the test output folder, not from stubs.
            _tally = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(root, "stubs", "tally_standin.py") + "\" --port " + TallyPort +
                " --seed \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, seed) + "\"") { UseShellExecute = false });
            for (int attempt = 0; !Listening(TallyPort); attempt++)
            {
                if (attempt > 100) throw new InvalidOperationException("The Tally stand-in did not start.");
                Thread.Sleep(100);
            }
            StartConnector(Path.Combine(root, "web"));
        }

        private static string CreateDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "otc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            // Removal is best effort when the process exits, and errors are ignored.
            AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(folder, true); } catch { } };
            return folder;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartConnector(string webRoot)
        {
            new LocalServer(Port, webRoot).Start();
        }

        public HttpResult Send(string method, string path, string json = null, string origin = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            request.Method = method;
            // No proxy, so loopback requests go straight to the connector.
            request.Proxy = null;
            if (origin != null) request.Headers["Origin"] = origin;
            if (json != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new HttpResult { Status = (int)response.StatusCode, Headers = response.Headers, Body = reader.ReadToEnd() };
        }

        public Dictionary<string, object> Post(string path, string json, int expectedStatus = 200)
        {
            HttpResult result = Send("POST", path, json);
            Assert.True(expectedStatus == result.Status, result.Status + ": " + result.Body);
            // JavaScriptSerializer gives JSON arrays as ArrayList and whole numbers as int, which
            // is why the tests cast and compare that way.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(result.Body);
        }

        public void Dispose()
        {
            try { _tally.Kill(); } catch { }
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            // A successful TCP connect means something is listening on the port.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }
    }

    /// <summary>
    /// Status code, headers and the whole body of one response.
    /// </summary>
    public sealed class HttpResult
    {
        public int Status;
        public WebHeaderCollection Headers;
        public string Body;
    }

    [CollectionDefinition("connector")]
    public sealed class ConnectorCollection : ICollectionFixture<ConnectorFixture> { }
}

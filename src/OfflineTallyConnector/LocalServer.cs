/*
 * Runs a local HTTP server for the connector that listens only on the loopback address. The
 * constructor checks the port and resolves the website folder. Start binds the listener, resumes
 * persisted GST posting jobs and launches a background accept loop, and each accepted connection
 * is handled on a thread-pool thread that reads one request and routes it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        private const string HostedPortalOrigin = "https://portal.example";
        private const string LegacyPortalOrigin = "https://legacy-portal.example";
        private const string GalneBexOrigin = "https://tools.example";
        private const int GstPostingBatchSize = 50;

        private readonly int _port;
        private readonly string _webRoot;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private TcpListener _listener;
        /// <summary>
        /// ThreadStatic gives each thread its own value, so requests running at the same time on
        /// different pool threads do not see each other's origin.
        /// </summary>
        [ThreadStatic]
        private static string _responseOrigin;
        private static GstFilingStatusBulkJob GstBulkJob;
        private static BusyPickerJob BusyPicker;
        private static BankPdfPickerJob BankPdfPicker;
        private static bool GstLiveCacheLoaded;

        public LocalServer(int port, string webRoot)
        {
            // Ports below 1024 are rejected, as well as those above 65535.
            if (port < 1024 || port > 65535) throw new ArgumentOutOfRangeException("port");
            _port = port;
            _webRoot = Path.GetFullPath(webRoot);
            // The serializer's limit is raised to 32 × 1024 × 1024 = 33,554,432 characters.
            _json.MaxJsonLength = 32 * 1024 * 1024;
        }

        public void Start()
        {
            if (!Directory.Exists(_webRoot)) throw new DirectoryNotFoundException("Website folder not found: " + _webRoot);
            // Binding to IPAddress.Loopback means only connections from this machine are accepted.
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            // Persisted jobs resume after the listener is bound but before the first connection is
            // accepted.
            ResumePersistedGstPostingJobs();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                // AcceptTcpClient throws SocketException once the listener is stopped, and the
                // catch below then ends the loop.
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Connection errors from a client are dropped; any other exception goes to
                    // Program.ReportFatal with false, and accepting continues.
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        try { HandleClient(client); }
                        catch (IOException) { }
                        catch (SocketException) { }
                        catch (ObjectDisposedException) { }
                        catch (Exception ex) { Program.ReportFatal(ex, false); }
                    });
                }
            }
            catch (SocketException) { return; }
        }

        private void HandleClient(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                // With 30-second read and write timeouts, a stalled client surfaces as an
                // IOException and is closed without a reply instead of holding a pool thread.
                stream.ReadTimeout = 30000;
                stream.WriteTimeout = 30000;

                try
                {
                    HttpRequestData request = HttpRequestData.Read(stream);
                    // A null request closes the connection without writing a response.
                    if (request == null) return;
                    Route(request, stream);
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                catch (Exception ex)
                {
                    // Any other failure reaches the client as a JSON 500 carrying the exception
                    // message, and errors while writing that reply are ignored.
                    try { WriteJson(stream, 500, new ApiResult(false, "Local connector error: " + ex.Message)); }
                    catch (IOException) { }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }
            }
        }
    }
}

/*
 * What the tests share: a static file server on 127.0.0.1 serving a temporary folder, and a base
 * class that gives each test its own game folder, config folder (XDG_CONFIG_HOME) and update
 * server (CALBETRA_UPDATE_URL). Tests run one at a time because those settings are process-wide.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalbeTra.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalbeTra.Core.Tests
{
    /// <summary>
    /// Answers GET with the bytes of the file under root at the URL path, answers HEAD with its
    /// length only, and answers 404 when no such file exists. Every request is counted, whether or
    /// not a file was found.
    /// </summary>
    public sealed class StaticFileServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        /// <summary>
        /// Incremented by the serve loop on a pool thread and read by tests on their own thread, so
        /// it goes through Interlocked and Volatile.
        /// </summary>
        private int _requestCount;

        public StaticFileServer(string root)
        {
            _root = root;
            // Binding to port 0 makes the OS choose a free port; the probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The loop runs unawaited on the thread pool and serves one request at a time until
            // the listener is closed.
            Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        public int RequestCount
        {
            get { return Volatile.Read(ref _requestCount); }
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener this throws, and the loop ends.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                Interlocked.Increment(ref _requestCount);
                // The URL path is unescaped and joined to root, e.g. /zones/clz.txt maps to
                // root/zones/clz.txt.
                var path = Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = bytes.Length;
                    // ResolveBaseAsync's HEAD on the base URL maps to the root folder itself, so
                    // File.Exists is false and it gets a 404, which still counts as the host
                    // answering.
                    if (context.Request.HttpMethod != "HEAD")
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                // Close sends the status and body and frees the connection.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // After this the server stops answering, which the server-down test relies on.
            _listener.Close();
        }
    }

    public abstract class GameFolderTest : IDisposable
    {
        /// <summary>
        /// The GUID gives each test its own root folder, since xUnit builds a new instance for
        /// every test.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "calbetra-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor overwrites it, so Dispose can put the old value back.
        /// </summary>
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        protected GameFolderTest()
        {
            Directory.CreateDirectory(Game);
            Directory.CreateDirectory(Served);
            Directory.CreateDirectory(Path.Combine(_root, "config"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
            Server = new StaticFileServer(Served);
            // With this variable set, UpdateHost tries only this server and never the built-in
            // addresses.
            Environment.SetEnvironmentVariable(UpdateHost.UpdateUrlVariable, Server.BaseUrl);
        }

        protected StaticFileServer Server { get; }

        protected string Game
        {
            get { return Path.Combine(_root, "game"); }
        }

        protected string Served
        {
            get { return Path.Combine(_root, "served"); }
        }

        /// <summary>
        /// Creates parent folders first, so nested paths like zones/clz.txt work.
        /// </summary>
        protected static void Write(string dir, string relative, string content)
        {
            var path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>Serves a file and lists it in the file list with the hash of listedContent.</summary>
        protected void Publish(string relative, string content, string listedContent = null)
        {
            Write(Served, relative, content);
            // Each call appends one line, relative path then uppercase hex MD5; listedContent lets
            // the listed hash differ from the bytes served.
            var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(listedContent ?? content)));
            File.AppendAllText(Path.Combine(Served, PatcherConstants.CsvFilename), relative + "," + hash + "\n");
        }

        public void Dispose()
        {
            // Stops the server, clears the update URL, restores the old config variable and
            // deletes the test's folder.
            Server.Dispose();
            Environment.SetEnvironmentVariable(UpdateHost.UpdateUrlVariable, null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            AppPaths.TryDeleteDirectory(_root);
        }
    }
}

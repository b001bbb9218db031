/*
 * Serves a small HTTP/1.1 page on a TcpListener. One background thread accepts connections and
 * hands each to the thread pool, with at most 32 open at once. Start loads the page files from
 * embedded resources once, reads the CORS and custom-directory settings, then binds. Each request
 * reads only its head and answers GET, HEAD or OPTIONS. Paths resolve in order: page files (custom
 * directory first, then built-in), JSON from the current PlayerStore snapshot, then portrait and
 * icon PNGs the snapshot lists. Every response closes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ValheimPlayerCards
{
    /// <summary>
    /// The page beside the dedicated server.
    /// </summary>
    internal sealed class WebServer
    {
        /// <summary>
        /// Only these keys are served as page files, and each value becomes the Content-Type.
        /// </summary>
        static readonly Dictionary<string, string> PageFiles = new Dictionary<string, string>
        {
            { "index.html", "text/html; charset=utf-8" },
            { "app.js", "text/javascript; charset=utf-8" },
            { "lang.js", "text/javascript; charset=utf-8" },
            { "style.css", "text/css; charset=utf-8" }
        };

        /// <summary>
        /// Filled once in Start, then only read by handler threads.
        /// </summary>
        private readonly Dictionary<string, byte[]> _builtIn = new Dictionary<string, byte[]>();

        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;
        /// <summary>
        /// Count of open connections, changed only through Interlocked because pool threads
        /// decrement it.
        /// </summary>
        private int _connections;
        private string _allowOrigin;
        private string _customDir;

        const int MaxConnections = 32;
        /// <summary>
        /// The request line and headers must end within these 8 KB.
        /// </summary>
        const int MaxRequestBytes = 8 * 1024;

        public void Start(string host, int port)
        {
            // Read once, on the main thread.
            foreach (string file in PageFiles.Keys)
            {
                // A missing resource is skipped. That page then answers 404 unless the custom
                // directory supplies it.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("web/" + file))
                {
                    if (s == null)
                    {
                        continue;
                    }

                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    _builtIn[file] = ms.ToArray();
                }
            }

            // A null setting becomes empty, and empty turns off the CORS headers or the custom
            // directory.
            _allowOrigin = (Plugin.AllowOrigin.Value ?? "").Trim();
            _customDir = (Plugin.CustomPageDirectory.Value ?? "").Trim();

            IPAddress address = IPAddress.Any;
            // Empty, whitespace or "*" binds every interface. Anything else must parse as an IP
            // address, so host names are refused.
            if (!string.IsNullOrWhiteSpace(host) && host.Trim() != "*" && !IPAddress.TryParse(host.Trim(), out address))
            {
                Plugin.Log.LogError($"Web Host '{host}' is not an IP address; the page is not served.");
                return;
            }

            try
            {
                _listener = new TcpListener(address, port);
                _listener.Start();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Cannot listen on {address}:{port} ({e.Message}); the page is not served.");
                _listener = null;
                return;
            }

            _running = true;
            // A background thread does not keep the process alive on exit.
            _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "ValheimPlayerCards web" };
            _thread.Start();
            Plugin.Log.LogInfo($"Player cards page on http://{(address.Equals(IPAddress.Any) ? "*" : address.ToString())}:{port}/");
        }

        public void Stop()
        {
            // _running is cleared before the listener stops, so the accept exception this causes
            // ends the loop instead of retrying.
            _running = false;
            try { _listener?.Stop(); } catch (Exception) { }
            _listener = null;
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (!_running)
                    {
                        break;
                    }

                    // Other accept errors pause 100 ms before retrying, so the loop does not spin.
                    Thread.Sleep(100);
                    continue;
                }

                // Increment first, then compare. The 33rd concurrent client sees 33 > 32, undoes
                // its count and is closed without a reply.
                if (Interlocked.Increment(ref _connections) > MaxConnections)
                {
                    Interlocked.Decrement(ref _connections);
                    client.Close();
                    continue;
                }

                // The finally block closes the client and releases its slot even when Handle
                // throws.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(client); }
                    catch (Exception) { }
                    finally { client.Close(); Interlocked.Decrement(ref _connections); }
                });
            }
        }

        private void Handle(TcpClient client)
        {
            // A client that stalls past these timeouts makes Read or Write throw, and the pool
            // callback swallows it.
            client.ReceiveTimeout = 5000;
            client.SendTimeout = 10000;
            NetworkStream stream = client.GetStream();

            // Only the request head is read; every response closes the connection.
            string head = ReadHead(stream);
            if (head == null)
            {
                return;
            }

            // The first line splits on spaces into method, target and version.
            string[] requestLine = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
            if (requestLine.Length < 3)
            {
                Send(stream, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bad request"), false);
                return;
            }

            string method = requestLine[0];
            string target = requestLine[1];
            bool headOnly = method == "HEAD";
            // Preflight gets 204 with no body. CORS headers are added only when an origin is
            // configured.
            if (method == "OPTIONS")
            {
                Send(stream, 204, null, Array.Empty<byte>(), true);
                return;
            }

            if (method != "GET" && !headOnly)
            {
                Send(stream, 405, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Method not allowed"), false);
                return;
            }

            int cut = target.IndexOfAny(new[] { '?', '#' });
            // The query and fragment are cut, the rest is percent-decoded and leading slashes are
            // stripped. "/portraits/Ann.png?x" becomes "portraits/Ann.png", and "/" becomes
            // index.html.
            string path = Uri.UnescapeDataString(cut >= 0 ? target.Substring(0, cut) : target).TrimStart('/');
            if (path.Length == 0)
            {
                path = "index.html";
            }

            // Read once so every lookup below uses the same snapshot.
            Snapshot snap = PlayerStore.Current;
            if (snap == null)
            {
                Send(stream, 503, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Starting"), headOnly, "no-store");
                return;
            }

            if (PageFiles.TryGetValue(path, out string type))
            {
                // Files in the custom directory win, checked per request so editing
                // a file shows without a restart. A missing or unreadable file falls
                // back to the built-in one.
                byte[] body = Custom(path) ?? (_builtIn.TryGetValue(path, out byte[] builtIn) ? builtIn : null);
                if (body != null)
                {
                    Send(stream, 200, type, body, headOnly, "no-cache");
                    return;
                }
            }
            else if (snap.Json.TryGetValue(path, out byte[] json))
            {
                // The JSON bytes are sent exactly as the snapshot holds them.
                Send(stream, 200, "application/json; charset=utf-8", json, headOnly, "no-cache");
                return;
            }
            else if (TryImage(snap, path, "portraits/", snap.Portraits, out string file) || TryImage(snap, path, "icons/", snap.Icons, out file))
            {
                // Read from disk per request. The cache header lets browsers reuse it for five
                // minutes.
                byte[] body = File.ReadAllBytes(file);
                Send(stream, 200, "image/png", body, headOnly, "public, max-age=300");
                return;
            }

            Send(stream, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"), headOnly, "no-cache");
        }

        private static bool TryImage(Snapshot snap, string path, string prefix, HashSet<string> known, out string file)
        {
            file = null;
            if (!path.StartsWith(prefix, StringComparison.Ordinal) || !path.EndsWith(".png", StringComparison.Ordinal))
            {
                return false;
            }

            // Strips the prefix and ".png", so "icons/Axe.png" gives "Axe".
            string name = path.Substring(prefix.Length, path.Length - prefix.Length - 4);
            if (!known.Contains(name))
            {
                return false;
            }

            // Only names the store knows reach the file system.
            file = Path.Combine(snap.Directory, prefix.TrimEnd('/'), name + ".png");
            // A known name whose file is absent yields false, and the request falls through to the
            // next branch or 404.
            return File.Exists(file);
        }

        private byte[] Custom(string name)
        {
            if (_customDir.Length == 0)
            {
                return null;
            }

            try
            {
                // Only called with PageFiles keys, so name is always one of those four file names.
                string file = Path.Combine(_customDir, name);
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
            catch (Exception)
            {
                // Any read error returns null, and the built-in copy is used instead.
                return null;
            }
        }

        private static string ReadHead(NetworkStream stream)
        {
            var buffer = new byte[MaxRequestBytes];
            int filled = 0;
            while (filled < buffer.Length)
            {
                // Read can return part of the head, so bytes accumulate. A return of 0 means the
                // client closed.
                int read = stream.Read(buffer, filled, buffer.Length - filled);
                if (read <= 0)
                {
                    return null;
                }

                filled += read;
                // The filled buffer is decoded again each pass to look for the blank line.
                // Anything after it is ignored.
                string text = Encoding.ASCII.GetString(buffer, 0, filled);
                int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end >= 0)
                {
                    return text.Substring(0, end);
                }
            }

            // A full buffer without a terminator ends the connection with no reply.
            return null;
        }

        private void Send(NetworkStream stream, int status, string type, byte[] body, bool headOnly, string cache = null)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
            if (type != null)
            {
                head.Append("Content-Type: ").Append(type).Append("\r\n");
            }

            // For HEAD the length of the unsent body is still reported.
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            if (cache != null)
            {
                head.Append("Cache-Control: ").Append(cache).Append("\r\n");
            }

            // The same origin value goes on every response, including errors.
            if (_allowOrigin.Length > 0)
            {
                head.Append("Access-Control-Allow-Origin: ").Append(_allowOrigin).Append("\r\n");
                head.Append("Access-Control-Allow-Methods: GET, HEAD, OPTIONS\r\n");
            }

            head.Append("X-Content-Type-Options: nosniff\r\n");
            head.Append("Server: ValheimPlayerCards\r\n");
            head.Append("Connection: close\r\n\r\n");

            byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            // HEAD and empty bodies send only the header block.
            if (!headOnly && body.Length > 0)
            {
                stream.Write(body, 0, body.Length);
            }

            stream.Flush();
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 503: return "Service Unavailable";
                // Only reached for a status missing from the cases above.
                default: return "Error";
            }
        }
    }
}

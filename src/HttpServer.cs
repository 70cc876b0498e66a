/*
 * Serves a small HTTP/1.1 JSON interface over a raw TcpListener and passes each request to the
 * operations of a GmpBridge. Start binds the listener and starts a background accept thread.
 * ListenLoop hands each accepted connection to the thread pool. There, ServeClient reads one
 * request with ReadHttpRequest, splits it with ParseHttp, checks the Origin header against the
 * configured list, dispatches through Route, and answers exactly once through WriteRaw before the
 * connection closes. The volatile _running flag is shared by Stop and the accept thread and is
 * what ends the loop. Errors inside Route become JSON error bodies, while other failures on a
 * connection are only appended to agent-http.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RenroTra
{
    /// <summary>
    /// Holds one listener and one accept thread per instance; requests are served only between
    /// Start and Stop, one request per connection.
    /// </summary>
    internal sealed class HttpServer
    {
        /// <summary>
        /// Supplies ListenHost, ListenPort and AllowedOrigins; AllowedOrigins is read from it again
        /// on every origin check.
        /// </summary>
        private readonly AgentConfig _cfg;
        /// <summary>
        /// Every route forwards to this one bridge, and thread-pool workers may call into it for
        /// several connections at the same time.
        /// </summary>
        private readonly GmpBridge _bridge;
        private TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while ListenLoop reads it on the
        /// accept thread.
        /// </summary>
        private volatile bool _running;

        public HttpServer(AgentConfig cfg, GmpBridge bridge)
        {
            _cfg = cfg;
            _bridge = bridge;
        }

        public void Start()
        {
            IPAddress addr = IPAddress.Loopback;
            if (!string.IsNullOrWhiteSpace(_cfg.ListenHost) &&
                !string.Equals(_cfg.ListenHost, "127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_cfg.ListenHost, "localhost", StringComparison.OrdinalIgnoreCase) &&
                !IPAddress.TryParse(_cfg.ListenHost, out addr))
                addr = IPAddress.Loopback;

            _listener = new TcpListener(addr, _cfg.ListenPort);
            _listener.Start();
            _running = true;
            // As a background thread it does not keep the process alive once the foreground
            // threads end.
            _thread = new Thread(ListenLoop) { IsBackground = true, Name = "ZalsaTecGmp3Http" };
            _thread.Start();
            // WriteAllText replaces the log at each start, while connection errors are appended
            // later; any logging failure is swallowed so that it cannot stop a server that is
            // already listening.
            try
            {
                string logDir = GmpBridge.WritableDataDir();
                Directory.CreateDirectory(logDir);
                File.WriteAllText(
                    Path.Combine(logDir, "agent-http.log"),
                    DateTime.Now.ToString("s") + " listen " + (addr == null ? "" : addr.ToString()) + ":" + _cfg.ListenPort + Environment.NewLine);
            }
            catch { }
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops, so that the exception AcceptTcpClient
            // then throws is seen by ListenLoop as a shutdown and not as an error to retry.
            _running = false;
            if (_listener != null)
            {
                try { _listener.Stop(); } catch { }
            }
        }

        private void ListenLoop()
        {
            // Runs on the accept thread until Stop clears _running.
            while (_running)
            {
                TcpClient client = null;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch
                {
                    // Accept failures while still running are skipped and accepting resumes at
                    // once.
                    if (!_running) break;
                    continue;
                }

                // client is declared inside the loop, so each queued lambda captures its own
                // connection; the loop returns to accepting without waiting for the request to
                // finish.
                ThreadPool.QueueUserWorkItem(_ => ServeClient(client));
            }
        }

        private void ServeClient(TcpClient client)
        {
            try
            {
                // Both usings dispose the stream and the client on every return path, which
                // matches the "Connection: close" that WriteRaw sends.
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    // 300000 ms is five minutes per blocking read or write; ReadHttpRequest adds
                    // its own eight-second overall deadline.
                    stream.ReadTimeout = 300000;
                    stream.WriteTimeout = 300000;
                    string raw = ReadHttpRequest(stream);
                    // A connection that sent nothing in time is closed without any response.
                    if (string.IsNullOrEmpty(raw)) return;

                    string method, path, body;
                    ParseHttp(raw, out method, out path, out body);

                    // Tarayici istegi (Origin basligi) yalniz config.json allowed_origins listesindeki kaynaklardan kabul edilir.
                    string origin = HeaderValue(raw, "Origin");
                    // A request without an Origin header, such as one from a non-browser client,
                    // skips this check. The check runs before the OPTIONS branch, so a preflight
                    // from an unlisted origin also gets 403. That reply carries no CORS headers,
                    // because null is passed as the allowed origin.
                    if (origin != null && !OriginIzinli(origin))
                    {
                        WriteRaw(stream, 403, "application/json; charset=utf-8",
                            JsonUtil.Serialize(new Dictionary<string, object> { { "ok", false }, { "message", "origin izinli degil: " + origin } }), null);
                        return;
                    }

                    // A preflight gets an empty 204 that echoes the request's origin in the CORS
                    // headers written by WriteRaw.
                    if (method == "OPTIONS")
                    {
                        WriteRaw(stream, 204, "text/plain", "", origin);
                        return;
                    }

                    int status = 200;
                    // Route can set status to 404 or 500; the result object is always serialized
                    // as JSON, including on errors.
                    object result = Route(method, path, body, out status);
                    string json = JsonUtil.Serialize(result);
                    WriteRaw(stream, status, "application/json; charset=utf-8", json, origin);
                }
            }
            catch (Exception ex)
            {
                // Failures outside Route, such as socket or serialization errors, are only logged;
                // the client gets no response.
                try
                {
                    string logDir = GmpBridge.WritableDataDir();
                    File.AppendAllText(Path.Combine(logDir, "agent-http.log"),
                        DateTime.Now.ToString("s") + " ERR " + ex.Message + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>
        /// Matches the exact method and a path already normalized by ParseHttp, so "/gmp3/pay/?x=1"
        /// reaches the "/gmp3/pay" branch. Any exception from the bridge or from JSON parsing
        /// inside a branch becomes a 500 with the exception message, so no exception leaves this
        /// method.
        /// </summary>
        private object Route(string method, string path, string body, out int status)
        {
            status = 200;
            try
            {
                // Both "/" and "/health" reach the health check; ParseHttp turns an empty or
                // slash-only path into "/".
                if (method == "GET" && (path == "/" || path == "/health"))
                    return _bridge.Health();

                if (method == "GET" && path == "/gmp3/discover")
                    return _bridge.Discover().ToDict();

                if (method == "POST" && path == "/gmp3/echo")
                    return _bridge.Echo().ToDict();

                if (method == "POST" && path == "/gmp3/pairing")
                    return _bridge.Pairing().ToDict();

                if (method == "GET" && path == "/gmp3/config")
                    return _bridge.GetConnection().ToDict();

                if (method == "POST" && path == "/gmp3/config")
                {
                    // POST bodies are parsed as a JSON object map before being handed to the
                    // bridge.
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    return _bridge.ApplyConnection(map).ToDict();
                }

                if (method == "POST" && path == "/gmp3/pay")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult pr = _bridge.Pay(map);
                    Dictionary<string, object> dict = pr.ToDict();
                    // These branches write "ok" from the result and, on failure, copy its message
                    // to "error", overwriting any keys ToDict produced with those names.
                    dict["ok"] = pr.Ok;
                    if (!pr.Ok) dict["error"] = pr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/pay-cancel")
                {
                    BridgeResult pr = _bridge.PayCancel();
                    Dictionary<string, object> dict = pr.ToDict();
                    dict["ok"] = pr.Ok;
                    if (!pr.Ok) dict["error"] = pr.Message;
                    return dict;
                }

                if (method == "GET" && path == "/gmp3/handle-durum")
                {
                    BridgeResult hr = _bridge.HandleDurum();
                    Dictionary<string, object> dict = hr.ToDict();
                    dict["ok"] = hr.Ok;
                    if (!hr.Ok) dict["error"] = hr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/handle-recovery")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult hr = _bridge.HandleRecovery(map);
                    Dictionary<string, object> dict = hr.ToDict();
                    dict["ok"] = hr.Ok;
                    if (!hr.Ok) dict["error"] = hr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/void")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult vr = _bridge.Refund(map);
                    Dictionary<string, object> dict = vr.ToDict();
                    dict["ok"] = vr.Ok;
                    if (!vr.Ok) dict["error"] = vr.Message;
                    return dict;
                }

                if (method == "GET" && path == "/gmp3/kdv")
                    return _bridge.KdvDurum().ToDict();

                if (method == "GET" && path == "/gmp3/yemek-vas")
                {
                    BridgeResult yv = _bridge.YemekVasListele();
                    Dictionary<string, object> dict = yv.ToDict();
                    dict["ok"] = yv.Ok;
                    if (!yv.Ok) dict["error"] = yv.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/departman-senkron")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult dr = _bridge.DepartmanSenkron(map);
                    Dictionary<string, object> dict = dr.ToDict();
                    dict["ok"] = dr.Ok;
                    if (!dr.Ok) dict["error"] = dr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/void-open")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult vr = _bridge.VoidOpenTicket(map);
                    Dictionary<string, object> dict = vr.ToDict();
                    dict["ok"] = vr.Ok;
                    if (!vr.Ok) dict["error"] = vr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/void-sale")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult vr = _bridge.VoidCompletedSale(map);
                    Dictionary<string, object> dict = vr.ToDict();
                    dict["ok"] = vr.Ok;
                    if (!vr.Ok) dict["error"] = vr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/void-payment")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult vr = _bridge.VoidPayment(map);
                    Dictionary<string, object> dict = vr.ToDict();
                    dict["ok"] = vr.Ok;
                    if (!vr.Ok) dict["error"] = vr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/ticket-start")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult tr = _bridge.TicketStart(map);
                    Dictionary<string, object> dict = tr.ToDict();
                    dict["ok"] = tr.Ok;
                    if (!tr.Ok) dict["error"] = tr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/item-sale")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult sr = _bridge.ItemSaleIncremental(map);
                    Dictionary<string, object> dict = sr.ToDict();
                    dict["ok"] = sr.Ok;
                    if (!sr.Ok) dict["error"] = sr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/void-item")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult vr = _bridge.VoidItemLine(map);
                    Dictionary<string, object> dict = vr.ToDict();
                    dict["ok"] = vr.Ok;
                    if (!vr.Ok) dict["error"] = vr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/report-z")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult rr = _bridge.ReportZ(map);
                    Dictionary<string, object> dict = rr.ToDict();
                    dict["ok"] = rr.Ok;
                    if (!rr.Ok) dict["error"] = rr.Message;
                    return dict;
                }

                if (method == "POST" && path == "/gmp3/report-x")
                {
                    Dictionary<string, object> map = JsonUtil.DeserializeMap(body);
                    BridgeResult rr = _bridge.ReportX(map);
                    Dictionary<string, object> dict = rr.ToDict();
                    dict["ok"] = rr.Ok;
                    if (!rr.Ok) dict["error"] = rr.Message;
                    return dict;
                }

                // Reached only when no branch matched; the reply lists the supported method and
                // path pairs for the caller.
                status = 404;
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "message", "route yok: " + method + " " + path },
                    { "routes", new[]
                        {
                            "GET /health",
                            "GET /gmp3/discover",
                            "GET /gmp3/config",
                            "GET /gmp3/kdv",
                            "GET /gmp3/yemek-vas",
                            "GET /gmp3/handle-durum",
                            "POST /gmp3/echo",
                            "POST /gmp3/pairing",
                            "POST /gmp3/config",
                            "POST /gmp3/pay",
                            "POST /gmp3/pay-cancel",
                            "POST /gmp3/handle-recovery",
                            "POST /gmp3/void",
                            "POST /gmp3/void-open",
                            "POST /gmp3/void-sale",
                            "POST /gmp3/void-payment",
                            "POST /gmp3/ticket-start",
                            "POST /gmp3/item-sale",
                            "POST /gmp3/void-item",
                            "POST /gmp3/departman-senkron",
                            "POST /gmp3/report-z",
                            "POST /gmp3/report-x"
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                // Only the message of the exception reaches the client; the stack trace is not
                // included.
                status = 500;
                return new Dictionary<string, object> { { "ok", false }, { "message", ex.Message } };
            }
        }

        /// <summary>
        /// Returns the index where the blank line after the headers begins. For "GET /
        /// HTTP/1.1\r\n\r\n" it returns 14, the position of the first "\r" of the final CRLF pair.
        /// It returns -1 while the header block is still incomplete.
        /// </summary>
        private static int IndexOfHeaderEnd(byte[] data)
        {
            for (int i = 0; i + 3 < data.Length; i++)
            {
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                    return i;
            }
            // This fallback runs only when no CRLF pair was found, for clients that end lines with
            // a bare "\n".
            for (int i = 0; i + 1 < data.Length; i++)
            {
                if (data[i] == '\n' && data[i + 1] == '\n')
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Gives the length of the separator at headerEnd: 4 for "\r\n\r\n", or 2 for the "\n\n"
        /// form found by the fallback, so that body offsets start after it.
        /// </summary>
        private static int HeaderEndSkip(byte[] data, int headerEnd)
        {
            if (headerEnd >= 0
                && headerEnd + 3 < data.Length
                && data[headerEnd] == '\r'
                && data[headerEnd + 1] == '\n'
                && data[headerEnd + 2] == '\r'
                && data[headerEnd + 3] == '\n')
                return 4;
            return 2;
        }

        /// <summary>
        /// Reads from the stream until it holds the headers plus Content-Length body bytes, the
        /// peer closes, a read fails, eight seconds pass, or more than 8 MiB has arrived. It
        /// returns everything received as UTF-8 text, possibly partial or empty.
        /// </summary>
        private static string ReadHttpRequest(NetworkStream stream)
        {
            using (MemoryStream buf = new MemoryStream())
            {
                byte[] tmp = new byte[8192];
                int headerEnd = -1;
                int contentLength = 0;
                int headerSkip = 4;
                // The deadline is measured in UTC so that a local clock change during the read
                // does not shift it.
                DateTime deadline = DateTime.UtcNow.AddSeconds(8);

                while (DateTime.UtcNow < deadline)
                {
                    // Until the first byte arrives, DataAvailable is polled every 15 ms rather
                    // than blocking in Read.
                    if (!stream.DataAvailable && buf.Length == 0)
                    {
                        Thread.Sleep(15);
                        continue;
                    }
                    // With the headers complete and nothing waiting, the request is finished once
                    // enough body bytes are buffered; otherwise the loop waits for more.
                    if (!stream.DataAvailable && headerEnd >= 0)
                    {
                        long bodyGot = buf.Length - (headerEnd + headerSkip);
                        if (bodyGot >= contentLength) break;
                        Thread.Sleep(15);
                        continue;
                    }

                    int r = 0;
                    try { r = stream.Read(tmp, 0, tmp.Length); }
                    catch { break; }
                    // A zero-byte read means the peer closed its side, so whatever is buffered is
                    // returned.
                    if (r <= 0) break;
                    buf.Write(tmp, 0, r);

                    // The whole buffer is rescanned after each read, because the header separator
                    // may be split across two reads.
                    byte[] all = buf.ToArray();
                    if (headerEnd < 0)
                    {
                        headerEnd = IndexOfHeaderEnd(all);
                        if (headerEnd >= 0)
                        {
                            headerSkip = HeaderEndSkip(all, headerEnd);
                            string headers = Encoding.ASCII.GetString(all, 0, headerEnd);
                            contentLength = ParseContentLength(headers);
                            // Example: if the headers end at 100 with a 4-byte separator and
                            // Content-Length is 20, the buffer is complete at 124 bytes. A request
                            // without a body is done as soon as its headers are.
                            if (all.Length - (headerEnd + headerSkip) >= contentLength) break;
                        }
                    }
                    else if (all.Length - (headerEnd + headerSkip) >= contentLength)
                        break;

                    // Stops after 8 MiB even when the declared body is longer.
                    if (buf.Length > 8 * 1024 * 1024) break;
                }

                return Encoding.UTF8.GetString(buf.ToArray());
            }
        }

        /// <summary>
        /// Splits AllowedOrigins on commas, trims each entry, and compares it case-insensitively
        /// with the whole origin string. A null or empty setting matches nothing, so every request
        /// with an Origin header is then refused.
        /// </summary>
        private bool OriginIzinli(string origin)
        {
            foreach (string o in (_cfg.AllowedOrigins ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(o.Trim(), origin, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Scans lines up to the first empty line, which ends the header block, and returns the
        /// trimmed value of the first line that starts with the name and a colon, ignoring case. It
        /// returns null when no such header appears.
        /// </summary>
        private static string HeaderValue(string raw, string name)
        {
            using (StringReader reader = new StringReader(raw))
            {
                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                        return line.Substring(name.Length + 1).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first positive, parseable Content-Length value, or 0 when the header is
        /// missing, zero, negative or malformed, which ReadHttpRequest treats as a request with no
        /// body.
        /// </summary>
        private static int ParseContentLength(string headers)
        {
            using (StringReader reader = new StringReader(headers))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        int n;
                        // 15 is the length of "Content-Length:", so the value starts just after
                        // the colon.
                        if (int.TryParse(line.Substring(15).Trim(), out n) && n > 0)
                            return n;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Splits the request at the first CRLF blank line into head and body and takes the method
        /// and path from the request line. Example: "post /gmp3/pay/?a=1 HTTP/1.1" yields method
        /// "POST" and path "/gmp3/pay". A request line with fewer than two space-separated parts
        /// leaves the defaults GET and "/".
        /// </summary>
        private static void ParseHttp(string raw, out string method, out string path, out string body)
        {
            method = "GET";
            path = "/";
            body = "";
            int headerEnd = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = headerEnd >= 0 ? raw.Substring(0, headerEnd) : raw;
            body = headerEnd >= 0 ? raw.Substring(headerEnd + 4) : "";
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return;
            string[] parts = lines[0].Split(' ');
            if (parts.Length >= 2)
            {
                // The method is upper-cased so that Route's exact comparisons match regardless of
                // the client's casing.
                method = (parts[0] ?? "GET").ToUpperInvariant();
                path = parts[1] ?? "/";
                int q = path.IndexOf('?');
                if (q >= 0) path = path.Substring(0, q);
                // The query string is dropped first and trailing slashes second, and an emptied
                // path becomes "/" so that the root still routes to health.
                path = path.TrimEnd('/');
                if (path == "") path = "/";
            }
        }

        /// <summary>
        /// Writes the whole response in one go: ASCII status line and headers, then the UTF-8 body.
        /// </summary>
        private static void WriteRaw(NetworkStream stream, int status, string contentType, string body, string allowOrigin)
        {
            // Content-Length must count UTF-8 bytes, not characters, because Turkish letters in
            // messages take two bytes each.
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            // Only 200, 204 and 404 get their standard reason phrase; 403, 500 and any other code
            // are labelled "Error".
            string phrase = status == 200 ? "OK" : status == 204 ? "No Content" : status == 404 ? "Not Found" : "Error";
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(phrase).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(bytes.Length).Append("\r\n");
            // CORS headers are sent only when an allowed origin is passed in; the value echoes the
            // request's origin instead of a wildcard.
            if (allowOrigin != null)
            {
                sb.Append("Access-Control-Allow-Origin: ").Append(allowOrigin).Append("\r\n");
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                sb.Append("Access-Control-Allow-Headers: Content-Type, Authorization\r\n");
            }
            // The server closes the connection after one response, and this header tells the
            // client not to reuse it.
            sb.Append("Connection: close\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            if (bytes.Length > 0) stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}

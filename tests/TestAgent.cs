using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The register stand-in is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroTra.Tests
{
    /// <summary>
    /// The agent joined as Program.Main joins it (config.json, GmpBridge, TryInit, HttpServer), on a free
    /// loopback port, with its data dir (POSIX_LOG_DIR) in a temp folder. One per test run.
    /// </summary>
    public sealed class TestAgent : IDisposable
    {
        internal readonly string DataDir;
        internal readonly AgentConfig Config;
        private readonly GmpBridge _bridge;
        private readonly HttpServer _server;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public TestAgent()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "gmp3-agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            // Set before the config and bridge are built, so the agent writes its data into this
            // temp folder.
            Environment.SetEnvironmentVariable("POSIX_LOG_DIR", DataDir);
            string configPath = Path.Combine(DataDir, "config.json");
            File.WriteAllText(configPath, "{\"listen_port\": " + FreePort() + ", \"device_serial\": \"TEST-POS-1\"}");
            Config = AgentConfig.Load(configPath);
            _bridge = new GmpBridge(Config);
            string initError;
            _bridge.TryInit(out initError);
            _server = new HttpServer(Config, _bridge);
            _server.Start();
            // POST bodies go out with the headers instead of waiting for a 100 Continue reply.
            _http.DefaultRequestHeaders.ExpectContinue = false;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so the agent's server
            // can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Sends a request (from a browser page when origin is given); the JSON answer, with the HTTP status under "_status".</summary>
        internal Dictionary<string, object> Call(string method, string path, object body = null, string origin = null)
        {
            HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + Config.ListenPort + path);
            if (origin != null)
                req.Headers.Add("Origin", origin);
            if (body != null)
                req.Content = new StringContent(JsonUtil.Serialize(body), Encoding.UTF8, "application/json");
            using (HttpResponseMessage resp = _http.SendAsync(req).Result)
            {
                // The answer must be a JSON object; a body key named "_status" is overwritten by
                // the HTTP status.
                Dictionary<string, object> map = JsonUtil.DeserializeMap(resp.Content.ReadAsStringAsync().Result);
                map["_status"] = (int)resp.StatusCode;
                return map;
            }
        }

        internal Dictionary<string, object> Get(string path)
        {
            return Call("GET", path);
        }

        internal Dictionary<string, object> Post(string path, object body = null)
        {
            // A missing body is sent as an empty JSON object, so every POST carries a body.
            return Call("POST", path, body ?? new { });
        }

        /// <summary>Whether the register holds an open ticket (handle-durum).</summary>
        internal bool HasOpenTicket()
        {
            // Throws if "has_open" is missing or not a boolean.
            return (bool)Get("/gmp3/handle-durum")["has_open"];
        }

        internal bool WaitNoOpenTicket()
        {
            // Polls up to 50 times, 100 ms apart: about 5 seconds plus request time.
            for (int i = 0; i < 50; i++)
            {
                if (!HasOpenTicket()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            // The server stops before the bridge is disposed, so no request reaches a disposed
            // bridge.
            _server.Stop();
            _bridge.Dispose();
            _http.Dispose();
        }
    }

    /// <summary>Runs a class's tests in the order of their names: the register's state carries from one to the next.</summary>
    public sealed class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Ordinal order: "Test10" sorts before "Test2", and upper case before lower case.
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}

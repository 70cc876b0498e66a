/*
 * Runs a tray-resident local agent: Main loads settings from config.json beside the executable,
 * builds a GmpBridge from them, and hands both to an HttpServer. Startup continues whether or not
 * the bridge initialises, and the process exits early only if the HTTP listener fails to start.
 * AgentTrayForm then runs as a hidden form whose tray menu calls the bridge directly for echo and
 * pairing tests. When the form closes, the server is stopped before the bridge is disposed.
 * AgentConfig starts from built-in defaults and overrides only the keys that are present and
 * usable in the JSON.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RenroTra
{
    internal static class Program
    {
        public const string Version = "1.1.79";

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Setting the working directory to the executable folder makes relative paths resolved
            // against the current directory, such as the default GmpXmlPath, independent of where
            // the process was launched from.
            Directory.SetCurrentDirectory(baseDir);

            AgentConfig cfg = AgentConfig.Load(Path.Combine(baseDir, "config.json"));
            GmpBridge bridge = new GmpBridge(cfg);
            string initError;
            // The init error text is discarded here, so a failed init does not stop startup; the
            // double-click dialog later reports readiness through IsReady.
            bridge.TryInit(out initError);
            HttpServer server = new HttpServer(cfg, bridge);

            try
            {
                server.Start();
            }
            catch (Exception ex)
            {
                // If the listener cannot start, the bridge is disposed and Main returns without
                // creating the tray, so the agent never runs without its HTTP endpoint.
                MessageBox.Show("HTTP dinleyici acilamadi (port " + cfg.ListenPort + "):\n" + ex.Message,
                    "ZalsaTec GMP3 Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                bridge.Dispose();
                return;
            }

            // Application.Run blocks until the tray form closes. Only after that are the server
            // and bridge shut down, and in this order, so the server stops before the bridge it
            // calls is disposed.
            Application.Run(new AgentTrayForm(cfg, bridge, server));

            server.Stop();
            bridge.Dispose();
        }
    }

    /// <summary>
    /// Invisible form that exists only to own the tray icon and its menu, and to keep the message
    /// loop alive until Close is called from the menu.
    /// </summary>
    internal sealed class AgentTrayForm : Form
    {
        private readonly NotifyIcon _tray;
        private readonly AgentConfig _cfg;
        private readonly GmpBridge _bridge;
        private readonly HttpServer _server;

        public AgentTrayForm(AgentConfig cfg, GmpBridge bridge, HttpServer server)
        {
            _cfg = cfg;
            _bridge = bridge;
            _server = server;
            // The form is made hidden and minimised before it is first shown, and OnLoad hides it
            // again, so no window appears at startup.
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Visible = false;
            Text = "ZalsaTec GMP3 Agent";

            _tray = new NotifyIcon
            {
                Visible = true,
                Text = "ZalsaTec GMP3 Agent :" + cfg.ListenPort,
                Icon = SystemIcons.Application
            };

            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("Health: http://127.0.0.1:" + cfg.ListenPort + "/health", null, delegate
            {
                // A failure to launch a browser is swallowed so that a menu click cannot crash the
                // agent.
                try { Process.Start("http://127.0.0.1:" + cfg.ListenPort + "/health"); }
                catch { }
            });
            m.Items.Add("Echo test", null, delegate
            {
                // The bridge call runs synchronously on the UI thread, so the tray menu is
                // unresponsive until Echo returns.
                BridgeResult r = _bridge.Echo();
                MessageBox.Show(JsonUtil.Serialize(r), "Echo",
                    MessageBoxButtons.OK, r.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            });
            m.Items.Add("Pairing", null, delegate
            {
                BridgeResult r = _bridge.Pairing();
                MessageBox.Show(JsonUtil.Serialize(r), "Pairing",
                    MessageBoxButtons.OK, r.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Cikis", null, delegate { Close(); });

            _tray.ContextMenuStrip = m;
            _tray.DoubleClick += delegate
            {
                MessageBox.Show(
                    "ZalsaTec GMP3 Agent v" + Program.Version + "\n" +
                    "Dinleme: http://" + _cfg.ListenHost + ":" + _cfg.ListenPort + "\n" +
                    "GMP.XML: " + _bridge.XmlPath + "\n" +
                    "Init: " + (_bridge.IsReady ? "OK" : "HAZIR DEGIL"),
                    "ZalsaTec GMP3 Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            FormClosing += delegate
            {
                // The icon is hidden and disposed explicitly so it is removed from the
                // notification area when the form closes, instead of lingering there after the
                // process ends.
                _tray.Visible = false;
                _tray.Dispose();
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Hide();
        }
    }

    internal sealed class AgentConfig
    {
        public string ListenHost { get; set; }
        public int ListenPort { get; set; }

        public string GmpXmlPath { get; set; }

        public string InterfaceId { get; set; }
        public string DeviceBrand { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceSerial { get; set; }
        public string EcrSerial { get; set; }
        public int DeptIndex { get; set; }
        public int PaymentTimeoutMs { get; set; }
        public int EchoTimeoutMs { get; set; }
        public string AllowedOrigins { get; set; }

        public static AgentConfig Defaults()
        {
            return new AgentConfig
            {
                ListenHost = "127.0.0.1",
                ListenPort = 17999,
                GmpXmlPath = "GMP.XML",
                InterfaceId = "ZALSATEC_GMP3",
                DeviceBrand = "ZalsaTec",
                DeviceModel = "POSIX-POS",
                DeviceSerial = OtomatikSeriUret(),
                EcrSerial = "",
                DeptIndex = 1,
                PaymentTimeoutMs = 180000,
                EchoTimeoutMs = 10000,
                AllowedOrigins = ""
            };
        }

        /// <summary>
        /// Makineye ozgu kalici bir seri uretir:
        /// "ZalsaTec-" + SHA256(MachineName|UserName|ZalsaTec)'tan 10 hex karakter.
        /// Ayni makinede ayni kullanici icin her zaman ayni deger cikar.
        /// </summary>
        public static string OtomatikSeriUret()
        {
            // The inputs are joined with separators, so the hash depends on both the machine name
            // and the user name.
            string raw = Environment.MachineName + "|" + Environment.UserName + "|ZalsaTec";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder("ZalsaTec-");
                // Each of the first five hash bytes is written as two uppercase hex digits, so a
                // byte of 10 becomes "0A".
                for (int i = 0; i < 5; i++) sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }

        public static AgentConfig Load(string path)
        {
            // Defaults are built first, so a missing file, unreadable JSON or a top-level value
            // that is not an object all return the full default set.
            AgentConfig cfg = Defaults();
            if (!File.Exists(path)) return cfg;

            System.Collections.Generic.Dictionary<string, object> root;
            try
            {
                string json = File.ReadAllText(path);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The "as" cast yields null for a JSON array or scalar, and the following check
                // turns that case into defaults too.
                root = ser.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
            }
            catch { return cfg; }
            if (root == null) return cfg;

            cfg.ListenHost = ReadStr(root, "listen_host", cfg.ListenHost);
            cfg.ListenPort = ReadInt(root, "listen_port", cfg.ListenPort);

            cfg.GmpXmlPath = ReadStr(root, "gmp_xml_path", cfg.GmpXmlPath);

            cfg.InterfaceId = ReadStr(root, "interface_id", cfg.InterfaceId);
            cfg.DeviceBrand = ReadStr(root, "device_brand", cfg.DeviceBrand);
            cfg.DeviceModel = ReadStr(root, "device_model", cfg.DeviceModel);
            cfg.DeviceSerial = ReadStr(root, "device_serial", cfg.DeviceSerial);
            cfg.EcrSerial = ReadStr(root, "ecr_serial", cfg.EcrSerial);

            cfg.DeptIndex = ReadInt(root, "dept_index", cfg.DeptIndex);
            cfg.PaymentTimeoutMs = ReadInt(root, "payment_timeout_ms", cfg.PaymentTimeoutMs);
            cfg.EchoTimeoutMs = ReadInt(root, "echo_timeout_ms", cfg.EchoTimeoutMs);
            cfg.AllowedOrigins = ReadStr(root, "allowed_origins", cfg.AllowedOrigins);

            // Out-of-range values are corrected after reading. For example, a listen_port of 70000
            // or 0 becomes 17999, and a dept_index of 0 becomes 1. The timeouts are not
            // range-checked.
            if (cfg.ListenPort <= 0 || cfg.ListenPort > 65535) cfg.ListenPort = 17999;
            if (cfg.DeptIndex < 1) cfg.DeptIndex = 1;

            return cfg;
        }

        private static string ReadStr(System.Collections.Generic.Dictionary<string, object> m, string key, string def)
        {
            object v;
            if (!m.TryGetValue(key, out v) || v == null) return def;
            string s = Convert.ToString(v);
            // Non-string JSON values are accepted through their string form. Blank or
            // whitespace-only values keep the default, and other values are trimmed.
            return !string.IsNullOrWhiteSpace(s) ? s.Trim() : def;
        }

        private static int ReadInt(System.Collections.Generic.Dictionary<string, object> m, string key, int def)
        {
            object v;
            if (!m.TryGetValue(key, out v) || v == null) return def;
            int n;
            // Both 8080 and "8080" parse. Fractional, boolean or out-of-range numbers fail
            // TryParse and fall back to the default.
            return int.TryParse(Convert.ToString(v), out n) ? n : def;
        }
    }
}

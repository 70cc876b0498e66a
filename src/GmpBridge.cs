/*
 * Connects the agent to a fiscal device driver DLL through an interface handle, which the DLL
 * builds from a GMP.XML file kept in a writable data directory. TryInit and ApplyConnection both
 * run under _lock. Each writes or repairs the XML and points the DLL at it. It then asks the DLL
 * for its existing handles and falls back to creating an interface when none is listed. The two
 * share _hInt, _ready, _xmlPath and _lastConnKey. The writable directory is chosen as: an
 * environment override first, then logs folders relative to the base directory, then local
 * application data. A small flat JSON file holds UI settings, and GetConnection and Health report
 * the resulting state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GmpSampleSim;

namespace RenroTra
{
    internal sealed partial class GmpBridge : IDisposable
    {
        /// <summary>
        /// Serializes every handle and XML change; TryInit, ApplyConnection and GetConnection take
        /// it, while Health reads fields without it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Both WriteGmpXml and ResolveXmlPathForUse overwrite GmpXmlPath, and a successful
        /// interface creation overwrites InterfaceId, so later reads see the writable path and the
        /// id actually in use.
        /// </summary>
        private readonly AgentConfig _cfg;
        private byte[] _uniqueId = new byte[24];
        /// <summary>
        /// Handle returned by the DLL; 0 means none, and TryUpdateInterfaceEndpointUnlocked refuses
        /// to run while it is 0.
        /// </summary>
        private uint _hInt;
        private string _xmlPath = "";
        /// <summary>
        /// Set only after a nonzero handle has been picked or created; TryInitUnlocked clears it
        /// before doing anything else.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Reported by Health and GetConnection until TryInit runs; it is emptied after every
        /// successful init or connection.
        /// </summary>
        private string _lastInitError = "init yok";
        /// <summary>
        /// Endpoint key of the last successful ApplyConnection, shaped "tcp|host|port" or
        /// "usb|COMn". A matching request while ready skips all reconfiguration. TryInit clears it,
        /// so the first apply after an init always rewrites the XML.
        /// </summary>
        private string _lastConnKey = "";
        private Dictionary<int, byte> _kdvDeptHarita;
        private List<int> _allowedKdvOranlar;
        private List<int> _taxYuzdeByIndex;
        private bool _kdvCacheOk;
        private string _kdvCacheHata = "";
        private bool _lastEchoPaired;
        private bool _lastEchoKeyExpired;
        private string _hashExpire = "";
        /// <summary>
        /// Volatile because ApplyConnection checks these payment flags before taking _lock and
        /// Health reads them without it.
        /// </summary>
        private long _activeTrxBits;
        private string _cachedModelKod = "";
        private volatile bool _payInProgress;
        private volatile bool _payApplyingConnection;
        private volatile bool _payCancelRequested;
        private volatile bool _payClosedOk;
        private Dictionary<string, object> _payBodySnapshot;
        private bool _tekOdemeHizli;
        private const uint STATE_BIT_PAIRED = 1;
        private const uint STATE_BIT_KEY_EXPIRED = 2;
        private const int PRINT_TIMEOUT_MS = 180000;
        private const int BATCH_ITEM_TIMEOUT_MS = 120000;
        private const int BATCH_MSG_MAX = 12288;
        private const int PROBE_TIMEOUT_MS = 5000;
        private const byte TICKET_TYPE_VOID_SALE = 14;
        private const string GDP_BUNDLE_VERSION = "v16r52";

        /// <summary>
        /// A null config falls back to defaults, and the KDV collections start empty rather than
        /// null before any init.
        /// </summary>
        public GmpBridge(AgentConfig cfg)
        {
            _cfg = cfg ?? AgentConfig.Defaults();
            _kdvDeptHarita = new Dictionary<int, byte>();
            _allowedKdvOranlar = new List<int>();
            _taxYuzdeByIndex = new List<int>();
        }

        public bool IsReady { get { return _ready; } }
        public string XmlPath { get { return _xmlPath; } }
        public string LastInitError { get { return _lastInitError; } }

        /// <summary>
        /// Prefers a logs folder accepted by TryInstallLogsDir, otherwise a fixed folder under the
        /// user's local application data, created if missing. It is recomputed on every call, so
        /// the result can change when a logs candidate becomes writable.
        /// </summary>
        public static string WritableDataDir()
        {
            string logsInst = TryInstallLogsDir();
            if (!String.IsNullOrEmpty(logsInst)) { return logsInst; }

            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaTec",
                "gmp3");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Tries three candidates in order: the POSIX_LOG_DIR environment variable, a logs folder
        /// two levels above the base directory, and a logs folder inside it. The first one that
        /// passes the write probe wins, and the method returns null if none does.
        /// </summary>
        public static string TryInstallLogsDir()
        {
            string overrideDir = Environment.GetEnvironmentVariable("POSIX_LOG_DIR");
            string resolved;
            if (!String.IsNullOrWhiteSpace(overrideDir) && TryEnsureWritableDir(overrideDir.Trim(), out resolved)) { return resolved; }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Example: a base directory of C:\app\bin\x86\ resolves to C:\app\logs.
            if (TryEnsureWritableDir(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "logs")), out resolved)) { return resolved; }
            if (TryEnsureWritableDir(Path.GetFullPath(Path.Combine(baseDir, "logs")), out resolved)) { return resolved; }
            return null;
        }

        /// <summary>
        /// An existing directory may still be read-only, so a probe file is written and deleted to
        /// prove write access. Only access and IO failures turn into false; any other exception
        /// type propagates to the caller.
        /// </summary>
        private static bool TryEnsureWritableDir(string dir, out string resolved)
        {
            resolved = null;
            if (String.IsNullOrWhiteSpace(dir)) { return false; }
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".posix-write-probe");
                File.WriteAllText(probe, DateTime.Now.ToString("s"));
                if (!File.Exists(probe)) { return false; }
                File.Delete(probe);
                resolved = dir;
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Single location of the XML file; WriteGmpXml and ResolveXmlPathForUse both use it.
        /// </summary>
        public static string WritableXmlPath()
        {
            return Path.Combine(WritableDataDir(), "GMP.XML");
        }

        /// <summary>
        /// Copies the configured XML into the writable directory only if no writable copy exists
        /// yet, so an existing writable file is never replaced. A relative configured path is
        /// resolved against the base directory. The field and config are switched to the writable
        /// path even when neither file exists.
        /// </summary>
        private string ResolveXmlPathForUse()
        {
            string w = WritableXmlPath();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string o = _cfg.GmpXmlPath;
            if (!Path.IsPathRooted(o)) { o = Path.Combine(baseDir, o); }
            if (!File.Exists(w) && File.Exists(o)) { File.Copy(o, w, false); }
            _xmlPath = w;
            _cfg.GmpXmlPath = w;
            return w;
        }

        public bool TryInit(out string error)
        {
            lock (_lock) { return TryInitUnlocked(out error); }
        }

        /// <summary>
        /// Handle, ready flag, connection key and KDV caches are reset first, so a failed init
        /// never leaves a stale handle. The steps are to ensure the XML exists, purge port 7778 and
        /// require the DLL file. It then asks the DLL for handles under three XML path variants and
        /// finally creates an interface from the XML values.
        /// </summary>
        private bool TryInitUnlocked(out string error)
        {
            _ready = false;
            _hInt = 0;
            _lastConnKey = "";
            _kdvCacheOk = false;
            _kdvDeptHarita = new Dictionary<int, byte>();
            _allowedKdvOranlar = new List<int>();
            _taxYuzdeByIndex = new List<int>();
            _kdvCacheHata = "";
            error = "";
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Makes relative paths in this process resolve against the agent folder.
            Directory.SetCurrentDirectory(baseDir);
            string p = ResolveXmlPathForUse();
            if (!File.Exists(p))
            {
                // With no XML anywhere, a default USB file on COM5 with port 7500 is written and
                // the DLL is pointed at it.
                WriteGmpXml(false, "", 7500, "COM5");
                p = _xmlPath;
            }


            if (!File.Exists(p))
            {
                error = "GMP.XML olusturulamadi: " + p;
                _lastInitError = error;
                return false;
            }

            bool isTcp;
            string host;
            int tcpPort;
            string comPort;
            ParseXmlInterface(out isTcp, out host, out tcpPort, out comPort);

            // ApplyConnection rejects port 7778 as a known wrong value. An XML carrying it is
            // replaced by the USB default, and init returns true with _ready still false and an
            // explanatory _lastInitError, so the caller must apply a connection before use.
            if (isTcp && tcpPort == 7778)
            {
                WriteGmpXml(false, "", 7500, "COM5");
                p = _xmlPath;
                _ready = false;
                _lastInitError = "GMP.XML zehir port 7778 temizlendi; Cihaz Yonetimi ile IP ve TCP port kaydedin";
                error = "";
                return true;
            }

            string dll1 = Path.Combine(baseDir, "GmpSmartDLL.dll");
            string dll2 = Path.Combine(baseDir, "GMPSmartDLL.dll");
            // Either capitalization of the DLL file name is accepted.
            bool hasDll = File.Exists(dll1) || File.Exists(dll2);
            if (!hasDll)
            {
                error = "GmpSmartDLL.dll agent klasorunde yok.";
                _lastInitError = error;
                return false;
            }

            // First attempt points the DLL at the XML file itself; if no handle comes back, it
            // retries with the file's directory and then with the base directory.
            GmpSampleSim.GMPSmartDLL.SetXmlFilePath(p);
            uint[] hs = new uint[16];
            uint n = GmpSampleSim.GMPSmartDLL.FP3_GetInterfaceHandleList(hs, (uint)hs.Length);
            // A count of zero or a zero first slot both mean no usable handle.
            if (n == 0 || hs[0] == 0)
            {
                GmpSampleSim.GMPSmartDLL.SetXmlFilePath(Path.GetDirectoryName(p) ?? WritableDataDir());
                n = GmpSampleSim.GMPSmartDLL.FP3_GetInterfaceHandleList(hs, (uint)hs.Length);
            }

            if (n == 0 || hs[0] == 0)
            {
                GmpSampleSim.GMPSmartDLL.SetXmlFilePath(baseDir);
                n = GmpSampleSim.GMPSmartDLL.FP3_GetInterfaceHandleList(hs, (uint)hs.Length);
            }

            if (n > 0 && hs[0] != 0)
            {
                _hInt = PickInterfaceHandle(hs, n);
                _ready = true;
                _lastInitError = "";
                error = "";
                return true;
            }



            // With no listed handle, the endpoint stored in the XML decides the next step. An
            // empty TCP host returns true with _ready false, meaning the device settings still
            // have to be supplied.
            ParseXmlInterface(out isTcp, out host, out tcpPort, out comPort);
            if (isTcp && String.IsNullOrWhiteSpace(host))
            {
                _ready = false;
                _lastInitError = "GMP.XML TCP host bos; Cihaz Yonetimi / DB profili bekleniyor";
                error = "";
                return true;
            }

            string createMsg;
            // Builds an interface from the XML endpoint; on failure the error text carries the
            // create message and the parsed COM and TCP values.
            if (TryCreateInterfaceUnlocked(isTcp, host, tcpPort, comPort, out createMsg))
            {

                _ready = true;
                _lastInitError = "";
                error = "";
                return true;
            }

            error = "Interface handle alinamadi (list=0). GMP.XML / CreateInterface: " + createMsg +
                " | XML COM=" + comPort + " TCP=" + isTcp + " " + host + ":" + tcpPort;
            _lastInitError = error;
            return false;
        }

        /// <summary>
        /// Without a configured InterfaceId it returns the first handle. Otherwise it reads each of
        /// the first count handles' ids as ASCII, trims trailing NULs and spaces, and compares them
        /// case-insensitively. If a lookup fails or no id matches, it falls back to the first
        /// handle.
        /// </summary>
        private uint PickInterfaceHandle(uint[] handles, uint count)
        {
            uint first = handles[0];
            if (String.IsNullOrWhiteSpace(_cfg.InterfaceId))
            {
                return first;
            }

            for (uint i = 0; i < count; i++)
            {
                byte[] idb = new byte[64];
                if (GmpSampleSim.GMPSmartDLL.FP3_GetInterfaceID(handles[i], idb, (uint)idb.Length) == 0
                    && String.Equals(Encoding.ASCII.GetString(idb).TrimEnd('\0', ' '), _cfg.InterfaceId, StringComparison.OrdinalIgnoreCase))
                {
                    return handles[i];
                }
            }

            return first;
        }

        /// <summary>
        /// Rejects early, before waiting on the lock, while a payment runs, unless the payment
        /// itself is the caller applying the connection.
        /// </summary>
        public BridgeResult ApplyConnection(Dictionary<string, object> body)
        {
            if (_payInProgress && !_payApplyingConnection)
            {
                return Fail(0, "odeme suruyor - baglanti degistirilmedi (pay_busy)");
            }

            lock (_lock) { return ApplyConnectionUnlocked(body); }
        }

        private BridgeResult ApplyConnectionUnlocked(Dictionary<string, object> body)
        {
            // Mode is trimmed and lowercased and must be exactly "tcp" or "usb"; anything else
            // fails before touching state.
            string mod = (JsonUtil.GetString(body, "baglanti_modu", "") ?? "").Trim().ToLowerInvariant();
            string com = (JsonUtil.GetString(body, "com_port", "") ?? "").Trim();
            string host = (JsonUtil.GetString(body, "host", "") ?? "").Trim();
            int port = JsonUtil.GetInt(body, "port", 0);
            if (mod != "tcp" && mod != "usb") { return Fail(0, "baglanti_modu zorunlu: tcp veya usb"); }
            bool isTcp = mod == "tcp";
            if (isTcp)
            {
                if (String.IsNullOrWhiteSpace(host)) { return Fail(0, "TCP host zorunlu (Ethernet IP)"); }
                // A port of zero or less becomes 7500, so the range check can only fail above
                // 65535; for example, 70000 is rejected.
                if (port <= 0) { port = 7500; }
                if (port < 1 || port > 65535)
                {
                    return Fail(0, "GMP3 Ethernet TCP portu 1-65535 araliginda olmali (gelen: " + port.ToString() + ")");
                }
                if (port == 7778)
                {
                    return Fail(0, "TCP port 7778 bilinen hatali deger; cihazin GMP3 dinledigi portu girin (varsayilan 7500)");
                }
                // COM is cleared for TCP so neither the key nor the XML carries a stale serial
                // port.
                com = "";
            }
            else
            {
                // Normalizes COM input. A device prefix "\\.\com3" loses the prefix and ".\COM4"
                // loses its leading dots and backslashes. A bare "3" gains "COM". The result is
                // uppercased, giving COM3.
                com = com.Replace("\\\\.\\", "").Trim();
                if (com.StartsWith(".", StringComparison.Ordinal)) { com = com.TrimStart('.', '\\'); }
                if (String.IsNullOrWhiteSpace(com)) { return Fail(0, "USB COM port zorunlu (ornek COM3)"); }
                if (!com.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) { com = "COM" + com; }
                com = com.ToUpperInvariant();
                host = "";
                port = 0;
            }

            string key = isTcp
                ? "tcp|" + (host ?? "").Trim() + "|" + port.ToString()
                : "usb|" + (com ?? "").Trim().ToUpperInvariant();

            // Checked again now that the lock is held, since a payment may have started while this
            // call waited.
            if (_payInProgress && !_payApplyingConnection)
            {
                return Fail(0, "odeme suruyor - baglanti degistirilmedi (pay_busy)");
            }

            // A nonzero ActiveTrx means an open receipt, which also blocks switching unless the
            // payment flow is the caller.
            if (ActiveTrx() != 0 && !_payApplyingConnection)
            {
                return Fail(0, "acik fis suruyor - baglanti degistirilmedi (has_open)");
            }

            // Model is stored lowercased and only when given; the terminal serial is always
            // stored, so an empty value overwrites the previous one.
            string model = JsonUtil.GetString(body, "model", "");
            if (!String.IsNullOrWhiteSpace(model)) { SaveUiSetting("model", model.Trim().ToLowerInvariant()); }
            string term = JsonUtil.GetString(body, "terminal_serial", "");
            SaveUiSetting("terminal_serial", term.Trim());

            // Same endpoint while ready with a handle returns the current settings without
            // rewriting the XML or calling the DLL.
            if (_ready && _hInt != 0 && key.Length > 0
                && String.Equals(key, _lastConnKey, StringComparison.OrdinalIgnoreCase))
            {
                return Ok(0, "baglanti zaten aktif", new Dictionary<string, object>
                {
                    { "baglanti_modu", isTcp ? "tcp" : "usb" },
                    { "com_port", com ?? "" },
                    { "host", host ?? "" },
                    { "port", port },
                    { "model", ReadUiSetting("model") },
                    { "terminal_serial", ReadUiSetting("terminal_serial") },
                    { "interface_handle", _hInt },
                    { "interface_id", String.IsNullOrWhiteSpace(_cfg.InterfaceId) ? "ZALSATEC_GMP3" : _cfg.InterfaceId },
                    { "xml", _xmlPath },
                    { "reused", true },
                });
            }

            // Otherwise the XML is rewritten and the DLL pointed at it before handles are listed;
            // a failing log append is ignored.
            WriteGmpXml(isTcp, host, port, com);
            try
            {
                string ld = GmpBridge.WritableDataDir();
                Directory.CreateDirectory(ld);
                File.AppendAllText(Path.Combine(ld, "agent-http.log"), DateTime.Now.ToString("s") + " ApplyConnection host=" + host + " port=" + port.ToString() + " mod=" + (isTcp ? "tcp" : "usb") + " com=" + com + Environment.NewLine);
            }
            catch { }
            // If the DLL already lists a handle, that interface's endpoint is updated in place;
            // otherwise a new interface is created below.
            uint[] hs = new uint[16];
            uint n = GmpSampleSim.GMPSmartDLL.FP3_GetInterfaceHandleList(hs, (uint)hs.Length);
            if (n > 0 && hs[0] != 0)
            {
                _hInt = PickInterfaceHandle(hs, n);
                string updMsg;
                if (!TryUpdateInterfaceEndpointUnlocked(isTcp, host, port, com, out updMsg))
                {
                    return Fail(0, "Interface guncellenemedi: " + updMsg);
                }

                _ready = true;
                _lastInitError = "";
                // The key is recorded only after success, so a failed apply runs in full again on
                // the next request.
                _lastConnKey = key;
                return Ok(0, "baglanti uygulandi", new Dictionary<string, object>
                {
                    { "baglanti_modu", isTcp ? "tcp" : "usb" },
                    { "com_port", com ?? "" },
                    { "host", host ?? "" },
                    { "port", port },
                    { "model", ReadUiSetting("model") },
                    { "terminal_serial", ReadUiSetting("terminal_serial") },
                    { "interface_handle", _hInt },
                    { "interface_id", String.IsNullOrWhiteSpace(_cfg.InterfaceId) ? "ZALSATEC_GMP3" : _cfg.InterfaceId },
                    { "xml", _xmlPath },
                    { "reused", true },
                    { "xml_bound", true },
                });
            }

            {
                string createMsg;
                // No listed handle: the interface is created or updated by id, and its failure
                // message is returned unchanged after a prefix.
                if (!TryCreateInterfaceUnlocked(isTcp, host, port, com, out createMsg))
                {
                    return Fail(0, "Baglanti uygulanamadi: " + createMsg);
                }

                _ready = true;
                _lastInitError = "";
                _lastConnKey = key;
                return Ok(0, "baglanti uygulandi", new Dictionary<string, object>
                {
                    { "baglanti_modu", isTcp ? "tcp" : "usb" },
                    { "com_port", com ?? "" },
                    { "host", host ?? "" },
                    { "port", port },
                    { "model", ReadUiSetting("model") },
                    { "terminal_serial", ReadUiSetting("terminal_serial") },
                    { "interface_handle", _hInt },
                    { "interface_id", String.IsNullOrWhiteSpace(_cfg.InterfaceId) ? "ZALSATEC_GMP3" : _cfg.InterfaceId },
                    { "xml", _xmlPath },
                    { "reused", false },
                });
            }
        }

        public BridgeResult GetConnection()
        {
            lock (_lock)
            {
                bool isTcp;
                string host;
                int tcpPort;
                string comPort;
                ParseXmlInterface(out isTcp, out host, out tcpPort, out comPort);
                string model = ReadUiSetting("model");
                string term = ReadUiSetting("terminal_serial");
                string tp = isTcp ? ((host ?? "") + ":" + tcpPort.ToString()) : (comPort ?? "");
                return Ok(0, "config ok", new Dictionary<string, object>
                {
                    { "baglanti_modu", isTcp ? "tcp" : "usb" },
                    { "com_port", comPort ?? "" },
                    { "host", host ?? "" },
                    { "port", tcpPort },
                    { "model", model ?? "" },
                    { "terminal_serial", term ?? "" },
                    { "terminal_port", tp },
                    { "xml", _xmlPath ?? "" },
                    { "ready", _ready },
                    { "interface_handle", _hInt },
                    { "init_error", _lastInitError ?? "" },
                    { "gmp_xml_kritik_ayarlar", GmpXmlKritikAyarDurumu() },
                    { "dynamic_vat", DynamicVatDurum() },
                });
            }
        }

        private static string UiSettingsPath()
        {
            return Path.Combine(WritableDataDir(), "ui-settings.json");
        }

        /// <summary>
        /// Scans instead of parsing JSON. It finds the first case-insensitive occurrence of the
        /// quoted key anywhere in the text, then the next colon and the next opening quote. For
        /// {"model":"abc"} the slice "\"abc\"" is decoded by JavaScriptSerializer into abc. A
        /// missing file, key or closing quote gives "".
        /// </summary>
        private static string ReadUiSetting(string key)
        {
            string path = UiSettingsPath();
            if (!File.Exists(path)) { return ""; }
            string t = File.ReadAllText(path);
            string needle = "\"" + key + "\"";
            int p = t.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (p < 0) { return ""; }
            int c = t.IndexOf(':', p + needle.Length);
            if (c < 0) { return ""; }
            int q1 = t.IndexOf('"', c + 1);
            if (q1 < 0) { return ""; }
            int q2 = q1 + 1;
            // A backslash skips the following character, so an escaped quote inside the value does
            // not end it.
            while (q2 < t.Length && t[q2] != '"') { q2 += t[q2] == '\\' ? 2 : 1; }
            if (q2 >= t.Length) { return ""; }
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(t.Substring(q1, q2 - q1 + 1));
        }

        /// <summary>
        /// Loads the existing file as a map, ignoring parse failures and starting empty, then sets
        /// the key. It writes all entries back as a flat object of strings. Non-string values
        /// become text via Convert.ToString, keys lose any double quotes, and values escape only
        /// backslashes and quotes.
        /// </summary>
        private void SaveUiSetting(string key, string value)
        {
            if (String.IsNullOrWhiteSpace(key)) { return; }
            string path = UiSettingsPath();
            Directory.CreateDirectory(GmpBridge.WritableDataDir());
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                try
                {
                    Dictionary<string, object> prev = JsonUtil.DeserializeMap(File.ReadAllText(path));
                    if (prev != null)
                    {
                        foreach (KeyValuePair<string, object> kv in prev)
                        {
                            map[kv.Key] = Convert.ToString(kv.Value) ?? "";
                        }
                    }
                }
                catch { }
            }
            map[key] = value ?? "";
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, string> kv in map)
            {
                if (!first) { sb.Append(','); }
                first = false;
                sb.Append('"').Append(kv.Key.Replace("\"", "")).Append("\":\"");
                sb.Append((kv.Value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""));
                sb.Append('"');
            }
            sb.Append('}');
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        private bool TryUpdateInterfaceEndpointUnlocked(bool isTcp, string host, int tcpPort, string comPort, out string error)
        {
            error = "";
            if (_hInt == 0)
            {
                error = "handle bos";
                return false;
            }

            string portName = "";
            if (!isTcp)
            {
                string com = (comPort ?? "").Replace("\\\\.\\", "").Trim();
                if (com == "")
                {
                    error = "COM bos";
                    return false;
                }
                if (!com.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) { com = "COM" + com; }
                // Example: "com3" becomes "\\.\COM3".
                portName = "\\\\.\\" + com.ToUpperInvariant();
            }
            else
            {
                if (String.IsNullOrWhiteSpace(host) || tcpPort <= 0)
                {
                    error = "TCP host/port bos";
                    return false;
                }
                portName = "\\\\.\\COM1";
            }

            // Fixed timing and serial values, the same ones WriteGmpXml puts into the XML file.
            GmpSampleSim.ST_INTERFACE_XML_DATA data = new GmpSampleSim.ST_INTERFACE_XML_DATA
            {
                RetryCounter = 3,
                IpRetryCount = 3,
                AckTimeOut = 3000,
                CommTimeOut = 90000,
                InterCharacterTimeOut = 100,
                PortName = portName,
                BaudRate = 115200,
                ByteSize = 8,
                fParity = 0,
                Parity = 0,
                StopBit = 0,
                IsTcpConnection = (byte)(isTcp ? 1 : 0),
                IP = isTcp ? host : "127.0.0.1",
                Port = isTcp ? tcpPort : 7500,
                IsTcpKeepAlive = (byte)(isTcp ? 1 : 0),
            };
            // Any nonzero return code is a failure and is rendered through ErrorText.
            uint d = GmpSampleSim.Json_GMPSmartDLL.FP3_UpdateInterfaceXmlDataByHandle(_hInt, ref data);
            if (d != 0)
            {
                error = "FP3_UpdateInterfaceXmlDataByHandle " + ErrorText(d);
                return false;
            }
            return true;
        }

        /// <summary>
        /// First tries to update an existing interface found by id. Failing that, it removes the
        /// current handle and any interface with the id, then creates one. A return code of 61495
        /// triggers recovery: list handles and update, else update by id and look up the handle,
        /// else remove and create once more. On success _hInt and _cfg.InterfaceId are set.
        /// </summary>
        private bool TryCreateInterfaceUnlocked(bool isTcp, string host, int tcpPort, string comPort, out string error)
        {
            error = "";
            // The configured id is trimmed, and the fixed default is used when it is blank.
            string id = String.IsNullOrWhiteSpace(_cfg.InterfaceId) ? "ZALSATEC_GMP3" : _cfg.InterfaceId.Trim();
            if (String.IsNullOrWhiteSpace(id)) { id = "ZALSATEC_GMP3"; }

            string portName = "";
            if (!isTcp)
            {
                string com = (comPort ?? "").Replace("\\\\.\\", "").Trim();
                if (com == "")
                {
                    error = "COM bos";
                    return false;
                }
                if (!com.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                {
                    com = "COM" + com;
                }

                portName = "\\\\.\\" + com.ToUpperInvariant();
            }
            else
            {
                if (String.IsNullOrWhiteSpace(host) || tcpPort <= 0)
                {
                    error = "TCP host/port bos";
                    return false;
                }

                portName = "\\\\.\\COM1";
            }

            GmpSampleSim.ST_INTERFACE_XML_DATA data = new GmpSampleSim.ST_INTERFACE_XML_DATA
            {
                RetryCounter = 3,
                IpRetryCount = 3,
                AckTimeOut = 3000,
                CommTimeOut = 90000,
                InterCharacterTimeOut = 100,
                PortName = portName,
                BaudRate = 115200,
                ByteSize = 8,
                fParity = 0,
                Parity = 0,
                StopBit = 0,
                IsTcpConnection = (byte)(isTcp ? 1 : 0),
                IP = isTcp ? host : "127.0.0.1",
                Port = isTcp ? tcpPort : 7500,
                IsTcpKeepAlive = (byte)(isTcp ? 1 : 0),
            };

            byte[] idBytes = Encoding.ASCII.GetBytes(id);
            uint existingHandle = 0;
            // Update in place succeeds only when the id lookup returns 0 with a nonzero handle and
            // the update itself returns 0.
            if (GmpSampleSim.GMPSmartDLL.FP3_GetInterfaceHandleByID(ref existingHandle, idBytes) == 0 && existingHandle != 0)
            {
                if (GmpSampleSim.Json_GMPSmartDLL.FP3_UpdateInterfaceXmlDataByHandle(existingHandle, ref data) == 0)
                {
                    _hInt = existingHandle;
                    _cfg.InterfaceId = id;
                    return true;
                }
            }
            // _hInt is zeroed here, so a plain create failure below leaves no handle set.
            if (_hInt != 0)
            {
                GmpSampleSim.GMPSmartDLL.FP3_RemoveInterfaceByHandle(_hInt);
                _hInt = 0;
            }
            GmpSampleSim.GMPSmartDLL.FP3_RemoveInterfaceByID(id);

            uint h = 0;
            uint rc = GmpSampleSim.Json_GMPSmartDLL.FP3_CreateInterface(ref h, id, 1, data);
            if (rc == 61495)
            {
                uint[] hs = new uint[16];
                uint n = GmpSampleSim.GMPSmartDLL.FP3_GetInterfaceHandleList(hs, (uint)hs.Length);
                if (n > 0 && hs[0] != 0)
                {
                    // A listed handle is picked and its endpoint updated; the update's message
                    // becomes the error when it fails.
                    _hInt = PickInterfaceHandle(hs, n);
                    _cfg.InterfaceId = id;
                    string upd;
                    if (TryUpdateInterfaceEndpointUnlocked(isTcp, host, tcpPort, comPort, out upd))
                    {
                        return true;
                    }

                    error = upd;
                    return false;
                }

                if (GmpSampleSim.Json_GMPSmartDLL.FP3_UpdateInterfaceXmlDataByID(id, ref data) == 0)
                {
                    uint h2 = 0;
                    if (GmpSampleSim.GMPSmartDLL.FP3_GetInterfaceHandleByID(ref h2, idBytes) == 0 && h2 != 0)
                    {
                        _hInt = h2;
                        _cfg.InterfaceId = id;
                        return true;
                    }
                }

                // Last resort: the id is removed and creation retried once, and its result falls
                // through to the check below.
                GmpSampleSim.GMPSmartDLL.FP3_RemoveInterfaceByID(id);
                h = 0;
                rc = GmpSampleSim.Json_GMPSmartDLL.FP3_CreateInterface(ref h, id, 1, data);
            }

            // Success needs both a zero return code and a nonzero handle.
            if (rc != 0 || h == 0)
            {
                error = "FP3_CreateInterface " + ErrorText(rc) + " id=" + id + " mode=" + (isTcp ? "tcp" : "usb")
                    + " endpoint=" + (isTcp ? host + ":" + tcpPort.ToString() : portName);
                return false;
            }

            _hInt = h;
            _cfg.InterfaceId = id;
            return true;
        }

        /// <summary>
        /// Rewrites the whole XML on each call without merging. A port outside 1 to 65535 becomes
        /// 7500, and USB with an empty COM uses COM5. TCP uses port name COM1 and a blank IP when
        /// the host is empty. Finally it updates _xmlPath, the config and the DLL's XML path.
        /// </summary>
        private void WriteGmpXml(bool isTcp, string host, int tcpPort, string comPort)
        {
            string com = (comPort ?? "").Replace("\\\\.\\", "").Trim();
            if (com != "" && !com.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) { com = "COM" + com; }
            string portName = isTcp
                ? "\\\\.\\COM1"
                : (com != "" ? "\\\\.\\" + com.ToUpperInvariant() : "\\\\.\\COM5");
            string ip = isTcp ? (String.IsNullOrWhiteSpace(host) ? "" : host.Trim()) : "";
            // Example: 0 or 70000 becomes 7500, while 9100 is kept.
            int port = tcpPort >= 1 && tcpPort <= 65535 ? tcpPort : 7500;
            string iface = String.IsNullOrWhiteSpace(_cfg.InterfaceId) ? "ZALSATEC_GMP3" : _cfg.InterfaceId;
            string xml =
                "<?xml version=\"1.0\" encoding=\"iso-8859-9\" ?>" + Environment.NewLine +
                "<GMP>" + Environment.NewLine +
                "\t<DLL>" + Environment.NewLine +
                "\t\t<IsCheckStructVersion>TRUE</IsCheckStructVersion>" + Environment.NewLine +
                "\t\t<LogPath>" + GmpBridge.WritableDataDir() + "</LogPath>" + Environment.NewLine +
                "\t\t<LogFileSize>5000000</LogFileSize>" + Environment.NewLine +
                "\t</DLL>" + Environment.NewLine +
                "\t<LOG>" + Environment.NewLine +
                "\t\t<LogPrintToFileOpen>TRUE</LogPrintToFileOpen>" + Environment.NewLine +
                "\t\t<LogGeneralOpen>TRUE</LogGeneralOpen>" + Environment.NewLine +
                "\t\t<LogFunctionOpen>TRUE</LogFunctionOpen>" + Environment.NewLine +
                "\t\t<LogSecurityOpen>FALSE</LogSecurityOpen>" + Environment.NewLine +
                "\t\t<LogCommOpen>TRUE</LogCommOpen>" + Environment.NewLine +
                "\t\t<LogExtDevOpen>TRUE</LogExtDevOpen>" + Environment.NewLine +
                "\t\t<LogJsonOpen>TRUE</LogJsonOpen>" + Environment.NewLine +
                "\t\t<LogJsonDataOpen>TRUE</LogJsonDataOpen>" + Environment.NewLine +
                "\t\t<LogGmp3TagsOpen>TRUE</LogGmp3TagsOpen>" + Environment.NewLine +
                "\t\t<LogThreadOpen>TRUE</LogThreadOpen>" + Environment.NewLine +
                "\t\t<LogTimeDebugOpen>TRUE</LogTimeDebugOpen>" + Environment.NewLine +
                "\t\t<LogPrintTimeOpen>TRUE</LogPrintTimeOpen>" + Environment.NewLine +
                "\t\t<LogPrintTypeOpen>TRUE</LogPrintTypeOpen>" + Environment.NewLine +
                "\t\t<LogPrintSourceFileOpen>FALSE</LogPrintSourceFileOpen>" + Environment.NewLine +
                "\t\t<LogPrintSourceLineOpen>FALSE</LogPrintSourceLineOpen>" + Environment.NewLine +
                "\t</LOG>" + Environment.NewLine +
                "\t<INTERFACE ID=\"" + iface + "\" DEFAULT=\"TRUE\">" + Environment.NewLine +
                "\t\t<RetryCounter>3</RetryCounter>" + Environment.NewLine +
                "\t\t<IpRetryCount>3</IpRetryCount>" + Environment.NewLine +
                "\t\t<AckTimeOut>3000</AckTimeOut>" + Environment.NewLine +
                "\t\t<CommTimeOut>90000</CommTimeOut>" + Environment.NewLine +
                "\t\t<InterCharacterTimeOut>100</InterCharacterTimeOut>" + Environment.NewLine +
                "\t\t<PortName>" + portName + "</PortName>" + Environment.NewLine +
                "\t\t<BaudRate>115200</BaudRate>" + Environment.NewLine +
                "\t\t<ByteSize>8</ByteSize>" + Environment.NewLine +
                "\t\t<fParity>0</fParity>" + Environment.NewLine +
                "\t\t<Parity>0</Parity>" + Environment.NewLine +
                "\t\t<StopBit>0</StopBit>" + Environment.NewLine +
                "\t\t<IsTcpConnection>" + (isTcp ? "TRUE" : "FALSE") + "</IsTcpConnection>" + Environment.NewLine +
                "\t\t<IP>" + ip + "</IP>" + Environment.NewLine +
                "\t\t<Port>" + port.ToString() + "</Port>" + Environment.NewLine +
                "\t\t<IsTcpKeepAlive>" + (isTcp ? "TRUE" : "FALSE") + "</IsTcpKeepAlive>" + Environment.NewLine +
                "\t</INTERFACE>" + Environment.NewLine +
                "</GMP>" + Environment.NewLine;
            _xmlPath = GmpBridge.WritableXmlPath();
            _cfg.GmpXmlPath = _xmlPath;
            // Written in the same ISO-8859-9 encoding the XML declaration names, so the file
            // matches its header.
            File.WriteAllText(_xmlPath, xml, Encoding.GetEncoding("iso-8859-9"));
            GmpSampleSim.GMPSmartDLL.SetXmlFilePath(_xmlPath);
        }

        /// <summary>
        /// Reads state without taking _lock, so a call during init or connection apply returns at
        /// once with whatever values are current. pay_in_progress and pay_busy carry the same flag,
        /// and has_open is true when ActiveTrx is nonzero.
        /// </summary>
        public object Health()
        {
            string dir = GmpBridge.WritableDataDir();
            string inst = TryInstallLogsDir();
            ulong trx = ActiveTrx();
            bool payBusy = _payInProgress;
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "version", Program.Version },
                { "gdp_bundle_version", GDP_BUNDLE_VERSION },
                { "dll_runtime", DllVersionDurum() },
                { "ready", _ready },
                { "listen", "http://" + _cfg.ListenHost + ":" + _cfg.ListenPort },
                { "xml", _xmlPath },
                { "xml_writable", GmpBridge.WritableXmlPath() },
                { "logs_dir", dir },
                { "logs_install_ok", !String.IsNullOrEmpty(inst) },
                { "interface_id", _cfg.InterfaceId },
                { "init_error", _lastInitError ?? "" },
                { "gmp_xml_kritik_ayarlar", GmpXmlKritikAyarDurumu() },
                { "dynamic_vat", DynamicVatDurumHealthSnapshot() },
                { "pay_in_progress", payBusy },
                { "pay_busy", payBusy },
                { "has_open", trx != 0 },
                { "active_trx", trx.ToString() },
            };
        }
    }
}

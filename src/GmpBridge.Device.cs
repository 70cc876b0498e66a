/*
 * Builds device-discovery and status reports for a payment/fiscal device bridge and runs the echo
 * and pairing exchanges with the native interface through Json_GMPSmartDLL. Discover combines
 * sorted serial ports, the connection named in the GMP.XML file and a live echo into one candidate
 * list, with the most confirmed entry first. Echo and Pairing take _lock and then delegate to the
 * *Unlocked variants, which expect the caller to hold that lock. Both refuse to talk to the device
 * while _payInProgress is set. The echo and pairing results update shared fields (_lastEchoPaired,
 * _lastEchoKeyExpired, _cachedModelKod, _hashExpire, the KDV cache), which the status dictionaries
 * and the model-based capability checks later read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using GmpSampleSim;

namespace RenroTra
{
    internal sealed partial class GmpBridge
    {
        /// <summary>
        /// Runs under _lock and always returns Ok = true, even when the echo fails; the echo
        /// outcome is carried in Code, echo_ok and the message. Each insert at index 0 pushes
        /// earlier entries down, so the final order is echo entry, then XML entry, then the sorted
        /// COM ports.
        /// </summary>
        public BridgeResult Discover()
        {
            lock (_lock)
            {
                var comPorts = new List<object>();
                var devices = new List<object>();
                string[] portNames = SerialPort.GetPortNames();
                // Sorting without regard to case makes the COM entries appear in a stable order
                // across calls, e.g. COM1, COM10, COM3 (plain string order, not numeric).
                Array.Sort(portNames, StringComparer.OrdinalIgnoreCase);
                foreach (string portName in portNames)
                {
                    comPorts.Add(new Dictionary<string, object> { { "port", portName } });
                    devices.Add(new Dictionary<string, object>
                    {
                        { "etiket", "USB / COM - " + portName },
                        { "label", "USB / COM - " + portName },
                        { "baglanti_modu", "usb" },
                        { "com_port", portName },
                        { "host", "" },
                        { "port", 0 },
                        { "model", "" },
                        { "cihaz_seri", "" },
                        { "kaynak", "com_enum" }
                    });
                }

                string host = "";
                int port = 7500;
                string comPort = "";
                bool isTcp = false;
                // Starts from TCP off and port 7500; ParseXmlInterface keeps these defaults when
                // the file or its tags are absent.
                ParseXmlInterface(out isTcp, out host, out port, out comPort);
                // A TCP entry needs a non-blank IP; when TCP is set but IP is blank, the COM
                // branch below is tried instead.
                if (isTcp && !string.IsNullOrWhiteSpace(host))
                {
                    devices.Insert(0, new Dictionary<string, object>
                    {
                        { "etiket", "GMP.XML Ethernet - " + host + ":" + port.ToString() },
                        { "label", "GMP.XML Ethernet - " + host + ":" + port.ToString() },
                        { "baglanti_modu", "tcp" },
                        { "com_port", "" },
                        { "host", host },
                        { "port", port },
                        { "model", "" },
                        { "cihaz_seri", "" },
                        { "kaynak", "gmp_xml" }
                    });
                }
                else if (!string.IsNullOrWhiteSpace(comPort))
                {
                    // Removes the Win32 device prefix, so "\\.\COM3" becomes "COM3" and can be
                    // compared with the enumerated names.
                    string xmlPortName = comPort.Replace("\\\\.\\", "").Trim();
                    bool listed = false;
                    foreach (string portName in portNames)
                    {
                        if (string.Equals(portName, xmlPortName, StringComparison.OrdinalIgnoreCase))
                        {
                            listed = true;
                            break;
                        }
                    }
                    // The XML COM port gets its own entry only when enumeration did not already
                    // list it, which avoids a duplicate of an existing COM row.
                    if (!listed)
                    {
                        devices.Insert(0, new Dictionary<string, object>
                        {
                            { "etiket", "GMP.XML COM - " + xmlPortName },
                            { "label", "GMP.XML COM - " + xmlPortName },
                            { "baglanti_modu", "usb" },
                            { "com_port", xmlPortName },
                            { "host", "" },
                            { "port", 0 },
                            { "model", "" },
                            { "cihaz_seri", "" },
                            { "kaynak", "gmp_xml" }
                        });
                    }
                }

                string xmlText = "";
                if (File.Exists(_xmlPath))
                {
                    xmlText = File.ReadAllText(_xmlPath);
                    // The raw XML is capped at 4000 characters and marked with "..." so the
                    // response stays small; a 5000-character file yields 4003 characters.
                    if (xmlText.Length > 4000)
                    {
                        xmlText = xmlText.Substring(0, 4000) + "...";
                    }
                }

                // EchoUnlocked is used because _lock is already held here; it may also initialise
                // or recreate the interface as a side effect.
                BridgeResult echo = EchoUnlocked();
                if (echo.Ok)
                {
                    var echoData = echo.Data as Dictionary<string, object>;
                    string ecrVersion = echoData != null && echoData.ContainsKey("ecr_version") ? Convert.ToString(echoData["ecr_version"]) : "";
                    string modelGuess = echoData != null && echoData.ContainsKey("model_guess") ? Convert.ToString(echoData["model_guess"]) : "";
                    // Only "etiket" gets the model and version suffixes; "label" keeps the plain
                    // text.
                    string label = "Echo OK - aktif GMP3 interface";
                    if (!string.IsNullOrWhiteSpace(modelGuess))
                    {
                        label = label + " Â· " + modelGuess;
                    }
                    if (!string.IsNullOrWhiteSpace(ecrVersion))
                    {
                        label = label + " Â· " + ecrVersion;
                    }
                    devices.Insert(0, new Dictionary<string, object>
                    {
                        { "etiket", label },
                        { "label", "Echo OK - aktif GMP3 interface" },
                        { "baglanti_modu", isTcp ? "tcp" : "usb" },
                        { "com_port", isTcp ? "" : (string.IsNullOrWhiteSpace(comPort) ? "" : comPort.Replace("\\\\.\\", "").Trim()) },
                        { "host", isTcp ? host : "" },
                        { "port", isTcp ? port : 0 },
                        { "model", modelGuess ?? "" },
                        { "model_guess", modelGuess ?? "" },
                        { "cihaz_seri", "" },
                        { "kaynak", "echo" },
                        { "echo_ok", true }
                    });
                }

                string message;
                if (!echo.Ok)
                {
                    message = "discover: COM listelendi; Echo basarisiz - " + echo.Message;
                }
                else
                {
                    // Counts every candidate, e.g. two COM ports plus the echo entry gives
                    // "discover ok - 3 aday".
                    message = "discover ok - " + devices.Count.ToString() + " aday";
                }

                return new BridgeResult
                {
                    Ok = true,
                    Code = echo.Code,
                    Message = message,
                    Data = new Dictionary<string, object>
                    {
                        { "cihazlar", devices },
                        { "devices", devices },
                        { "com_ports", comPorts },
                        { "gmp_xml_path", _xmlPath },
                        { "gmp_xml", xmlText },
                        { "echo", echo.Data },
                        { "echo_ok", echo.Ok },
                        { "echo_message", echo.Message ?? "" },
                        { "ready", _ready },
                        { "interface_handle", _hInt }
                    }
                };
            }
        }

        /// <summary>
        /// Reads GMP.XML with plain text searches instead of an XML parser. TCP mode needs the
        /// exact text &lt;IsTcpConnection&gt;TRUE&lt;/IsTcpConnection&gt; (any letter case); spaces
        /// inside the tag make it read as false.
        /// </summary>
        private void ParseXmlInterface(out bool isTcp, out string host, out int port, out string comPort)
        {
            isTcp = false;
            host = "";
            port = 7500;
            comPort = "";
            if (!File.Exists(_xmlPath))
            {
                return;
            }
            string xml = File.ReadAllText(_xmlPath);
            isTcp = xml.IndexOf("<IsTcpConnection>TRUE</IsTcpConnection>", StringComparison.OrdinalIgnoreCase) >= 0;
            host = XmlTagValue(xml, "IP");
            int parsedPort;
            // A missing, non-numeric, zero or negative Port keeps 7500; "<Port>9100</Port>" gives
            // 9100.
            if (int.TryParse(XmlTagValue(xml, "Port"), out parsedPort) && parsedPort > 0)
            {
                port = parsedPort;
            }
            comPort = XmlTagValue(xml, "PortName");
        }

        /// <summary>
        /// Returns the trimmed text between the first open tag and the next matching close tag,
        /// matched without regard to case, e.g. "&lt;IP&gt; host &lt;/IP&gt;" yields "host". A tag
        /// with attributes is not matched, and a missing open or close tag yields "".
        /// </summary>
        private static string XmlTagValue(string xml, string tag)
        {
            string openTag = "<" + tag + ">";
            string closeTag = "</" + tag + ">";
            int start = xml.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return "";
            }
            start += openTag.Length;
            int end = xml.IndexOf(closeTag, start, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
            {
                return "";
            }
            return xml.Substring(start, end - start).Trim();
        }

        /// <summary>
        /// True only for the text TRUE in any letter case; "1", "yes" or an empty tag count as
        /// false.
        /// </summary>
        private static bool XmlTagTrue(string xml, string tag)
        {
            return string.Equals(XmlTagValue(xml, tag), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reports whether four logging/keep-alive flags are TRUE in GMP.XML. When _xmlPath is
        /// blank it checks WritableXmlPath instead. A missing file returns all flags false with the
        /// single missing item "GMP.XML yok"; otherwise eksik_ayarlar lists each flag that is not
        /// TRUE, and all_ok is true only when that list is empty.
        /// </summary>
        private Dictionary<string, object> GmpXmlKritikAyarDurumu()
        {
            string path = string.IsNullOrWhiteSpace(_xmlPath) ? WritableXmlPath() : _xmlPath;
            var result = new Dictionary<string, object>
            {
                { "xml_var", File.Exists(path) },
                { "xml_path", path ?? "" },
                { "log_thread_open", false },
                { "log_json_data_open", false },
                { "log_gmp3_tags_open", false },
                { "is_tcp_keep_alive", false },
                { "all_ok", false }
            };
            if (!File.Exists(path))
            {
                result["eksik_ayarlar"] = new List<string> { "GMP.XML yok" };
                return result;
            }
            string xml = File.ReadAllText(path);
            bool logThreadOpen = XmlTagTrue(xml, "LogThreadOpen");
            bool logJsonDataOpen = XmlTagTrue(xml, "LogJsonDataOpen");
            bool logGmp3TagsOpen = XmlTagTrue(xml, "LogGmp3TagsOpen");
            bool tcpKeepAlive = XmlTagTrue(xml, "IsTcpKeepAlive");
            var missing = new List<string>();
            if (!logThreadOpen)
            {
                missing.Add("LogThreadOpen=TRUE");
            }
            if (!logJsonDataOpen)
            {
                missing.Add("LogJsonDataOpen=TRUE");
            }
            if (!logGmp3TagsOpen)
            {
                missing.Add("LogGmp3TagsOpen=TRUE");
            }
            if (!tcpKeepAlive)
            {
                missing.Add("IsTcpKeepAlive=TRUE");
            }
            result["log_thread_open"] = logThreadOpen;
            result["log_json_data_open"] = logJsonDataOpen;
            result["log_gmp3_tags_open"] = logGmp3TagsOpen;
            result["is_tcp_keep_alive"] = tcpKeepAlive;
            result["eksik_ayarlar"] = missing;
            result["all_ok"] = missing.Count == 0;
            return result;
        }

        /// <summary>
        /// Lists each allowed KDV rate that has no department in _kdvDeptHarita. A null allowed
        /// list gives an empty result, a null map reports every allowed rate, and a rate repeated
        /// in the allowed list is reported once per occurrence.
        /// </summary>
        private List<int> EksikDepartmanKdvOranlari()
        {
            var missing = new List<int>();
            if (_allowedKdvOranlar == null)
            {
                return missing;
            }
            for (int i = 0; i < _allowedKdvOranlar.Count; i++)
            {
                int rate = _allowedKdvOranlar[i];
                if (_kdvDeptHarita == null || !_kdvDeptHarita.ContainsKey(rate))
                {
                    missing.Add(rate);
                }
            }
            return missing;
        }

        /// <summary>
        /// Department setup counts as compatible only when the KDV cache loaded, the allowed rates
        /// are non-empty and usable, every rate has a department, and every positive rate appears
        /// in the device tax table. Zero rates are exempt from the tax-table check. Example:
        /// allowed [0, 10, 20] with all three mapped and tax table [10, 20] gives true; a tax table
        /// of [10] fails on 20.
        /// </summary>
        private bool DepartmanUyumluMu()
        {
            if (!_kdvCacheOk || _allowedKdvOranlar == null || _allowedKdvOranlar.Count == 0)
            {
                return false;
            }
            if (!OranTablosuKullanilabilir(_allowedKdvOranlar))
            {
                return false;
            }
            if (EksikDepartmanKdvOranlari().Count > 0)
            {
                return false;
            }
            if (_taxYuzdeByIndex == null || _taxYuzdeByIndex.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < _allowedKdvOranlar.Count; i++)
            {
                int rate = _allowedKdvOranlar[i];
                if (rate > 0)
                {
                    bool found = false;
                    for (int j = 0; j < _taxYuzdeByIndex.Count; j++)
                    {
                        if (_taxYuzdeByIndex[j] == rate)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for the DLL in the application base directory under two capitalisations. dll_ok
        /// needs the file to exist and be non-empty; a zero-byte file reports dll_ok false with its
        /// path and size, plus the warning text.
        /// </summary>
        private Dictionary<string, object> DllVersionDurum()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dllPath = Path.Combine(baseDir, "GmpSmartDLL.dll");
            if (!File.Exists(dllPath))
            {
                dllPath = Path.Combine(baseDir, "GMPSmartDLL.dll");
            }
            bool exists = File.Exists(dllPath);
            string dllFile = exists ? Path.GetFileName(dllPath) : "";
            long dllBytes = 0L;
            if (exists)
            {
                dllBytes = new FileInfo(dllPath).Length;
            }
            bool dllOk = exists && dllBytes > 0L;
            string warning = "";
            if (!dllOk)
            {
                warning = "GmpSmartDLL.dll bulunamadi. GDP " + GDP_BUNDLE_VERSION + " runtime agent klasorune kopyalanmali.";
            }
            return new Dictionary<string, object>
            {
                { "gdp_bundle_version", GDP_BUNDLE_VERSION },
                { "dll_ok", dllOk },
                { "dll_path", exists ? dllPath : "" },
                { "dll_file", dllFile },
                { "dll_bytes", dllBytes },
                { "dll_uyari", warning }
            };
        }

        /// <summary>
        /// The NACE value is read from the device only when the bridge is ready and holds a
        /// non-zero interface handle; otherwise rc 0 and an empty summary are reported.
        /// </summary>
        private Dictionary<string, object> DynamicVatDurum()
        {
            bool deptUyumlu = DepartmanUyumluMu();
            uint rcN = 0u;
            string naceHam = "";
            if (_ready && _hInt != 0u)
            {
                naceHam = NaceHamOku(out rcN);
            }
            return DynamicVatDurumDict(deptUyumlu, rcN, naceHam);
        }

        /// <summary>
        /// Builds the same report without any device call, so a health check never touches the
        /// interface.
        /// </summary>
        private Dictionary<string, object> DynamicVatDurumHealthSnapshot()
        {
            bool deptUyumlu = DepartmanUyumluMu();
            return DynamicVatDurumDict(deptUyumlu, 0u, "");
        }

        /// <summary>
        /// dynamic_vat_zorunlu is a constant true. needs_departman_senkron is always the inverse of
        /// departman_uyumlu. The NACE text is passed through Kisalt with a limit of 200.
        /// </summary>
        private Dictionary<string, object> DynamicVatDurumDict(bool deptUyumlu, uint rcN, string naceHam)
        {
            return new Dictionary<string, object>
            {
                { "dynamic_vat_zorunlu", true },
                { "kdv_cache_ok", _kdvCacheOk },
                { "kdv_cache_hata", _kdvCacheHata ?? "" },
                { "allowed_kdv", new List<int>(_allowedKdvOranlar) },
                { "dept_map", DictIntByteToObj(_kdvDeptHarita) },
                { "dept_map_count", _kdvDeptHarita == null ? 0 : _kdvDeptHarita.Count },
                { "eksik_departman_kdv", EksikDepartmanKdvOranlari() },
                { "departman_uyumlu", deptUyumlu },
                { "needs_departman_senkron", !deptUyumlu },
                { "nace_rc", rcN },
                { "nace_ozet", Kisalt(naceHam, 200) },
                { "paired", _lastEchoPaired },
                { "key_expired", _lastEchoKeyExpired },
                { "hash_expire", _hashExpire ?? "" }
            };
        }

        public BridgeResult Echo()
        {
            // This check runs before taking _lock, so callers get the cached pairing and KDV state
            // during a payment instead of waiting on the lock.
            if (_payInProgress)
            {
                return Ok(0u, "echo atlandi (odeme suruyor)", new Dictionary<string, object>
                {
                    { "paired", _lastEchoPaired },
                    { "key_expired", _lastEchoKeyExpired },
                    { "kdv_cache_ok", _kdvCacheOk },
                    { "pay_busy", true },
                    { "allowed_kdv", _allowedKdvOranlar != null ? new List<int>(_allowedKdvOranlar) : new List<int>() }
                });
            }
            lock (_lock)
            {
                return EchoUnlocked();
            }
        }

        private BridgeResult EchoUnlocked()
        {
            // Repeats the payment guard for callers that reach this method directly under _lock,
            // such as Discover and PairingUnlocked.
            if (_payInProgress)
            {
                return Ok(0u, "echo atlandi (odeme suruyor)", new Dictionary<string, object>
                {
                    { "paired", _lastEchoPaired },
                    { "key_expired", _lastEchoKeyExpired },
                    { "kdv_cache_ok", _kdvCacheOk },
                    { "pay_busy", true },
                    { "allowed_kdv", _allowedKdvOranlar != null ? new List<int>(_allowedKdvOranlar) : new List<int>() }
                });
            }
            string initError;
            // Lazily initialises the interface; an init failure is returned with code 0 and the
            // init error text.
            if (!_ready && !TryInitUnlocked(out initError))
            {
                return Fail(0u, initError);
            }
            var echo = new ST_ECHO();
            // A configured timeout of zero or less falls back to 10000 ms.
            uint rc = Json_GMPSmartDLL.FP3_Echo(_hInt, ref echo, _cfg.EchoTimeoutMs > 0 ? _cfg.EchoTimeoutMs : 10000);
            // This return code gets exactly one retry after a 500 ms pause.
            if (rc == 61468u)
            {
                Thread.Sleep(500);
                echo = new ST_ECHO();
                rc = Json_GMPSmartDLL.FP3_Echo(_hInt, ref echo, _cfg.EchoTimeoutMs > 0 ? _cfg.EchoTimeoutMs : 10000);
            }
            // On a port-open failure the connection is rebuilt from a fresh read of GMP.XML and
            // the echo is tried once more. If the rebuild fails, rc keeps the port-open code and
            // the Fail below reports it.
            if (IsPortOpenFail(rc))
            {
                Thread.Sleep(400);
                bool isTcp;
                string host;
                int port;
                string comPort;
                ParseXmlInterface(out isTcp, out host, out port, out comPort);
                string createError;
                if (TryCreateInterfaceUnlocked(isTcp, host, port, comPort, out createError))
                {
                    _ready = true;
                    // The key records the connection that was actually opened, e.g. COM port "
                    // com3 " gives "usb|COM3", and TCP gives "tcp|" + host + "|" + port.
                    _lastConnKey = isTcp
                        ? "tcp|" + (host ?? "").Trim() + "|" + port.ToString()
                        : "usb|" + (comPort ?? "").Trim().ToUpperInvariant();
                    Thread.Sleep(200);
                    echo = new ST_ECHO();
                    rc = Json_GMPSmartDLL.FP3_Echo(_hInt, ref echo, _cfg.EchoTimeoutMs > 0 ? _cfg.EchoTimeoutMs : 10000);
                }
            }
            if (rc != 0u)
            {
                return Fail(rc, ErrorText(rc));
            }
            // Pairing and key-expiry flags come from status bits and are cached for later status
            // reports and for echoes skipped during payment.
            _lastEchoPaired = (echo.status & STATE_BIT_PAIRED) != 0u;
            _lastEchoKeyExpired = (echo.status & STATE_BIT_KEY_EXPIRED) != 0u;
            string kvc = "";
            if (echo.kvc != null)
            {
                // The KVC bytes become uppercase hex without separators, e.g. {0x0A, 0xFF} gives
                // "0AFF".
                kvc = BitConverter.ToString(echo.kvc).Replace("-", "");
            }
            string ecrVersion = SafeStr(echo.szEcrVersion);
            string ecrNewVersion = SafeStr(echo.szEcrNewVersion);
            // The model is guessed from both version strings; only a non-empty guess replaces the
            // cached model code, so an unrecognised version keeps the earlier value.
            string modelGuess = GuessModelKod(ecrVersion + " " + ecrNewVersion);
            if (!string.IsNullOrEmpty(modelGuess))
            {
                _cachedModelKod = modelGuess;
            }
            return Ok(rc, "echo ok", new Dictionary<string, object>
            {
                { "ecr_version", ecrVersion },
                { "ecr_new_version", ecrNewVersion },
                { "kvc", kvc },
                { "status", echo.status },
                { "paired", _lastEchoPaired },
                { "key_expired", _lastEchoKeyExpired },
                { "kdv_cache_ok", _kdvCacheOk },
                { "allowed_kdv", new List<int>(_allowedKdvOranlar) },
                { "retcode", echo.retcode },
                { "z_no", echo.ZNo },
                { "fis_no", echo.FisNo },
                { "model_guess", modelGuess }
            });
        }

        public BridgeResult Pairing()
        {
            // The check is done before and again after taking _lock. The first returns immediately
            // without waiting, and the second catches a payment or open receipt that began while
            // this call waited for the lock.
            if (_payInProgress || ActiveTrx() != 0ul)
            {
                return Fail(0u, "Odeme veya acik fis suruyor; eslesme odeme bitene kadar yapilamaz.");
            }
            lock (_lock)
            {
                if (_payInProgress || ActiveTrx() != 0ul)
                {
                    return Fail(0u, "Odeme veya acik fis suruyor; eslesme odeme bitene kadar yapilamaz.");
                }
                return PairingUnlocked();
            }
        }

        /// <summary>
        /// Pairing needs a ready interface and a successful echo first; a failed echo result is
        /// returned unchanged.
        /// </summary>
        private BridgeResult PairingUnlocked()
        {
            string initError;
            if (!_ready && !TryInitUnlocked(out initError))
            {
                return Fail(0u, initError);
            }
            BridgeResult echo = EchoUnlocked();
            if (!echo.Ok)
            {
                return echo;
            }
            DateTime now = DateTime.Now;
            // Each field is cut to a fixed length (16, 16, 20, 16) by Trunc. The order number is
            // the constant "000001", and date and time use local time, e.g. 5 March at 14:07:09
            // gives "050324"-style ddMMyy and "140709".
            var pair = new ST_GMP_PAIR
            {
                szExternalDeviceBrand = Trunc(_cfg.DeviceBrand, 16),
                szExternalDeviceModel = Trunc(_cfg.DeviceModel, 16),
                szExternalDeviceSerialNumber = Trunc(_cfg.DeviceSerial, 20),
                szEcrSerialNumber = Trunc(_cfg.EcrSerial ?? "", 16),
                szProcOrderNumber = "000001",
                szProcDate = now.ToString("ddMMyy"),
                szProcTime = now.ToString("HHmmss")
            };
            var pairResp = new ST_GMP_PAIR_RESP();
            uint rc = Json_GMPSmartDLL.FP3_StartPairingInit(_hInt, ref pair, ref pairResp, 10000);
            if (rc != 0u)
            {
                string hashHint = "";
                // This return code adds a hint about the hash profile; a port-open failure adds
                // the data directory to check for logs, and any other failure points to
                // confirmation on the device.
                if (rc == 2338u)
                {
                    hashHint = " TSMâ€™de bu kasa icin Â«Harici Yazilim / GMP3Â» hash profili ZalsaTec adina yuklenmemis. Worldline/Ingenico operasyona ZalsaTec GMP3 kaydi + cihazda Parametre Yukleme yaptirin. (Echo calismasi yetmez; Pairing hash ister.)";
                }
                string portHint = IsPortOpenFail(rc)
                    ? " Port acilamadi: PCâ†”cihaz baglantisi yok (yanlis COM/IP, port mesgul, cihaz kapali). Cihazda onay ekrani beklenmez. Log: " + WritableDataDir()
                    : " Cihazda onay / TSM Harici Yazilim.";
                return Fail(rc, "Pairing: " + ErrorText(rc) + " -" + portHint + hashHint);
            }
            string ecrBrand = SafeStr(pairResp.szEcrBrand);
            string ecrModel = SafeStr(pairResp.szEcrModel);
            string modelGuess = GuessModelKod(ecrBrand + " " + ecrModel);
            if (!string.IsNullOrEmpty(modelGuess))
            {
                _cachedModelKod = modelGuess;
            }
            // The hash expiry is cached here so DynamicVatDurumDict can report it later.
            _hashExpire = SafeStr(pairResp.szHashExpireDate);
            string kdvHata;
            // The KDV cache is refreshed before DepartmanUyumluMu runs, because that check reads
            // the rates and department map the refresh loads.
            bool kdvOk = KdvCacheYenile(out kdvHata);
            bool deptUyumlu = DepartmanUyumluMu();
            var data = new Dictionary<string, object>
            {
                { "hash_expire", _hashExpire },
                { "ecr_serial", SafeStr(pairResp.szEcrSerialNumber) },
                { "ecr_brand", ecrBrand },
                { "ecr_model", ecrModel },
                { "model_guess", modelGuess },
                { "kdv_cache_ok", kdvOk }
            };
            data.Add("kdv_cache_hata", !kdvOk ? (kdvHata ?? "") : "");
            data.Add("allowed_kdv", new List<int>(_allowedKdvOranlar));
            data.Add("dept_map_count", _kdvDeptHarita.Count);
            data.Add("departman_uyumlu", deptUyumlu);
            data.Add("needs_departman_senkron", !deptUyumlu);
            data.Add("eksik_departman_kdv", EksikDepartmanKdvOranlari());
            return Ok(rc, "pairing ok", data);
        }

        private static bool IsPortOpenFail(uint rc)
        {
            return rc == 61440u;
        }

        private static bool IsPairingRequired(uint rc)
        {
            return rc == 61472u;
        }

        /// <summary>
        /// Normalises the text by lowercasing and removing spaces, hyphens and underscores, then
        /// maps it to a model code in a fixed order. Example: "Move-5000" becomes "move5000" and
        /// matches the second test. Text with "iwe" but no "ide" maps to iwe280, while text holding
        /// both falls to ide280 unless it contains "iwe280". "pax" is tested last and maps to
        /// a910sf, and anything else gives "".
        /// </summary>
        private static string GuessModelKod(string ham)
        {
            string text = (ham ?? "").ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
            if (text.Length == 0)
            {
                return "";
            }
            if (text.IndexOf("a910", StringComparison.Ordinal) >= 0 || text.IndexOf("910sf", StringComparison.Ordinal) >= 0)
            {
                return "a910sf";
            }
            if (text.IndexOf("move5000", StringComparison.Ordinal) >= 0 || text.IndexOf("move5", StringComparison.Ordinal) >= 0)
            {
                return "move5000";
            }
            if (text.IndexOf("iwe280", StringComparison.Ordinal) >= 0
                || (text.IndexOf("iwe", StringComparison.Ordinal) >= 0 && text.IndexOf("ide", StringComparison.Ordinal) < 0))
            {
                return "iwe280";
            }
            if (text.IndexOf("ide280", StringComparison.Ordinal) >= 0 || text.IndexOf("ide", StringComparison.Ordinal) >= 0)
            {
                return "ide280";
            }
            if (text.IndexOf("pax", StringComparison.Ordinal) >= 0)
            {
                return "a910sf";
            }
            return "";
        }

        /// <summary>
        /// Prefers the model code cached from echo or pairing, then the "model" UI setting, and
        /// returns "" when neither is set; the result is trimmed and lowercased.
        /// </summary>
        private string CihazModelKoduCoz()
        {
            if (!string.IsNullOrWhiteSpace(_cachedModelKod))
            {
                return _cachedModelKod.Trim().ToLowerInvariant();
            }
            string model = ReadUiSetting("model");
            if (!string.IsNullOrWhiteSpace(model))
            {
                return model.Trim().ToLowerInvariant();
            }
            return "";
        }

        /// <summary>
        /// Batch item sale is allowed only for a known model that is not an a910 variant; an
        /// unknown model gives false.
        /// </summary>
        private bool ItemSaleBatchUygunMu()
        {
            string model = CihazModelKoduCoz();
            if (model.Length == 0)
            {
                return false;
            }
            if (model.IndexOf("a910", StringComparison.Ordinal) >= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the item-sale check, an unknown model ("") is allowed here; only an a910 variant
        /// is refused.
        /// </summary>
        private bool PrintMfBatchUygunMu()
        {
            if (CihazModelKoduCoz().IndexOf("a910", StringComparison.Ordinal) >= 0)
            {
                return false;
            }
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GmpSampleSim;

namespace RenroTra
{
    internal sealed partial class GmpBridge : IDisposable
    {
        /// <summary>
        /// ItemSaleIncremental adds exactly one line to the receipt that is already open on the
        /// device. It refuses while a payment is running, when there is no current handle, or when
        /// the ticket already shows payment, fiscal or MF state. Only the first element of "items"
        /// is sent, or the body itself when "items" is absent or empty. The returned item_index is
        /// the device's line count after the sale; for example, 3 lines before and 4 after gives
        /// index 4.
        /// </summary>
        public BridgeResult ItemSaleIncremental(Dictionary<string, object> body)
        {
            // _payInProgress, _ready and the device handle are all read under _lock, so a payment
            // started from another call cannot slip in between these checks and the sale.
            lock (_lock)
            {
                if (_payInProgress)
                    return Fail(0, "Odeme suruyor; kalem eklenemez");
                // A null body is replaced only for the connection step. A failed connection update
                // is tolerated when an earlier connection is already ready, and the bridge then
                // keeps using that one.
                var cr = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
                if (!cr.Ok && !_ready)
                    return cr;
                string e;
                // If the bridge is still not ready, TryInitUnlocked must succeed; its error text
                // becomes the failure message.
                if (!_ready && !TryInitUnlocked(out e))
                    return Fail(0, e);

                byte[] idBuf = new byte[24];
                ulong hTrx = 0;
                // The return code is not checked here. A zero hTrx after the call is the only test
                // for "no open receipt", and the 24-byte idBuf is filled but not used afterwards.
                GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref hTrx, idBuf, idBuf.Length, 10000);
                if (hTrx == 0)
                    return Fail(0, "Acik fis oturumu yok; once ticket-start yapin");

                var ticket = new ST_TICKET();
                // TicketYenile writes the device's current ticket into the ref argument, so the
                // guard below sees live totals and flags rather than a blank struct.
                TicketYenile(hTrx, ref ticket);
                // Any recorded payment amount, or either printed flag, blocks the sale, because
                // the device's receipt is past the item stage.
                if (TicketOdemeToplamKurus(ticket) > 0 || TicketMaliYazildi(ticket) || TicketMfBasildi(ticket))
                    return Fail(0, "Acik fis odeme/mali durumda; kalem eklenemez. handle=" + hTrx);

                // The pairing/cache step can report success and still leave no department map, so
                // the cache flag and the map are checked again on the next line.
                var kdvCache = EnsurePairedAndKdvCacheUnlocked();
                if (!kdvCache.Ok)
                    return kdvCache;
                if (!_kdvCacheOk || _kdvDeptHarita == null || _kdvDeptHarita.Count == 0)
                    return Fail(0, "KDV/departman tablosu yok: " + (_kdvCacheHata ?? "") +
                                   " Cihaz yonetiminde Â«Departman senkronÂ» gerekir.");

                Dictionary<string, object> itemObj = null;
                // Using only itemsList[0] lets callers send the same shape as a batch sale, but
                // any further items are ignored.
                var itemsList = JsonUtil.GetObjectList(body, "items");
                if (itemsList != null && itemsList.Count > 0)
                    itemObj = itemsList[0];
                if (itemObj == null)
                    itemObj = body;

                ST_ITEM st;
                string errMsg;
                // KalemDictStItemYap turns the item dictionary into ST_ITEM using the department
                // map. Its error text is returned as is, and nothing is sent on failure.
                if (!KalemDictStItemYap(itemObj, _kdvDeptHarita, 1, out st, out errMsg))
                    return Fail(0, errMsg);

                // The line count is taken before sending so a fallback index (before + 1) exists
                // if the device later reports zero lines.
                int itemCountBefore = ticket.totalNumberOfItems;
                var ls = new List<ST_ITEM> { st };
                // hTrx is passed by ref, so the handle used from here on is the one ItemSaleGonder
                // leaves, not necessarily the one read above.
                var r = ItemSaleGonder(ref hTrx, ls, ref ticket);
                if (!r.Ok)
                    return r;

                // The ticket is read again after the sale so item_count and total_receipt reflect
                // what the device accepted.
                TicketYenile(hTrx, ref ticket);
                int itemCountAfter = ticket.totalNumberOfItems;
                int itemIndex = itemCountAfter > 0 ? itemCountAfter : itemCountBefore + 1;

                // The handle that received the line is recorded as the active transaction before
                // the result is returned.
                SetActiveTrx(hTrx);
                // count and count_precision echo the ST_ITEM quantity, so a caller can later pass
                // them to VoidItemLine as item_count and item_count_precision.
                return Ok(0, "kalem eklendi", new Dictionary<string, object>
                {
                    { "item_index", itemIndex },
                    { "item_count", itemCountAfter },
                    { "total_receipt", (long)ticket.TotalReceiptAmount },
                    { "handle", hTrx.ToString() },
                    { "count", (int)st.count },
                    { "count_precision", (int)st.countPrecition }
                });
            }
        }

        /// <summary>
        /// VoidItemLine cancels one receipt line by its 1-based index and a quantity. The quantity
        /// comes from item_count, or is derived from count. Lines cannot be voided while a payment
        /// is running or once the ticket has any payment amount.
        /// </summary>
        public BridgeResult VoidItemLine(Dictionary<string, object> body)
        {
            lock (_lock)
            {
                if (_payInProgress)
                    return Fail(0, "Odeme suruyor; kalem iptal edilemez");
                var cr = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
                if (!cr.Ok && !_ready)
                    return cr;
                string e;
                if (!_ready && !TryInitUnlocked(out e))
                    return Fail(0, e);

                // item_index is 1-based, so 0 (also the default when the key is missing) is
                // rejected.
                int itemIndex = JsonUtil.GetInt(body, "item_index", 0);
                if (itemIndex < 1)
                    return Fail(0, "item_index zorunlu (1-based, >= 1)");

                long itemCount = JsonUtil.GetInt(body, "item_count", 0);
                // Without item_count, the quantity comes from count: a whole number is used as is,
                // and a fractional one is scaled by 1000. For example, 2 gives 2, and 1.25 gives
                // 1250.
                if (itemCount <= 0)
                {
                    double rawCount = JsonUtil.GetDouble(body, "count", 0);
                    if (rawCount > 0)
                    {
                        // The 1e-7 tolerance keeps floating noise such as 2.0000000001 counted as
                        // a whole number, so it gives 2 rather than 2000.
                        if (Math.Abs(rawCount - Math.Round(rawCount)) < 1e-7)
                            itemCount = (long)Math.Round(rawCount);
                        else
                            itemCount = (long)Math.Round(rawCount * 1000.0);
                    }
                }
                if (itemCount <= 0)
                    return Fail(0, "item_count veya count zorunlu ve > 0");

                // When item_count_precision is missing or 0, a fractional count implies precision
                // 3, matching the ×1000 scaling above. For example, count 0.5 gives quantity 500
                // with precision 3.
                byte precision = (byte)JsonUtil.GetInt(body, "item_count_precision", 0);
                if (precision == 0)
                {
                    double rawCount = JsonUtil.GetDouble(body, "count", 0);
                    if (rawCount > 0 && Math.Abs(rawCount - Math.Round(rawCount)) >= 1e-7)
                        precision = 3;
                }

                byte[] idBuf = new byte[24];
                ulong hTrx = 0;
                // rc from this call is not used before being overwritten by the void call below;
                // only a zero hTrx aborts.
                var rc = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref hTrx, idBuf, idBuf.Length, 10000);
                if (hTrx == 0)
                    return Fail(0, "Acik fis yok; kalem iptal edilemez");

                var ticket = new ST_TICKET();
                TicketYenile(hTrx, ref ticket);
                // Only the payment total is checked here, so a line can still be voided on a
                // ticket whose fiscal or MF flags are set, unlike the guard in
                // ItemSaleIncremental.
                if (TicketOdemeToplamKurus(ticket) > 0)
                    return Fail(0, "Odeme baslamis; kalem iptal edilemez");

                int deviceCount = ticket.totalNumberOfItems;
                // An index past the device's line count fails with already_voided true and the
                // current count. For example, index 5 on a 4-line ticket yields item_count 4 in
                // the data.
                if (itemIndex > deviceCount)
                    return Fail(0, "item_index (" + itemIndex + ") cihaz kalem sayisindan (" + deviceCount + ") buyuk",
                        new Dictionary<string, object> { { "already_voided", true }, { "item_count", deviceCount } });

                // itemCount is known to be positive here, so the unsigned conversion keeps its
                // value. itemIndex is narrowed to ushort for the device call.
                ulong count64 = (ulong)itemCount;
                rc = Json_GMPSmartDLL.FP3_VoidItem(_hInt, hTrx, (ushort)itemIndex, count64, precision, ref ticket, 10000);

                // Return codes 2080 and 2341 are reported with already_voided true, so a repeated
                // void of the same line comes back as a distinguishable failure.
                if (rc == 2080 || rc == 2341)
                    return Fail(rc, "FP3_VoidItem: kalem zaten iptal edilmis veya gecersiz (VO02)",
                        new Dictionary<string, object>
                        {
                            { "already_voided", true },
                            { "item_index", itemIndex }
                        });
                if (rc != 0)
                {
                    // Paper-out codes go through FailPaperRecovery with the handle and current
                    // ticket instead of a plain failure.
                    if (IsPaperOutError(rc))
                        return FailPaperRecovery(hTrx, rc, "FP3_VoidItem(#" + itemIndex + ")", "void_item", ticket);
                    return Fail(rc, "FP3_VoidItem(#" + itemIndex + "): " + ErrorText(rc));
                }

                // The ticket is read again so the reply carries the device's total and line count
                // after the void.
                TicketYenile(hTrx, ref ticket);
                long newTotal = ticket.TotalReceiptAmount;
                var newItemCount = ticket.totalNumberOfItems;
                return Ok(rc, "kalem iptal edildi", new Dictionary<string, object>
                {
                    { "voided_item", true },
                    { "item_index", itemIndex },
                    { "item_count", newItemCount },
                    { "total_receipt", newTotal },
                    { "handle", hTrx.ToString() }
                });
            }
        }

        /// <summary>
        /// ReportZ and ReportX share ReportUnlocked and differ only in the flags value handed
        /// unchanged to FP3_FunctionReports.
        /// </summary>
        public BridgeResult ReportZ(Dictionary<string, object> body)
        {
            lock (_lock)
                return ReportUnlocked(body, 2, "Z");
        }

        public BridgeResult ReportX(Dictionary<string, object> body)
        {
            lock (_lock)
                return ReportUnlocked(body, 3, "X");
        }

        /// <summary>
        /// Same connect/init preamble as the item operations, then a report run with the body's
        /// supervisor_password (empty when absent). No _payInProgress check is made on this path.
        /// </summary>
        private BridgeResult ReportUnlocked(Dictionary<string, object> body, int flags, string ad)
        {
            var cr = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
            if (!cr.Ok && !_ready)
                return cr;
            string e;
            if (!_ready && !TryInitUnlocked(out e))
                return Fail(0, e);
            string sup = JsonUtil.GetString(body, "supervisor_password", "");
            return FunctionReportUnlocked(flags, sup);
        }

        /// <summary>
        /// Only the supervisor password is filled in; the cashier password is always empty. The
        /// call waits up to BATCH_ITEM_TIMEOUT_MS, and success echoes the flags back.
        /// </summary>
        private BridgeResult FunctionReportUnlocked(int flags, string supervisorPass)
        {
            ST_FUNCTION_PARAMETERS p = new ST_FUNCTION_PARAMETERS();
            p.Password.supervisor = supervisorPass ?? "";
            p.Password.cashier = "";

            uint r = Json_GMPSmartDLL.FP3_FunctionReports(_hInt, flags, ref p, BATCH_ITEM_TIMEOUT_MS);
            if (r != 0)
                return Fail(r, "FP3_FunctionReports: " + ErrorText(r));

            return Ok(r, "rapor ok", new Dictionary<string, object>
            {
                { "flags", flags }
            });
        }

        /// <summary>
        /// DictIntByteToObj converts each key to its decimal string and each byte to int, so {1:
        /// 18} becomes {"1": 18}; a null map yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, object> DictIntByteToObj(Dictionary<int, byte> map)
        {
            var d = new Dictionary<string, object>();
            if (map == null)
                return d;
            foreach (var kv in map)
                d[kv.Key.ToString()] = (int)kv.Value;
            return d;
        }

        /// <summary>
        /// OranTablosuKullanilabilir returns true only if at least one rate is positive. For
        /// example, null, [] and [0, 0] give false, and [0, 8] gives true.
        /// </summary>
        private static bool OranTablosuKullanilabilir(List<int> oranlar)
        {
            if (oranlar == null || oranlar.Count == 0)
                return false;
            for (int i = 0; i < oranlar.Count; i++)
            {
                if (oranlar[i] > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// AllowedKdvHamOku reads into a fixed 50000-byte buffer and converts it to a string
        /// whatever rc is, so callers must check rc before trusting the text.
        /// </summary>
        private string AllowedKdvHamOku(out uint rc)
        {
            var buf = new byte[50000];
            rc = Json_GMPSmartDLL.Json_FP3_GetAllowedKDVInfo(_hInt, buf, buf.Length, 10000);
            return GMP_Tools.GetStringFromBytes(buf);
        }

        /// <summary>
        /// NaceHamOku mirrors AllowedKdvHamOku for the NACE query: same buffer size, same timeout,
        /// and the text is returned regardless of rc.
        /// </summary>
        private string NaceHamOku(out uint rc)
        {
            var buf = new byte[50000];
            rc = Json_GMPSmartDLL.Json_FP3_GetNACEInfo(_hInt, buf, buf.Length, 10000);
            return GMP_Tools.GetStringFromBytes(buf);
        }

        /// <summary>Cihazdan gelen ALLOWED-KDV JSON'undan KDV oran listesi (% veya yuzdelik -> yuzde).</summary>
        private static List<int> AllowedKdvParse(string raw)
        {
            // Empty input or JSON that JavaScriptSerializer cannot parse yields an empty list
            // rather than an exception.
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(raw))
                return list;
            object root;
            try
            {
                root = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .DeserializeObject(raw);
            }
            catch
            {
                return list;
            }

            // The root may be an array, or an object whose first array-valued property in
            // enumeration order is taken as the list; anything else gives an empty result.
            object[] arr = root as object[];
            if (arr == null)
            {
                var dict = root as Dictionary<string, object>;
                if (dict != null)
                {
                    foreach (var kv in dict)
                    {
                        if (kv.Value is object[] a)
                        {
                            arr = a;
                            break;
                        }
                    }
                }
            }

            if (arr == null)
                return list;

            foreach (var item in arr)
            {
                int rate = -1;
                // For object entries, a key containing kdv, oran, rate, vat or tax wins if its
                // value parses as an int; otherwise the first int-parsable value of any key is
                // used.
                if (item is Dictionary<string, object> d)
                {
                    foreach (var kv in d)
                    {
                        var k = (kv.Key ?? "").ToLowerInvariant();
                        if (k.Contains("kdv") || k.Contains("oran") || k.Contains("rate") || k.Contains("vat") || k.Contains("tax"))
                        {
                            int n;
                            // int.TryParse on the string form rejects fractional text, so a value
                            // like "18.5" is skipped and the search moves on.
                            if (int.TryParse(Convert.ToString(kv.Value), out n))
                            {
                                rate = n;
                                break;
                            }
                        }
                    }

                    if (rate < 0)
                    {
                        foreach (var kv in d)
                        {
                            int n;
                            if (int.TryParse(Convert.ToString(kv.Value), out n))
                            {
                                rate = n;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    int n;
                    if (int.TryParse(Convert.ToString(item), out n))
                        rate = n;
                }

                // An entry with no parsable number still adds 0, so the list keeps one slot per
                // device entry and indexes stay aligned.
                if (rate < 0)
                    rate = 0;
                // Values of 100 or more are integer-divided by 100. For example, 1800 gives 18,
                // 800 gives 8, 150 gives 1, and 18 stays 18.
                list.Add(rate >= 100 ? rate / 100 : rate);
            }

            return list;
        }

        /// <summary>
        /// DeptOzet builds a log summary of the first upto departments as "[i]tax=… ad=…", skipping
        /// null entries. It returns "null" for a null array and "(bos)" when nothing was appended.
        /// </summary>
        private static string DeptOzet(ST_DEPARTMENT[] deps, int upto)
        {
            if (deps == null) return "null";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < upto && i < deps.Length; i++)
            {
                var d = deps[i];
                if (d == null) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("[").Append(i).Append("]tax=").Append((int)d.u8TaxIndex).Append(" ad=").Append(d.szDeptName);
            }
            return sb.Length == 0 ? "(bos)" : sb.ToString();
        }

        /// <summary>
        /// TaxOzet uses a positive recv as the count, capped at the array length. For example, recv
        /// 3 on 8 slots lists 3 rates, and recv 0 lists all of them, comma-joined.
        /// </summary>
        private static string TaxOzet(ST_TAX_RATE[] taxes, int recv)
        {
            if (taxes == null) return "null";
            int n = recv > 0 ? Math.Min(recv, taxes.Length) : taxes.Length;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < n; i++)
            {
                if (sb.Length > 0) sb.Append(",");
                sb.Append(taxes[i].taxRate);
            }
            return sb.Length == 0 ? "(bos)" : sb.ToString();
        }

        /// <summary>
        /// Kisalt flattens line breaks to spaces and trims, then cuts to max characters plus a
        /// trailing ellipsis. Null or empty input gives "(bos)", but whitespace-only input gives an
        /// empty string.
        /// </summary>
        private static string Kisalt(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
                return "(bos)";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= max ? s : s.Substring(0, max) + "â€¦";
        }

        /// <summary>
        /// EM010: POS'taki amount_transfer / payment stan_no ile kart iptal/iade stanNo ayni olmali.
        /// Sayi veya "IA" onekli ondalik string kabul edilir; bastaki sifirlar atlanir.
        /// </summary>
        private static uint EcrposStanNoCoz(object stanRaw)
        {
            // Positive long, int or uint values return directly. Zero or negative numbers fall
            // through to the string path: 0 becomes "" after trimming zeros and returns 0, and -5
            // fails the unsigned parse and returns 0.
            if (stanRaw == null)
                return 0;

            if (stanRaw is long l)
            {
                if (l > 0)
                    return (uint)l;
            }

            if (stanRaw is int i)
            {
                if (i > 0)
                    return (uint)i;
            }

            if (stanRaw is uint ui)
            {
                if (ui > 0)
                    return ui;
            }

            // Other types go through their invariant string form. For example, "ia000123" becomes
            // "IA000123", then "000123", then "123", giving 123; a double 42.0 gives 42, while
            // 42.5 fails to parse and gives 0.
            string s = Convert.ToString(stanRaw, System.Globalization.CultureInfo.InvariantCulture).Trim().ToUpperInvariant();
            if (s.Length == 0)
                return 0;

            if (s.StartsWith("IA", StringComparison.Ordinal))
                s = s.Substring(2);

            s = s.TrimStart('0');
            if (s.Length == 0)
                return 0;

            uint u;
            if (uint.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out u))
                return u;

            return 0;
        }

        /// <summary>
        /// Refund sends a card void or a referenced card refund through
        /// FP3_FunctionBankingRefundExt. It resolves the amount, STAN and bank id, and picks void
        /// or refund from reverse_mode or the original date. It checks the fields that mode needs
        /// and builds the request. A result counts as success only when the device call, the bank
        /// code and the application code all pass and the response carries an auth code, an RRN or
        /// a paid amount.
        /// </summary>
        public BridgeResult Refund(Dictionary<string, object> body)
        {
            lock (_lock)
            {
                var cr = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
                if (!cr.Ok && !_ready)
                    return cr;
                string e;
                if (!_ready && !TryInitUnlocked(out e))
                    return Fail(0, e);

                // A positive total_kurus wins, so 1250 means 12.50 TL. Otherwise total, then
                // amount, in TL is rounded away from zero: 12.345 gives 1234.5, which becomes 1235
                // kurus.
                int totalKurusIn = JsonUtil.GetInt(body, "total_kurus", 0);
                double amountTl;
                uint amountKurus;
                if (totalKurusIn > 0)
                {
                    amountKurus = (uint)totalKurusIn;
                    amountTl = totalKurusIn / 100.0;
                }
                else
                {
                    amountTl = JsonUtil.GetDouble(body, "total", 0);
                    if (amountTl <= 0)
                        amountTl = JsonUtil.GetDouble(body, "amount", 0);
                    if (amountTl <= 0)
                        return Fail(0, "iade tutari (TL) zorunlu ve > 0 olmali");
                    amountKurus = (uint)Math.Round(amountTl * 100.0, MidpointRounding.AwayFromZero);
                }

                string authCode = JsonUtil.GetString(body, "auth_code", "").Trim();
                string rrn = JsonUtil.GetString(body, "rrn", "").Trim();
                long batchNo = JsonUtil.GetInt(body, "batch_no", 0);
                // The raw stan_no object is tried first so numeric JSON values keep their type. If
                // that yields 0, JsonUtil's string form is tried as well.
                uint stanNo = EcrposStanNoCoz(body.ContainsKey("stan_no") ? body["stan_no"] : (object)0);
                if (stanNo == 0)
                    stanNo = EcrposStanNoCoz(JsonUtil.GetString(body, "stan_no", "").Trim());
                int bkmId = JsonUtil.GetInt(body, "bank_bkm_id", 0);
                string bankName = JsonUtil.GetString(body, "bank_name", "").Trim();
                string merchantId = JsonUtil.GetString(body, "merchant_id", "").Trim();
                string referenceCode = JsonUtil.GetString(body, "reference_code", "").Trim();
                string transactionDate = JsonUtil.GetString(body, "transaction_date", "").Trim();
                string ticketDate = JsonUtil.GetString(body, "ticket_date", "").Trim();
                string ticketTime = JsonUtil.GetString(body, "ticket_time", "").Trim();
                string terminalIdIn = JsonUtil.GetString(body, "terminal_id", "").Trim();

                // The device's payment application list is searched only when no positive
                // bank_bkm_id was given and a bank name exists. If the lookup finds no match or
                // the call fails, bkmId stays unset and the check further down rejects the
                // request.
                if (bkmId <= 0 && bankName.Length > 0)
                {
                    byte appTotal = 0;
                    byte appRecv = 0;
                    var apps = new ST_PAYMENT_APPLICATION_INFO[24];
                    if (Json_GMPSmartDLL.FP3_GetPaymentApplicationInfo(_hInt, ref appTotal, ref appRecv, ref apps, 24) == 0 &&
                        apps != null && appRecv > 0)
                    {
                        // Names are compared uppercased with spaces removed, and either side may
                        // contain the other. For example, wanted "ABCBANK" matches an application
                        // named "ABC BANK A.S.". The first match wins, and entries with id 0 or
                        // empty names are skipped.
                        string wanted = bankName.ToUpperInvariant().Replace(" ", "");
                        int n = Math.Min((int)appRecv, apps.Length);
                        for (int i = 0; i < n; i++)
                        {
                            var app = apps[i];
                            if (app == null || app.u16BKMId == 0)
                                continue;
                            string appName = "";
                            // Application names are fixed byte arrays decoded as ISO-8859-9, with
                            // trailing NUL and space padding trimmed before comparison.
                            if (app.name != null && app.name.Length != 0)
                                appName = Encoding.GetEncoding("iso-8859-9").GetString(app.name).TrimEnd('\0', ' ');
                            string norm = appName.ToUpperInvariant().Replace(" ", "");
                            if (norm.Length == 0)
                                continue;
                            if (norm.IndexOf(wanted, StringComparison.Ordinal) >= 0 || wanted.IndexOf(norm, StringComparison.Ordinal) >= 0)
                            {
                                bkmId = app.u16BKMId;
                                break;
                            }
                        }
                    }
                }

                // Any timeout under 30000 ms, including 0 or a negative value, is replaced by
                // 90000 rather than raised to 30000. For example, 20000 becomes 90000.
                int timeoutMs = JsonUtil.GetInt(body, "timeout_ms", _cfg.PaymentTimeoutMs);
                if (timeoutMs < 30000)
                    timeoutMs = 90000;

                // The auth code is copied as at most 6 ASCII bytes and the RRN as at most 12;
                // unused bytes stay zero, and both stay all zero when absent.
                var authBytes = new byte[6];
                if (authCode.Length > 0)
                {
                    string a = authCode.Trim();
                    if (a.Length > 6)
                        a = a.Substring(0, 6);
                    Encoding.ASCII.GetBytes(a, 0, a.Length, authBytes, 0);
                }

                var rrnBytes = new byte[12];
                if (rrn.Length > 0)
                {
                    string rr = rrn.Trim();
                    if (rr.Length > 12)
                        rr = rr.Substring(0, 12);
                    Encoding.ASCII.GetBytes(rr, 0, rr.Length, rrnBytes, 0);
                }

                // Without org_amount_kurus, the original transaction amount is assumed equal to
                // the refund amount.
                int orgAmountKurus = JsonUtil.GetInt(body, "org_amount_kurus", 0);
                if (orgAmountKurus <= 0)
                    orgAmountKurus = (int)amountKurus;

                var orgDateBcd = new byte[5];
                bool sameDay = true;
                DateTime orgDate = DateTime.MinValue;
                bool hasOrgDate = false;

                // ticket_date is read as YYMMDD with a 20 century prefix, and ticket_time as HHMM
                // or HHMMSS, padded with zeros on the right to six digits. Invalid digits simply
                // make TryParseExact fail.
                if (ticketDate.Length == 6 && ticketTime.Length >= 4)
                {
                    string tm = ticketTime;
                    if (tm.Length > 6)
                        tm = tm.Substring(0, 6);
                    while (tm.Length < 6)
                        tm += "0";
                    string stamp = "20" + ticketDate.Substring(0, 2) + "-" + ticketDate.Substring(2, 2) + "-" + ticketDate.Substring(4, 2) +
                                   " " + tm.Substring(0, 2) + ":" + tm.Substring(2, 2) + ":" + tm.Substring(4, 2);
                    hasOrgDate = DateTime.TryParseExact(stamp, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out orgDate);
                }

                // transaction_date is used only when the ticket fields gave no date. A 'T'
                // separator becomes a space, then the fixed formats are tried, then an invariant
                // free parse, then a parse with the current culture.
                if (!hasOrgDate && transactionDate.Length > 0)
                {
                    string txt = transactionDate.Trim().Replace('T', ' ');
                    string[] formats =
                    {
                        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
                        "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy",
                        "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy"
                    };
                    var styles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal;
                    hasOrgDate = DateTime.TryParseExact(txt, formats, CultureInfo.InvariantCulture, styles, out orgDate);
                    if (!hasOrgDate)
                        hasOrgDate = DateTime.TryParse(txt, CultureInfo.InvariantCulture, styles, out orgDate);
                    if (!hasOrgDate)
                        hasOrgDate = DateTime.TryParse(txt, out orgDate);
                }

                // The five BCD bytes hold YY MM DD hh mm, each as two decimal digits in the high
                // and low nibbles. For example, hour 23 becomes 0x23 and minute 7 becomes 0x07;
                // seconds are dropped.
                if (hasOrgDate)
                {
                    int[] parts = { orgDate.Year % 100, orgDate.Month, orgDate.Day, orgDate.Hour, orgDate.Minute };
                    for (int i = 0; i < parts.Length; i++)
                        orgDateBcd[i] = (byte)((parts[i] / 10) << 4 | parts[i] % 10);
                    // sameDay compares against the local calendar date, so a sale from before
                    // midnight counts as a different day just after it.
                    sameDay = orgDate.Date == DateTime.Now.Date;
                }

                // An explicit reverse_mode wins. Otherwise a missing date or a same-day date means
                // void, and an older date means refund.
                string reverseMode = JsonUtil.GetString(body, "reverse_mode", "").Trim().ToLowerInvariant();
                bool isVoid;
                if (reverseMode == "void")
                    isVoid = true;
                else if (reverseMode == "refund")
                    isVoid = false;
                else
                    isVoid = !hasOrgDate || sameDay;

                // A dateless refund can only arise from an explicit "refund" mode, because
                // automatic selection voids whenever the date is missing.
                if (!isVoid && !hasOrgDate)
                    return Fail(0, "referansli iade (REFUND) icin orijinal fis tarihi zorunlu (ticket_date+ticket_time veya transaction_date). Tarihsiz iade Halkbank/ECRPOS ISO RED 12 (Invalid transaction) uretir. Not: bkm=12 Halkbank BKM kimligi; ISO red 12 ayri banka cevap kodudur.");
                if (terminalIdIn.Length == 0)
                    return Fail(0, "kart geri alma icin orijinal islemin terminal_id bilgisi zorunlu (ECRPOS; bos -> banka red 12).");
                if (stanNo == 0)
                    return Fail(0, "kart geri alma icin orijinal islemin stan_no bilgisi zorunlu (satista kaydedilir).");
                if (bkmId <= 0)
                    return Fail(0, "kart geri alma icin bank_bkm_id zorunlu (satista kaydedilir veya banka adi cihaz listesinden cozulemedi: " + bankName + ").");
                // A refund additionally needs a positive batch number and at least one of
                // auth_code, rrn or reference_code; a void needs neither.
                if (!isVoid)
                {
                    if (batchNo <= 0)
                        return Fail(0, "referansli iade icin batch_no zorunlu (ECRPOS; satista kaydedilir).");
                    if (authCode.Length == 0 && rrn.Length == 0 && referenceCode.Length == 0)
                        return Fail(0, "referansli iade icin auth_code, rrn veya reference_code zorunlu (banka ECRPOS profili).");
                }

                int orgTransType = JsonUtil.GetInt(body, "original_transaction_type", 1);
                // A missing or non-positive original_transaction_type falls back to 1.
                if (orgTransType <= 0)
                    orgTransType = 1;

                // Void and refund use different payment type constants. The amount is in kurus
                // with the TL currency code and no installments. batchNo is narrowed to uint.
                var req = new ST_PAYMENT_REQUEST
                {
                    typeOfPayment = (ulong)(isVoid ? 0x200000L : 0x400000L),
                    payAmount = amountKurus,
                    payAmountCurrencyCode = (ushort)ECurrency.CURRENCY_TL,
                    bankBkmId = (ushort)bkmId,
                    batchNo = (uint)batchNo,
                    stanNo = stanNo,
                    numberOfinstallments = 0
                };

                if (!isVoid)
                {
                    // The subtype is set only for a refund and defaults to 7 when payment_subtype
                    // is missing or negative.
                    int subtype = JsonUtil.GetInt(body, "payment_subtype", -1);
                    req.subtypeOfPayment = subtype >= 0 ? (uint)subtype : 7u;
                }

                // An explicit non-negative transaction_flag is passed through. Otherwise the
                // default depends on the mode: 0 for void, 0x10000000 for refund.
                int trxFlag = JsonUtil.GetInt(body, "transaction_flag", -1);
                if (trxFlag < 0)
                    req.transactionFlag = isVoid ? 0u : 0x10000000u;
                else
                    req.transactionFlag = (uint)trxFlag;

                // The terminal id is cut to 8 characters and written as ASCII into the request's
                // terminalId array.
                string terminalId = terminalIdIn.Trim();
                if (terminalId.Length > 8)
                    terminalId = terminalId.Substring(0, 8);
                Encoding.ASCII.GetBytes(terminalId, 0, terminalId.Length, req.terminalId, 0);

                // Original transaction data is filled only for a refund. The reference code
                // prefers reference_code and falls back to rrn; MerchantId is set only when given.
                if (!isVoid)
                {
                    req.OrgTransData.TransactionAmount = (uint)orgAmountKurus;
                    req.OrgTransData.LoyaltyAmount = 0;
                    req.OrgTransData.NumberOfinstallments = 0;
                    req.OrgTransData.AuthorizationCode = authBytes;
                    req.OrgTransData.rrn = rrnBytes;
                    req.OrgTransData.TransactionType = (byte)orgTransType;
                    req.OrgTransData.TransactionDate = orgDateBcd;
                    if (merchantId.Length > 0)
                        req.OrgTransData.MerchantId = Encoding.ASCII.GetBytes(merchantId.Trim());
                    if (referenceCode.Length > 0)
                        req.OrgTransData.referenceCodeOfTransaction = Encoding.ASCII.GetBytes(referenceCode.Trim());
                    else if (rrn.Length > 0)
                        req.OrgTransData.referenceCodeOfTransaction = Encoding.ASCII.GetBytes(rrn.Trim());
                }

                var resp = new ST_PAYMENT_RESPONSE();
                // The call blocks for up to timeoutMs, the timeout adjusted above.
                uint rc = Json_GMPSmartDLL.FP3_FunctionBankingRefundExt(_hInt, ref req, ref resp, timeoutMs);
                // A non-zero device code fails with the identifiers sent, so the message shows
                // exactly what the device received. The extra hint text is added only in refund
                // mode.
                if (rc != 0)
                {
                    string what = isVoid ? "Kart iptali (void)" : "Kart iadesi (refund)";
                    string hint = isVoid
                        ? ""
                        : " | ipucu: ISO RED 12=Invalid transaction (fis tarih/auth/rrn/kart); bkm=" + bkmId + " banka BKM id (Halkbank=12), ISO red ile ayni sayi degil. Kart WITH_CARD takilmali.";
                    return Fail(rc, what + " basarisiz: " + ErrorText(rc) +
                                    " | tid=" + terminalId + " batch=" + batchNo + " stan=" + stanNo +
                                    " auth=" + authCode + " rrn=" + rrn + " bkm=" + bkmId +
                                    " mode=" + (isVoid ? "void" : "refund") +
                                    (hasOrgDate ? " org_date=" + orgDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "") +
                                    hint);
                }

                string newAuth = "";
                string newRrn = "";
                string bankErrCode = "";
                string bankErrMsg = "";
                string appErrCode = "";
                string appErrMsg = "";
                uint paidAmount = 0;
                // A successful device code is not treated as approval yet; the bank payment block
                // is read for the new auth code, RRN and error fields.
                if (resp != null)
                    paidAmount = resp.payAmount;
                if (resp != null && resp.stBankPayment != null)
                {
                    newAuth = SafeStr(resp.stBankPayment.authorizeCode);
                    newRrn = SafeStr(resp.stBankPayment.rrn);
                    var err = resp.stBankPayment.stPaymentErrMessage;
                    if (err != null)
                    {
                        bankErrCode = SafeStr(err.ErrorCode);
                        bankErrMsg = SafeStr(err.ErrorMsg);
                        appErrCode = SafeStr(err.AppErrorCode);
                        appErrMsg = SafeStr(err.AppErrorMsg);
                    }
                }

                string label = isVoid ? "Kart iptali" : "Kart iadesi";
                // A bank error code other than empty, "00" or "0" fails with rc 0. The message
                // text prefers the bank message and falls back to the application message.
                if (bankErrCode.Length > 0 && bankErrCode != "00" && bankErrCode != "0")
                {
                    string msg = label + " banka reddi: " + bankErrCode;
                    if (bankErrMsg.Length > 0)
                        msg += " - " + bankErrMsg;
                    else if (appErrMsg.Length > 0)
                        msg += " - " + appErrMsg;
                    return Fail(0, msg);
                }

                // Application error codes are checked only after the bank code passes, using the
                // same "00"/"0" rule.
                if (appErrCode.Length > 0 && appErrCode != "00" && appErrCode != "0")
                {
                    string msg = label + " uygulama hatasi: " + appErrCode;
                    if (appErrMsg.Length > 0)
                        msg += " - " + appErrMsg;
                    return Fail(0, msg);
                }

                // A response with rc 0 and no error codes, but with no auth code, no RRN and a
                // zero paid amount, is still reported as a failure.
                if (newAuth.Length == 0 && newRrn.Length == 0 && paidAmount == 0)
                {
                    string note = isVoid
                        ? "Ayni gun minimal VOID (terminalId+batch+stan, ECRPOS) denendi; cihaz/banka ekran mesajina bakin (GMP OK ama onay yok)."
                        : "Refund+WITH_CARD denendi; auth/rrn/tarih/tid/stan fisle eslesmeli (ECRPOS). Red 12 = Invalid transaction.";
                    return Fail(0, label + " cihazdan bos cevap (onay/rrn yok). " + note +
                                   " | tid=" + terminalId + " auth=" + authCode + " rrn=" + rrn + " stan=" + stanNo +
                                   (isVoid ? "" : " subtype=WITH_CARD"));
                }

                // On success, the reply returns both the new references (iade_auth_code, iade_rrn)
                // and the original identifiers actually sent, including any bank id resolved from
                // the name.
                return Ok(0, isVoid ? "kart iptali (void) basarili" : "kart iadesi (refund) basarili", new Dictionary<string, object>
                {
                    { "ok", true },
                    { "amount_tl", amountTl },
                    { "amount_kurus", amountKurus },
                    { "org_amount_kurus", orgAmountKurus },
                    { "reverse_mode", isVoid ? "void" : "refund" },
                    { "same_day", sameDay },
                    { "org_trans_date", hasOrgDate ? orgDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "" },
                    { "iade_auth_code", newAuth },
                    { "iade_rrn", newRrn },
                    { "org_auth_code", authCode },
                    { "org_rrn", rrn },
                    { "org_batch_no", batchNo },
                    { "org_stan_no", stanNo },
                    { "org_terminal_id", terminalId },
                    { "resolved_bank_bkm_id", bkmId }
                });
            }
        }

        /// <summary>
        /// PrintTimeoutMs never returns less than 20000 ms. For example, a PRINT_TIMEOUT_MS of
        /// 15000 yields 20000.
        /// </summary>
        private static int PrintTimeoutMs()
        {
            return Math.Max(20000, PRINT_TIMEOUT_MS);
        }

        /// <summary>
        /// IsBelirsizDllHatasi returns true for exactly the four listed return codes and false for
        /// every other code, including 0.
        /// </summary>
        private static bool IsBelirsizDllHatasi(uint rc)
        {
            return rc == 61443 || rc == 61447 || rc == 61467 || rc == 2;
        }

        /// <summary>
        /// SaleInfoSatirKurus gives a line amount of price × count, where a positive precision
        /// scales count by 10^precision. For example, price 1000, count 1500 and precision 3 give
        /// 1000 × 1.5 = 1500. A count of 0 or less is treated as 1, and a null line gives 0.
        /// </summary>
        private static long SaleInfoSatirKurus(ST_SALEINFO si)
        {
            if (si == null)
                return 0;
            long price = (long)si.ItemPrice;
            int count = si.ItemCount;
            if (count <= 0)
                count = 1;
            if (si.ItemCountPrecision > 0)
            {
                double scale = Math.Pow(10.0, si.ItemCountPrecision);
                // The fractional product is rounded away from zero, so a half kurus rounds up in
                // magnitude. For example, price 333, count 500 and precision 3 give 166.5, which
                // becomes 167.
                return (long)Math.Round(price * (count / scale), MidpointRounding.AwayFromZero);
            }

            // With precision 0 the product stays in integer arithmetic on long, so no rounding
            // occurs.
            return price * count;
        }
    }
}

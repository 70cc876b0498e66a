/*
 * These methods run the fiscal device's ticket lifecycle through GMPSmartDLL and Json_GMPSmartDLL
 * calls. They sync departments with the device's allowed KDV rates, void or finish an open ticket,
 * issue a void-sale ticket for a completed sale, void a single payment, and open an empty sale
 * session. Each public method takes _lock, applies connection settings from the body and
 * initializes the bridge when it is not ready. It then reads the device's current transaction
 * handle. The methods share _payInProgress, _payCancelRequested, _payClosedOk, the active
 * transaction set through SetActiveTrx, and the KDV cache fields _kdvDeptHarita and
 * _taxYuzdeByIndex.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using GmpSampleSim;

namespace RenroTra
{
    internal sealed partial class GmpBridge : IDisposable
    {
        /// <summary>KDV / departman eslesmesi (DepartmanYonet.KdvSenkronlaYenidenHazirla-Cs).</summary>
        public BridgeResult DepartmanSenkron(Dictionary<string, object> body)
        {
            // The whole sync runs under _lock so its device calls and KDV cache updates cannot
            // interleave with the other bridge methods that share the same handle and fields.
            lock (_lock)
            {
                // A null body becomes an empty dictionary before the connection settings are
                // applied. A failed apply aborts only when the bridge is not ready yet; an already
                // ready bridge carries on with its existing connection.
                BridgeResult conn = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
                if (!conn.Ok && !_ready) return conn;
                string err;
                // Initialization is lazy: TryInitUnlocked runs only on the first call, or after
                // the bridge has lost its ready state.
                if (!_ready && !TryInitUnlocked(out err)) return Fail(0, err);

                // The supervisor password is required because it is passed to both the Z report
                // and FP3_SetDepartments; it is checked before any device traffic beyond init.
                string pass = JsonUtil.GetString(body, "supervisor_password", "");
                if (string.IsNullOrWhiteSpace(pass))
                    return Fail(0, "supervisor_password zorunlu (ÖKC yonetici sifresi).");

                // Echo must run before the pairing test below, because it sets _lastEchoKeyExpired
                // and _lastEchoPaired, which that test reads.
                var echo = EchoUnlocked();
                if (!echo.Ok) return echo;

                // Pairing is redone only when the echo reported an expired key or no pairing;
                // otherwise the existing pairing is reused.
                if (_lastEchoKeyExpired || !_lastEchoPaired)
                {
                    var pn = PairingUnlocked();
                    if (!pn.Ok) return pn;
                }

                // Only the exact value 1 enables the Z report, so do_z=2 or a missing key both
                // mean no report.
                bool doZ = JsonUtil.GetInt(body, "do_z", 0) == 1;
                // Lunch voucher defaults to 1 when the key is absent. Any nonzero value is stored
                // as 1 and zero as 0, so lunch_voucher=5 yields 1.
                byte bLunch = 1;
                if (body != null && body.ContainsKey("lunch_voucher"))
                    bLunch = (byte)(JsonUtil.GetInt(body, "lunch_voucher", 1) != 0 ? 1 : 0);
                uint rAllowed;
                // The allowed rate string is parsed only when the read returned rc 0. Otherwise an
                // empty list goes to OranTablosuKullanilabilir, and a rejection there fails with
                // the read's rc.
                string rawAllowed = AllowedKdvHamOku(out rAllowed);
                List<int> cihazAllowed = rAllowed == 0 ? AllowedKdvParse(rawAllowed) : new List<int>();
                if (!OranTablosuKullanilabilir(cihazAllowed))
                    return Fail(rAllowed, "AllowedKDV okunamadi; departman yazilamaz. rc=" + ErrorText(rAllowed));

                string errCache;
                // The refresh error text is discarded here. A failed refresh shows up only through
                // the compatibility check and the _taxYuzdeByIndex test further down.
                KdvCacheYenile(out errCache);
                // When departments already match, nothing is written and a requested Z report is
                // also skipped. The caller learns this from skipped=true and z_skipped.
                if (DepartmanUyumluMu())
                {
                    string mesaj = "Departmanlar uyumlu - yazim yok";
                    if (doZ) mesaj += " (Z raporu atlandi - SetDepartments gerekmedi)";
                    return Ok(0, mesaj, new Dictionary<string, object>
                    {
                        { "skipped", true },
                        { "departman_uyumlu", true },
                        { "needs_departman_senkron", false },
                        { "kdv_cache_ok", true },
                        { "kdv_cache_hata", "" },
                        { "dept_count", _kdvDeptHarita == null ? 0 : _kdvDeptHarita.Count },
                        { "allowed_kdv", cihazAllowed },
                        { "dept_map", DictIntByteToObj(_kdvDeptHarita) },
                        { "eksik_departman_kdv", EksikDepartmanKdvOranlari() },
                        { "lunch_voucher", (int)bLunch },
                        { "z_skipped", doZ },
                    });
                }

                // GMP3_SDK_CodeSample.cs: oneCikanKdvBelirlendi -> FUNCTION_REPORT_Z, AGENT_PASSWORD
                if (doZ)
                {
                    // The Z report runs before the write, and its failure aborts before
                    // FP3_SetDepartments is called. The device is therefore never left
                    // half-written by this path.
                    var zSonuc = FunctionReportUnlocked(2, pass);
                    if (!zSonuc.Ok)
                        return Fail(zSonuc.Code, "Z raporu basarisiz (departman yazimi icin gerekebilir): " + zSonuc.Message);
                }
                // Tax indexes are looked up by percentage in this table, so without it no
                // department can be given a tax index.
                if (_taxYuzdeByIndex == null || _taxYuzdeByIndex.Count == 0)
                    return Fail(0, "GetTaxRates tablosu okunamadi; SetDepartments iptal.");
                // At most 12 departments are written. With 14 allowed rates, only the first 12
                // become departments and the last two are dropped.
                int n = Math.Min(cihazAllowed.Count, 12);

                var set = new ST_DEPARTMENT[n];
                // Department i takes the i-th allowed rate and the first table position holding
                // that percentage. For allowed [1,10,20] and table [0,1,10,20], the indexes are 1,
                // 2 and 3, and the names are KDV1, KDV10 and KDV20.
                for (int i = 0; i < n; i++)
                {
                    int oranInt = cihazAllowed[i];
                    int tiIdx = -1;
                    for (int t = 0; t < _taxYuzdeByIndex.Count; t++)
                    {
                        if (_taxYuzdeByIndex[t] == oranInt)
                        {
                            tiIdx = t;
                            break;
                        }
                    }
                    // A single allowed rate missing from the device table aborts the whole write
                    // before anything is sent, so departments are never partly replaced.
                    if (tiIdx < 0)
                        return Fail(0, "KDV %" + oranInt + " cihaz GetTaxRates tablosunda yok; SetDepartments iptal.");
                    // Names are cut to 20 characters. Price is 0 and the limit is 99999999, with
                    // the lunch flag chosen above.
                    set[i] = new ST_DEPARTMENT
                    {
                        szDeptName = Trunc("KDV" + oranInt, 20),
                        u8TaxIndex = (byte)tiIdx,
                        iCurrencyType = ECurrency.CURRENCY_TL,
                        iUnitType = EItemUnitTypes.ITEM_NUMBER,
                        u64Limit = 99999999UL,
                        u64Price = 0UL,
                        bLuchVoucher = bLunch,
                    };
                }

                // The count is sent as a byte, which is safe because n is at most 12. A nonzero rc
                // suggests retrying with do_z=1.
                uint rc = Json_GMPSmartDLL.FP3_SetDepartments(_hInt, ref set, (byte)n, pass);
                if (rc != 0)
                    return Fail(rc, "FP3_SetDepartments: " + ErrorText(rc) + " (Z raporu gerekebilir - do_z=1 ile tekrar deneyin.)");

                string errOkuma;
                // The cache is read again after the write. The result stays Ok even when that read
                // fails; kdv_cache_ok then reports false and the message changes.
                bool okumaOk = KdvCacheYenile(out errOkuma);
                // Compatibility is checked against the fresh cache, so needs_departman_senkron
                // reflects the device state after the write rather than the intent.
                bool uyumlu = DepartmanUyumluMu();
                return Ok(rc, okumaOk ? "departman senkron ok" : "SetDepartments OK ama okuma basarisiz", new Dictionary<string, object>
                {
                    { "skipped", false },
                    { "departman_uyumlu", uyumlu },
                    { "needs_departman_senkron", !uyumlu },
                    { "kdv_cache_ok", okumaOk },
                    { "kdv_cache_hata", okumaOk ? "" : (errOkuma ?? "") },
                    { "dept_count", n },
                    { "allowed_kdv", cihazAllowed },
                    { "dept_map", DictIntByteToObj(_kdvDeptHarita) },
                    { "eksik_departman_kdv", EksikDepartmanKdvOranlari() },
                    { "lunch_voucher", (int)bLunch },
                });
            }
        }

        /// <summary>Acik mali fisi iptal eder; odeme oncesi temizlik veya "fis acik" hatasi sonrasi kullanilir.</summary>
        public BridgeResult VoidOpenTicket(Dictionary<string, object> body)
        {
            // Voiding runs under _lock, so it cannot overlap a payment flow started by another
            // bridge method.
            lock (_lock)
            {
                // While a payment loop is running, this only raises the cancel flag for that loop
                // and returns a failure; the device is not touched.
                if (_payInProgress)
                {
                    _payCancelRequested = true;
                    return Fail(0, "Ödeme suruyor. Acik fis ekranindan «Kart beklemesini iptal et» secenegini kullanin.");
                }
                // Connection handling and lazy init follow the same rule as the other entry
                // points: a failed apply matters only before the bridge is ready.
                BridgeResult conn = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
                if (!conn.Ok && !_ready) return conn;
                string err;
                if (!_ready && !TryInitUnlocked(out err)) return Fail(0, err);

                // The rc of FP3_GetCurrentHandle is not checked. A handle of 0 is the only sign
                // used for "no open ticket", which returns Ok with voided=false.
                byte[] uniqueId = new byte[24];
                ulong hTrx = 0;
                uint rc = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref hTrx, uniqueId, uniqueId.Length, 10000);
                if (hTrx == 0)
                    return Ok(0, "acik fis yok", new Dictionary<string, object> { { "voided", false } });

                var st = new ST_TICKET();
                // When the ticket cannot be read, or is already a cancel ticket, the payment
                // analysis is skipped and control goes straight to FP3_VoidAll.
                uint rcTicket = Json_GMPSmartDLL.FP3_GetTicket(_hInt, hTrx, ref st, 10000);
                string voidOdemeTipi = "nakit";
                if (rcTicket == 0 && !TicketIptalFisi(st))
                {
                    bool tamOdeme = TicketOdemeTam(st);
                    bool maliYazildi = TicketMaliYazildi(st);
                    bool mfBasildi = TicketMfBasildi(st);
                    long odenenOnce = TicketOdemeToplamKurus(st);
                    // Successful payment lines are tallied by type: 1 counts as cash, 4 as card,
                    // and anything else as other. Null or failed lines are ignored.
                    int voidNakitSatir = 0;
                    int voidKartSatir = 0;
                    int voidDigerSatir = 0;
                    if (st.stPayment != null)
                    {
                        for (int pi = 0; pi < st.stPayment.Length; pi++)
                        {
                            if (st.stPayment[pi] == null || !TicketOdemeSatiriBasarili(st.stPayment[pi])) continue;
                            ulong tip = st.stPayment[pi].typeOfPayment;
                            if (tip == 1UL) voidNakitSatir++;
                            else if (tip == 4UL) voidKartSatir++;
                            else voidDigerSatir++;
                        }
                    }
                    voidOdemeTipi = "nakit";
                    // Because && binds tighter than ||, the result is parcali when both cash and
                    // card exist or any other type exists. For example, 1 cash plus 1 card gives
                    // parcali, a single type 3 line gives parcali, and only card lines give
                    // kredi_karti.
                    if (voidNakitSatir > 0 && voidKartSatir > 0 || voidDigerSatir > 0)
                        voidOdemeTipi = "parcali";
                    else if (voidKartSatir > 0)
                        voidOdemeTipi = "kredi_karti";
                    // A ticket that is fully paid, fiscally written or already MF-printed is not
                    // voided. It is finished through PrintMfVeKapat instead, and the result
                    // reports voided=false and closed=true.
                    if (tamOdeme || maliYazildi || mfBasildi)
                    {
                        ST_CLOSE sPayClose = new ST_CLOSE();
                        BridgeResult payClose = PrintMfVeKapat(hTrx, ref st, ref sPayClose);
                        if (payClose.Ok)
                        {
                            return Ok(0, "acik fis PrintMF ile tamamlandi", new Dictionary<string, object>
                            {
                                { "voided", false },
                                { "closed", true },
                                { "eku_no", sPayClose.EkuNo },
                                { "z_no", sPayClose.ZNo },
                                { "fis_no", sPayClose.FisNo },
                                { "odeme_tipi", voidOdemeTipi },
                                { "total_kurus", (long)st.TotalReceiptAmount },
                            });
                        }
                        // The failure message includes the paid and total amounts and the handle,
                        // so the operator can match it to the terminal screen.
                        return Fail(0,
                            "Acik fis PrintMF ile tamamlanamadi: " + payClose.Message +
                            ". Terminal ekranindaki acik fisi/uyariyi tamamlayip tekrar deneyin. odeme=" +
                            TicketOdemeToplamKurus(st) + "/" + st.TotalReceiptAmount + ", handle=" + hTrx);
                    }

                    // A partly paid ticket has its successful payments voided one by one before
                    // FP3_VoidAll.
                    if (odenenOnce > 0)
                    {
                        // The loop count comes from totalNumberOfPayments and falls back to the
                        // array length when that is zero or negative.
                        int voidCount = (int)st.totalNumberOfPayments;
                        if (voidCount <= 0 && st.stPayment != null) voidCount = st.stPayment.Length;
                        // Payments are voided from the last index back to the first, and the
                        // ticket is reloaded after each one. With three payments where #1 failed,
                        // #2 is voided, then #0.
                        for (int i = voidCount - 1; i >= 0; i--)
                        {
                            if (st.stPayment == null || i >= st.stPayment.Length || !TicketOdemeSatiriBasarili(st.stPayment[i]))
                                continue;
                            uint rcVp = Json_GMPSmartDLL.FP3_VoidPayment(_hInt, hTrx, (ushort)i, ref st, 10000);
                            if (rcVp != 0)
                            {
                                // A paper-out error goes to FailPaperRecovery with stage
                                // "payment". Any other error stops the loop, and payments already
                                // voided stay voided.
                                if (IsPaperOutError(rcVp))
                                    return FailPaperRecovery(hTrx, rcVp, "FP3_VoidPayment(#" + i + ")", "payment", st);
                                return Fail(rcVp, "FP3_VoidPayment(#" + i + "): " + ErrorText(rcVp) +
                                    " - parcali odeme iptal edilemedi; handle=" + hTrx);
                            }
                            TicketYenile(hTrx, ref st);
                        }
                    }
                }

                // FP3_VoidAll cancels the ticket's remaining content and updates st in place.
                rc = Json_GMPSmartDLL.FP3_VoidAll(_hInt, hTrx, ref st, 10000);
                if (rc != 0)
                {
                    // Only rc 2354 gets recovery. The ticket is reloaded; if it has already become
                    // a cancel ticket it is just closed, and otherwise completion through PrintMF
                    // is attempted.
                    if (rc == 2354)
                    {
                        TicketYenile(hTrx, ref st);
                        if (TicketIptalFisi(st))
                        {
                            ST_CLOSE sCloseIptal = new ST_CLOSE();
                            // The cancel ticket is closed through PrintCloseKurtar with a 10
                            // second timeout, and its EKU, Z and receipt numbers are returned.
                            BridgeResult closeIptal = PrintCloseKurtar(hTrx, ref st, ref sCloseIptal, 10000, true);
                            if (!closeIptal.Ok)
                                return Fail(rc, "FP3_VoidAll: " + ErrorText(rc) +
                                    " - iptal fisi kapatilamadi: " + closeIptal.Message + ". handle=" + hTrx);
                            return Ok(rc, "iptal fisi zaten acik, kapatildi", new Dictionary<string, object>
                            {
                                { "voided", true },
                                { "closed", true },
                                { "eku_no", sCloseIptal.EkuNo },
                                { "z_no", sCloseIptal.ZNo },
                                { "fis_no", sCloseIptal.FisNo },
                            });
                        }
                        ST_CLOSE sRecover = new ST_CLOSE();
                        // When a PrintMF completion succeeds, the result reports voided=false,
                        // because the sale was printed rather than cancelled.
                        BridgeResult rec = PrintMfVeKapat(hTrx, ref st, ref sRecover);
                        if (rec.Ok)
                        {
                            return Ok(0, "acik fis PrintMF ile tamamlandi", new Dictionary<string, object>
                            {
                                { "voided", false },
                                { "closed", true },
                                { "eku_no", sRecover.EkuNo },
                                { "z_no", sRecover.ZNo },
                                { "fis_no", sRecover.FisNo },
                                { "odeme_tipi", voidOdemeTipi },
                                { "total_kurus", (long)st.TotalReceiptAmount },
                            });
                        }
                        return Fail(rc, "FP3_VoidAll: " + ErrorText(rc) +
                            " - dokumana gore PrintMF recovery denendi fakat tamamlanamadi: " + rec.Message +
                            ". Terminal ekranindaki acik fisi/uyariyi tamamlayip tekrar deneyin. handle=" + hTrx);
                    }
                    // Any other VoidAll error fails and leaves the ticket open. Clearing it then
                    // has to be done from the terminal.
                    return Fail(rc, "FP3_VoidAll: " + ErrorText(rc) + " - terminalden Fis Iptal/Islem Iptal ile temizleyip tekrar deneyin. handle=" + hTrx);
                }

                var closeAfterVoid = new ST_CLOSE();
                // After a successful VoidAll the handle still needs a close. A failed close is
                // reported with the close's own code rather than the VoidAll rc.
                BridgeResult kp = PrintCloseKurtar(hTrx, ref st, ref closeAfterVoid, 10000, true);
                if (!kp.Ok)
                    return Fail(kp.Code, "FP3_VoidAll basarili fakat FP3_Close ile handle kapatilamadi: " + kp.Message +
                        " - terminal ekranindaki iptal fisini tamamlayip tekrar deneyin. handle=" + hTrx);
                return Ok(rc, "acik fis iptal edildi ve kapatildi", new Dictionary<string, object>
                {
                    { "voided", true },
                    { "closed", true },
                    { "eku_no", closeAfterVoid.EkuNo },
                    { "z_no", closeAfterVoid.ZNo },
                    { "fis_no", closeAfterVoid.FisNo },
                });
            }
        }

        /// <summary>Tamam tutarı ödenmiş ve PrintMF basılmış fiş void — GMP4_SDK_CodeSample.cs satışiptali.</summary>
        public BridgeResult VoidCompletedSale(Dictionary<string, object> body)
        {
            // The void sale runs under _lock, so the active-transaction and payment flags set
            // below cannot be changed by another bridge call meanwhile.
            lock (_lock)
            {
                // Unlike VoidOpenTicket, a running payment is refused without setting the cancel
                // flag.
                if (_payInProgress)
                    return Fail(0, "Odeme suruyor; satis iptali baslatilamaz");

                BridgeResult conn = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
                if (!conn.Ok && !_ready) return conn;
                string err;
                if (!_ready && !TryInitUnlocked(out err)) return Fail(0, err);

                // The original Z and receipt numbers must be positive. The EKU number is optional
                // and is only echoed back in the result.
                int orgZ = JsonUtil.GetInt(body, "org_z_no", 0);
                int orgFis = JsonUtil.GetInt(body, "org_fis_no", 0);
                int orgEku = JsonUtil.GetInt(body, "org_eku_no", 0);
                if (orgZ <= 0 || orgFis <= 0)
                    return Fail(0, "org_z_no ve org_fis_no zorunlu (> 0)");

                // total_kurus takes precedence. Otherwise total is read as lira and rounded away
                // from zero, so 0.125 becomes 12.5 and then 13 kurus.
                int totalKurus = JsonUtil.GetInt(body, "total_kurus", 0);
                if (totalKurus <= 0)
                {
                    double tt = JsonUtil.GetDouble(body, "total", 0);
                    if (tt <= 0) return Fail(0, "total_kurus veya total zorunlu ve > 0");
                    totalKurus = (int)Math.Round(tt * 100.0, MidpointRounding.AwayFromZero);
                }
                uint voidAmount = (uint)totalKurus;

                byte[] uniqueId = new byte[24];
                ulong hOpen = 0;
                uint rc = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref hOpen, uniqueId, uniqueId.Length, 10000);
                // A ticket already open on the device is voided first. TryVoid results 0 and 2341
                // are both accepted, followed by a 200 ms pause before the new ticket starts.
                if (hOpen != 0)
                {
                    uint voidRc = TryVoid(hOpen);
                    if (voidRc != 0 && voidRc != 2341)
                        return Fail(voidRc, "Satis iptali oncesi acik fis temizlenemedi: " + ErrorText(voidRc) + " - handle=" + hOpen);
                    Thread.Sleep(200);
                }

                // Pairing and the KDV cache are ensured before starting, because item lines need
                // the department map.
                BridgeResult pairPre = EnsurePairedAndKdvCacheUnlocked();
                if (!pairPre.Ok) return pairPre;

                if (!_kdvCacheOk || _kdvDeptHarita == null || _kdvDeptHarita.Count == 0)
                    return Fail(0, "KDV/departman tablosu yok: " + _kdvCacheHata + " Cihaz yonetiminde «Departman senkron» gerekir.");

                var kalemDicts = JsonUtil.GetObjectList(body, "items");
                // The barcode argument is 24 bytes of 0xFF, and the employee code is the ASCII
                // text POSIX-VOID.
                byte[] nullBarcodeT = new byte[24];
                for (int z = 0; z < nullBarcodeT.Length; z++) nullBarcodeT[z] = 0xFF;
                byte[] employeeCodeT = Encoding.ASCII.GetBytes("POSIX-VOID");
                ulong hVoidSale = 0;
                rc = GMPSmartDLL.FP3_Start(_hInt, ref hVoidSale, 0, nullBarcodeT, nullBarcodeT.Length,
                    null, 0, employeeCodeT, employeeCodeT.Length, 10000);
                // When FP3_Start reports that pairing is required, pairing is done once, the
                // handle is reset and the start is retried once.
                if (IsPairingRequired(rc))
                {
                    BridgeResult pn = PairingUnlocked();
                    if (!pn.Ok) return Fail(pn.Code, "Eslesme gerekli. Pairing basarisiz: " + pn.Message);
                    hVoidSale = 0;
                    rc = GMPSmartDLL.FP3_Start(_hInt, ref hVoidSale, 0, nullBarcodeT, nullBarcodeT.Length,
                        null, 0, employeeCodeT, employeeCodeT.Length, 10000);
                }
                if (rc != 0 || hVoidSale == 0)
                    return Fail(rc, "FP3_Start: " + ErrorText(rc));

                // From here the void sale counts as an in-progress payment. The active transaction
                // is set so other calls see it, and the finally block undoes these flags on every
                // exit.
                _payInProgress = true;
                _payCancelRequested = false;
                _payClosedOk = false;
                SetActiveTrx(hVoidSale);

                ST_TICKET st = new ST_TICKET();
                try
                {
                    // The ticket header type TVoidSale makes this ticket a void sale rather than a
                    // normal sale. A header failure voids the new handle.
                    rc = GMPSmartDLL.FP3_TicketHeader(_hInt, hVoidSale, TTicketType.TVoidSale, 10000);
                    if (rc != 0)
                        return FailAndVoid(hVoidSale, rc, "FP3_TicketHeader(TVoidSale)");

                    ulong optFlags = 0, wantedFlags = 7UL;
                    // Option flags are requested with the wanted mask 7. A failure voids the
                    // ticket through FailAndVoid.
                    rc = GMPSmartDLL.FP3_OptionFlags(_hInt, hVoidSale, ref optFlags, wantedFlags, 0UL, 10000);
                    if (rc != 0)
                        return FailAndVoid(hVoidSale, rc, "FP3_OptionFlags");

                    if (kalemDicts.Count > 0)
                    {
                        // Each item dict is converted with its 1-based position and sent on its
                        // own. A conversion error voids the ticket, while ItemSaleGonder failures
                        // are returned exactly as that method produced them.
                        for (int ki = 0; ki < kalemDicts.Count; ki++)
                        {
                            ST_ITEM st_item;
                            string kerr;
                            if (!KalemDictStItemYap(kalemDicts[ki], _kdvDeptHarita, ki + 1, out st_item, out kerr))
                                return FailAndVoid(hVoidSale, 0, kerr);
                            var tekKalem = new List<ST_ITEM> { st_item };
                            BridgeResult ktsonuc = ItemSaleGonder(ref hVoidSale, tekKalem, ref st);
                            if (!ktsonuc.Ok) return ktsonuc;
                        }
                    }
                    else
                    {
                        // Without items, one line covers the whole amount. dept_index is 1-based,
                        // clamped to at least 1, then stored 0-based, so 3 becomes 2.
                        int deptIdx = JsonUtil.GetInt(body, "dept_index", _cfg.DeptIndex);
                        if (deptIdx < 1) deptIdx = 1;
                        string itemName = JsonUtil.GetString(body, "item_name", "POSIX IPTAL");
                        // The name is cleaned to 20 characters and falls back to the default when
                        // cleaning leaves it empty.
                        itemName = FisAdiTemizle(itemName, 20);
                        if (itemName.Length == 0) itemName = "POSIX IPTAL";
                        var tekKalem = new List<ST_ITEM>
                        {
                            new ST_ITEM
                            {
                                type = 1,
                                subType = 0,
                                deptIndex = (byte)(deptIdx - 1),
                                amount = voidAmount,
                                currency = (ushort)ECurrency.CURRENCY_TL,
                                count = 1,
                                unitType = 1,
                                pluPriceIndex = 0,
                                countPrecition = 0,
                                name = itemName,
                                barcode = "",
                            },
                        };
                        BridgeResult ktsonuc = ItemSaleGonder(ref hVoidSale, tekKalem, ref st);
                        if (!ktsonuc.Ok) return ktsonuc;
                    }

                    // The ticket is reloaded for the device total. A gap of more than 1 kurus
                    // switches the payment to that total: requested 1000 with device 1250 pays
                    // 1250, while device 1001 keeps 1000.
                    TicketYenile(hVoidSale, ref st);
                    long voidTotal = st.TotalReceiptAmount;
                    if (voidTotal > 0 && Math.Abs(voidTotal - voidAmount) > 1)
                        voidAmount = (uint)voidTotal;

                    // Timeouts under 30000 ms are replaced by 90000, not 30000. So 20000 becomes
                    // 90000, while 45000 is kept.
                    int voidTimeout = JsonUtil.GetInt(body, "timeout_ms", _cfg.PaymentTimeoutMs);
                    if (voidTimeout < 30000) voidTimeout = 90000;
                    // One tender of type 1 pays the whole voidAmount in TL, with no bonus, bank or
                    // installments.
                    ulong tenderType = 1UL;
                    ST_PAYMENT_REQUEST paymentRequest = new ST_PAYMENT_REQUEST
                    {
                        typeOfPayment = tenderType,
                        subtypeOfPayment = 0,
                        payAmount = voidAmount,
                        payAmountBonus = 0,
                        payAmountCurrencyCode = (ushort)ECurrency.CURRENCY_TL,
                        bankBkmId = 0,
                        numberOfinstallments = 0,
                        transactionFlag = 0,
                        flags = 0
                    };
                    // A failed payment voids the ticket, and the current ticket state is passed
                    // along to FailAndVoid.
                    rc = Json_GMPSmartDLL.FP3_Payment(_hInt, hVoidSale, ref paymentRequest, ref st, voidTimeout);
                    if (rc != 0)
                        return FailAndVoid(hVoidSale, rc, "FP3_Payment(void-sale tender)", st);

                    var sCloseSale = new ST_CLOSE();
                    BridgeResult kapS = PrintMfVeKapat(hVoidSale, ref st, ref sCloseSale);
                    // _payClosedOk records whether the close succeeded, so the finally block can
                    // decide which handle stays active.
                    _payClosedOk = kapS.Ok;
                    if (!kapS.Ok)
                        return kapS;

                    return Ok(0, "satis iptali tamamlandi", new Dictionary<string, object>
                    {
                        { "void_sale", true },
                        { "org_z_no", orgZ },
                        { "org_fis_no", orgFis },
                        { "org_eku_no", orgEku },
                        { "eku_no", sCloseSale.EkuNo },
                        { "z_no", sCloseSale.ZNo },
                        { "fis_no", sCloseSale.FisNo },
                        { "amount_kurus", (long)voidAmount },
                    });
                }
                finally
                {
                    // The finally block runs on every exit, including early returns. When the
                    // close did not succeed, hVoidSale stays the active transaction for later
                    // recovery; otherwise it is cleared to 0.
                    _payInProgress = false;
                    if (!_payClosedOk)
                        SetActiveTrx(hVoidSale);
                    else
                        SetActiveTrx(0);
                }
            }
        }

        /// <summary>Kismi/parcali odemede son eklenen kaydi iptal eder; fisi acik birakir (X toplam &lt; Y tamam).</summary>
        public BridgeResult VoidPayment(Dictionary<string, object> body)
        {
            // Payment voiding runs under _lock, matching the other ticket entry points.
            lock (_lock)
            {
                // As in VoidOpenTicket, a running payment only gets its cancel flag raised, and
                // nothing is sent to the device.
                if (_payInProgress)
                {
                    _payCancelRequested = true;
                    return Fail(0, "Ödeme suruyor. Acik fis ekranindan «Kart beklemesini iptal et» secenegini kullanin.");
                }
                BridgeResult conn = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
                if (!conn.Ok && !_ready) return conn;
                string err;
                if (!_ready && !TryInitUnlocked(out err)) return Fail(0, err);

                // A payment_index of -1, the default, means the last successful payment is chosen
                // below.
                int paymentIndex = JsonUtil.GetInt(body, "payment_index", -1);
                byte[] uniqueId = new byte[24];
                ulong hTrx = 0;
                uint rc = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref hTrx, uniqueId, uniqueId.Length, 10000);
                // Unlike VoidOpenTicket, having no open ticket is a failure here.
                if (hTrx == 0)
                    return Fail(0, "Acik fis yok; odeme iptal edilemez");

                var st = new ST_TICKET();
                uint rcTicket = Json_GMPSmartDLL.FP3_GetTicket(_hInt, hTrx, ref st, 10000);
                if (rcTicket != 0)
                    return Fail(rcTicket, "FP3_GetTicket: " + ErrorText(rcTicket));

                // A ticket that is already printed or fiscally written cannot have a payment
                // voided. It is closed instead and reports voided_payment=false.
                if (TicketMfBasildi(st) || TicketMaliYazildi(st))
                {
                    ST_CLOSE sVoidPay = new ST_CLOSE();
                    BridgeResult closeP = PrintCloseKurtar(hTrx, ref st, ref sVoidPay, 10000, true);
                    if (!closeP.Ok)
                        return Fail(0, "Fis basilmis; odeme iptal edilemez. Kapatma: " + closeP.Message);
                    return Ok(0, "fis zaten basildi, kapatildi", new Dictionary<string, object>
                    {
                        { "voided_payment", false },
                        { "closed", true },
                        { "eku_no", sVoidPay.EkuNo },
                        { "z_no", sVoidPay.ZNo },
                        { "fis_no", sVoidPay.FisNo },
                    });
                }

                /*Ödeme tamamlandı, basım bekleniyor — PrintMF ile devam et*/
                if (TicketOdemeTam(st))
                {
                    ST_CLOSE sPayDone = new ST_CLOSE();
                    BridgeResult pmfOdeme = PrintMfVeKapat(hTrx, ref st, ref sPayDone);
                    if (!pmfOdeme.Ok) return pmfOdeme;
                    return Ok(0, "odeme alinmis fis basildi", new Dictionary<string, object>
                    {
                        { "voided_payment", false },
                        { "closed", true },
                        { "eku_no", sPayDone.EkuNo },
                        { "z_no", sPayDone.ZNo },
                        { "fis_no", sPayDone.FisNo },
                    });
                }

                // The valid range comes from totalNumberOfPayments and falls back to the array
                // length when that is zero or negative.
                int count = (int)st.totalNumberOfPayments;
                if (count <= 0)
                {
                    if (st.stPayment != null) count = st.stPayment.Length;
                }
                int alternativeIndex = TicketSonBasariliOdemeIndex(st);
                // A negative index is replaced by the last successful payment; when none exists
                // the call fails.
                if (paymentIndex < 0) paymentIndex = alternativeIndex;
                if (paymentIndex < 0)
                    return Fail(0, "Iptal edilecek basarili odeme bulunamadi (payment_index / basarili odeme bos)");
                // The message shows the allowed range. For a count of 2 and an index of 3 it reads
                // 0..1.
                if (paymentIndex >= count)
                    return Fail(0, "payment_index (" + paymentIndex + ") gecerli aralik disinda (0.." + (count - 1) + ")");
                // The chosen line must exist in the array and be successful, and the last
                // successful index is reported as a hint.
                if (st.stPayment == null || paymentIndex >= st.stPayment.Length ||
                    !TicketOdemeSatiriBasarili(st.stPayment[paymentIndex]))
                    return Fail(0, "Bu odeme satiri zaten basarisiz; void edilemez. Son basarili index=" + alternativeIndex);

                rc = Json_GMPSmartDLL.FP3_VoidPayment(_hInt, hTrx, (ushort)paymentIndex, ref st, 10000);
                if (rc != 0)
                {
                    // A paper-out error goes through FailPaperRecovery with stage "payment", the
                    // same as in VoidOpenTicket.
                    if (IsPaperOutError(rc))
                        return FailPaperRecovery(hTrx, rc, "FP3_VoidPayment(#" + paymentIndex + ")", "payment", st);
                    return Fail(rc, "FP3_VoidPayment(#" + paymentIndex + "): " + ErrorText(rc));
                }

                // After a reload, the remaining amount is the total minus the paid amount, clamped
                // at 0. A total of 10000 with 4000 paid leaves 6000, reported under both
                // kalan_kurus and remaining_kurus.
                TicketYenile(hTrx, ref st);
                long odenen = TicketOdemeToplamKurus(st);
                long toplam = st.TotalReceiptAmount;
                long kalan = toplam > odenen ? toplam - odenen : 0;
                return Ok(rc, "odeme iptal edildi", new Dictionary<string, object>
                {
                    { "voided_payment", true },
                    { "payment_index", paymentIndex },
                    { "payment_count", TicketOdemeSayisi(st) },
                    { "total_kurus", toplam },
                    { "total_payment", odenen },
                    { "kalan_kurus", kalan },
                    { "remaining_kurus", kalan },
                    { "trx", hTrx.ToString() },
                });
            }
        }

        /// <summary>Pos_OKC/GMP4 Data_Logic.E_TicketStartRun akisina benzer: FP3_Start + FP3_TicketHeader + kalemsiz acik fis.</summary>
        public BridgeResult TicketStart(Dictionary<string, object> body)
        {
            // Starting a session runs under _lock, so the reuse check and the new start cannot
            // race with another ticket call.
            lock (_lock)
            {
                // A new session is refused while a payment is running.
                if (_payInProgress)
                    return Fail(0, "Odeme suruyor; fis oturumu baslatilamaz");

                BridgeResult conn = ApplyConnectionUnlocked(body ?? new Dictionary<string, object>());
                if (!conn.Ok && !_ready) return conn;
                string err;
                if (!_ready && !TryInitUnlocked(out err)) return Fail(0, err);

                byte[] uniqueId = new byte[24];
                ulong hChk = 0;
                // An existing handle is reused when it has no payment, fiscal write or MF print,
                // and is refused otherwise. The reuse path does not call SetActiveTrx.
                uint rcChk = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref hChk, uniqueId, uniqueId.Length, 10000);
                if (hChk != 0)
                {
                    var stChk = new ST_TICKET();
                    TicketYenile(hChk, ref stChk);
                    if (TicketOdemeToplamKurus(stChk) > 0 || TicketMaliYazildi(stChk) || TicketMfBasildi(stChk))
                    {
                        return Fail(0, "Acik fis odeme/mali durumda; yeni oturum baslatilamaz. handle=" + hChk);
                    }
                    return Ok(0, "fis oturumu zaten acik", new Dictionary<string, object>
                    {
                        { "session_active", true },
                        { "reused", true },
                        { "handle", hChk.ToString() },
                        { "item_count", (int)stChk.totalNumberOfItems },
                        { "total_receipt", (long)stChk.TotalReceiptAmount },
                    });
                }

                // These are the same 0xFF barcode filler and start arguments as the void sale,
                // with the employee code POSIX.
                byte[] nullBarcode = new byte[24];
                for (int z = 0; z < nullBarcode.Length; z++) nullBarcode[z] = 0xFF;
                byte[] employeeCode = Encoding.ASCII.GetBytes("POSIX");

                ulong hTrx = 0;
                uint rc = GMPSmartDLL.FP3_Start(_hInt, ref hTrx, 0, nullBarcode, nullBarcode.Length,
                    null, 0, employeeCode, employeeCode.Length, 10000);
                // Pairing is retried once, with the handle reset before the second FP3_Start.
                if (IsPairingRequired(rc))
                {
                    BridgeResult pn = PairingUnlocked();
                    if (!pn.Ok) return Fail(pn.Code, "Eslesme gerekli. Pairing basarisiz: " + pn.Message);
                    hTrx = 0;
                    rc = GMPSmartDLL.FP3_Start(_hInt, ref hTrx, 0, nullBarcode, nullBarcode.Length,
                        null, 0, employeeCode, employeeCode.Length, 10000);
                }
                if (rc != 0 || hTrx == 0)
                    return Fail(rc, "FP3_Start: " + ErrorText(rc));

                var st = new ST_TICKET();
                // Only TProcessSale is accepted. Any other type voids the handle that was just
                // started, ignoring the TryVoid result, and fails.
                TTicketType incTipi = TicketTypeFromBody(body);
                if (incTipi != TTicketType.TProcessSale)
                {
                    TryVoid(hTrx);
                    return Fail(0, "Incremental oturum yalnizca mali fis (TProcessSale=1) destekler; secilen tip=" +
                        (int)incTipi + " (" + TicketTipAdi((byte)incTipi) + ")");
                }
                // Header or option-flag failures also void the new handle, so no half-built ticket
                // is left open.
                rc = GMPSmartDLL.FP3_TicketHeader(_hInt, hTrx, incTipi, 10000);
                if (rc != 0)
                {
                    TryVoid(hTrx);
                    return Fail(rc, "FP3_TicketHeader: " + ErrorText(rc));
                }

                ulong optFlags = 0, wantedFlags = 7UL;
                rc = GMPSmartDLL.FP3_OptionFlags(_hInt, hTrx, ref optFlags, wantedFlags, 0UL, 10000);
                if (rc != 0)
                {
                    TryVoid(hTrx);
                    return Fail(rc, "FP3_OptionFlags: " + ErrorText(rc));
                }

                // The ticket is reloaded for the counts in the result. The payment flags are reset
                // and the handle becomes active only after every step has succeeded.
                TicketYenile(hTrx, ref st);
                _payCancelRequested = false;
                _payClosedOk = false;
                SetActiveTrx(hTrx);

                return Ok(0, "fis oturumu baslatildi", new Dictionary<string, object>
                {
                    { "session_active", true },
                    { "reused", false },
                    { "handle", hTrx.ToString() },
                    { "item_count", (int)st.totalNumberOfItems },
                    { "total_receipt", (long)st.TotalReceiptAmount },
                    { "ticket_type", (int)incTipi },
                });
            }
        }
    }
}

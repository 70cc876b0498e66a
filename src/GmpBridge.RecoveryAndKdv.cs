/*
 * Serves the cancel, status, recovery, KDV-table and VAS-listing requests of GmpBridge against the
 * GMP device library, returning BridgeResult values built by Ok and Fail with dictionaries for the
 * caller. HandleDurum and HandleRecovery take _lock with Monitor.TryEnter timeouts, so a long
 * holder turns into a busy reply or a failure, while KdvDurum and YemekVasListele wait on lock.
 * The open receipt is found with FP3_GetCurrentHandle, queried again after PairingUnlocked when
 * pairing is required, and read with FP3_GetTicket before the Ticket* helpers analyse it.
 * PayCancel works with the payment flow through _payCancelRequested, _payInProgress, _payClosedOk
 * and the atomic active transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GmpSampleSim;

namespace RenroTra
{
    internal sealed partial class GmpBridge
    {
        /// <summary>
        /// Reports whether PayCancel has set _payCancelRequested; the read takes no lock.
        /// </summary>
        private bool IsPayCancelRequested()
        {
            return _payCancelRequested;
        }

        /// <summary>
        /// The active transaction handle is kept as a long so Interlocked can read and swap it
        /// atomically from any thread; in an unchecked context the casts keep all 64 bits, so
        /// handles above long.MaxValue round-trip unchanged.
        /// </summary>
        private ulong ActiveTrx() { return (ulong)System.Threading.Interlocked.Read(ref _activeTrxBits); }
        /// <summary>
        /// Publishes a new handle atomically; storing 0 makes ActiveTrx return 0, which the checks
        /// here read as no active transaction.
        /// </summary>
        private void SetActiveTrx(ulong trx) { System.Threading.Interlocked.Exchange(ref _activeTrxBits, (long)trx); }

        /// <summary>PAY sirasinda bloklamaz; cagiri aninda hemen doner. Void isini arka plana alir.
        /// _payClosedOk true ise void cagrilmaz — fis zaten basilmis (Close sonrasi), iptal edilemez.</summary>
        public BridgeResult PayCancel()
        {
            // Zaten basilmis fis varsa void yapmayi reddet, flag set'leme.
            if (_payClosedOk && !_payInProgress)
            {
                // A closed receipt with no payment running is refused before the flag is touched,
                // so _payCancelRequested keeps its previous value.
                return Fail(0, "Islem tamamlandi (Close OK); basili mali fis PC iptali ile geri alinamaz.");
            }

            // While a payment is running the background task returns at once, so this flag is then
            // the only effect of the call.
            _payCancelRequested = true;
            // The handles and the busy state are captured here on the request thread, so the
            // queued work sees the values from request time even if they change before it runs.
            var trxSnap = ActiveTrx();
            var hIntSnap = _hInt;
            var payBusy = _payInProgress;
            // Queued on the thread pool so the caller gets an answer at once; the reply reports
            // the request and the busy state, not the outcome of the void.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => PayCancelVoidDene(trxSnap, hIntSnap, payBusy));
            return Ok(0, "pay-cancel", new Dictionary<string, object>
            {
                { "cancel_requested", true },
                { "pay_in_progress", payBusy },
                { "void_async", true },
                { "trx", trxSnap.ToString() },
                { "detail", payBusy
                    ? "Iptal bayragi set; VoidAll+Close arka planda / Pay adimlari arasinda uygulanacak."
                    : "Iptal bayragi set; acik fis VoidAll+Close arka planda denenecek." },
            });
        }

        /// <summary>
        /// Arka plan threadinde calisir; ana HTTP isleyicisini bloke etmez.
        /// </summary>
        private void PayCancelVoidDene(ulong trxSnap, uint hIntSnap, bool payBusy)
        {
            // If either the snapshot or the current state shows a payment in progress, nothing
            // touches the device; only the flag set by PayCancel remains.
            if (payBusy || _payInProgress)
            {
                return;
            }

            // A non-zero snapshot wins; a zero snapshot falls back to the current value, so
            // trxSnap 0 with ActiveTrx 77 works on handle 77.
            var trx = trxSnap != 0 ? trxSnap : ActiveTrx();
            var hInt = hIntSnap != 0 ? hIntSnap : _hInt;
            if (trx != 0 && hInt != 0)
            {
                // This branch waits on the lock without a timeout, unlike the handle-query branch
                // below.
                lock (_lock)
                {
                    var tkt = new ST_TICKET();
                    // A receipt that reads back with TicketMaliYazildi true is left alone; if
                    // FP3_GetTicket fails, TryVoid is still attempted.
                    if (Json_GMPSmartDLL.FP3_GetTicket(hInt, trx, ref tkt, 10000) == 0 && TicketMaliYazildi(tkt))
                    {
                        return;
                    }

                    TryVoid(trx);
                }
                // A known handle never falls through to the current-handle query below, even when
                // TryVoid was skipped.
                return;
            }

            // Checked again because time has passed since queueing; a payment that started
            // meanwhile is not disturbed.
            if (payBusy || _payInProgress)
            {
                return;
            }

            var locked = false;
            try
            {
                // Waits at most 2 seconds; if the lock stays held, the bridge is not ready or
                // there is no interface handle, the attempt is dropped without any report.
                locked = System.Threading.Monitor.TryEnter(_lock, 2000);
                if (!locked || !_ready || _hInt == 0)
                {
                    return;
                }

                var uniqueId = new byte[24];
                ulong openTrx = 0;
                // The return code is ignored; openTrx starts at 0, and only a non-zero handle is
                // passed to TryVoid.
                GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref openTrx, uniqueId, uniqueId.Length, 10000);
                if (openTrx != 0)
                {
                    TryVoid(openTrx);
                }
            }
            finally
            {
                // Exit runs only when TryEnter succeeded, because Monitor.Exit on an unowned lock
                // throws SynchronizationLockException.
                if (locked)
                {
                    System.Threading.Monitor.Exit(_lock);
                }
            }
        }

        /// <summary>
        /// Builds a status snapshot of the open receipt. Failing to get the lock within 4 seconds,
        /// or a running payment, gives an Ok busy reply with zeroed payment fields and
        /// recovery_oneri pay_cancel, without querying the device. Otherwise it initialises if
        /// needed, probes the current handle, handles a closed port or a pairing requirement, reads
        /// the ticket and merges TicketRecoveryAnaliz output into the reply.
        /// </summary>
        public BridgeResult HandleDurum()
        {
            var locked = false;
            try
            {
                locked = System.Threading.Monitor.TryEnter(_lock, 4000);
                if (!locked)
                {
                    // A lock timeout is reported as pay_in_progress true whatever holds the lock;
                    // has_open comes from ActiveTrx, not from the device.
                    var tr = ActiveTrx();
                    return Ok(0, "handle durum (busy)", new Dictionary<string, object>
                    {
                        { "busy", true },
                        { "pay_in_progress", true },
                        { "active_trx", tr.ToString() },
                        { "cancel_requested", _payCancelRequested },
                        { "has_open", tr != 0 },
                        { "odeme_tamam", false },
                        { "payment_count", 0 },
                        { "total_number_of_payments", 0 },
                        { "last_payment_index", 0 },
                        { "recovery_oneri", "pay_cancel" },
                        { "ozet", "Ã–deme cihazda devam ediyor. Ã–nce kart beklemesini iptal edin." }
                    });
                }

                // Even with the lock held, a set payment flag returns the same reply as the busy
                // case, so the device is not queried mid-payment.
                if (_payInProgress)
                {
                    var tr = ActiveTrx();
                    return Ok(0, "handle durum (odeme suruyor)", new Dictionary<string, object>
                    {
                        { "busy", true },
                        { "pay_in_progress", true },
                        { "active_trx", tr.ToString() },
                        { "cancel_requested", _payCancelRequested },
                        { "has_open", tr != 0 },
                        { "odeme_tamam", false },
                        { "payment_count", 0 },
                        { "total_number_of_payments", 0 },
                        { "last_payment_index", 0 },
                        { "recovery_oneri", "pay_cancel" },
                        { "ozet", "Ã–deme cihazda devam ediyor. Ã–nce kart beklemesini iptal edin." }
                    });
                }

                string error;
                // Initialises lazily; on failure the error text from TryInitUnlocked is returned
                // unchanged.
                if (!_ready && !TryInitUnlocked(out error))
                {
                    return Fail(0, error);
                }

                byte[] token = new byte[24];
                ulong trx = 0;
                // This probe uses PROBE_TIMEOUT_MS while the later handle queries pass 10000; ret
                // from the last query becomes the code of the reply.
                var ret = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref trx, token, token.Length, PROBE_TIMEOUT_MS);
                // A closed port is an Ok reply, not a failure, and pairing is not attempted;
                // has_open is reported false although nothing was read.
                if (IsPortOpenFail(ret))
                {
                    return Ok(0, "handle durum (port kapali)", new Dictionary<string, object>
                    {
                        { "has_open", false },
                        { "pairing_required", false },
                        { "port_not_open", true },
                        { "busy", false },
                        { "pay_in_progress", false },
                        { "active_trx", "0" },
                        { "odeme_tamam", false },
                        { "payment_count", 0 },
                        { "ozet", "Ã–KC portu kapali veya henuz hazir degil; eslesme yapilmaz." }
                    });
                }

                if (IsPairingRequired(ret))
                {
                    // With pairing required and ActiveTrx non-zero, re-pairing is skipped and the
                    // reply points to pay_cancel instead.
                    var aktifTrx = ActiveTrx();
                    if (aktifTrx != 0)
                    {
                        return Ok(0, "eslesme gerekli (aktif fis)", new Dictionary<string, object>
                        {
                            { "pairing_required", true },
                            { "busy", false },
                            { "pay_in_progress", false },
                            { "active_trx", aktifTrx.ToString() },
                            { "has_open", true },
                            { "odeme_tamam", false },
                            { "payment_count", 0 },
                            { "recovery_oneri", "pay_cancel" },
                            { "ozet", "Acik fis var; eslesme yenileme odeme bitene kadar yapilmaz." }
                        });
                    }

                    // With no active transaction known, pairing runs, then trx and the token
                    // buffer are cleared and the handle queried again, so values left by the
                    // failed call cannot reach the result.
                    var pr = PairingUnlocked();
                    if (!pr.Ok)
                    {
                        return Fail(pr.Code, "Acik fis kontrolu icin eslesme tamamlanamadi: " + pr.Message);
                    }

                    trx = 0;
                    System.Array.Clear(token, 0, token.Length);
                    ret = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref trx, token, token.Length, 10000);
                }

                // Every ticket-derived value starts at a neutral default (lastPi and ticketType
                // -1); if FP3_GetTicket fails they keep it and ticket_hata carries the error text.
                var hasOpen = trx != 0;
                long total = 0;
                long odenenKurus = 0;
                long totalReceiptPayment = 0;
                long stPaymentToplam = 0;
                long kalan = 0;
                int itemCount = 0;
                int paymentCount = 0;
                int tnop = 0;
                int lastPi = -1;
                int ticketType = -1;
                string ticketTypeAdi = "";
                string ticketHata = "";
                var eksikOdeme = false;
                var odemeTam = false;
                var iptalFisi = false;
                var maliYazildi = false;
                var mfBasildi = false;
                ST_TICKET ticket = new ST_TICKET();
                var ticketOk = false;
                if (hasOpen)
                {
                    var rcTicket = Json_GMPSmartDLL.FP3_GetTicket(_hInt, trx, ref ticket, 10000);
                    if (rcTicket == 0)
                    {
                        ticketOk = true;
                        total = ticket.TotalReceiptAmount;
                        totalReceiptPayment = ticket.TotalReceiptPayment;
                        stPaymentToplam = TicketStPaymentToplamKurus(ticket);
                        odenenKurus = TicketOdemeToplamKurus(ticket);
                        // The remainder is clamped at zero: total 15000 with 10000 paid gives
                        // 5000, with 16000 paid gives 0.
                        kalan = total > odenenKurus ? total - odenenKurus : 0;
                        itemCount = ticket.totalNumberOfItems;
                        paymentCount = TicketOdemeSayisi(ticket);
                        tnop = ticket.totalNumberOfPayments;
                        lastPi = TicketSonBasariliOdemeIndex(ticket);
                        ticketType = ticket.ticketType;
                        ticketTypeAdi = TicketTipAdi(ticket.ticketType);
                        iptalFisi = TicketIptalFisi(ticket);
                        odemeTam = TicketOdemeTam(ticket);
                        maliYazildi = TicketMaliYazildi(ticket);
                        mfBasildi = TicketMfBasildi(ticket);
                        // A receipt counts as partly paid only when it is not a cancel receipt,
                        // has a positive total and TicketOdemeTam is false; a zero-total receipt
                        // never does.
                        eksikOdeme = !iptalFisi && total > 0 && !odemeTam;
                    }
                    else
                    {
                        ticketHata = ErrorText(rcTicket);
                    }
                }

                string ozetHam;
                // The branches are ordered so the first match wins: partial payment before cancel
                // receipt, printed with full payment before plain full payment. Amounts are kurus
                // values divided by 100 and formatted with two decimals in the current culture, so
                // 12345 shows as 123.45.
                if (!hasOpen)
                {
                    ozetHam = "Acik fis yok";
                }
                else if (eksikOdeme)
                {
                    ozetHam = "Odeme yarim kaldi. " + itemCount + " kalem. "
                              + "Odenen " + (odenenKurus / 100.0).ToString("0.00") + " / "
                              + (total / 100.0).ToString("0.00") + " TL";
                }
                else if (iptalFisi)
                {
                    ozetHam = "Iptal fisi acik. " + itemCount + " kalem. "
                              + "Odenen " + (odenenKurus / 100.0).ToString("0.00") + " / "
                              + (total / 100.0).ToString("0.00") + " TL";
                }
                else if (odemeTam && mfBasildi)
                {
                    ozetHam = "Mali fis basildi. " + itemCount + " kalem. "
                              + "Odenen " + (odenenKurus / 100.0).ToString("0.00") + " / "
                              + (total / 100.0).ToString("0.00") + " TL. Fisi kapatmaniz yeterli.";
                }
                else if (odemeTam)
                {
                    ozetHam = "Odeme alindi, fis basilmadi. " + itemCount + " kalem. "
                              + "Odenen " + (odenenKurus / 100.0).ToString("0.00") + " / "
                              + (total / 100.0).ToString("0.00") + " TL";
                }
                else
                {
                    ozetHam = "Acik fis. " + itemCount + " kalem. " + (total / 100.0).ToString("0.00") + " TL";
                }

                // total_payment holds TicketOdemeToplamKurus, with the ticket's
                // TotalReceiptPayment and the TicketStPaymentToplamKurus sum reported beside it.
                var durumDataRaw = new Dictionary<string, object>
                {
                    { "busy", false },
                    { "has_open", hasOpen },
                    { "trx", trx.ToString() },
                    { "pay_in_progress", _payInProgress },
                    { "active_trx", ActiveTrx().ToString() },
                    { "cancel_requested", _payCancelRequested },
                    { "total_kurus", total },
                    { "total_payment", odenenKurus },
                    { "total_receipt_payment_kurus", totalReceiptPayment },
                    { "st_payment_toplam_kurus", stPaymentToplam },
                    { "kalan_kurus", kalan },
                    { "ticket_type", ticketType },
                    { "ticket_type_adi", ticketTypeAdi },
                    { "odeme_tamam", odemeTam },
                    { "iptal_fisi", iptalFisi },
                    { "mali_yazildi", maliYazildi },
                    { "mf_basildi", mfBasildi },
                    { "eksik_odeme", eksikOdeme },
                    { "item_count", itemCount },
                    { "payment_count", paymentCount },
                    { "total_number_of_payments", tnop },
                    { "last_payment_index", lastPi },
                    { "ticket_hata", ticketHata },
                    { "ozet", ozetHam },
                };
                // Analysis keys overwrite base keys of the same name; the merge happens only when
                // the ticket was read.
                if (hasOpen && ticketOk)
                {
                    foreach (var kv in TicketRecoveryAnaliz(trx, ticket, null))
                    {
                        durumDataRaw[kv.Key] = kv.Value;
                    }
                }
                // Checked again at the end: if the payment flag is set by now, busy fields and the
                // pay_cancel hint replace the computed ones.
                if (_payInProgress)
                {
                    durumDataRaw["busy"] = true;
                    durumDataRaw["pay_in_progress"] = true;
                    durumDataRaw["recovery_oneri"] = "pay_cancel";
                    durumDataRaw["ozet"] = "Ã–deme cihazda devam ediyor. Ã–nce kart beklemesini iptal edin.";
                    // Kasiyere eski Pay'in 2/2 odemesini gosterme.
                    durumDataRaw["payment_count"] = 0;
                    durumDataRaw["total_number_of_payments"] = 0;
                    durumDataRaw["last_payment_index"] = 0;
                    durumDataRaw["odeme_tamam"] = false;
                }

                // Success even with no open receipt; the code is ret from the last handle query.
                return Ok(ret, hasOpen ? "acik fis var" : "acik fis yok", durumDataRaw);
            }
            finally
            {
                if (locked)
                {
                    System.Threading.Monitor.Exit(_lock);
                }
            }
        }

        /// <summary>
        /// Inspects the open receipt and can apply recovery steps. Mode analyze, the default, only
        /// returns TicketRecoveryAnaliz output; execute applies one step, using the caller's adim
        /// or oneri if given; auto repeats recommended steps up to four times; any other mode runs
        /// one recommended step. After each step the handle and ticket are read again, and the loop
        /// stops when the receipt closes, a step fails or the recommendation ends it.
        /// </summary>
        public BridgeResult HandleRecovery(Dictionary<string, object> body)
        {
            // A null body becomes an empty case-insensitive dictionary so every lookup below falls
            // back to its default.
            body = body ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var mode = JsonUtil.GetString(body, "mode", "analyze").Trim().ToLowerInvariant();
            var requestedAction = JsonUtil.GetString(body, "adim", "");
            // adim takes precedence; oneri is read only when adim is blank.
            if (string.IsNullOrWhiteSpace(requestedAction))
            {
                requestedAction = JsonUtil.GetString(body, "oneri", "");
            }
            var expectedItems = JsonUtil.GetObjectList(body, "expected_items");
            var locked = false;
            try
            {
                // Waits up to 12 seconds, longer than HandleDurum, and fails rather than reporting
                // busy.
                locked = System.Threading.Monitor.TryEnter(_lock, 12000);
                if (!locked)
                {
                    return Fail(0, "Cihaz mesgul. Ã–deme suruyorsa once kart beklemesini iptal edin, sonra tekrar deneyin.");
                }

                string error;
                if (!_ready && !TryInitUnlocked(out error))
                {
                    return Fail(0, error);
                }

                byte[] token = new byte[24];
                ulong trx = 0;
                var ret = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref trx, token, token.Length, 10000);
                // Same pairing retry as HandleDurum but without the active-receipt guard, so
                // re-pairing runs even while ActiveTrx is set.
                if (IsPairingRequired(ret))
                {
                    var pairing = PairingUnlocked();
                    if (!pairing.Ok)
                    {
                        return Fail(pairing.Code, "Kurtarma icin eslesme tamamlanamadi: " + pairing.Message);
                    }

                    trx = 0;
                    System.Array.Clear(token, 0, token.Length);
                    ret = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref trx, token, token.Length, 10000);
                }

                // With no open receipt the analysis runs with a zero handle, no ticket and the
                // expected items, and mode is echoed back.
                if (trx == 0)
                {
                    var analiz = TicketRecoveryAnaliz(0, null, expectedItems);
                    analiz["mode"] = mode;
                    return Ok(ret, "acik fis yok", analiz);
                }

                ST_TICKET ticket = new ST_TICKET();
                var rcTicket = Json_GMPSmartDLL.FP3_GetTicket(_hInt, trx, ref ticket, 10000);
                if (rcTicket != 0)
                {
                    return Fail(rcTicket, "FP3_GetTicket: " + ErrorText(rcTicket));
                }

                if (mode == "analyze")
                {
                    var analiz = TicketRecoveryAnaliz(trx, ticket, expectedItems);
                    analiz["mode"] = mode;
                    return Ok(rcTicket, "recovery analiz", analiz);
                }

                // auto allows up to four steps; execute and unknown modes get one.
                var maxSteps = mode == "auto" ? 4 : 1;
                var steps = new List<Dictionary<string, object>>();
                Dictionary<string, object> lastAnaliz = null;
                Dictionary<string, object> lastBodyData = null;

                for (var stepIdx = 0; stepIdx < maxSteps; stepIdx++)
                {
                    lastAnaliz = TicketRecoveryAnaliz(trx, ticket, expectedItems);
                    // The recommendation defaults to manual when the analysis has no
                    // recovery_oneri, which ends the loop.
                    var action = JsonUtil.GetString(lastAnaliz, "recovery_oneri", "manual");
                    // Only execute honours the requested action, and only on the first step;
                    // trimming and lower-casing turn " Void_All_Close " into void_all_close.
                    if (mode == "execute" && stepIdx == 0 && requestedAction.Length > 0)
                    {
                        action = requestedAction.Trim().ToLowerInvariant();
                    }

                    // These recommendations are not applied here: the loop exits and the final
                    // analysis is returned.
                    if (action == "none" || action == "manual" || action == "complete_payment")
                    {
                        break;
                    }

                    // auto stops rather than apply void_all_close; execute and unknown modes do
                    // apply it.
                    if (mode == "auto" && action == "void_all_close")
                    {
                        break;
                    }

                    // The ticket is passed by ref so the step can update it; lastBodyData keeps
                    // the data of the latest successful step for the receipt-number fields copied
                    // at the end.
                    var stepResult = RecoveryAdimUygula(trx, ref ticket, action);
                    var stepData = stepResult.Data as Dictionary<string, object>;
                    if (stepResult.Ok && stepData != null)
                    {
                        lastBodyData = stepData;
                    }
                    steps.Add(new Dictionary<string, object>
                    {
                        { "oneri", action },
                        { "ok", stepResult.Ok },
                        { "code", stepResult.Code },
                        { "message", stepResult.Message ?? "" }
                    });

                    // On failure the analysis is rebuilt from the ticket as the step left it and
                    // returned, with the steps so far, inside the Fail result.
                    if (!stepResult.Ok)
                    {
                        var afterFail = TicketRecoveryAnaliz(trx, ticket, expectedItems);
                        afterFail["mode"] = mode;
                        afterFail["steps"] = steps;
                        return Fail(stepResult.Code, stepResult.Message, afterFail);
                    }

                    // After a successful step the handle is read again into cleared buffers; a
                    // non-zero rc ends recovery with a failure that carries the step list.
                    trx = 0;
                    System.Array.Clear(token, 0, token.Length);
                    var rcHandle = GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref trx, token, token.Length, 10000);
                    if (rcHandle != 0)
                    {
                        return Fail(rcHandle, "FP3_GetCurrentHandle (recovery sonrasi): " + ErrorText(rcHandle),
                            new Dictionary<string, object> { { "mode", mode }, { "steps", steps } });
                    }

                    // A zero handle means the receipt closed; a failed TicketYenile also stops the
                    // loop, leaving the last ticket for the final analysis.
                    if (trx == 0 || !TicketYenile(trx, ref ticket))
                    {
                        break;
                    }

                    if (mode == "execute")
                    {
                        break;
                    }
                }

                // The final analysis uses the last handle and ticket; with trx 0 it describes a
                // closed receipt.
                var sonuc = TicketRecoveryAnaliz(trx, ticket, expectedItems);
                sonuc["mode"] = mode;
                sonuc["steps"] = steps;
                sonuc["has_open"] = trx != 0;
                sonuc["trx"] = trx.ToString();
                // Once the receipt is closed, item, payment and print fields from the analysis
                // taken just before the last step are copied in. For example, when auto closes the
                // receipt on step 2, sale_items and odeme_tipi come from the analysis made at the
                // start of step 2.
                if (trx == 0 && lastAnaliz != null)
                {
                    if (lastAnaliz.TryGetValue("sale_items", out var li))
                    {
                        sonuc["sale_items"] = li;
                    }
                    if (lastAnaliz.TryGetValue("odeme_tipi", out var ot))
                    {
                        sonuc["odeme_tipi"] = ot;
                    }
                    if (lastAnaliz.TryGetValue("odeme_parcalari", out var op))
                    {
                        sonuc["odeme_parcalari"] = op;
                    }
                    if (lastAnaliz.TryGetValue("item_count", out var ic))
                    {
                        sonuc["item_count"] = ic;
                    }
                    if (lastAnaliz.TryGetValue("total_receipt_kurus", out var tr))
                    {
                        sonuc["total_receipt_kurus"] = tr;
                    }
                    if (lastAnaliz.TryGetValue("odeme_tamam", out var otm))
                    {
                        sonuc["odeme_tamam"] = otm;
                    }
                    if (lastAnaliz.TryGetValue("mf_basildi", out var mf))
                    {
                        sonuc["mf_basildi"] = mf;
                    }
                }
                // z_no, fis_no and eku_no come only from the data of the last successful step, and
                // only when it had them.
                if (lastBodyData != null)
                {
                    if (lastBodyData.TryGetValue("z_no", out var zv)) sonuc["z_no"] = zv;
                    if (lastBodyData.TryGetValue("fis_no", out var fv)) sonuc["fis_no"] = fv;
                    if (lastBodyData.TryGetValue("eku_no", out var ev)) sonuc["eku_no"] = ev;
                }

                // The message tells whether the receipt ended closed or is still open after the
                // applied steps.
                return Ok(0, trx == 0 ? "recovery tamamlandi" : "recovery adimi uygulandi", sonuc);
            }
            finally
            {
                if (locked)
                {
                    System.Threading.Monitor.Exit(_lock);
                }
            }
        }

        /// <summary>
        /// Makes sure the device session is paired and the KDV department map is usable, taking no
        /// lock itself. A valid cache with a paired, unexpired echo state and a non-empty map is
        /// reused without touching the device; otherwise it echoes, pairs when the echo shows
        /// unpaired or an expired key, or else rebuilds the cache if it is marked invalid. Replies
        /// hand out a copy of the allowed KDV list, not the cached list.
        /// </summary>
        private BridgeResult EnsurePairedAndKdvCacheUnlocked()
        {
            if (_kdvCacheOk && _lastEchoPaired && !_lastEchoKeyExpired
                && _kdvDeptHarita != null && _kdvDeptHarita.Count > 0)
            {
                return Ok(0, "kdv oturum hazir (cache)", new Dictionary<string, object>
                {
                    { "kdv_cache_ok", true },
                    { "dept_map_count", _kdvDeptHarita.Count },
                    { "allowed_kdv", new List<int>(_allowedKdvOranlar) },
                    { "cache_reused", true }
                });
            }

            var echo = EchoUnlocked();
            if (!echo.Ok)
            {
                return Fail(echo.Code, "Dinamik KDV icin cihaz erisimi: " + echo.Message);
            }

            // On the pairing path KdvCacheYenile is not called here; kdv_cache_ok in the reply
            // reflects whatever state PairingUnlocked leaves.
            if (_lastEchoKeyExpired || !_lastEchoPaired)
            {
                var pr = PairingUnlocked();
                if (!pr.Ok)
                {
                    return Fail(pr.Code, "Dinamik KDV icin eslesme gerekli: " + pr.Message);
                }
            }
            else
            {
                string err;
                // Rebuilt only when _kdvCacheOk is false; a valid cache that missed the fast path
                // only because of echo state is kept.
                if (!_kdvCacheOk && !KdvCacheYenile(out err))
                {
                    return Fail(0, "KDV tablosu okunamadi: " + err);
                }
            }

            // Reached after successful pairing or with a valid or rebuilt cache; the result is Ok
            // even when kdv_cache_ok is false after pairing.
            return Ok(0, "kdv oturum hazir", new Dictionary<string, object>
            {
                { "kdv_cache_ok", _kdvCacheOk },
                { "dept_map_count", _kdvDeptHarita.Count },
                { "allowed_kdv", new List<int>(_allowedKdvOranlar) }
            });
        }

        /// <summary>
        /// Rebuilds the KDV caches from the device: allowed rates, tax percentages by tax index,
        /// and a map from each percentage to the first department index using it. It returns true
        /// only when that map is non-empty; otherwise it writes a diagnostic with each call's
        /// result into error and _kdvCacheHata.
        /// </summary>
        private bool KdvCacheYenile(out string error)
        {
            error = "";
            // Every cache field is reset first, so a failed rebuild leaves empty collections and
            // _kdvCacheOk false instead of old data.
            _kdvCacheOk = false;
            _kdvDeptHarita = new Dictionary<int, byte>();
            _allowedKdvOranlar = new List<int>();
            _taxYuzdeByIndex = new List<int>();

            uint rcAllow;
            var allowedRaw = AllowedKdvHamOku(out rcAllow);
            // The allowed-rate list comes from the device only on rc 0; otherwise it may be filled
            // from the tax table below.
            if (rcAllow == 0)
            {
                _allowedKdvOranlar = AllowedKdvParse(allowedRaw);
            }

            ST_TAX_RATE[] taxRates = new ST_TAX_RATE[8];
            int taxTotal = 0;
            int taxRecv = 0;
            byte taxLo = 0;
            uint rcTax = 0;
            // Paged read into an 8-slot array: each call starts at taxLo and asks for the
            // remaining 8 - taxLo. With taxTotal 5, a first batch of 3 moves taxLo to 3 and asks
            // for 5; a batch of 2 moves it to 5 and the loop ends, since 5 is not below taxTotal.
            do
            {
                int batchRecv = 0;
                rcTax = Json_GMPSmartDLL.FP3_GetTaxRates_Ex(
                    _hInt, taxLo, ref taxTotal, ref batchRecv, ref taxRates, 8 - taxLo);
                if (rcTax != 0)
                {
                    break;
                }

                taxRecv += batchRecv;
                taxLo += (byte)batchRecv;
            } while (taxLo < 8 && taxTotal > 0 && taxLo < taxTotal);

            // An error or an empty result falls back to the single-call API with a fresh 16-slot
            // array, dropping any partial paged data.
            if (rcTax != 0 || taxRecv == 0)
            {
                taxRates = new ST_TAX_RATE[16];
                taxTotal = 0;
                taxRecv = 0;
                rcTax = Json_GMPSmartDLL.FP3_GetTaxRates(
                    _hInt, ref taxTotal, ref taxRecv, ref taxRates, taxRates.Length);
            }

            var taxYuzdeByIndex = new List<int>();
            if (rcTax == 0 && taxRates != null)
            {
                // With rc 0 but taxRecv 0, every slot of the array is read.
                var taxUp = taxRecv > 0 ? Math.Min(taxRecv, taxRates.Length) : taxRates.Length;
                for (var ti = 0; ti < taxUp; ti++)
                {
                    var tr = taxRates[ti].taxRate;
                    // Values of 100 and above are integer-divided by 100: 1800 becomes 18, 1850
                    // also becomes 18, and 8 stays 8.
                    taxYuzdeByIndex.Add(tr >= 100 ? tr / 100 : tr);
                }
            }

            _taxYuzdeByIndex = new List<int>(taxYuzdeByIndex);

            // Slots are pre-created for the paged call; the fallback array below is not, and the
            // map loop skips null entries.
            ST_DEPARTMENT[] deps = new ST_DEPARTMENT[12];
            for (var di = 0; di < deps.Length; di++)
            {
                deps[di] = new ST_DEPARTMENT();
            }

            int depTotal = 0;
            int recv = 0;
            byte depLo = 0;
            uint rcDep = 0;
            // Unlike the tax loop, a zero-sized batch ends paging, and an unknown total of 0 lets
            // paging go on up to 12 slots.
            do
            {
                int batchRecv = 0;
                rcDep = Json_GMPSmartDLL.FP3_GetDepartments_Ex(
                    _hInt, depLo, ref depTotal, ref batchRecv, ref deps, 12 - depLo);
                if (rcDep != 0 || batchRecv == 0)
                {
                    break;
                }

                recv += batchRecv;
                depLo += (byte)batchRecv;
            } while (depLo < 12 && (depTotal == 0 || depLo < depTotal));

            if (rcDep != 0 || recv == 0)
            {
                deps = new ST_DEPARTMENT[32];
                depTotal = 0;
                recv = 0;
                rcDep = Json_GMPSmartDLL.FP3_GetDepartments(
                    _hInt, ref depTotal, ref recv, ref deps, deps.Length);
            }

            // Only indexes actually received, capped at the array length, are mapped; any error
            // gives zero.
            var depUp = rcDep == 0 && recv > 0
                ? Math.Min(recv, deps == null ? 0 : deps.Length)
                : 0;
            // Department index i is stored as a byte under the percentage of its tax index, and
            // the first department seen keeps the rate: departments 0 and 3 both on tax index 1 at
            // 18 give the entry 18 -> 0. Out-of-range tax indexes are skipped.
            if (depUp > 0 && taxYuzdeByIndex.Count > 0)
            {
                for (var i = 0; i < depUp; i++)
                {
                    var d = deps[i];
                    if (d == null)
                    {
                        continue;
                    }

                    int tax = d.u8TaxIndex;
                    if (tax < 0 || tax >= taxYuzdeByIndex.Count)
                    {
                        continue;
                    }

                    var oran = taxYuzdeByIndex[tax];
                    if (!_kdvDeptHarita.ContainsKey(oran))
                    {
                        _kdvDeptHarita[oran] = (byte)i;
                    }
                }
            }

            // When the device list was empty or unread, the allowed rates are the distinct tax
            // percentages in table order.
            if (_allowedKdvOranlar.Count == 0 && taxYuzdeByIndex.Count > 0)
            {
                for (var ai = 0; ai < taxYuzdeByIndex.Count; ai++)
                {
                    var oran = taxYuzdeByIndex[ai];
                    if (!_allowedKdvOranlar.Contains(oran))
                    {
                        _allowedKdvOranlar.Add(oran);
                    }
                }
            }

            // Success depends only on the department map, not on the allowed list or the tax read
            // alone.
            if (_kdvDeptHarita.Count > 0)
            {
                _kdvCacheOk = true;
                _kdvCacheHata = "";
                return true;
            }

            // The failure text lists each call's result and receive count with shortened raw
            // allowed and NACE responses, and is kept in _kdvCacheHata for KdvDurum.
            uint rcNace;
            var naceRaw = NaceHamOku(out rcNace);
            var head = new StringBuilder();
            head.Append("Departman (kisim) tablosu kurulamadi - ITEM_TYPE_DEPARTMENT zorunlu.");
            head.Append(" GetDepartments rc=").Append(ErrorText(rcDep));
            head.Append(" recv=").Append(recv).Append(".");
            head.Append(" GetTaxRates rc=").Append(ErrorText(rcTax));
            head.Append(" recv=").Append(taxRecv).Append(".");
            head.Append(" AllowedKDV rc=").Append(ErrorText(rcAllow));
            head.Append(" | ").Append(Kisalt(allowedRaw, 400));
            head.Append(" GetNACEInfo rc=").Append(ErrorText(rcNace));
            head.Append(" | ").Append(Kisalt(naceRaw, 200));
            head.Append(" -> Cihaz yonetiminde Z raporu + Â«Departman senkronÂ» (supervisor sifre) uygulayin.");
            error = head.ToString();
            _kdvCacheHata = error;
            return false;
        }

        /// <summary>
        /// Reports the cached KDV state under a blocking lock without rebuilding it. NACE info is
        /// read from the device only when ready with a non-zero handle; otherwise nace_rc is 0 and
        /// the summary is built from an empty string. The allowed list is returned as a copy.
        /// </summary>
        public BridgeResult KdvDurum()
        {
            lock (_lock)
            {
                var uyumlu = DepartmanUyumluMu();
                uint rcNace = 0;
                string naceRaw = "";
                if (_ready && _hInt != 0)
                {
                    naceRaw = NaceHamOku(out rcNace);
                }
                return Ok(0, "kdv durum", new Dictionary<string, object>
                {
                    { "kdv_cache_ok", _kdvCacheOk },
                    { "kdv_cache_hata", _kdvCacheHata ?? "" },
                    { "allowed_kdv", new List<int>(_allowedKdvOranlar) },
                    { "dept_map", DictIntByteToObj(_kdvDeptHarita) },
                    { "dept_map_count", _kdvDeptHarita == null ? 0 : _kdvDeptHarita.Count },
                    { "eksik_departman_kdv", EksikDepartmanKdvOranlari() },
                    { "departman_uyumlu", uyumlu },
                    { "needs_departman_senkron", !uyumlu },
                    { "nace_rc", rcNace },
                    { "nace_ozet", Kisalt(naceRaw, 200) },
                    { "dynamic_vat_zorunlu", true },
                    { "paired", _lastEchoPaired },
                    { "key_expired", _lastEchoKeyExpired },
                    { "hash_expire", _hashExpire ?? "" },
                    { "gmp_xml_kritik_ayarlar", GmpXmlKritikAyarDurumu() },
                });
            }
        }

        /// <summary>
        /// Lists VAS applications under a blocking lock, initialising first if needed; a failure
        /// from the list helper is returned with its rc and message.
        /// </summary>
        public BridgeResult YemekVasListele()
        {
            lock (_lock)
            {
                string error;
                if (!_ready && !TryInitUnlocked(out error))
                {
                    return Fail(0, error);
                }

                List<object> liste;
                uint rc;
                string hata;
                if (!YemekVasListeUnlocked(out liste, out rc, out hata))
                {
                    return Fail(rc, hata);
                }

                return Ok(rc, liste.Count > 0 ? "yemek VAS listesi" : "yemek VAS uygulama yok", new Dictionary<string, object>
                {
                    { "apps", liste },
                    { "count", liste.Count },
                });
            }
        }

        /// <summary>Lock icinde: Yemek ceki VAS listesi (GetVasApplicationInfo).</summary>
        private bool YemekVasListeUnlocked(out List<object> liste, out uint rc, out string hata)
        {
            // Outputs start empty, so every false return still leaves a list and a message string.
            liste = new List<object>();
            hata = "";
            // The array holds 24 pre-created entries while the call is passed 8 as its last
            // argument; appRecv reports how many were filled.
            byte appInfoCount = 24;
            byte appRecv = 0;
            ST_PAYMENT_APPLICATION_INFO[] appInfo = new ST_PAYMENT_APPLICATION_INFO[24];
            for (var ai = 0; ai < appInfo.Length; ai++)
            {
                appInfo[ai] = new ST_PAYMENT_APPLICATION_INFO();
            }

            rc = Json_GMPSmartDLL.FP3_GetVasApplicationInfo(_hInt, ref appInfoCount, ref appRecv, ref appInfo, 8);
            if (rc != 0)
            {
                hata = "FP3_GetVasApplicationInfo(YEMEKCEKI): " + ErrorText(rc);
                return false;
            }

            // rc 0 with nothing received is still a failure.
            if (appInfo == null || appInfo.Length == 0 || appRecv == 0)
            {
                hata = "Cihazda yemek ceki VAS uygulamasi yok (GetVasApplicationInfo bos).";
                return false;
            }

            // Reads at most appRecv entries, capped at the array length.
            var up = Math.Min((int)appRecv, appInfo.Length);
            for (var i = 0; i < up; i++)
            {
                var app = appInfo[i];
                if (app == null)
                {
                    continue;
                }

                var appAdi = "";
                if (app.name != null && app.name.Length > 0)
                {
                    // Name bytes are decoded as ISO-8859-9 and trailing NUL and space padding is
                    // removed.
                    appAdi = System.Text.Encoding.GetEncoding("iso-8859-9").GetString(app.name).TrimEnd('\0', ' ');
                }

                // An entry is skipped only when both its app id is 0 and its name is blank, so an
                // entry with app id 0 but a name is listed.
                if (app.u16AppId == 0 && string.IsNullOrWhiteSpace(appAdi))
                {
                    continue;
                }

                liste.Add(new Dictionary<string, object>
                {
                    { "index", (int)app.index },
                    { "app_id", (int)app.u16AppId },
                    { "bkm_id", (int)app.u16BKMId },
                    { "name", appAdi },
                    { "app_type", (int)app.AppType },
                    { "status", (int)app.Status },
                    { "priority", (int)app.Priority },
                    { "version", app.Version ?? "" },
                });
            }

            // Receiving entries but keeping none is a failure that reports the receive count.
            if (liste.Count == 0)
            {
                hata = "Yemek ceki VAS kaydi cozulemedi (recv=" + appRecv + ").";
                return false;
            }

            return true;
        }

        /// <summary>Lock içinde: tercihte listede varsa onu, yoksa listedeki ilk VAS appId'yi cozer.</summary>
        private bool YemekVasAppIdCozUnlocked(ushort tercihAppId, out ushort appId, out string appAd, out string hata)
        {
            // Outputs are reset so every failure path returns app id 0 and an empty name.
            appId = 0;
            appAd = "";
            List<object> liste;
            uint rc;
            if (!YemekVasListeUnlocked(out liste, out rc, out hata))
            {
                return false;
            }

            // A non-zero preference must match an app_id in the list exactly; when it is missing
            // there is no fallback to the first entry.
            if (tercihAppId != 0)
            {
                for (var i = 0; i < liste.Count; i++)
                {
                    var row = liste[i] as Dictionary<string, object>;
                    if (row != null && JsonUtil.GetInt(row, "app_id", 0) == tercihAppId)
                    {
                        appId = tercihAppId;
                        appAd = JsonUtil.GetString(row, "name", "");
                        return true;
                    }
                }

                hata = "vas_app_id=" + tercihAppId + " VAS listesinde yok.";
                return false;
            }

            // Without a preference the first listed entry is used; since the list helper keeps
            // named entries with app id 0, that entry can still be rejected below.
            var first = liste[0] as Dictionary<string, object>;
            if (first == null)
            {
                hata = "VAS ilk kayit okunamadi.";
                return false;
            }

            // app_id was stored as an int taken from a ushort, so the cast back keeps its value.
            appId = (ushort)JsonUtil.GetInt(first, "app_id", 0);
            appAd = JsonUtil.GetString(first, "name", "");
            if (appId == 0)
            {
                hata = "VAS AppId 0 (gecersiz).";
                return false;
            }

            return true;
        }
    }
}

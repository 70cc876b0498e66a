/*
 * Runs one sale and its payments on the fiscal device through the GMPSmartDLL FP3 calls, with the
 * whole run held under _lock. Pay reads a request dictionary, connects and initializes if needed,
 * and turns amounts into kuruş. It builds one ST_PAYMENT_REQUEST per payment, then either adopts a
 * ticket already open on the device or starts a new one, handling any leftover ticket first. It
 * sends line items, applies a discount, and checks that payments, requested total and device
 * receipt total agree within 1 kuruş. It then submits each payment, calls PrintMfVeKapat and
 * returns the bank and receipt data. KalemDictStItemYap turns one item dictionary into an ST_ITEM
 * through the KDV rate to department map. The pay-state fields set at the start are reset in the
 * outer finally, and a pay-cancel request is polled between device steps.
 */
namespace RenroTra {
    internal sealed partial class GmpBridge : System.IDisposable {
        /// <summary>
        /// Returns a BridgeResult built by Ok or Fail. Once a device ticket exists, most failures
        /// go through FailAndVoid, FailPaymentRecovery or FailPaperRecovery with the handle, so the
        /// caller gets the ticket state. Keys are read through JsonUtil with defaults, so a missing
        /// key acts as 0, -1 or an empty string, as each call gives.
        /// </summary>
        public BridgeResult Pay(System.Collections.Generic.Dictionary<string, object> body) {
            // The entire sale runs with _lock held, so another Pay or any other caller of the same
            // lock waits until this call returns. The ...Unlocked helpers are called while the
            // lock is held.
            lock (_lock) {
                // The body stays in _payBodySnapshot until the outer finally sets it to null. A
                // null body becomes an empty dictionary only in the snapshot; the later reads use
                // body itself.
                _payBodySnapshot = body ?? new System.Collections.Generic.Dictionary<string, object>();
                _tekOdemeHizli = false;
                // _payInProgress and _payApplyingConnection mark the running payment. The early
                // return below and the outer finally both set them back to false.
                _payInProgress = true;
                _payApplyingConnection = true;
                // baglanti_modu chooses the transport. Only "tcp" and "usb" are taken literally;
                // any other value, including empty, falls back to TCP when a host is given and to
                // USB otherwise.
                string payMode = (JsonUtil.GetString(_payBodySnapshot, "baglanti_modu", "") ?? "").Trim()
                    .ToLowerInvariant();
                string payHost = (JsonUtil.GetString(_payBodySnapshot, "host", "") ?? "").Trim();
                string payCom = (JsonUtil.GetString(_payBodySnapshot, "com_port", "") ?? "").Trim();
                int payPort = JsonUtil.GetInt(_payBodySnapshot, "port", 0);
                bool payIsTcp = payMode == "tcp";
                if (!payIsTcp && payMode != "usb") {
                    payIsTcp = !string.IsNullOrWhiteSpace(payHost);
                }

                // The key has the form tcp|host|port or usb|PORT. The port defaults to 7500 when
                // it is not positive, and a leading \\.\ device prefix is removed from the COM
                // name before upper-casing. Example: host "pos1" with no port gives
                // "tcp|pos1|7500"; com_port "\\.\com3" gives "usb|COM3".
                string payExpectedKey = payIsTcp
                    ? ("tcp|" + payHost + "|" + (payPort > 0 ? payPort : 7500).ToString())
                    : ("usb|" +
                       payCom.Replace("\\\\.\\", "").Trim().ToUpperInvariant());
                // Connection data from the body is applied only when the bridge is not ready or
                // _hInt is 0, and only if the chosen transport has its host or COM port. Otherwise
                // the existing connection is used unchanged.
                if ((!_ready || _hInt == 0) && payExpectedKey.Length > 0 &&
                    (payIsTcp ? !string.IsNullOrWhiteSpace(payHost) : !string.IsNullOrWhiteSpace(payCom))) {
                    BridgeResult payCfg = ApplyConnectionUnlocked(_payBodySnapshot);
                    // A failed apply aborts only while the bridge is still not ready. This return
                    // comes before the try, so the two pay flags are cleared here by hand.
                    if (!payCfg.Ok && !_ready) {
                        _payInProgress = false;
                        _payApplyingConnection = false;
                        return payCfg;
                    }
                }

                // From this point on, the outer finally resets every pay-state field on each exit,
                // including the early Fail returns.
                _payApplyingConnection = false;
                try {
                    // TryInitUnlocked runs only if the bridge is still not ready, for example when
                    // the body carried no usable host or COM port.
                    if (!_ready) {
                        string initErr;
                        if (!TryInitUnlocked(out initErr)) {
                            return Fail(0, initErr);
                        }
                    }

                    // The total is kept as an unsigned kuruş count. total_kurus wins when positive
                    // and totalDouble is derived from it: 1999 gives 19.99. Otherwise total, then
                    // amount, are read in TL and rounded half away from zero, so 0.125 TL becomes
                    // 13 kuruş.
                    int totalKurusBody = JsonUtil.GetInt(body, "total_kurus", 0);
                    double totalDouble;
                    uint total;
                    if (totalKurusBody > 0) {
                        total = (uint) totalKurusBody;
                        totalDouble = totalKurusBody / 100.0;
                    } else {
                        totalDouble = JsonUtil.GetDouble(body, "total", 0);
                        if (totalDouble <= 0) {
                            totalDouble = JsonUtil.GetDouble(body, "amount", 0);
                        }

                        if (totalDouble <= 0) {
                            // A missing or non-positive total fails before anything is sent to the
                            // device.
                            return Fail(0, "total (TL) zorunlu ve > 0 olmali");
                        }

                        total = (uint) System.Math.Round(
                            totalDouble * 100, System.MidpointRounding.AwayFromZero);
                    }

                    // fisNo is used only as the barcode of the single fallback item and is echoed
                    // back in the result.
                    string fisNo = JsonUtil.GetString(body, "fisNo", "");
                    // The name is cleaned by FisAdiTemizle with a limit of 20 and falls back to
                    // RENVIREL SATIS when empty. It is used only for the single fallback item
                    // built when no items are sent.
                    string itemName = FisAdiTemizle(JsonUtil.GetString(body, "item_name", "RENVIREL SATIS"), 20);
                    if (itemName.Length == 0) {
                        itemName = "RENVIREL SATIS";
                    }

                    // dept_index is 1-based in the body, with the configured DeptIndex as the
                    // default. Values below 1 become 1, and the fallback item stores deptIndex -
                    // 1.
                    int deptIndex = JsonUtil.GetInt(body, "dept_index", _cfg.DeptIndex);
                    if (deptIndex < 1) {
                        deptIndex = 1;
                    }

                    // Any timeout below 30000 ms, including 0 from the body or the config, is
                    // replaced by 90000 rather than raised to 30000. The value is passed to each
                    // FP3_Payment call.
                    int payTimeout = JsonUtil.GetInt(body, "timeout_ms", _cfg.PaymentTimeoutMs);
                    if (payTimeout < 30000) {
                        payTimeout = 90000;
                    }

                    // Each of these flags is true only for the integer 1. resume_open_ticket and
                    // payments_only reuse a ticket already open on the device; keep_open_ticket
                    // allows paying less than the receipt and leaving the ticket open.
                    bool resumeOpenTicket = JsonUtil.GetInt(body, "resume_open_ticket", 0) == 1;
                    bool paymentsOnly = JsonUtil.GetInt(body, "payments_only", 0) == 1;
                    bool keepOpenTicket = JsonUtil.GetInt(body, "keep_open_ticket", 0) == 1;
                    System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> lineItems =
                        JsonUtil.GetObjectList(body, "items");
                    System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>
                        payments = JsonUtil.GetObjectList(body, "payments");

                    // payRequestSumKurus is the kuruş sum of all requests. It is checked against
                    // total here and against the device receipt total after items and discount.
                    System.Collections.Generic.List<GmpSampleSim.ST_PAYMENT_REQUEST> payReqs =
                        new System.Collections.Generic.List<GmpSampleSim.ST_PAYMENT_REQUEST>();
                    long payRequestSumKurus = 0;
                    // Multi-payment path. Each entry needs a positive amount from amount_kurus, or
                    // else from amount_tl or amount in TL, rounded like the total. The first bad
                    // entry fails the whole call and names its index.
                    if (payments != null && payments.Count > 0) {
                        for (int pi = 0; pi < payments.Count; pi++) {
                            System.Collections.Generic.Dictionary<string, object> pd = payments[pi];
                            long payKurus = JsonUtil.GetInt(pd, "amount_kurus", 0);
                            if (payKurus <= 0) {
                                double payTl = JsonUtil.GetDouble(pd, "amount_tl", 0);
                                if (payTl <= 0) {
                                    payTl = JsonUtil.GetDouble(pd, "amount", 0);
                                }

                                if (payTl <= 0) {
                                    return Fail(0,
                                        "payments[" + pi + "]: amount_kurus veya amount_tl zorunlu ve > 0");
                                }

                                payKurus = (long) System.Math.Round(
                                    payTl * 100, System.MidpointRounding.AwayFromZero);
                            }

                            // The amount must fit the uint payAmount field. Values above
                            // uint.MaxValue are rejected here instead of wrapping in the cast
                            // below.
                            if (payKurus <= 0 || payKurus > uint.MaxValue) {
                                return Fail(0, "payments[" + pi + "]: tutar gecersiz");
                            }

                            // A payment_type above 0 is used together with its payment_subtype,
                            // which defaults to 0. Otherwise type 4 with subtype 1 is used.
                            long payTypeRaw = JsonUtil.GetInt(pd, "payment_type", 0);
                            ulong payType;
                            uint paySub;
                            if (payTypeRaw > 0) {
                                payType = (ulong) payTypeRaw;
                                paySub = (uint) JsonUtil.GetInt(pd, "payment_subtype", 0);
                            } else {
                                payType = 4;
                                paySub = 1;
                            }

                            // vas_app_id is preferred, and bank_bkm_id is used when vas_app_id is
                            // 0 or missing. Both are cast to 16 bits for bankBkmId.
                            ushort payBv = (ushort) JsonUtil.GetInt(pd, "vas_app_id", 0);
                            if (payBv == 0) {
                                payBv = (ushort) JsonUtil.GetInt(pd, "bank_bkm_id", 0);
                            }

                            // Type 8 always gets subtype 0, whatever payment_subtype said.
                            if (payType == 8) {
                                paySub = 0;
                            }

                            // A missing per-entry transaction_flag (read as -1) falls back to the
                            // body-level flag, which defaults to 0. An explicit 0 on the entry is
                            // kept.
                            int payTransFlag = JsonUtil.GetInt(pd, "transaction_flag", -1);
                            if (payTransFlag < 0) {
                                payTransFlag = JsonUtil.GetInt(body, "transaction_flag", 0);
                            }

                            payReqs.Add(new GmpSampleSim.ST_PAYMENT_REQUEST {
                                typeOfPayment = payType,
                                subtypeOfPayment = paySub,
                                payAmount = (uint) payKurus,
                                payAmountBonus = 0,
                                payAmountCurrencyCode = (ushort) GmpSampleSim.ECurrency.CURRENCY_TL,
                                bankBkmId = payBv,
                                numberOfinstallments = 0,
                                transactionFlag = (uint) payTransFlag,
                                flags = 0
                            });
                            payRequestSumKurus += payKurus;
                        }

                        // With keep_open_ticket the sum may be below total but no more than 1
                        // kuruş above it; otherwise it must match within 1 kuruş either way.
                        // Example: total 1000 with payments 600 and 401 passes, while 600 and 402
                        // fails.
                        if (keepOpenTicket) {
                            if (payRequestSumKurus > total + 1) {
                                return Fail(0,
                                    "payments toplami (" + payRequestSumKurus + " kurus) total (" + total +
                                    " kurus) ustunde.");
                            }
                        } else if (System.Math.Abs(payRequestSumKurus - total) > 1) {
                            return Fail(0,
                                "payments toplami (" + payRequestSumKurus + " kurus) total (" + total +
                                " kurus) ile uyusmuyor.");
                        }
                    } else {
                        // Legacy single-payment path. Type, subtype, bank id and flag are read
                        // from the top level of the body with the same defaults as above, and the
                        // one request pays the whole total, so the sum equals total by
                        // construction.
                        long legacyPt = JsonUtil.GetInt(body, "payment_type", 0);
                        ulong legacyType;
                        uint legacySub;
                        if (legacyPt > 0) {
                            legacyType = (ulong) legacyPt;
                            legacySub = (uint) JsonUtil.GetInt(body, "payment_subtype", 0);
                        } else {
                            legacyType = 4;
                            legacySub = 1;
                        }

                        ushort legacyBv = (ushort) JsonUtil.GetInt(body, "vas_app_id", 0);
                        if (legacyBv == 0) {
                            legacyBv = (ushort) JsonUtil.GetInt(body, "bank_bkm_id", 0);
                        }

                        if (legacyType == 8) {
                            legacySub = 0;
                        }

                        int legacyTransFlag = JsonUtil.GetInt(body, "transaction_flag", 0);
                        payReqs.Add(new GmpSampleSim.ST_PAYMENT_REQUEST {
                            typeOfPayment = legacyType,
                            subtypeOfPayment = legacySub,
                            payAmount = total,
                            payAmountBonus = 0,
                            payAmountCurrencyCode = (ushort) GmpSampleSim.ECurrency.CURRENCY_TL,
                            bankBkmId = legacyBv,
                            numberOfinstallments = 0,
                            transactionFlag = (uint) legacyTransFlag,
                            flags = 0
                        });
                        payRequestSumKurus = total;
                    }

                    // Type 8 requests with no id get one from YemekVasAppIdCozUnlocked, and a
                    // lookup failure aborts with the request index. The changed entry is written
                    // back into the list at the same index.
                    for (int ri = 0; ri < payReqs.Count; ri++) {
                        GmpSampleSim.ST_PAYMENT_REQUEST rr = payReqs[ri];
                        if (rr.typeOfPayment == 8 && rr.bankBkmId == 0) {
                            string rrVasErr;
                            ushort rrResolved;
                            string rrVasName;
                            if (!YemekVasAppIdCozUnlocked(0, out rrResolved, out rrVasName, out rrVasErr)) {
                                return Fail(0,
                                    "Yemek ceki VAS AppId yok (payments[" + ri + "]): " + rrVasErr);
                            }

                            rr.bankBkmId = rrResolved;
                            rr.subtypeOfPayment = 0;
                            payReqs[ri] = rr;
                        }
                    }

                    // This is true only when there is at least one request and every type is 1 or
                    // 4; an empty list gives false.
                    bool payAllCreditOrEmv = payReqs.Count > 0;
                    for (int qi = 0; qi < payReqs.Count; qi++) {
                        ulong ptv = payReqs[qi].typeOfPayment;
                        if (ptv != 1 && ptv != 4) {
                            payAllCreditOrEmv = false;
                            break;
                        }
                    }

                    // _tekOdemeHizli is set early from these two values and set again after the
                    // receipt totals are known. It is false whenever the ticket is to be kept
                    // open.
                    _tekOdemeHizli = !keepOpenTicket && payAllCreditOrEmv;

                    // existingHandle becomes the device ticket handle. Every later FP3 call,
                    // TryVoid in the catch block and the active-transaction check in the inner
                    // finally all use it.
                    ulong existingHandle = 0;
                    GmpSampleSim.ST_TICKET ticket = new GmpSampleSim.ST_TICKET();
                    bool hasOpenTicket = false;
                    byte[] uniqueId = new byte[24];
                    ulong probeHandle = 0;
                    // The return code stored in ths is not checked. Only a nonzero probeHandle
                    // afterwards is treated as a ticket already open on the device.
                    uint ths = GmpSampleSim.GMPSmartDLL.FP3_GetCurrentHandle(
                        _hInt,
                        ref probeHandle,
                        uniqueId,
                        uniqueId.Length,
                        PROBE_TIMEOUT_MS);
                    // An open ticket found during resume or payments-only is adopted and read into
                    // ticket through TicketYenile. One found in any other mode goes to TryVoid;
                    // results 0 and 2341 are accepted and any other code aborts, with a 200 ms
                    // pause before starting.
                    if (probeHandle != 0 && (resumeOpenTicket || paymentsOnly)) {
                        existingHandle = probeHandle;
                        hasOpenTicket = true;
                        TicketYenile(existingHandle, ref ticket);
                    } else if (probeHandle != 0) {
                        uint voidProbe = TryVoid(probeHandle);
                        if (voidProbe != 0 && voidProbe != 2341) {
                            return Fail(voidProbe,
                                "Odeme oncesi acik fis temizlenemedi: " + ErrorText(voidProbe) +
                                " - cihazdaki acik fisi terminal ekranindan tamamlayin/temizleyin. handle=" +
                                probeHandle);
                        }

                        System.Threading.Thread.Sleep(200);
                    }

                    // The 24-byte serial buffer is filled with 0xFF, and posId is the ASCII bytes
                    // of RENVIREL. Both are passed unchanged to every FP3_Start call below.
                    byte[] serial = new byte[24];
                    for (int i = 0; i < serial.Length; i++) {
                        serial[i] = 0xFF;
                    }

                    byte[] posId = System.Text.Encoding.ASCII.GetBytes("RENVIREL");
                    System.Collections.Generic.Dictionary<int, byte> kdvToDept = null;
                    // Only itemized sales need the KDV-to-department table. A failed
                    // EnsurePairedAndKdvCacheUnlocked call or an empty map stops the sale before
                    // any ticket is started.
                    if (lineItems.Count > 0) {
                        BridgeResult payCache = EnsurePairedAndKdvCacheUnlocked();
                        if (!payCache.Ok) {
                            return payCache;
                        }

                        if (!_kdvCacheOk || _kdvDeptHarita == null || _kdvDeptHarita.Count == 0) {
                            return Fail(0,
                                "KDV/departman tablosu yok: " + _kdvCacheHata +
                                " Cihaz yonetiminde Â«Departman senkronÂ» (Z + supervisor sifre) gerekir.");
                        }

                        kdvToDept = _kdvDeptHarita;
                    }

                    // A new ticket is started, and the code is then checked in order: 2080 with a
                    // handle inspects that ticket, 5700 goes to TryVoid and a restart, and a
                    // pairing-required code pairs and starts once more.
                    if (!hasOpenTicket) {
                        ths = GmpSampleSim.GMPSmartDLL.FP3_Start(
                            _hInt,
                            ref existingHandle,
                            0,
                            serial,
                            24,
                            null,
                            0,
                            posId,
                            posId.Length,
                            10000);
                        // For code 2080 the returned ticket is read first. A fully paid one goes
                        // to PrintMfVeKapat and is reported. One with no payment and neither mark
                        // is cleared and a fresh ticket is started. Any other state is refused.
                        if (ths == 2080 && existingHandle != 0) {
                            GmpSampleSim.ST_TICKET existingTicket = new GmpSampleSim.ST_TICKET();
                            if (TicketYenile(existingHandle, ref existingTicket)) {
                                // partialSameAmount is true when the old ticket has no total or
                                // its total is within 1 kuruş of this sale. Example: old 1500
                                // against new 1501 counts as the same sale.
                                bool partialSameAmount =
                                    existingTicket.TotalReceiptAmount == 0 ||
                                    System.Math.Abs((long) existingTicket.TotalReceiptAmount -
                                                    (long) total) <=
                                    1;
                                bool hasPayment = TicketOdemeToplamKurus(existingTicket) > 0;
                                bool hasGibOrMf =
                                    TicketMaliYazildi(existingTicket) || TicketMfBasildi(existingTicket);
                                // A fully paid leftover is handed to PrintMfVeKapat with
                                // SetActiveTrx set around the call. _payClosedOk is set only after
                                // that call succeeds.
                                if (TicketOdemeTam(existingTicket)) {
                                    ticket = existingTicket;
                                    _payCancelRequested = false;
                                    _payClosedOk = false;
                                    SetActiveTrx(existingHandle);
                                    GmpSampleSim.ST_CLOSE existingClose = new GmpSampleSim.ST_CLOSE();
                                    BridgeResult readyClose =
                                        PrintMfVeKapat(existingHandle, ref ticket, ref existingClose);
                                    SetActiveTrx(0);
                                    if (!readyClose.Ok) {
                                        return readyClose;
                                    }

                                    _payClosedOk = true;

                                    // If the leftover was for a different amount, the call fails
                                    // after closing so the caller retries this sale. A matching
                                    // amount returns Ok with recovered set to true and starts no
                                    // new ticket.
                                    if (!partialSameAmount) {
                                        return Fail(0,
                                            "Cihazdaki onceki odenmis islem kapatildi; bu satis icin tahsilati tekrar deneyin. onceki_odeme=" +
                                            TicketOdemeToplamKurus(ticket) + "/" +
                                            ticket.TotalReceiptAmount + ", istenen=" + total);
                                    }

                                    return Ok(0, "onceki islem kapatildi", new System.Collections.Generic.Dictionary
                                        <string, object> {
                                        { "ok", true },
                                        { "recovered", true },
                                        { "amount_kurus", total },
                                        { "amount_tl", totalDouble },
                                        { "fisNo", fisNo },
                                        { "eku_no", existingClose.EkuNo },
                                        { "z_no", existingClose.ZNo },
                                        { "fis_no", existingClose.FisNo },
                                        {
                                            "total_receipt", ticket.TotalReceiptAmount
                                        },
                                        {
                                            "total_payment", TicketOdemeToplamKurus(ticket)
                                        }
                                    });
                                }

                                if (!hasPayment && !hasGibOrMf) {
                                    uint voidExisting = TryVoid(existingHandle);
                                    if (voidExisting == 0 ||
                                        voidExisting == 2341) {
                                        existingHandle = 0;
                                        System.Threading.Thread.Sleep(300);
                                        // This restart overwrites ths, so the 5700, pairing and
                                        // final checks below apply to its code.
                                        ths = GmpSampleSim.GMPSmartDLL.FP3_Start(
                                            _hInt,
                                            ref existingHandle,
                                            0,
                                            serial,
                                            24,
                                            null,
                                            0,
                                            posId,
                                            posId.Length,
                                            10000);
                                    } else if (voidExisting == 2354) {
                                        // On void code 2354 the old ticket goes to
                                        // PrintCloseKurtar with a 10000 ms timeout. Only after
                                        // that succeeds is the handle zeroed and a new ticket
                                        // started after 300 ms.
                                        ticket = existingTicket;
                                        GmpSampleSim.ST_CLOSE recoveredClose = new GmpSampleSim.ST_CLOSE();
                                        BridgeResult kurtar =
                                            PrintCloseKurtar(existingHandle, ref ticket, ref recoveredClose,
                                                10000, true);
                                        if (!kurtar.Ok) {
                                            return Fail(voidExisting,
                                                "FP3_VoidAll: " + ErrorText(voidExisting) +
                                                " - dokumana gore Close recovery denendi fakat tamamlanamadi: " +
                                                kurtar.Message +
                                                ". Terminal ekranindaki acik fisi/uyariyi tamamlayip tekrar deneyin. odeme=" +
                                                TicketOdemeToplamKurus(existingTicket) + "/" +
                                                existingTicket.TotalReceiptAmount + ", handle=" +
                                                existingHandle);
                                        }

                                        existingHandle = 0;
                                        System.Threading.Thread.Sleep(300);
                                        ths = GmpSampleSim.GMPSmartDLL.FP3_Start(
                                            _hInt,
                                            ref existingHandle,
                                            0,
                                            serial,
                                            24,
                                            null,
                                            0,
                                            posId,
                                            posId.Length,
                                            10000);
                                    } else {
                                        // Any other void code leaves the old ticket in place and
                                        // reports its paid and receipt totals together with the
                                        // handle.
                                        return Fail(voidExisting,
                                            "FP3_VoidAll: " + ErrorText(voidExisting) +
                                            " - acik fis temizlenemedi; terminal ekranindaki acik fisi/uyariyi tamamlayip tekrar deneyin. odeme=" +
                                            TicketOdemeToplamKurus(existingTicket) + "/" +
                                            existingTicket.TotalReceiptAmount + ", handle=" +
                                            existingHandle);
                                    }
                                } else {
                                    // A ticket that has any payment, or for which
                                    // TicketMaliYazildi or TicketMfBasildi holds, is never cleared
                                    // automatically; the call fails with its totals.
                                    return Fail(ths,
                                        "FP3_Start: " + ErrorText(ths) +
                                        " - cihazda acik fis/islem var; uygulama otomatik iptal etmeyecek. Terminalden Fis Iptal/Islem Iptal ile temizleyip tekrar deneyin. odeme=" +
                                        TicketOdemeToplamKurus(existingTicket) + "/" +
                                        existingTicket.TotalReceiptAmount + ", handle=" +
                                        existingHandle);
                                }
                            } else {
                                // If TicketYenile cannot read the returned ticket, the call fails
                                // with the start code and the handle.
                                return Fail(ths,
                                    "FP3_Start: " + ErrorText(ths) +
                                    " - handle okundu fakat ticket yenilenemedi; handle=" + existingHandle);
                            }
                        }

                        // On 5700 any handle that came back goes to TryVoid, with 0 and 2341
                        // accepted. The start is then retried once with a zeroed handle after 300
                        // ms.
                        if (ths == 5700) {
                            if (existingHandle != 0) {
                                uint voidOpenRecover = TryVoid(existingHandle);
                                if (voidOpenRecover != 0 && voidOpenRecover != 2341) {
                                    return Fail(voidOpenRecover,
                                        "FP3_Start toparlama iptali tamamlanamadi: " +
                                        ErrorText(voidOpenRecover) +
                                        " - cihazdaki acik fisi terminal ekranindan tamamlayin/temizleyin. handle=" +
                                        existingHandle);
                                }
                            }

                            existingHandle = 0;
                            System.Threading.Thread.Sleep(300);
                            ths = GmpSampleSim.GMPSmartDLL.FP3_Start(
                                _hInt,
                                ref existingHandle,
                                0,
                                serial,
                                24,
                                null,
                                0,
                                posId,
                                posId.Length,
                                10000);
                        }

                        // Pairing is tried once. On failure the help text depends on
                        // IsPortOpenFail, and the port-open case points to the WritableDataDir log
                        // location.
                        if (IsPairingRequired(ths)) {
                            BridgeResult initRetry = PairingUnlocked();
                            if (!initRetry.Ok) {
                                string initHelp =
                                    IsPortOpenFail(initRetry.Code)
                                        ? " Port acilamadi -> cihaz ekraninda eslesme uyarisi Ã‡IKMAZ. COM/IP dogru mu, baska POS yazilimi portu tutuyor mu, cihaz acik mi kontrol edin. Log: " +
                                          WritableDataDir()
                                        : " Ayarlarâ€™da Pairingâ€™e basip (port acildiysa) cihazdan onaylayin.";
                                return Fail(initRetry.Code, "Eslesme gerekli. Pairing basarisiz: " +
                                                            initRetry.Message + " -" + initHelp);
                            }

                            existingHandle = 0;
                            ths = GmpSampleSim.GMPSmartDLL.FP3_Start(
                                _hInt,
                                ref existingHandle,
                                0,
                                serial,
                                24,
                                null,
                                0,
                                posId,
                                posId.Length,
                                10000);
                        }

                        // A nonzero code or a zero handle after all retries ends the call with
                        // Fail, not FailAndVoid, since no usable ticket handle exists.
                        if (ths != 0 || existingHandle == 0) {
                            string pairHelp =
                                IsPairingRequired(ths)
                                    ? " - Ayarlar -> Pairing (cihazda onay) sonra tekrar deneyin."
                                    : "";
                            return Fail(ths, "FP3_Start: " + ErrorText(ths) + pairHelp);
                        }
                    }

                    if (hasOpenTicket && existingHandle == 0) {
                        return Fail(0, "resume_open_ticket: acik fis handle bulunamadi");
                    }

                    // Resume and payments-only both require an adopted ticket. Otherwise the
                    // ticket just started is handed to FailAndVoid.
                    if (resumeOpenTicket && !hasOpenTicket) {
                        return FailAndVoid(existingHandle, 0,
                            "resume_open_ticket: cihazda acik fis yok; yeni satis baslatin veya onceki fis iptal edin");
                    }

                    if (paymentsOnly && !hasOpenTicket) {
                        return FailAndVoid(existingHandle, 0,
                            "payments_only: acik fis oturumu yok; once kalem gonderin veya ticket-start yapin");
                    }

                    // From here the handle is the active transaction, and the cancel flag is reset
                    // so that an earlier pay-cancel does not apply. The inner finally clears the
                    // active transaction only if it still points at this handle.
                    _payCancelRequested = false;
                    _payClosedOk = false;
                    SetActiveTrx(existingHandle);
                    try {
                        if (IsPayCancelRequested()) {
                            return FailAndVoid(existingHandle, 0, "Kullanici iptal (pay-cancel)");
                        }

                        GmpSampleSim.TTicketType ticketType = TicketTypeFromBody(body);
                        // Option flags value 7 is sent with the ticket header, either inside the
                        // batch command or through FP3_OptionFlags.
                        ulong optionFlags = 7;
                        // For an adopted ticket, it is re-read if it shows no totals. If it is
                        // fully paid or carries either mark, all requests are dropped and it is
                        // handled as payments-only so it proceeds straight to closing. Otherwise
                        // PayResumeParcaAyarla may change the requests, their sum and total
                        // against the ticket.
                        if (hasOpenTicket) {
                            if (ticket.TotalReceiptAmount <= 0 &&
                                TicketOdemeToplamKurus(ticket) <= 0) {
                                TicketYenile(existingHandle, ref ticket);
                            }

                            if (TicketOdemeTam(ticket) || TicketMaliYazildi(ticket) ||
                                TicketMfBasildi(ticket)) {
                                payReqs.Clear();
                                payRequestSumKurus = 0;
                                keepOpenTicket = false;
                                paymentsOnly = true;
                            } else {
                                PayResumeParcaAyarla(ref payReqs, ref payRequestSumKurus, ref total, ticket);
                            }
                        }

                        // Items come from the body list unless payments-only is set, and each one
                        // is checked for cancel first. With no list and a new ticket, one item of
                        // the whole total is sold instead. An adopted ticket with no items gets no
                        // item sale.
                        System.Collections.Generic.List<GmpSampleSim.ST_ITEM> items = null;
                        if (lineItems.Count > 0 && !paymentsOnly) {
                            items = new System.Collections.Generic.List<GmpSampleSim.ST_ITEM>();
                            for (int li = 0; li < lineItems.Count; li++) {
                                if (IsPayCancelRequested()) {
                                    return FailAndVoid(existingHandle, 0, "Kullanici iptal (pay-cancel)");
                                }

                                GmpSampleSim.ST_ITEM lineItem;
                                string itemErr;
                                if (!KalemDictStItemYap(lineItems[li], kdvToDept, li + 1, out lineItem, out itemErr)) {
                                    return FailAndVoid(existingHandle, 0, itemErr);
                                }

                                items.Add(lineItem);
                            }
                        } else if (!hasOpenTicket && !paymentsOnly) {
                            items = new System.Collections.Generic.List<GmpSampleSim.ST_ITEM> {
                                new GmpSampleSim.ST_ITEM {
                                    type = 1,
                                    subType = 0,
                                    deptIndex = (byte) (deptIndex - 1),
                                    amount = total,
                                    currency = (ushort) GmpSampleSim.ECurrency.CURRENCY_TL,
                                    count = 1,
                                    unitType = 1,
                                    pluPriceIndex = 0,
                                    countPrecition = 0,
                                    name = itemName,
                                    barcode = string.IsNullOrWhiteSpace(fisNo) ? "" : Trunc(fisNo, 20)
                                }
                            };
                        }

                        if (items != null && items.Count > 0 && !paymentsOnly) {
                            if (!hasOpenTicket) {
                                // The batch command is tried unless the model code contains a910
                                // and ItemSaleBatchUygunMu returns false. The ordinal search is
                                // case-sensitive.
                                bool batchDene =
                                    CihazModelKoduCoz().IndexOf("a910", System.StringComparison.Ordinal) < 0 ||
                                    ItemSaleBatchUygunMu();
                                if (batchDene) {
                                    uint batchRet = TicketHeaderOptionItemSaleBatch(
                                        ref existingHandle,
                                        ticketType,
                                        optionFlags,
                                        items,
                                        ref ticket);
                                    // A nonzero batch code is ignored when the re-read ticket
                                    // shows at least as many items as were sent and a nonzero
                                    // total. Otherwise codes for which IsPaperOutError holds go to
                                    // FailPaperRecovery, and the rest go to FailAndVoid.
                                    if (batchRet != 0) {
                                        bool benignBatch = TicketYenile(existingHandle, ref ticket) &&
                                                           ticket.totalNumberOfItems >= items.Count &&
                                                           ticket.TotalReceiptAmount != 0;
                                        if (!benignBatch) {
                                            if (IsPaperOutError(batchRet)) {
                                                return FailPaperRecovery(existingHandle, batchRet,
                                                    "FP3_MultipleCommand TicketHeader+Option+ItemSale", "item",
                                                    ticket);
                                            }

                                            return FailAndVoid(existingHandle, batchRet,
                                                "FP3_MultipleCommand TicketHeader+Option+ItemSale");
                                        }
                                    }

                                    // For TTaxFree tickets DiplomatikBilgiGonder runs after header
                                    // and items in the batch path, but before the items in the
                                    // step-by-step path.
                                    if (ticketType == GmpSampleSim.TTicketType.TTaxFree) {
                                        BridgeResult tf = DiplomatikBilgiGonder(existingHandle, body, ref ticket);
                                        if (!tf.Ok) {
                                            return tf;
                                        }
                                    }
                                } else {
                                    // Step-by-step path: header, then cancel check, option flags,
                                    // optional tax-free data and ItemSaleGonder. Each failing
                                    // device call goes to FailAndVoid with its own name.
                                    ths = GmpSampleSim.GMPSmartDLL.FP3_TicketHeader(
                                        _hInt,
                                        existingHandle,
                                        ticketType,
                                        10000);
                                    if (ths != 0) {
                                        return FailAndVoid(existingHandle, ths, "FP3_TicketHeader");
                                    }

                                    if (IsPayCancelRequested()) {
                                        return FailAndVoid(existingHandle, 0, "Kullanici iptal (pay-cancel)");
                                    }

                                    ulong outOptCih = 0;
                                    ths = GmpSampleSim.GMPSmartDLL.FP3_OptionFlags(
                                        _hInt,
                                        existingHandle,
                                        ref outOptCih,
                                        optionFlags,
                                        0,
                                        10000);
                                    if (ths != 0) {
                                        return FailAndVoid(existingHandle, ths, "FP3_OptionFlags");
                                    }

                                    if (ticketType == GmpSampleSim.TTicketType.TTaxFree) {
                                        BridgeResult diplomatik =
                                            DiplomatikBilgiGonder(existingHandle, body, ref ticket);
                                        if (!diplomatik.Ok) {
                                            return diplomatik;
                                        }
                                    }

                                    BridgeResult itemSale = ItemSaleGonder(ref existingHandle, items, ref ticket);
                                    if (!itemSale.Ok) {
                                        return itemSale;
                                    }
                                }
                            } else {
                                // On an adopted open ticket only the items are added, without
                                // header or option flags.
                                BridgeResult itemSale = ItemSaleGonder(ref existingHandle, items, ref ticket);
                                if (!itemSale.Ok) {
                                    return itemSale;
                                }
                            }
                        }

                        if (IsPayCancelRequested()) {
                            return FailAndVoid(existingHandle, 0, "Kullanici iptal (pay-cancel)");
                        }

                        // The discount step runs for new tickets and for payments-only calls that
                        // are not resumes. A resumed ticket skips it.
                        bool iskontoUygula = !hasOpenTicket;
                        if (paymentsOnly && !resumeOpenTicket) {
                            iskontoUygula = true;
                        }

                        if (iskontoUygula) {
                            // ticketBrutTut is the receipt total before discount. The ticket is
                            // re-read unless the body has no usable iskonto map, or its mode is
                            // none, or its value is not positive. A cached total of 0 or less
                            // always forces the re-read.
                            long ticketBrutTut = ticket.TotalReceiptAmount;
                            bool iskontoSkipStart = false;
                            if (ticket.TotalReceiptAmount > 0) {
                                object iskontoRaw = null;
                                if (body == null || !body.TryGetValue("iskonto", out iskontoRaw) || iskontoRaw == null) {
                                    iskontoSkipStart = true;
                                } else {
                                    System.Collections.Generic.Dictionary<string, object> iskontoMap =
                                        iskontoRaw as System.Collections.Generic.Dictionary<string, object>;
                                    if (iskontoMap == null) {
                                        iskontoSkipStart = true;
                                    } else {
                                        string iskontoMode = JsonUtil
                                            .GetString(iskontoMap, "mode", "none").Trim().ToLowerInvariant();
                                        double iskontoValue = JsonUtil.GetDouble(iskontoMap, "value", 0);
                                        iskontoSkipStart = iskontoMode == "none" ||
                                                           iskontoValue <= 0;
                                    }
                                }
                            }

                            if (!iskontoSkipStart || ticketBrutTut <= 0) {
                                if (!TicketYenile(existingHandle, ref ticket)) {
                                    return FailAndVoid(existingHandle, 0, "TicketYenile (iskonto oncesi)");
                                }

                                ticketBrutTut = ticket.TotalReceiptAmount;
                            }

                            // In payments-only mode a positive fis_brut_kurus must equal the
                            // device gross within 1 kuruş. On a mismatch TryVoid runs and both
                            // values are returned.
                            long brutBeklenen = JsonUtil.GetInt(body, "fis_brut_kurus", 0);
                            if (paymentsOnly && brutBeklenen > 0 &&
                                System.Math.Abs(ticketBrutTut - brutBeklenen) > 1) {
                                TryVoid(existingHandle);
                                return Fail(0,
                                    "fis_brut_kurus (" + brutBeklenen + " kurus) cihaz fis toplami (" + ticketBrutTut +
                                    " kurus) ile uyusmuyor.",
                                    new System.Collections.Generic.Dictionary<string, object> {
                                        { "fis_brut", ticketBrutTut },
                                        {
                                            "fis_brut_beklenen", brutBeklenen
                                        }
                                    });
                            }

                            // IskontoUygula receives the whole body and updates ticket, and the
                            // new receipt total is taken as the net.
                            BridgeResult iskRes =
                                IskontoUygula(existingHandle, body, ref ticket);
                            if (!iskRes.Ok) {
                                return iskRes;
                            }

                            long iskNetCih = ticket.TotalReceiptAmount;
                            // Example: gross 10000 and net 9000 give discountKurus 1000. With
                            // total 9000 the check passes; with total 9500 it fails, unless
                            // keep_open_ticket is set or the net is 0.
                            long discountKurus = ticketBrutTut - iskNetCih;

                            if (iskNetCih > 0 && !keepOpenTicket && System.Math.Abs(iskNetCih - total) > 1) {
                                TryVoid(existingHandle);
                                return Fail(0,
                                    "iskonto sonrasi fis toplami (" + iskNetCih + " kurus) istenen total (" + total +
                                    " kurus) ile uyusmuyor.",
                                    new System.Collections.Generic.Dictionary<string, object> {
                                        { "fis_brut", ticketBrutTut },
                                        { "iskonto_kurus", discountKurus },
                                        { "fis_sonra", iskNetCih },
                                        { "beklenen", total },
                                        {
                                            "beklenen_cihaz",
                                            iskNetCih
                                        }
                                    });
                            }
                        }

                        // TInfo tickets get their extra data through BilgiFisiVerisiGonder for new
                        // tickets and payments-only calls.
                        if (ticketType == GmpSampleSim.TTicketType.TInfo && (!hasOpenTicket || paymentsOnly)) {
                            BridgeResult info = BilgiFisiVerisiGonder(existingHandle, body, ref ticket);
                            if (!info.Ok) {
                                return info;
                            }
                        }

                        // printReceipt is the device total used for the payment checks below. A
                        // total of 0 skips both the upper check and the exact check.
                        long printReceipt = ticket.TotalReceiptAmount;
                        if (printReceipt > 0 && payRequestSumKurus > printReceipt + 1) {
                            return FailAndVoid(existingHandle, 0,
                                "payments toplami (" + payRequestSumKurus + " kurus) fis toplami (" + printReceipt +
                                " kurus) ustunde.");
                        }

                        // An underpayment that includes a type 256 request turns keepOpenTicket
                        // on, so the exact check below does not reject it.
                        if (!keepOpenTicket && payRequestSumKurus < printReceipt - 1) {
                            for (int sri = 0; sri < payReqs.Count; sri++) {
                                if (payReqs[sri].typeOfPayment == 256) {
                                    keepOpenTicket = true;
                                    break;
                                }
                            }
                        }

                        // Unless the ticket is kept open or resumed, payments must match the
                        // device total within 1 kuruş. Example: with receipt 5000, payments of
                        // 4998 fail and 4999 pass.
                        if (printReceipt > 0 && !keepOpenTicket && !resumeOpenTicket &&
                            System.Math.Abs(payRequestSumKurus - printReceipt) > 1) {
                            return FailAndVoid(existingHandle, 0,
                                "payments toplami (" + payRequestSumKurus + " kurus) fis toplami (" + printReceipt +
                                " kurus) ile uyusmuyor.");
                        }

                        // If the payments already cover the receipt within 1 kuruş, keep-open is
                        // dropped and the ticket goes on to close.
                        if (printReceipt > 0 && keepOpenTicket &&
                            payRequestSumKurus >= printReceipt - 1) {
                            keepOpenTicket = false;
                        }

                        // Final value of _tekOdemeHizli: true only when the ticket will close and
                        // every request is type 1 or 4.
                        if (keepOpenTicket) {
                            _tekOdemeHizli = false;
                        } else {
                            _tekOdemeHizli = payAllCreditOrEmv;
                        }

                        // Payments run in list order, each with payTimeout, and FP3_Payment
                        // updates ticket through ref. Cancel is checked before each call and again
                        // after it.
                        for (int pri = 0; pri < payReqs.Count; pri++) {
                            if (IsPayCancelRequested()) {
                                return FailAndVoid(existingHandle, 0, "Kullanici iptal (pay-cancel)");
                            }

                            GmpSampleSim.ST_PAYMENT_REQUEST pr = payReqs[pri];
                            long receiptBeforeOdeme = TicketOdemeToplamKurus(ticket);
                            ths = GmpSampleSim.Json_GMPSmartDLL.FP3_Payment(
                                _hInt,
                                existingHandle,
                                ref pr,
                                ref ticket,
                                payTimeout);
                            // A cancel seen after the call aborts through FailAndVoid only if the
                            // re-read ticket is not complete and has no payment. Once money is
                            // taken, the flow continues.
                            if (IsPayCancelRequested()) {
                                TicketYenile(existingHandle, ref ticket);
                                if (!TicketOdemeTam(ticket) && TicketOdemeToplamKurus(ticket) <= 0) {
                                    return FailAndVoid(existingHandle, 0, "Kullanici iptal (pay-cancel)");
                                }
                            }

                            // Codes 2085 and 2086 add BankaOdemeHataEki detail and paper errors go
                            // to FailPaperRecovery. A fully paid ticket, also re-checked after
                            // IsBelirsizDllHatasi codes or 2022, stops the loop and closes. A
                            // partial payment goes to FailPaymentRecovery, no payment to
                            // FailAndVoid.
                            if (ths != 0) {
                                TicketYenile(existingHandle, ref ticket);
                                string payStepMsg = "FP3_Payment(#" + (pri + 1) + "/" + payReqs.Count +
                                                    " tip=" + pr.typeOfPayment + " tutar=" + pr.payAmount + ")";
                                if (ths == 2086 ||
                                    ths == 2085) {
                                    payStepMsg += BankaOdemeHataEki(ticket);
                                }

                                if (IsPaperOutError(ths)) {
                                    return FailPaperRecovery(existingHandle, ths, payStepMsg, "payment", ticket);
                                }

                                if (TicketOdemeTam(ticket)) {
                                    break;
                                }

                                if (IsBelirsizDllHatasi(ths) || ths == 2022) {
                                    TicketYenile(existingHandle, ref ticket);
                                    if (TicketOdemeTam(ticket)) {
                                        break;
                                    }
                                }

                                if (TicketOdemeToplamKurus(ticket) > 0 &&
                                    !TicketOdemeTam(ticket)) {
                                    return FailPaymentRecovery(existingHandle, ths, payStepMsg, ticket);
                                } else {
                                    return FailAndVoid(existingHandle, ths, payStepMsg, ticket);
                                }
                            }

                            // Even on success, the paid sum must rise by the request amount within
                            // 1 kuruş unless the ticket is complete. Example: before 0, request
                            // 3000, after 2998 fails.
                            long receiptAfterOdeme = TicketOdemeToplamKurus(ticket);
                            long expectedAfter = receiptBeforeOdeme + pr.payAmount;
                            if (pr.payAmount > 0 &&
                                receiptAfterOdeme + 1 < expectedAfter &&
                                !TicketOdemeTam(ticket)) {
                                string ticketMsg = "FP3_Payment(#" + (pri + 1) + "/" + payReqs.Count +
                                                   ") sonrasi ticket odeme mutabakati eksik";
                                return FailPaymentRecovery(existingHandle, 0, ticketMsg, ticket);
                            }
                        }

                        if (IsPayCancelRequested()) {
                            TicketYenile(existingHandle, ref ticket);
                            if (!TicketOdemeTam(ticket) && TicketOdemeToplamKurus(ticket) <= 0) {
                                return FailAndVoid(existingHandle, 0, "Kullanici iptal (pay-cancel)");
                            }
                        }

                        // The ticket is re-read unless the last call returned 0 and it already
                        // shows a payment and is either complete or kept open. After a break, ths
                        // is nonzero, so it is re-read.
                        if (ths == 0 && TicketOdemeToplamKurus(ticket) > 0 &&
                            (TicketOdemeTam(ticket) || keepOpenTicket)) {
                            /* ticket zaten guncel */
                        } else {
                            TicketYenile(existingHandle, ref ticket);
                        }

                        long odemeSonToplam = TicketOdemeToplamKurus(ticket);
                        // A partial payment on a kept-open ticket returns Ok with partial and
                        // keep_open set plus the TicketRecoveryData fields. The ticket stays open
                        // and the active transaction is cleared by the inner finally.
                        if (keepOpenTicket && printReceipt > 0 && odemeSonToplam > 0 &&
                            !TicketOdemeTam(ticket)) {
                            System.Collections.Generic.Dictionary<string, object> pk =
                                TicketRecoveryData(existingHandle, 0, "kismi_odeme_acik_fis", ticket);
                            pk["partial"] = true;
                            pk["keep_open"] = true;
                            return Ok(0, "kismi odeme - acik fis devam", pk);
                        }

                        // If PrintMfVeKapat fails, its result is returned as is; TryVoid is not
                        // called here.
                        GmpSampleSim.ST_CLOSE payClose = new GmpSampleSim.ST_CLOSE();
                        BridgeResult payPrintMf =
                            PrintMfVeKapat(existingHandle, ref ticket, ref payClose);
                        if (!payPrintMf.Ok) {
                            return payPrintMf;
                        }

                        // _payClosedOk is set before the active transaction is cleared, so a later
                        // check sees the ticket as closed.
                        _payClosedOk = true;
                        SetActiveTrx(0);

                        // The top-level bank fields come from the first payment whose bank info
                        // has a bank name, auth code or RRN. Every non-null payment still appears
                        // in payments_out with its own bank fields.
                        string outBank = "";
                        string outAuth = "";
                        string outRrn = "";
                        long outStan = 0;
                        long outBatch = 0;
                        string outMerchant = "";
                        int outBankBkm = 0;
                        string outRef = "";
                        string outTerm = "";
                        System.Collections.Generic.List<object> outPayments =
                            new System.Collections.Generic.List<object>();
                        if (ticket.stPayment != null) {
                            for (int pi = 0; pi < ticket.stPayment.Length; pi++) {
                                if (ticket.stPayment[pi] == null) {
                                    continue;
                                }

                                GmpSampleSim.ST_PAYMENT pay = ticket.stPayment[pi];
                                System.Collections.Generic.Dictionary<string, object> one =
                                    new System.Collections.Generic.Dictionary<string, object> {
                                        { "payment_type", (long) pay.typeOfPayment },
                                        {
                                            "payment_subtype", (long) pay.subtypeOfPayment
                                        },
                                        {
                                            "amount_kurus", (long) pay.payAmount
                                        }
                                    };

                                if (pay.stBankPayment != null) {
                                    GmpSampleSim.ST_BANK_PAYMENT_INFO b = pay.stBankPayment;
                                    string bankName = SafeStr(b.bankName);
                                    string authCode = SafeStr(b.authorizeCode);
                                    string rrn = SafeStr(b.rrn);
                                    long stan = b.stan;
                                    long batchNo = b.batchNo;
                                    string merchantId = SafeStr(b.merchantId);
                                    string refCode = SafeStr(b.referenceCodeOfTransaction);
                                    int bankBkmId = b.bankBkmId;
                                    string terminalId = SafeStr(b.terminalId);
                                    one["bank_name"] = bankName;
                                    one["auth_code"] = authCode;
                                    one["rrn"] = rrn;
                                    one["stan_no"] = stan;
                                    one["batch_no"] = batchNo;
                                    one["merchant_id"] = merchantId;
                                    one["bank_bkm_id"] = bankBkmId;
                                    one["reference_code"] = refCode;
                                    one["terminal_id"] = terminalId;
                                    if (outBank.Length == 0 &&
                                        (bankName.Length > 0 || authCode.Length > 0 ||
                                         rrn.Length > 0)) {
                                        outBank = bankName;
                                        outAuth = authCode;
                                        outRrn = rrn;
                                        outStan = stan;
                                        outBatch = batchNo;
                                        outMerchant = merchantId;
                                        outBankBkm = bankBkmId;
                                        outRef = refCode;
                                        outTerm = terminalId;
                                    }
                                }

                                outPayments.Add(one);
                            }
                        }

                        // The date and time strings are read from the final ticket after closing.
                        string tDate = SafeStr(ticket.szTicketDate);
                        string tTime = SafeStr(ticket.szTicketTime);

                        // amount_kurus is total after any change by PayResumeParcaAyarla, while
                        // amount_tl keeps the value computed at the start. payment_count is the
                        // number of requests sent, which is 0 for an adopted ticket that was
                        // already paid.
                        return Ok(0, "odeme basarili", new System.Collections.Generic.Dictionary<string, object>
                            {
                                { "ok", true },
                                { "amount_kurus", total },
                                { "amount_tl", totalDouble },
                                { "fisNo", fisNo },
                                { "bank_name", outBank },
                                { "auth_code", outAuth },
                                { "rrn", outRrn },
                                { "stan_no", outStan },
                                {
                                    "batch_no", outBatch
                                },
                                {
                                    "merchant_id", outMerchant
                                },
                                {
                                    "bank_bkm_id", outBankBkm
                                },
                                {
                                    "reference_code", outRef
                                },
                                {
                                    "terminal_id", outTerm
                                },
                                {
                                    "ticket_date", tDate
                                },
                                { "ticket_time", tTime },
                                {
                                    "eku_no", payClose.EkuNo
                                },
                                {
                                    "z_no", payClose.ZNo
                                },
                                {
                                    "fis_no", payClose.FisNo
                                },
                                {
                                    "total_receipt", ticket.TotalReceiptAmount
                                },
                                {
                                    "total_payment", TicketOdemeToplamKurus(ticket)
                                },
                                {
                                    "payments_out", outPayments
                                },
                                { "payment_count", payReqs.Count }
                            }
                        );
                    } catch (System.Exception ex) {
                        // Any exception passes the current handle to TryVoid, even when it is
                        // still 0 because no ticket was started, and reports the message.
                        TryVoid(existingHandle);
                        return Fail(0, "pay exception: " + ex.Message);
                    } finally {
                        // The active transaction is cleared only if it still equals this handle,
                        // so an early return or a kept-open partial result does not leave it set.
                        if (ActiveTrx() == existingHandle) {
                            SetActiveTrx(0);
                        }
                    }
                } finally {
                    // Runs on every exit after the connection step and resets all pay-state
                    // fields, including the body snapshot.
                    _tekOdemeHizli = false;
                    _payInProgress = false;
                    _payApplyingConnection = false;
                    _payBodySnapshot = null;
                }
            }
        }

        /// <summary>Kalem sozlugunden ST_ITEM: izinli KDV, oranin departmani, adet/birim fiyat, fis adi ("URUN").</summary>
        private bool KalemDictStItemYap(System.Collections.Generic.Dictionary<string, object> kalemDict,
            System.Collections.Generic.Dictionary<int, byte> kdvToDept, int siraNo,
            out GmpSampleSim.ST_ITEM st, out string error) {
            // On every false return st is null and error holds the reason.
            st = null;
            error = "";
            // kdv_oran must be in _allowedKdvOranlar when that list is non-empty. A missing rate
            // (-1) skips this check but then fails the department lookup below.
            int kdvOran = JsonUtil.GetInt(kalemDict, "kdv_oran", -1);
            if (_allowedKdvOranlar != null && _allowedKdvOranlar.Count > 0 && kdvOran >= 0 &&
                !_allowedKdvOranlar.Contains(kdvOran)) {
                error =
                    "KDV %" + kdvOran + " cihaz AllowedKDV listesinde yok (izinli: " +
                    string.Join(",", _allowedKdvOranlar) +
                    "). Bu KDV orani NACE / cihaz izinli KDV listesinde yok. AllowedKDV + mali musavir / vergi dairesi NACE guncellemesi gerekir.";
                return false;
            }

            byte dept;
            // The department is the byte mapped to the rate in kdvToDept. A null map, a negative
            // rate or an unmapped rate fails.
            if (kdvOran < 0 || kdvToDept == null || !kdvToDept.TryGetValue(kdvOran, out dept)) {
                error =
                    "KDV %" + kdvOran +
                    " icin departman yok (Departman senkron / Dinamik KDV tablosu).";
                return false;
            }

            // ItemAdetBirimCoz derives the amount, integer count and precision from unit price,
            // line total and count. Its error is prefixed with the 1-based item number siraNo.
            long lt = JsonUtil.GetInt(kalemDict, "line_total_kurus", 0);
            long up = JsonUtil.GetInt(kalemDict, "unit_price_kurus", 0);
            double dCount = JsonUtil.GetDouble(kalemDict, "count", 0);
            uint lineAmount;
            uint cntInt;
            byte cntPrec;
            if (!ItemAdetBirimCoz(up, lt, dCount, out lineAmount, out cntInt, out cntPrec,
                    out string itemMathErr)) {
                error = "Kalem #" + siraNo + ": " + itemMathErr;
                return false;
            }

            // The name is cleaned by FisAdiTemizle with a limit of 20 and falls back to URUN when
            // empty.
            string itemLabel = FisAdiTemizle(JsonUtil.GetString(kalemDict, "name", "URUN"), 20);
            if (itemLabel.Length == 0) {
                itemLabel = "URUN";
            }

            // deptIndex here is the device department from the KDV map, not a 1-based body value
            // as in the Pay fallback item. The barcode is always empty.
            st = new GmpSampleSim.ST_ITEM {
                type = 1,
                subType = 0,
                deptIndex = dept,
                amount = lineAmount,
                currency = (ushort) GmpSampleSim.ECurrency.CURRENCY_TL,
                count = cntInt,
                unitType = 1,
                pluPriceIndex = 0,
                countPrecition = cntPrec,
                name = itemLabel,
                barcode = ""
            };
            return true;
        }
    }
}

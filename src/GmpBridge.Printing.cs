/*
 * Runs the stage of a sale that sends item lines and then prints and closes the ticket through the
 * GMPSmartDLL calls, using the interface handle _hInt throughout. PrintMfVeKapat first tries the
 * print commands together through PrintMfMultipleCommand. It then runs any unfinished step on its
 * own (FP3_PrintTotalsAndPayments, FP3_PrintBeforeMF, FP3_PrintMF), checking the ticket flags
 * after each call, and ends in PrintCloseKurtar. ItemSaleGonder likewise packs item sales into
 * buffers through ItemSaleMultipleBatches and MultipleCommandBufferGonder before falling back to
 * one FP3_ItemSale per item. Failures after payment return recovery data built by
 * TicketRecoveryData, while PayResumeParcaAyarla trims pending payment parts to what the ticket
 * shows as still unpaid.
 */
using System;
using System.Collections.Generic;

namespace RenroTra
{
    internal sealed partial class GmpBridge : IDisposable
    {
        /// <summary>
        /// Every path either closes through PrintCloseKurtar or returns a failure. FailAndVoid is
        /// reached only on a pay-cancel request while payment is incomplete and neither the
        /// TicketMaliYazildi nor the TicketMfBasildi flag is set. Once payment is taken, failures
        /// return recovery results and never void.
        /// </summary>
        private BridgeResult PrintMfVeKapat(ulong trx, ref GmpSampleSim.ST_TICKET ticket, ref GmpSampleSim.ST_CLOSE stClose)
        {
            // This single timeout is passed to every print and close call in the method, including
            // the batch and the retries.
            int to = PrintTimeoutMs();

            // The fast path runs only in _tekOdemeHizli mode and only when none of the three print
            // stages is flagged, so all four commands can go in one buffer. A non-zero batch
            // result does not return; it falls through to the stepwise path below.
            if (_tekOdemeHizli && PrintMfBatchUygunMu()
                && !TicketBayrakVar(ticket, GmpSampleSim.ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED)
                && !TicketMaliYazildi(ticket) && !TicketMfBasildi(ticket))
            {
                // The user-message command is added to the batch only if at least one parsed entry
                // has a non-empty message.
                GmpSampleSim.ST_USER_MESSAGE[] bmsgs = UserMessageDizisiCoz(_payBodySnapshot);
                bool haveBmsgs = false;
                if (bmsgs != null)
                {
                    for (int im = 0; im < bmsgs.Length; im++)
                    {
                        if (bmsgs[im] != null && bmsgs[im].message != null && bmsgs[im].message.Length > 0)
                        {
                            haveBmsgs = true;
                            break;
                        }
                    }
                }
                uint rcBatch = PrintMfMultipleCommand(ref trx, ref ticket, to, true, true, haveBmsgs, true, bmsgs);
                if (rcBatch == 0)
                    return PrintCloseKurtar(trx, ref ticket, ref stClose, to);
            }

            // The payment-complete state is captured here, before any printing. Later failure
            // checks accept either this earlier state or the state after the latest refresh.
            TicketYenile(trx, ref ticket);
            bool odemeTamDen = TicketOdemeTam(ticket);
            // A cancel request is honoured only while payment is incomplete and nothing fiscal has
            // printed. Otherwise printing continues and the request is ignored.
            if (IsPayCancelRequested())
            {
                TicketYenile(trx, ref ticket);
                if (!TicketOdemeTam(ticket) && !TicketMaliYazildi(ticket) && !TicketMfBasildi(ticket))
                    return FailAndVoid(trx, 0, "Kullanici iptal (pay-cancel, print oncesi)");
            }

            GmpSampleSim.ST_USER_MESSAGE[] userMsgs = UserMessageDizisiCoz(_payBodySnapshot);
            uint rc = 0;
            string step = "FP3_MultipleCommand Print zinciri";

            // The ticket flags are re-evaluated on each of up to three attempts. If nothing is
            // needed, the method closes at once. If fewer than two commands are needed, the loop
            // exits and the stepwise code handles the single one; for example, only MF pending
            // gives a count of 1 and goes straight to the FP3_PrintMF block.
            if (PrintMfBatchUygunMu())
            {
                for (int batchDeneme = 0; batchDeneme < 3; batchDeneme++)
                {
                    bool nTot, nBef, nUsr, nMf;
                    PrintMfIhtiyaclariCoz(ticket, out nTot, out nBef, out nUsr, out nMf);
                    if (!nTot && !nBef && !nUsr && !nMf)
                        return PrintCloseKurtar(trx, ref ticket, ref stClose, to);
                    if ((nTot ? 1 : 0) + (nBef ? 1 : 0) + (nUsr ? 1 : 0) + (nMf ? 1 : 0) < 2)
                        break;
                    // The result is kept in the outer rc, so a batch failure can still appear in
                    // the final FailPrintMfRecovery if no later step overwrites it.
                    rc = PrintMfMultipleCommand(ref trx, ref ticket, to, nTot, nBef, nUsr, nMf, userMsgs);
                    TicketYenile(trx, ref ticket);
                    // Return code 61482 ends the batch attempts at once with no sleep, leaving the
                    // work to the individual steps.
                    if (rc == 61482u)
                        break;
                    // Success needs both a zero rc and the ticket flags confirming every requested
                    // part, as checked by PrintZinciriTamamMi.
                    if (rc == 0 && PrintZinciriTamamMi(ticket, nTot, nBef, nMf))
                        return PrintCloseKurtar(trx, ref ticket, ref stClose, to);
                    if (IsPaperOutError(rc))
                        return FailPaperRecovery(trx, rc, step, "mf", ticket);

                    bool kTot2, kBef2, kUsr2, kMf2;
                    PrintMfIhtiyaclariCoz(ticket, out kTot2, out kBef2, out kUsr2, out kMf2);
                    // eksikKaldi is true when a step that was needed at the start of this attempt
                    // is no longer reported as needed. That, or an IsBelirsizDllHatasi code,
                    // triggers another attempt after 1.5 s while attempts remain.
                    bool eksikKaldi = (nTot && !kTot2) || (nBef && !kBef2) || (nUsr && !kUsr2) || (nMf && !kMf2);
                    if ((IsBelirsizDllHatasi(rc) || eksikKaldi) && batchDeneme + 1 < 3)
                    {
                        System.Threading.Thread.Sleep(1500);
                        continue;
                    }
                    // A non-zero rc with payment already complete also earns another attempt,
                    // since the remaining steps must not be abandoned after payment.
                    if (rc != 0 && TicketOdemeTam(ticket) && batchDeneme + 1 < 3)
                    {
                        System.Threading.Thread.Sleep(1500);
                        continue;
                    }
                    break;
                }
            }

            // The stepwise totals call is skipped when either the totals-and-payments flag or
            // TicketMaliYazildi already shows it done, for instance after a partly successful
            // batch.
            if (!TicketBayrakVar(ticket, GmpSampleSim.ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED)
                && !TicketMaliYazildi(ticket))
            {
                step = "FP3_PrintTotalsAndPayments";
                uint rcT = GmpSampleSim.GMPSmartDLL.FP3_PrintTotalsAndPayments(_hInt, trx, to);
                if (rcT != 0)
                {
                    bool odemeKayitli = TicketOdemeTam(ticket) || odemeTamDen;
                    // Code 2021 is tolerated only when payment is recorded. Any other failure
                    // re-reads the ticket, because the command may have taken effect despite the
                    // error.
                    if (rcT == 2021u && odemeKayitli)
                    {
                        // Odeme tamamlanmis; devam.
                    }
                    else
                    {
                        TicketYenile(trx, ref ticket);
                        bool tot2 = TicketBayrakVar(ticket,
                            GmpSampleSim.ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED)
                            || TicketMaliYazildi(ticket);
                        // Only one retry is made, after 1.5 s, and only for an IsBelirsizDllHatasi
                        // code with payment recorded. After the retry, rc 0 or 2021 counts as done
                        // even if the flags still disagree.
                        if (!tot2 && IsBelirsizDllHatasi(rcT) && odemeKayitli)
                        {
                            System.Threading.Thread.Sleep(1500);
                            rcT = GmpSampleSim.GMPSmartDLL.FP3_PrintTotalsAndPayments(_hInt, trx, to);
                            TicketYenile(trx, ref ticket);
                            tot2 = TicketBayrakVar(ticket,
                                GmpSampleSim.ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED)
                                || TicketMaliYazildi(ticket)
                                || rcT == 0
                                || rcT == 2021u;
                        }
                        // Failures are tried in a fixed order: paper-out goes to paper recovery,
                        // complete payment without MF goes to MF recovery, and anything else is a
                        // plain Fail with no void.
                        if (!tot2)
                        {
                            if (IsPaperOutError(rcT))
                                return FailPaperRecovery(trx, rcT, step, "totals", ticket);
                            if (TicketOdemeTam(ticket) && !TicketMfBasildi(ticket))
                                return FailPrintMfRecovery(trx, rcT, step, ticket);
                            return Fail(rcT, step + " (odeme sonrasi, void yok): " + ErrorText(rcT));
                        }
                    }
                }
            }

            // The cancel request is checked a second time after the totals step, with the same
            // rule that nothing printed and payment incomplete.
            if (IsPayCancelRequested())
            {
                TicketYenile(trx, ref ticket);
                if (!TicketOdemeTam(ticket) && !TicketMaliYazildi(ticket) && !TicketMfBasildi(ticket))
                    return FailAndVoid(trx, 0, "Kullanici iptal (pay-cancel, totals sonrasi)");
            }

            // malDevam decides whether the MF step may treat its own failure as retryable. It
            // becomes true on success, on 2021 with payment recorded, or whenever
            // TicketMaliYazildi shows true after a refresh.
            bool malDevam = TicketMaliYazildi(ticket);
            if (!malDevam)
            {
                step = "FP3_PrintBeforeMF";
                uint rcM = GmpSampleSim.GMPSmartDLL.FP3_PrintBeforeMF(_hInt, trx, to);
                if (rcM == 0)
                    malDevam = true;
                else
                {
                    TicketYenile(trx, ref ticket);
                    bool odemeKayitli = TicketOdemeTam(ticket) || odemeTamDen;
                    if (odemeKayitli && rcM == 2021u)
                    {
                        malDevam = true;
                    }
                    else if (!TicketMaliYazildi(ticket) && IsBelirsizDllHatasi(rcM))
                    {
                        System.Threading.Thread.Sleep(1500);
                        rcM = GmpSampleSim.GMPSmartDLL.FP3_PrintBeforeMF(_hInt, trx, to);
                        if (rcM == 0)
                            malDevam = true;
                        else if (odemeKayitli && rcM == 2021u)
                            malDevam = true;
                        TicketYenile(trx, ref ticket);
                    }
                    if (TicketMaliYazildi(ticket))
                        malDevam = true;

                    // The failure order matches the totals step: paper-out first, then MF recovery
                    // if payment is complete, otherwise Fail without a void.
                    if (!malDevam && rcM != 0)
                    {
                        if (IsPaperOutError(rcM))
                            return FailPaperRecovery(trx, rcM, step, "mf", ticket);
                        if (TicketOdemeTam(ticket) && !TicketMfBasildi(ticket))
                            return FailPrintMfRecovery(trx, rcM, step, ticket);
                        return Fail(rcM, step + " (odeme sonrasi, void yok): " + ErrorText(rcM));
                    }
                }
            }

            // The step is skipped entirely if the MF flag is already set, for example by the
            // batch.
            if (!TicketMfBasildi(ticket))
            {
                step = "FP3_PrintMF";
                uint rcMf = GmpSampleSim.GMPSmartDLL.FP3_PrintMF(_hInt, trx, to);
                if (rcMf != 0)
                {
                    TicketYenile(trx, ref ticket);
                    if (!TicketMfBasildi(ticket))
                    {
                        // One retry is made after 2 s when MF is still unflagged. It requires that
                        // the earlier stage is done or that the code is an IsBelirsizDllHatasi
                        // one.
                        if (TicketMaliYazildi(ticket) || malDevam || IsBelirsizDllHatasi(rcMf))
                        {
                            System.Threading.Thread.Sleep(2000);
                            rcMf = GmpSampleSim.GMPSmartDLL.FP3_PrintMF(_hInt, trx, to);
                            TicketYenile(trx, ref ticket);
                        }
                    }
                    // rc is overwritten so that the final check reports the MF result rather than
                    // any earlier batch code.
                    rc = rcMf;
                    // && binds tighter than ||, so this fails on paper-out, or when neither
                    // TicketMaliYazildi nor malDevam is set. If the earlier stage is done, a
                    // still-unprinted MF instead falls through to the final check below.
                    if (!TicketMfBasildi(ticket) && (IsPaperOutError(rcMf) || !TicketMaliYazildi(ticket) && !malDevam))
                    {
                        if (IsPaperOutError(rcMf))
                            return FailPaperRecovery(trx, rcMf, step, "mf", ticket);
                        if (TicketOdemeTam(ticket))
                            return FailPrintMfRecovery(trx, rcMf, step, ticket);
                        return Fail(rcMf, step + " (odeme sonrasi, void yok): " + ErrorText(rcMf));
                    }
                }
            }

            // This final gate turns "paid but MF not flagged" into MF recovery using the last rc
            // and step. A ticket that is not fully paid still proceeds to close.
            TicketYenile(trx, ref ticket);
            if (TicketOdemeTam(ticket) && !TicketMfBasildi(ticket))
                return FailPrintMfRecovery(trx, rc, step, ticket);
            return PrintCloseKurtar(trx, ref ticket, ref stClose, to);
        }

        /// <summary>
        /// Never returns null. A missing or empty "user_messages" list gives an empty array, and
        /// each entry falls back from "message" to "text" and then to "".
        /// </summary>
        private GmpSampleSim.ST_USER_MESSAGE[] UserMessageDizisiCoz(Dictionary<string, object> body)
        {
            List<Dictionary<string, object>> raw = JsonUtil.GetObjectList(body, "user_messages");
            if (raw == null || raw.Count == 0)
                return new GmpSampleSim.ST_USER_MESSAGE[0];
            GmpSampleSim.ST_USER_MESSAGE[] arr = new GmpSampleSim.ST_USER_MESSAGE[raw.Count];
            for (int i = 0; i < raw.Count; i++)
            {
                Dictionary<string, object> o = raw[i];
                string txt = JsonUtil.GetString(o, "message", "");
                if (txt.Length == 0)
                    txt = JsonUtil.GetString(o, "text", "");
                // The text goes through FisAdiTemizle with a limit of 512. len holds its character
                // count capped at 65535 so the ushort cast cannot wrap.
                txt = FisAdiTemizle(txt, 512);
                uint flag = (uint)JsonUtil.GetInt(o, "flag", 0);
                arr[i] = new GmpSampleSim.ST_USER_MESSAGE
                {
                    flag = flag,
                    len = (ushort)Math.Min(txt.Length, 65535),
                    message = txt
                };
            }
            return arr;
        }

        /// <summary>
        /// Only the requested stages are checked. Totals count as done if either its flag or
        /// TicketMaliYazildi is set, before-MF only through TicketMaliYazildi, and MF only through
        /// TicketMfBasildi.
        /// </summary>
        private bool PrintZinciriTamamMi(GmpSampleSim.ST_TICKET ticket, bool needTotals, bool needBeforeMf, bool needMf)
        {
            if (needTotals && !TicketBayrakVar(ticket,
                GmpSampleSim.ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED)
                && !TicketMaliYazildi(ticket))
            {
                return false;
            }
            if (needBeforeMf && !TicketMaliYazildi(ticket))
                return false;
            if (needMf && !TicketMfBasildi(ticket))
                return false;
            return true;
        }

        /// <summary>
        /// Closes the ticket and checks that no ticket remains open. A first close returning 2341
        /// or 2080, or a ticket already flagged MF-printed, counts as success. Uncertain codes,
        /// 61468 or forceRetry get one retry after 1.5 s. If all of that fails, rc 1 with payments
        /// taken and nothing printed yields resumable recovery data.
        /// </summary>
        private BridgeResult PrintCloseKurtar(ulong trx, ref GmpSampleSim.ST_TICKET ticket,
            ref GmpSampleSim.ST_CLOSE stClose, int to, bool forceRetry = false)
        {
            uint rc = GmpSampleSim.Json_GMPSmartDLL.FP3_Close(_hInt, trx, ref stClose, to);
            if (rc == 0)
            {
                StCloseTickettenDoldur(ref stClose, ticket);
                // The 600 ms pause before probing is skipped in _tekOdemeHizli mode.
                if (!_tekOdemeHizli)
                    System.Threading.Thread.Sleep(600);
                SetActiveTrx(0);
                byte[] hdlCheck = new byte[24];
                ulong probeH = 0;
                // A zero return with a non-zero current handle means a ticket is still open after
                // a successful close, so the result is a failure. The FP3_GetTicket result is not
                // checked; the probe ticket is used only to build the message.
                if (GmpSampleSim.GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref probeH, hdlCheck, hdlCheck.Length, PROBE_TIMEOUT_MS) == 0 && probeH != 0ul)
                {
                    GmpSampleSim.ST_TICKET probe = new GmpSampleSim.ST_TICKET();
                    GmpSampleSim.Json_GMPSmartDLL.FP3_GetTicket(_hInt, probeH, ref probe, 10000);
                    return Fail(0, "FP3_Close OK dondu fakat cihazda acik fis devam ediyor. odeme=" + TicketOdemeToplamKurus(probe).ToString() + "/" + probe.TotalReceiptAmount.ToString() + ", ticket_type=" + probe.ticketType.ToString() + "(" + TicketTipAdi(probe.ticketType) + "), handle=" + probeH.ToString());
                }
                return Ok(0, "print-close ok", new Dictionary<string, object>
                {
                    { "closed", true },
                    { "has_open", false },
                    { "mf_printed", true },
                    { "eku_no", stClose.EkuNo },
                    { "z_no", stClose.ZNo },
                    { "fis_no", stClose.FisNo }
                });
            }

            // stClose is filled from the refreshed ticket here, so the "already closed" success
            // below reports numbers even though the close call failed.
            TicketYenile(trx, ref ticket);
            StCloseTickettenDoldur(ref stClose, ticket);
            bool zatenKapali = rc == 2341u
                || rc == 2080u;
            if (zatenKapali || TicketMfBasildi(ticket))
            {
                // The second close here writes into a separate struct, and stClose is replaced
                // only if that call returns 0.
                if (IsBelirsizDllHatasi(rc) && !TicketMfBasildi(ticket))
                {
                    GmpSampleSim.ST_CLOSE stCloseLog = new GmpSampleSim.ST_CLOSE();
                    if (GmpSampleSim.Json_GMPSmartDLL.FP3_Close(_hInt, trx, ref stCloseLog, to) == 0)
                        stClose = stCloseLog;
                    StCloseTickettenDoldur(ref stClose, ticket);
                }
                // This success reports mf_printed true whenever the close code was 2341 or 2080,
                // even if the MF flag itself was not set.
                return Ok(0, "print-close ok", new Dictionary<string, object>
                {
                    { "closed", true },
                    { "has_open", false },
                    { "mf_printed", true },
                    { "eku_no", stClose.EkuNo },
                    { "z_no", stClose.ZNo },
                    { "fis_no", stClose.FisNo }
                });
            }
            if (IsBelirsizDllHatasi(rc) || rc == 61468u || forceRetry)
            {
                System.Threading.Thread.Sleep(1500);
                GmpSampleSim.ST_CLOSE st2 = new GmpSampleSim.ST_CLOSE();
                uint rc2 = GmpSampleSim.Json_GMPSmartDLL.FP3_Close(_hInt, trx, ref st2, to);
                // A retry returning 2341 or 2080 does not return directly. It only re-reads the
                // ticket, and success then depends on the MF flag check below.
                if (rc2 == 0 || rc2 == 2341u || rc2 == 2080u)
                {
                    if (rc2 == 0)
                    {
                        stClose = st2;
                        StCloseTickettenDoldur(ref stClose, ticket);
                        if (!_tekOdemeHizli)
                            System.Threading.Thread.Sleep(600);
                        SetActiveTrx(0);
                        byte[] hdlChk2 = new byte[24];
                        ulong probeH2 = 0;
                        if (GmpSampleSim.GMPSmartDLL.FP3_GetCurrentHandle(_hInt, ref probeH2, hdlChk2, hdlChk2.Length, PROBE_TIMEOUT_MS) == 0 && probeH2 != 0ul)
                        {
                            GmpSampleSim.ST_TICKET probe2 = new GmpSampleSim.ST_TICKET();
                            GmpSampleSim.Json_GMPSmartDLL.FP3_GetTicket(_hInt, probeH2, ref probe2, 10000);
                            return Fail(0, "FP3_Close tekrarinda OK dondu fakat cihazda acik fis devam ediyor. odeme=" + TicketOdemeToplamKurus(probe2).ToString() + "/" + probe2.TotalReceiptAmount.ToString() + ", ticket_type=" + probe2.ticketType.ToString() + "(" + TicketTipAdi(probe2.ticketType) + "), handle=" + probeH2.ToString());
                        }
                        return Ok(0, "print-close ok", new Dictionary<string, object>
                        {
                            { "closed", true },
                            { "has_open", false },
                            { "mf_printed", true },
                            { "eku_no", stClose.EkuNo },
                            { "z_no", stClose.ZNo },
                            { "fis_no", stClose.FisNo }
                        });
                    }
                    TicketYenile(trx, ref ticket);
                    StCloseTickettenDoldur(ref stClose, ticket);
                }
                TicketYenile(trx, ref ticket);
                // This success carries no data dictionary, unlike the other success results.
                if (TicketMfBasildi(ticket))
                {
                    StCloseTickettenDoldur(ref stClose, ticket);
                    return Ok(0, "print-close ok (odeme/mf bayrak kurtarma)", null);
                }
            }

            TicketYenile(trx, ref ticket);
            // Recovery data is produced only for close code 1, with a non-zero paid amount and
            // neither print stage flagged. It sets resume_open_ticket with paper_stage "mf" so the
            // caller resumes the print chain rather than resending the sale.
            if (rc == 1u
                && (TicketOdemeToplamKurus(ticket) > 0) && !TicketMfBasildi(ticket) && !TicketMaliYazildi(ticket))
            {
                Dictionary<string, object> cdata = TicketRecoveryData(trx, rc, "FP3_Close", ticket);
                cdata["resume_open_ticket"] = true;
                cdata["paper_stage"] = "mf";
                cdata["mf_basildi"] = false;
                cdata["mali_yazildi"] = false;
                return Fail(rc, "FP3_Close: " + ErrorText(rc) + " - odeme alindi fakat PrintTotals/PrintBeforeMF/PrintUserMessage/PrintMF tamamlanmadi; resume_open_ticket ile Print MF zincirini devam ettirin.", cdata);
            }
            return Fail(rc, "FP3_Close: " + ErrorText(rc));
        }

        /// <summary>
        /// An empty or null list is not an error. The batch path runs only for two or more items.
        /// If the batch failed without changing the receipt total, execution falls through and
        /// every item is then sent one by one.
        /// </summary>
        private BridgeResult ItemSaleGonder(ref ulong trx, List<GmpSampleSim.ST_ITEM> items,
            ref GmpSampleSim.ST_TICKET ticket)
        {
            if (items == null || items.Count == 0)
                return Ok(0, "item-sale bos", null);
            if (ItemSaleBatchUygunMu() && items.Count >= 2)
            {
                // These snapshots let a failed batch be judged afterwards. For example, with 3
                // items already on the ticket and 4 sent, a refreshed count of at least 7 and a
                // positive total is accepted as success.
                long receiptSnap = (long)ticket.TotalReceiptAmount;
                int itemSnap = ticket.totalNumberOfItems;
                uint rcBatch = ItemSaleMultipleBatches(ref trx, items, ref ticket, false, GmpSampleSim.TTicketType.TProcessSale, 0);
                if (rcBatch == 0)
                    return Ok(0, "item-sale batch ok", null);
                if (TicketYenile(trx, ref ticket)
                    && ticket.totalNumberOfItems >= itemSnap + items.Count
                    && ticket.TotalReceiptAmount > 0)
                {
                    return Ok(0, "item-sale batch timeout ama kalemler cihazda - odeme devam", null);
                }
                // Growth of the receipt total means only part of the batch landed. Resending the
                // items would duplicate lines, so this fails with paper recovery or a void
                // instead.
                if ((long)ticket.TotalReceiptAmount > receiptSnap)
                {
                    if (IsPaperOutError(rcBatch))
                        return FailPaperRecovery(trx, rcBatch, "FP3_MultipleCommand ItemSale (kismi)", "item", ticket);
                    return FailAndVoid(trx, rcBatch, "FP3_MultipleCommand ItemSale (kismi)");
                }
            }
            for (int i = 0; i < items.Count; i++)
            {
                // The cancel request is checked before each item, and honouring it voids the
                // ticket.
                if (IsPayCancelRequested())
                    return FailAndVoid(trx, 0, "Kullanici iptal (pay-cancel)");
                GmpSampleSim.ST_ITEM item = items[i];
                uint rc = GmpSampleSim.Json_GMPSmartDLL.FP3_ItemSale(_hInt, trx, ref item, ref ticket,
                    10000);
                if (rc != 0)
                {
                    // The failure step text carries the 1-based item position, department, count
                    // and unit amount. Paper-out keeps the ticket open for resume, while any other
                    // code voids it.
                    if (IsPaperOutError(rc))
                        return FailPaperRecovery(trx, rc,
                            "FP3_ItemSale(#" + (i+1) + "/" + items.Count + " dept=" + item.deptIndex + " adet=" + item.count + " birim=" + item.amount + ")", "item", ticket);
                    return FailAndVoid(trx, rc,
                        "FP3_ItemSale(#" + (i+1) + "/" + items.Count + " dept=" + item.deptIndex + " adet=" + item.count + " birim=" + item.amount + ")");
                }
            }
            return Ok(0, "item-sale sequential ok", null);
        }

        /// <summary>
        /// Opens the ticket with a header and option flags in the first buffer, followed by the
        /// items, through the same batching as plain item sales.
        /// </summary>
        private uint TicketHeaderOptionItemSaleBatch(ref ulong trx, GmpSampleSim.TTicketType ticketType, ulong optionSet, List<GmpSampleSim.ST_ITEM> items, ref GmpSampleSim.ST_TICKET ticket)
        {
            return ItemSaleMultipleBatches(ref trx, items, ref ticket, true, ticketType, optionSet);
        }

        /// <summary>
        /// An empty buffer returns 0 without calling the DLL. A zero overall result is then checked
        /// per command: the first non-zero retcode among the reported entries is returned. retCount
        /// is capped at the 32-entry table, and a returned count of 0 scans the whole table.
        /// </summary>
        private uint MultipleCommandBufferGonder(ref ulong trx, byte[] msgBuffer, int msgLen,
            ref GmpSampleSim.ST_TICKET ticket, int timeoutMs)
        {
            if (msgLen <= 0)
                return 0;
            GmpSampleSim.ST_MULTIPLE_RETURN_CODE[] retTable = new GmpSampleSim.ST_MULTIPLE_RETURN_CODE[32];
            for (int k = 0; k < retTable.Length; k++)
                retTable[k] = new GmpSampleSim.ST_MULTIPLE_RETURN_CODE();
            ushort retCount = (ushort)retTable.Length;
            uint rc = GmpSampleSim.Json_GMPSmartDLL.FP3_MultipleCommand(_hInt,
                ref trx, ref retTable, ref retCount, msgBuffer, (ushort)msgLen, ref ticket, timeoutMs);
            if (rc != 0)
            {
                // On a failed call the ticket is refreshed only when a transaction handle exists,
                // since trx may still be 0 for a header batch.
                if (trx != 0)
                    TicketYenile(trx, ref ticket);
                return rc;
            }
            if (retTable != null)
            {
                int n = retCount > 0 ? Math.Min((int)retCount, retTable.Length) : retTable.Length;
                for (int i = 0; i < n; i++)
                {
                    if (retTable[i] != null && retTable[i].retcode != 0)
                        return retTable[i].retcode;
                }
            }
            return 0;
        }

        /// <summary>
        /// Commands are concatenated in a fixed order: totals, before-MF, user messages, MF. A
        /// prepare call returning no bytes, or a buffer overflow, returns 2317 before anything is
        /// sent, so a partly built buffer is never transmitted.
        /// </summary>
        private uint PrintMfMultipleCommand(ref ulong trx, ref GmpSampleSim.ST_TICKET ticket, int timeoutMs,
            bool totals, bool beforeMf, bool userMsg, bool mf, GmpSampleSim.ST_USER_MESSAGE[] userMsgs)
        {
            byte[] buf = new byte[BATCH_MSG_MAX];
            int o = 0;
            // This 512-byte scratch buffer is reused for each prepared command, and each result is
            // copied out before the next prepare call overwrites it.
            byte[] tmp = new byte[512];
            if (totals)
            {
                int l = GmpSampleSim.GMPSmartDLL.prepare_PrintTotalsAndPayments(tmp, tmp.Length);
                if (l <= 0) return 2317u;
                Buffer.BlockCopy(tmp, 0, buf, o, l); o += l;
            }
            if (beforeMf)
            {
                int l = GmpSampleSim.GMPSmartDLL.prepare_PrintBeforeMF(tmp, tmp.Length);
                if (l <= 0) return 2317u;
                if (o + l > BATCH_MSG_MAX) return 2317u;
                Buffer.BlockCopy(tmp, 0, buf, o, l); o += l;
            }
            if (userMsg)
            {
                // A null array becomes an empty one, so the user-message command is prepared with
                // a count of 0.
                GmpSampleSim.ST_USER_MESSAGE[] um = userMsgs ?? new GmpSampleSim.ST_USER_MESSAGE[0];
                ushort n = (ushort)um.Length;
                int l = GmpSampleSim.Json_GMPSmartDLL.prepare_PrintUserMessage(tmp, tmp.Length, ref um, n);
                if (l <= 0) return 2317u;
                if (o + l > BATCH_MSG_MAX) return 2317u;
                Buffer.BlockCopy(tmp, 0, buf, o, l); o += l;
            }
            if (mf)
            {
                int l = GmpSampleSim.GMPSmartDLL.prepare_PrintMF(tmp, tmp.Length);
                if (l <= 0) return 2317u;
                if (o + l > BATCH_MSG_MAX) return 2317u;
                Buffer.BlockCopy(tmp, 0, buf, o, l); o += l;
            }
            return MultipleCommandBufferGonder(ref trx, buf, o, ref ticket, timeoutMs);
        }

        /// <summary>
        /// Packs as many prepared items into each BATCH_MSG_MAX buffer as fit and sends one buffer
        /// per loop. For example, with a 1000-byte capacity and 300-byte items, 7 items go out as
        /// 3, 3 and 1. The first non-zero result returns at once, leaving earlier buffers applied.
        /// </summary>
        private uint ItemSaleMultipleBatches(ref ulong trx, List<GmpSampleSim.ST_ITEM> items,
            ref GmpSampleSim.ST_TICKET ticket, bool fisAcilisBatch,
            GmpSampleSim.TTicketType ticketType, ulong optionSet)
        {
            if (items == null) items = new List<GmpSampleSim.ST_ITEM>();
            if (!fisAcilisBatch && items.Count == 0) return 0;
            int idx = 0;
            bool headerPending = fisAcilisBatch;
            // With a header pending the loop runs even with no items, so a header-only ticket
            // opening is sent once and then stopped by the Count check below.
            while (idx < items.Count || (headerPending && fisAcilisBatch))
            {
                byte[] buf = new byte[BATCH_MSG_MAX];
                int o = 0;
                byte[] tmp = new byte[2048];
                if (headerPending && fisAcilisBatch)
                {
                    int h = GmpSampleSim.GMPSmartDLL.prepare_TicketHeader(tmp, tmp.Length, ticketType);
                    if (h <= 0) return 2317u;
                    Buffer.BlockCopy(tmp, 0, buf, o, h);
                    o += h;
                    int opt = GmpSampleSim.GMPSmartDLL.prepare_OptionFlags(tmp, tmp.Length, optionSet, 0);
                    if (opt <= 0) return 2317u;
                    if (o + opt > BATCH_MSG_MAX) return 2317u;
                    Buffer.BlockCopy(tmp, 0, buf, o, opt);
                    o += opt;
                    headerPending = false;
                }
                int k2 = idx;
                for (; k2 < items.Count; k2++)
                {
                    GmpSampleSim.ST_ITEM it = items[k2];
                    int len = GmpSampleSim.Json_GMPSmartDLL.prepare_ItemSale(tmp, tmp.Length, ref it);
                    if (len <= 0) return 2317u;
                    // An item that does not fit ends the current buffer, and idx = k2 makes the
                    // next loop start with it.
                    if (o + len > BATCH_MSG_MAX) break;
                    Buffer.BlockCopy(tmp, 0, buf, o, len);
                    o += len;
                }
                if (o <= 0) return 2317u;
                // If no item fit into a buffer without a header, returning 2317 prevents an
                // endless loop. With a header the same case is allowed: that buffer holds only the
                // header, and the items follow in the next pass.
                if (!fisAcilisBatch && k2 <= idx) return 2317u;
                uint rc = MultipleCommandBufferGonder(ref trx, buf, o, ref ticket, BATCH_ITEM_TIMEOUT_MS);
                if (rc != 0) return rc;
                if (items.Count == 0)
                    break;
                idx = k2;
            }
            return 0;
        }

        /// <summary>
        /// remaining is the receipt total minus payments, clamped at 0. For example, a total of
        /// 15000 with 10000 paid gives remaining 5000 and partial true. remaining_kurus and
        /// kalan_kurus carry the same value, as do handle and trx.
        /// </summary>
        private static Dictionary<string, object> TicketRecoveryData(ulong trx, uint rc, string step, GmpSampleSim.ST_TICKET ticket)
        {
            long total = (long)(ticket == null ? 0 : ticket.TotalReceiptAmount);
            long paid = TicketOdemeToplamKurus(ticket);
            long remaining = total > paid ? (total - paid) : 0;
            Dictionary<string, string> bankErr = ticket != null ? BankaOdemeHataCoz(ticket) : new Dictionary<string, string>{{"code",""},{"message",""}};
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "recoverable", true },
                { "partial", paid > 0 && total > paid },
                { "handle", trx.ToString() },
                { "trx", trx.ToString() },
                { "step", step ?? "" },
                { "retcode", rc },
                { "total_receipt", total },
                { "total_payment", paid },
                { "remaining_kurus", remaining },
                { "st_payment_toplam_kurus", TicketStPaymentToplamKurus(ticket) },
                { "total_receipt_payment_kurus", (long)(ticket == null ? 0 : ticket.TotalReceiptPayment) },
                { "odeme_tamam", ticket != null && TicketOdemeTam(ticket) },
                { "mali_yazildi", ticket != null && TicketMaliYazildi(ticket) },
                { "mf_basildi", ticket != null && TicketMfBasildi(ticket) },
                { "payment_count", TicketOdemeSayisi(ticket) },
                { "kalan_kurus", remaining },
                { "ticket_type", ticket == null ? -1 : ticket.ticketType },
                { "ticket_type_adi", ticket == null ? "" : TicketTipAdi(ticket.ticketType) },
                { "bank_error_code", bankErr["code"] },
                { "bank_error_message", bankErr["message"] },
                { "operator_mesaj", "Cihazda kismi tahsilatli acik fis var. Ayni satisi bastan tekrar gondermeyin; kalan tahsilati terminalden tamamlayin veya cihaz yonetiminden acik fis kurtarma/iptal akisini kullanin." },
            };
            // The keys returned by TicketRecoveryAnaliz are merged last, so they overwrite any key
            // of the same name set above.
            if (ticket != null && trx != 0)
            {
                Dictionary<string, object> an = TicketRecoveryAnaliz(trx, ticket, null);
                foreach (KeyValuePair<string, object> kv in an)
                    data[kv.Key] = kv.Value;
            }
            return data;
        }

        /// <summary>
        /// Counts only the entries that TicketOdemeSatiriBasarili accepts, not the array length. A
        /// null ticket or null payment array counts as 0.
        /// </summary>
        private static int TicketOdemeSayisi(GmpSampleSim.ST_TICKET ticket)
        {
            if (ticket == null || ticket.stPayment == null) return 0;
            int n = 0;
            for (int i = 0; i < ticket.stPayment.Length; i++)
            {
                if (TicketOdemeSatiriBasarili(ticket.stPayment[i]))
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Adjusts the pending parts to the amount the ticket still shows as unpaid. With no
        /// payments recorded, only amountKurus is set, to the full receipt total. A fully paid or
        /// zero-total ticket leaves everything unchanged.
        /// </summary>
        private static void PayResumeParcaAyarla(ref List<GmpSampleSim.ST_PAYMENT_REQUEST> payParts, ref long payPartsToplamKurus,
            ref uint amountKurus, GmpSampleSim.ST_TICKET ticket)
        {
            if (ticket == null || payParts == null || payParts.Count == 0) return;
            long totalReceipt = (long)ticket.TotalReceiptAmount;
            long cihazOdenen = TicketOdemeToplamKurus(ticket);
            if (totalReceipt <= 0) return;
            long cihazKalan = totalReceipt > cihazOdenen ? (totalReceipt - cihazOdenen) : 0;
            if (cihazOdenen <= 0)
            {
                amountKurus = (uint)totalReceipt;
                return;
            }
            if (cihazKalan <= 0) return;
            int odemeSayisi = TicketOdemeSayisi(ticket);
            // Parts already recorded are assumed to be the first ones in order and are dropped.
            // For example, parts of 5000, 3000 and 2000 with one successful payment leave 3000 and
            // 2000, totalling 5000.
            if (odemeSayisi > 0 && odemeSayisi < payParts.Count)
            {
                List<GmpSampleSim.ST_PAYMENT_REQUEST> yeni = new List<GmpSampleSim.ST_PAYMENT_REQUEST>();
                long yeniToplam = 0;
                for (int i = odemeSayisi; i < payParts.Count; i++)
                {
                    yeni.Add(payParts[i]);
                    yeniToplam += payParts[i].payAmount;
                }
                payParts = yeni;
                payPartsToplamKurus = yeniToplam;
            }
            // A single part is reset to the remaining amount when it is zero or negative, or more
            // than 1 above the remainder. A smaller amount is kept as a partial payment. For
            // example, 5000 against a remainder of 4999 is within 1 and is kept.
            if (payParts.Count == 1)
            {
                GmpSampleSim.ST_PAYMENT_REQUEST onceki = payParts[0];
                long oncekiTutar = onceki.payAmount;
                if (oncekiTutar <= 0)
                {
                    onceki.payAmount = (uint)cihazKalan;
                    payPartsToplamKurus = cihazKalan;
                }
                else if (oncekiTutar > cihazKalan + 1)
                {
                    onceki.payAmount = (uint)cihazKalan;
                    payPartsToplamKurus = cihazKalan;
                }
                else
                {
                    payPartsToplamKurus = oncekiTutar;
                }
                payParts[0] = onceki;
                amountKurus = (uint)payPartsToplamKurus;
                return;
            }
            // When the sum differs from the remainder by more than 1, only the last part absorbs
            // the difference, and only if the remainder exceeds the other parts. For example,
            // parts of 3000 and 2500 against 5000 make the last part 2000. When the sum already
            // matches within 1, amountKurus is left unchanged.
            if (Math.Abs(payPartsToplamKurus - cihazKalan) > 1 && payParts.Count > 0)
            {
                GmpSampleSim.ST_PAYMENT_REQUEST son = payParts[payParts.Count - 1];
                long sonTutar = son.payAmount;
                long digerleri = payPartsToplamKurus - sonTutar;
                if (cihazKalan > digerleri)
                    son.payAmount = (uint)(cihazKalan - digerleri);
                payParts[payParts.Count - 1] = son;
                payPartsToplamKurus = 0;
                for (int i = 0; i < payParts.Count; i++)
                    payPartsToplamKurus += payParts[i].payAmount;
                amountKurus = (uint)payPartsToplamKurus;
            }
        }

        /// <summary>
        /// Callers route every code listed here to FailPaperRecovery, which keeps the ticket open
        /// rather than voiding it.
        /// </summary>
        private static bool IsPaperOutError(uint rc)
        {
            return rc == 32u
                || rc == 5732u
                || rc == 2027u
                || rc == 57345u;
        }

        /// <summary>
        /// Extends the recovery data with paper_out, the stage name ("item", "totals" or "mf") and
        /// resume_open_ticket. A null stage becomes an empty string.
        /// </summary>
        private BridgeResult FailPaperRecovery(ulong trx, uint rc, string step, string stage, GmpSampleSim.ST_TICKET ticket)
        {
            Dictionary<string, object> data = TicketRecoveryData(trx, rc, step, ticket);
            data["paper_out"] = true;
            data["paper_stage"] = stage ?? "";
            data["resume_open_ticket"] = true;
            string mesaj = step + ": " + ErrorText(rc)
                + " - kagit bitti; kagit takip resume_open_ticket ile devam edin.";
            return Fail(rc, mesaj, data);
        }
    }
}

/*
 * Converts an open fiscal ticket read from the device into JSON-ready dictionaries and decides how
 * to recover it. TicketRecoveryAnaliz combines the ticket's printed-stage flags, its payment
 * totals and an optional check against the expected ERP basket. From these it picks one recovery
 * suggestion. RecoveryAdimUygula turns that suggestion string back into device calls. The payment
 * helpers share one rule, TicketOdemeSatiriBasarili, for whether a payment row counts. Ticket-type
 * selection, tax-free and invoice info submission, ticket re-reading and bank error extraction sit
 * alongside them and work on the same ST_TICKET.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GmpSampleSim;

namespace RenroTra
{
    sealed partial class GmpBridge : IDisposable
    {
        /// <summary>Bridge ticket JSON detaylari (ST_TICKET.SaleInfo satirlari).</summary>
        static List<Dictionary<string, object>> TicketSaleInfoDizi(ST_TICKET ticket)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            if (ticket == null || ticket.SaleInfo == null) return list;
            // The row count prefers numberOfItemsInThis, capped by the array length, and falls
            // back to totalNumberOfItems. For example, numberOfItemsInThis=3 with 5 SaleInfo slots
            // gives n=3, while numberOfItemsInThis=0 with totalNumberOfItems=4 gives n=4.
            int n = ticket.numberOfItemsInThis > 0
                ? Math.Min((int)ticket.numberOfItemsInThis, ticket.SaleInfo.Length)
                : ticket.totalNumberOfItems;
            // If neither count is positive, the whole array is scanned; the loop below still stops
            // at the array length when totalNumberOfItems exceeds it.
            if (n <= 0) n = ticket.SaleInfo.Length;
            for (int i = 0; i < n && i < ticket.SaleInfo.Length; i++)
            {
                ST_SALEINFO si = ticket.SaleInfo[i];
                if (si == null) continue;
                // Zero-priced slots are dropped, but "index" keeps the slot position. Slots 0 and
                // 2 with a zero-priced slot 1 between them give indexes 1 and 3, so the list count
                // can be smaller than the highest index.
                if (si.ItemPrice == 0) continue;
                Dictionary<string, object> row = new Dictionary<string, object>();
                row["index"] = i + 1;
                row["name"] = si.Name ?? "";
                row["item_price_kurus"] = (long)si.ItemPrice;
                row["item_count"] = si.ItemCount;
                row["item_count_precision"] = (int)si.ItemCountPrecision;
                row["line_total_kurus"] = SaleInfoSatirKurus(si);
                row["kdv_index"] = (int)si.ItemVatIndex;
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// A null ticket yields raw 0 and every printed flag false, so callers can report flags
        /// without a null check.
        /// </summary>
        static Dictionary<string, object> TicketTransactionFlagsDizi(ST_TICKET ticket)
        {
            uint raw = ticket == null ? 0u : ticket.TransactionFlags;
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["raw"] = raw;
            d["header_printed"] = (raw & (uint)ETransactionFlags.FLG_XTRANS_TICKET_HEADER_PRINTED) != 0;
            d["totals_and_payments_printed"] = (raw & (uint)ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED) != 0;
            d["footer_before_mf_printed"] = (raw & (uint)ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_BEFORE_MF_PRINTED) != 0;
            d["footer_mf_printed"] = (raw & (uint)ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_MF_PRINTED) != 0;
            return d;
        }

        /// <summary>
        /// Checks the device ticket against the expected ERP lines. The line counts must match
        /// exactly, and the summed line_total_kurus must be within 1 kurus of TotalReceiptAmount.
        /// </summary>
        static Dictionary<string, object> BeklenenKalemlerUyumlu(ST_TICKET ticket, List<Dictionary<string, object>> beklenenKalemler)
        {
            // With no expectation there is nothing to contradict, so the result is ok and only the
            // device line count is reported.
            if (beklenenKalemler == null || beklenenKalemler.Count == 0)
            {
                Dictionary<string, object> open = new Dictionary<string, object>();
                open["ok"] = true;
                open["mesaj"] = "";
                open["beklenen_adet"] = 0;
                open["cihaz_adet"] = ticket == null ? 0 : TicketSaleInfoDizi(ticket).Count;
                return open;
            }
            List<Dictionary<string, object>> cihaz = TicketSaleInfoDizi(ticket);
            long beklenenToplam = 0;
            // Each expected line total is rounded half away from zero before summing. Lines of
            // 1249.5 and 100.4 become 1250 + 100 = 1350.
            for (int k = 0; k < beklenenKalemler.Count; k++)
                beklenenToplam += (long)Math.Round(JsonUtil.GetDouble(beklenenKalemler[k], "line_total_kurus", 0), MidpointRounding.AwayFromZero);
            long cihazToplam = ticket == null ? 0 : (long)ticket.TotalReceiptAmount;
            // A 1 kurus tolerance absorbs rounding differences. An expected 1350 against a device
            // total of 1351 passes, but 1352 fails.
            bool toplamOk = Math.Abs(beklenenToplam - cihazToplam) <= 1;
            bool adetOk = cihaz.Count == beklenenKalemler.Count;
            string msg = "";
            // When both checks fail, only the count mismatch is put in the message; the total
            // mismatch is reported only when the counts agree.
            if (!adetOk)
                msg = "Kalem sayisi uyusmuyor: ERP " + beklenenKalemler.Count + " Â· cihaz " + cihaz.Count;
            else if (!toplamOk)
            {
                msg = "Fis toplami uyusmuyor: ERP " + (beklenenToplam / 100.0).ToString("0.00")
                    + " TL Â· cihaz " + (cihazToplam / 100.0).ToString("0.00") + " TL";
            }
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["ok"] = adetOk && toplamOk;
            row["mesaj"] = msg;
            row["beklenen_adet"] = beklenenKalemler.Count;
            row["cihaz_adet"] = cihaz.Count;
            row["beklenen_toplam_kurus"] = beklenenToplam;
            row["cihaz_toplam_kurus"] = cihazToplam;
            return row;
        }

        /// <summary>
        /// Builds the recovery report for an open ticket. It reads the stage flags and payment
        /// state, chooses the first matching suggestion in a fixed order, splits successful
        /// payments by kind and returns everything as one dictionary.
        /// </summary>
        static Dictionary<string, object> TicketRecoveryAnaliz(ulong trx, ST_TICKET ticket, List<Dictionary<string, object>> beklenenKalemler)
        {
            // Without a transaction handle or ticket, the report says there is no open ticket and
            // recommends "none", with empty items and zeroed flags.
            if (trx == 0 || ticket == null)
            {
                Dictionary<string, object> empty = new Dictionary<string, object>();
                empty["has_open"] = false;
                empty["recovery_oneri"] = "none";
                empty["recovery_adim"] = "";
                empty["recovery_aciklama"] = "Acik fis yok";
                empty["urunler_dogru"] = true;
                empty["sale_items"] = new List<Dictionary<string, object>>();
                empty["transaction_flags"] = TicketTransactionFlagsDizi(null);
                return empty;
            }
            bool mfOk = TicketMfBasildi(ticket);
            bool maliOk = TicketMaliYazildi(ticket);
            bool totalsOk = TicketBayrakVar(ticket, ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED);
            bool headerOk = TicketBayrakVar(ticket, ETransactionFlags.FLG_XTRANS_TICKET_HEADER_PRINTED);
            bool odemeTam = TicketOdemeTam(ticket);
            long odenen = TicketOdemeToplamKurus(ticket);
            long toplamFis = (long)ticket.TotalReceiptAmount;
            // Overpayment is not reported as a negative remainder. A total of 1000 with 1200 paid
            // gives kalan 0.
            long kalan = toplamFis > odenen ? toplamFis - odenen : 0;
            int itemCount = ticket.totalNumberOfItems;
            bool iptalFisi = TicketIptalFisi(ticket);

            Dictionary<string, object> urunUyum = BeklenenKalemlerUyumlu(ticket, beklenenKalemler);
            bool urunlerOk = true;
            object urunOkObj;
            // If the match result has no boolean "ok", the products are treated as correct.
            if (urunUyum.TryGetValue("ok", out urunOkObj) && urunOkObj is bool)
                urunlerOk = (bool)urunOkObj;

            string oneri = "manual";
            string adim = "";
            string aciklama = "";

            // The branches are checked in order, from the furthest printed stage backwards. A
            // printed MF footer wins over everything, and a fully paid ticket wins over a basket
            // mismatch.
            if (mfOk)
            {
                oneri = "close";
                adim = "FP3_Close";
                aciklama = "Mali fis basildi. Fisi kapatmaniz yeterli.";
            }
            else if (maliOk && odemeTam)
            {
                oneri = "print_mf_close";
                adim = "PrintUserMessage+PrintMF+Close";
                aciklama = "Ã–deme tamam. Kullanici mesaji + mali fisi basip fisi kapatin.";
            }
            else if (totalsOk && odemeTam)
            {
                oneri = "print_mf_close";
                adim = "PrintBeforeMF+PrintUserMessage+PrintMF+Close";
                aciklama = "Toplamlar basildi. Mali fisi basip fisi kapatin.";
            }
            else if (odemeTam)
            {
                oneri = "print_mf_close";
                adim = "PrintTotals+PrintBeforeMF+PrintUserMessage+PrintMF+Close";
                aciklama = "Ã–deme tamamlandi. Mali fisi basip fisi kapatin.";
            }
            else if (odenen > 0 && kalan > 0 && !iptalFisi)
            {
                oneri = "complete_payment";
                adim = "FP3_Payment";
                aciklama = "Kismi tahsilat var. Kalan " + ((decimal)kalan / 100m).ToString("0.00") + " TL tutari tahsil edin.";
            }
            else if (itemCount > 0 && beklenenKalemler != null && beklenenKalemler.Count > 0 && !urunlerOk)
            {
                oneri = "manual";
                adim = "SaleInfoKontrol";
                aciklama = JsonUtil.GetString(urunUyum, "mesaj", "Sepet ile cihaz fisi uyusmuyor. Kasiyer destegi gerekli.");
            }
            else if (headerOk)
            {
                oneri = "void_all_close";
                adim = "VoidAll+Close";
                aciklama = "Fis basligi basildi. Fisi tamamen iptal edebilirsiniz.";
            }
            else if (itemCount > 0 || odenen > 0)
            {
                oneri = "close_only";
                adim = "FP3_Close";
                aciklama = "Acik islemi sonlandirin veya yeniden deneyin.";
            }
            else
            {
                oneri = "close_only";
                adim = "FP3_Close";
                aciklama = "Bos fis kaldi. Ä°slemi sonlandirin.";
            }

            long gercekNakit = 0;
            long gercekKart = 0;
            long gercekYemek = 0;
            long gercekHediye = 0;
            if (ticket.stPayment != null)
            {
                // Only rows accepted by TicketOdemeSatiriBasarili are summed. Each row lands in
                // exactly one bucket, decided by bits of typeOfPayment.
                for (int pi = 0; pi < ticket.stPayment.Length; pi++)
                {
                    ST_PAYMENT p = ticket.stPayment[pi];
                    if (p == null || !TicketOdemeSatiriBasarili(p))
                        continue;
                    ulong tp = p.typeOfPayment;
                    long amt = p.payAmount;
                    bool cash = (tp & 0x1UL) != 0 || (tp & 0x2UL) != 0;
                    bool card = (tp & 0x4UL) != 0
                        || (tp & 0x10000000000000UL) != 0
                        || (tp & 0x10UL) != 0
                        || (tp & 0x40000000000000UL) != 0
                        || (tp & 0x10000UL) != 0
                        || (tp & 0x8000UL) != 0;
                    bool yemek = (tp & 0x8UL) != 0;
                    bool hediye = (tp & 0x20UL) != 0;
                    // A row goes to cash, meal voucher or gift voucher only when that is its sole
                    // matching kind. A row with both a cash bit and a card bit, or with no known
                    // bit at all, is counted as card.
                    if (cash && !card && !yemek && !hediye) gercekNakit += amt;
                    else if (yemek && !cash && !card && !hediye) gercekYemek += amt;
                    else if (hediye && !cash && !card && !yemek) gercekHediye += amt;
                    else gercekKart += amt;
                }
            }

            List<Dictionary<string, object>> odemeParcalari = new List<Dictionary<string, object>>();
            if (gercekNakit > 0)
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["tip"] = "nakit";
                p["tutar_kurus"] = gercekNakit;
                odemeParcalari.Add(p);
            }
            if (gercekKart > 0)
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["tip"] = "kredi_karti";
                p["tutar_kurus"] = gercekKart;
                odemeParcalari.Add(p);
            }
            if (gercekYemek > 0)
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["tip"] = "yemek_ceki";
                p["tutar_kurus"] = gercekYemek;
                odemeParcalari.Add(p);
            }
            if (gercekHediye > 0)
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["tip"] = "hediye_ceki";
                p["tutar_kurus"] = gercekHediye;
                odemeParcalari.Add(p);
            }
            // With no successful payment parts, the type still reads "nakit". Two or more
            // non-empty buckets give "parcali".
            string odemeTipi = "nakit";
            if (odemeParcalari.Count == 1)
                odemeTipi = (string)odemeParcalari[0]["tip"];
            else if (odemeParcalari.Count > 1)
                odemeTipi = "parcali";

            Dictionary<string, object> result = new Dictionary<string, object>();
            result["has_open"] = true;
            // The handle is written as a string rather than as the raw ulong.
            result["trx"] = trx.ToString();
            result["recovery_oneri"] = oneri;
            result["recovery_adim"] = adim;
            result["recovery_aciklama"] = aciklama;
            result["urunler_dogru"] = urunlerOk;
            result["urun_uyum"] = urunUyum;
            result["sale_items"] = TicketSaleInfoDizi(ticket);
            result["transaction_flags"] = TicketTransactionFlagsDizi(ticket);
            result["header_printed"] = headerOk;
            result["totals_printed"] = totalsOk;
            // before_mf_printed carries maliOk, so it is also true when only the MF footer flag is
            // set.
            result["before_mf_printed"] = maliOk;
            result["mf_printed"] = mfOk;
            result["mf_basildi"] = mfOk;
            result["mali_yazildi"] = maliOk;
            result["odeme_tamam"] = odemeTam;
            result["odeme_tipi"] = odemeTipi;
            result["odeme_parcalari"] = odemeParcalari;
            result["kalan_kurus"] = kalan;
            result["item_count"] = itemCount;
            result["total_receipt_kurus"] = toplamFis;
            result["payment_count"] = TicketOdemeSayisi(ticket);
            return result;
        }

        /// <summary>
        /// Runs one recovery suggestion from TicketRecoveryAnaliz. The step is trimmed and
        /// lower-cased first, so " Close " matches "close".
        /// </summary>
        BridgeResult RecoveryAdimUygula(ulong trx, ref ST_TICKET ticket, string oneri)
        {
            string step = (oneri ?? "").Trim().ToLowerInvariant();
            // A zero handle returns success rather than failure, because there is nothing open to
            // recover.
            if (trx == 0)
                return Ok(0, "handle kapali", null);
            if (step == "close" || step == "close_only")
            {
                ST_CLOSE stClose = new ST_CLOSE();
                // "close" and "close_only" share PrintCloseKurtar, and the last argument tells it
                // which of the two was asked for.
                return PrintCloseKurtar(trx, ref ticket, ref stClose, PrintTimeoutMs(), step == "close_only");
            }
            if (step == "print_mf_close")
            {
                ST_CLOSE stClose = new ST_CLOSE();
                return PrintMfVeKapat(trx, ref ticket, ref stClose);
            }
            if (step == "void_all_close")
            {
                // A zero return code from the void chain means success; any other code is reported
                // with its error text.
                uint voidRc = AcikFisIptalZinciri(trx, true);
                if (voidRc == 0)
                    return Ok(0, "void_all_close tamam", null);
                return Fail(voidRc, "void_all_close: " + ErrorText(voidRc));
            }
            // Suggestions such as "manual", "complete_payment" and "none" end up here and fail
            // with code 0.
            return Fail(0, "Recovery adimi desteklenmiyor: " + step);
        }

        static bool TicketBayrakVar(ST_TICKET ticket, ETransactionFlags flag)
        {
            return (ticket.TransactionFlags & (uint)flag) != 0;
        }

        /// <summary>
        /// True when either footer stage has been printed, so a ticket with the MF footer counts as
        /// written even if the before-MF flag is clear.
        /// </summary>
        static bool TicketMaliYazildi(ST_TICKET ticket)
        {
            return TicketBayrakVar(ticket, ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_BEFORE_MF_PRINTED)
                || TicketBayrakVar(ticket, ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_MF_PRINTED);
        }

        static bool TicketMfBasildi(ST_TICKET ticket)
        {
            return TicketBayrakVar(ticket, ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_MF_PRINTED);
        }

        static bool TicketIptalFisi(ST_TICKET ticket)
        {
            return ticket.ticketType == TICKET_TYPE_VOID_SALE;
        }

        /// <summary>
        /// An explicit positive ticket_type takes precedence over fis_tipi. Only TInfo and TTaxFree
        /// are kept; any other value, from either field, becomes TProcessSale.
        /// </summary>
        static TTicketType TicketTypeFromBody(Dictionary<string, object> body)
        {
            string tipStr = JsonUtil.GetString(body, "fis_tipi", "");
            int tt = JsonUtil.GetInt(body, "ticket_type", 0);
            // fis_tipi is compared case-insensitively, so "Bilgi_Fisi" selects TInfo.
            if (tt <= 0)
            {
                if (string.Equals(tipStr, "bilgi_fisi", StringComparison.OrdinalIgnoreCase))
                    tt = (int)TTicketType.TInfo;
                else if (string.Equals(tipStr, "diplomatik", StringComparison.OrdinalIgnoreCase))
                    tt = (int)TTicketType.TTaxFree;
                else
                    tt = (int)TTicketType.TProcessSale;
            }
            if (tt == (int)TTicketType.TInfo)
                return TTicketType.TInfo;
            if (tt == (int)TTicketType.TTaxFree)
                return TTicketType.TTaxFree;
            return TTicketType.TProcessSale;
        }

        /// <summary>
        /// Diplomatik bilgi fisi — FP3_SetTaxFreeInfo.
        /// </summary>
        BridgeResult DiplomatikBilgiGonder(ulong trx, Dictionary<string, object> body, ref ST_TICKET ticket)
        {
            // When taxfree_info is missing or not an object, tf stays null and every field comes
            // from the defaults below.
            Dictionary<string, object> tf = null;
            object tfObj;
            if (body != null && body.TryGetValue("taxfree_info", out tfObj))
                tf = tfObj as Dictionary<string, object>;

            ST_TAXFREE_INFO info = new ST_TAXFREE_INFO();
            info.BuyerName = Trunc(JsonUtil.GetString(tf, "BuyerName", "MUSTERI"), 24);
            info.BuyerSurname = Trunc(JsonUtil.GetString(tf, "BuyerSurname", ""), 24);
            info.VKN = Trunc(JsonUtil.GetString(tf, "VKN", ""), 24);
            info.City = Trunc(JsonUtil.GetString(tf, "City", ""), 24);
            info.Country = Trunc(JsonUtil.GetString(tf, "Country", "TR"), 24);
            info.CountryCode = Trunc(JsonUtil.GetString(tf, "CountryCode", ""), 8);
            // Identifier defaults to the already truncated VKN, so an empty Identifier still
            // carries the buyer's tax number.
            info.Identifier = Trunc(JsonUtil.GetString(tf, "Identifier", info.VKN), 24);

            // The ticket is passed by ref, so the caller's ticket reflects what the call leaves in
            // it.
            uint rc = Json_GMPSmartDLL.FP3_SetTaxFreeInfo(_hInt, trx, ref info, ref ticket, 10000);
            if (rc != 0)
                return Fail(rc, "FP3_SetTaxFreeInfo: " + ErrorText(rc));
            return new BridgeResult { Ok = true };
        }

        /// <summary>
        /// Bilgi fisi (TInfo) — FP3_SetOnlineInvoice ile fatura bilgisi kaydedilir.
        /// </summary>
        BridgeResult BilgiFisiVerisiGonder(ulong trx, Dictionary<string, object> body, ref ST_TICKET ticket)
        {
            Dictionary<string, object> inv = null;
            object invObj;
            if (body != null && body.TryGetValue("invoice_info", out invObj))
                inv = invObj as Dictionary<string, object>;

            ST_ONLINE_INVOICE_INFO info = new ST_ONLINE_INVOICE_INFO();
            // Missing invoice fields fall back to fixed defaults for customer name, VKN and
            // country; the other fields default to empty. Each value is cut to its own length
            // limit.
            info.CustomerName = Trunc(JsonUtil.GetString(inv, "CustomerName", "PERAKENDE"), 48);
            info.VKN = Trunc(JsonUtil.GetString(inv, "VKN", "1111111111"), 11);
            info.HomeAddress = Trunc(JsonUtil.GetString(inv, "HomeAddress", ""), 96);
            info.District = Trunc(JsonUtil.GetString(inv, "District", ""), 32);
            info.City = Trunc(JsonUtil.GetString(inv, "City", ""), 32);
            info.Country = Trunc(JsonUtil.GetString(inv, "Country", "TR"), 24);
            info.Mail = Trunc(JsonUtil.GetString(inv, "Mail", ""), 64);
            info.Phone = Trunc(JsonUtil.GetString(inv, "Phone", ""), 24);
            info.TaxOffice = Trunc(JsonUtil.GetString(inv, "TaxOffice", ""), 32);

            uint rc = Json_GMPSmartDLL.FP3_SetOnlineInvoice(_hInt, trx, ref info, ref ticket, 10000);
            if (rc != 0)
                return Fail(rc, "FP3_SetOnlineInvoice: " + ErrorText(rc));
            return new BridgeResult { Ok = true };
        }

        /// <summary>
        /// Maps a raw ticket type byte to a display name. An unlisted value keeps its number, so 7
        /// becomes "TTicketType_7".
        /// </summary>
        static string TicketTipAdi(byte ticketType)
        {
            switch (ticketType)
            {
                case 0: return "TTasnifDisi";
                case 1: return "TProcessSale";
                case 8: return "TAvans";
                case 9: return "TPayment";
                case 13: return "TInvoice";
                case 14: return "TVoidSale";
                case 15: return "TRefund";
                case 16: return "TYemekceki";
                case 19: return "TInfo";
                case 20: return "TTaxFree";
                case 22: return "TKasaAvans";
                case 23: return "TCariHesap";
                case 28: return "TMaliFatura";
                case 30: return "TGiderPusulasi";
                case 32: return "TBilet";
                default: return "TTicketType_" + ticketType;
            }
        }

        /// <summary>
        /// A payment row counts only if it is non-null and non-zero, has bit 4 of flags clear and
        /// carries no bank or application error code or message.
        /// </summary>
        static bool TicketOdemeSatiriBasarili(ST_PAYMENT p)
        {
            if (p == null || p.payAmount == 0) return false;
            if ((p.flags & 4) != 0) return false;
            if (p.stBankPayment != null && p.stBankPayment.stPaymentErrMessage != null)
            {
                ST_PaymentErrMessage em = p.stBankPayment.stPaymentErrMessage;
                if (SafeStr(em.ErrorCode).Length > 0 || SafeStr(em.ErrorMsg).Length > 0
                    || SafeStr(em.AppErrorCode).Length > 0 || SafeStr(em.AppErrorMsg).Length > 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the index of the last counting payment row, or -1 if there is none.
        /// </summary>
        static int TicketSonBasariliOdemeIndex(ST_TICKET ticket)
        {
            if (ticket == null || ticket.stPayment == null) return -1;
            int n = ticket.stPayment.Length;
            int odemeSayisi = ticket.totalNumberOfPayments;
            // The scan is limited to totalNumberOfPayments when that is positive and smaller than
            // the array. With 8 slots and 3 payments, only slots 2, 1 and 0 are checked.
            if (odemeSayisi > 0 && odemeSayisi < n) n = odemeSayisi;
            for (int i = n - 1; i >= 0; i--)
            {
                if (TicketOdemeSatiriBasarili(ticket.stPayment[i]))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Sums every counting row in the whole array, without the totalNumberOfPayments limit used
        /// for the last-index search.
        /// </summary>
        static long TicketStPaymentToplamKurus(ST_TICKET ticket)
        {
            long toplam = 0;
            if (ticket == null || ticket.stPayment == null) return 0;
            for (int i = 0; i < ticket.stPayment.Length; i++)
            {
                ST_PAYMENT p = ticket.stPayment[i];
                if (!TicketOdemeSatiriBasarili(p)) continue;
                toplam += (long)p.payAmount;
            }
            return toplam;
        }

        static long TicketOdemeToplamKurus(ST_TICKET ticket)
        {
            if (ticket == null) return 0;
            long rPay = (long)ticket.TotalReceiptPayment;
            long st = TicketStPaymentToplamKurus(ticket);
            // The larger of the two sources wins. TotalReceiptPayment 5000 with rows summing to
            // 4000 gives 5000.
            return st > rPay ? st : rPay;
        }

        /// <summary>TotalReceiptPayment + stPayment[] maksimumu ile tahsilat tamamı belirlenir.</summary>
        static bool TicketOdemeTam(ST_TICKET ticket)
        {
            // A zero-amount ticket never counts as paid, so an empty ticket cannot reach the
            // print-and-close recovery branches.
            if (ticket.TotalReceiptAmount == 0) return false;
            long odenen = TicketOdemeToplamKurus(ticket);
            return odenen >= (long)ticket.TotalReceiptAmount;
        }

        /// <summary>GetTicket — 2341 timeout'ta vazgec; belirsiz DLL hatasında Echo ile yeniden dene.</summary>
        bool TicketYenile(ulong trx, ref ST_TICKET ticket)
        {
            if (trx == 0) return false;
            // The read goes into a fresh structure, and the caller's ticket is replaced only after
            // a successful read.
            ST_TICKET fresh = new ST_TICKET();
            uint rc = Json_GMPSmartDLL.FP3_GetTicket(_hInt, trx, ref fresh, 10000);
            if (rc == 2341) return false;
            // For an ambiguous DLL error, the device is echoed first and the read is retried once;
            // a failed echo gives up.
            if (rc != 0 && IsBelirsizDllHatasi(rc))
            {
                if (!EchoUnlocked().Ok) return false;
                rc = Json_GMPSmartDLL.FP3_GetTicket(_hInt, trx, ref fresh, 10000);
                if (rc == 2341) return false;
            }
            // If the error is still ambiguous, a third read is tried with the print timeout. Any
            // other error returns false.
            if (rc != 0)
            {
                if (IsBelirsizDllHatasi(rc))
                    rc = Json_GMPSmartDLL.FP3_GetTicket(_hInt, trx, ref fresh, PrintTimeoutMs());
                else
                    return false;
            }
            if (rc != 0) return false;
            ticket = fresh;
            return true;
        }

        /// <summary>ST_CLOSE fis/Z/EKU numaralarini ticket'tan doldurur.</summary>
        static void StCloseTickettenDoldur(ref ST_CLOSE stClose, ST_TICKET ticket)
        {
            // Only empty (zero) receipt, Z and EJ numbers are filled, so values already set on
            // stClose are kept.
            if (stClose.FisNo == 0 && ticket.FNo != 0) stClose.FisNo = ticket.FNo;
            if (stClose.ZNo == 0 && ticket.ZNo != 0) stClose.ZNo = ticket.ZNo;
            if (stClose.EkuNo == 0 && ticket.EJNo != 0) stClose.EkuNo = ticket.EJNo;
        }

        /// <summary>
        /// Formats the bank error as a message suffix: code and message together, either one alone,
        /// or an empty string when both are blank.
        /// </summary>
        static string BankaOdemeHataEki(ST_TICKET ticket)
        {
            Dictionary<string, string> h = BankaOdemeHataCoz(ticket);
            string code = h["code"];
            string msg = h["message"];
            if (code.Length == 0 && msg.Length == 0) return "";
            if (code.Length > 0 && msg.Length > 0) return " - banka " + code + " " + msg;
            if (msg.Length > 0) return " - banka " + msg;
            return " - banka " + code;
        }

        /// <summary>Ticket son banka hatasi + ödeme satırlarından hata kodu ve mesajını çıkarır.</summary>
        static Dictionary<string, string> BankaOdemeHataCoz(ST_TICKET ticket)
        {
            // The ticket-level last error comes first. Payment rows are read only when the code or
            // the message is still empty.
            string code = SafeStr(ticket.LastPaymentErrorCode);
            string msg = SafeStr(ticket.LastPaymentErrorMsg);
            if (code.Length == 0 || msg.Length == 0)
            {
                if (ticket.stPayment != null)
                {
                    for (int i = ticket.stPayment.Length - 1; i >= 0; i--)
                    {
                        ST_PAYMENT p = ticket.stPayment[i];
                        if (p == null || p.stBankPayment == null) continue;
                        ST_PaymentErrMessage em = p.stBankPayment.stPaymentErrMessage;
                        if (em == null) continue;
                        if (code.Length == 0) code = SafeStr(em.ErrorCode);
                        // ErrorMsg is preferred and AppErrorMsg is the fallback. AppErrorCode is
                        // not used for the code.
                        if (msg.Length == 0) msg = SafeStr(em.ErrorMsg);
                        if (msg.Length == 0) msg = SafeStr(em.AppErrorMsg);
                        // The scan runs from the last row backwards and stops at the first row
                        // that supplied anything. A row with only a code ends the search even if
                        // the message stays empty.
                        if (code.Length > 0 || msg.Length > 0) break;
                    }
                }
            }
            return new Dictionary<string, string> { { "code", code }, { "message", msg } };
        }

        static void PrintMfIhtiyaclariCoz(ST_TICKET ticket,
            out bool needTotals, out bool needBeforeMf, out bool needUserMsg, out bool needMf)
        {
            // Totals are needed only when the totals flag is clear and neither footer stage was
            // printed. needMf and needUserMsg are both driven solely by the MF footer flag.
            needTotals = !TicketBayrakVar(ticket, ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED)
                && !TicketMaliYazildi(ticket);
            needBeforeMf = !TicketMaliYazildi(ticket);
            needMf = !TicketMfBasildi(ticket);
            needUserMsg = !TicketMfBasildi(ticket);
        }

        /// <summary>
        /// Builds a recoverable failure for the print-MF stage. It marks the result as resumable at
        /// the "mf" paper stage, because payment has already been taken.
        /// </summary>
        BridgeResult FailPrintMfRecovery(ulong trx, uint rc, string step, ST_TICKET ticket)
        {
            Dictionary<string, object> data = TicketRecoveryData(trx, rc, step, ticket);
            data["resume_open_ticket"] = true;
            data["paper_stage"] = "mf";
            data["recoverable"] = true;
            // With rc 0 the step name alone is used, without the error text.
            string msg = (rc == 0 ? step : step + ": " + ErrorText(rc))
                + " - odeme alindi; resume_open_ticket ile Print MF zincirini devam ettirin.";
            return Fail(rc, msg, data);
        }

    }
}

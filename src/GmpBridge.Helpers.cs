/*
 * Helpers for GmpBridge's device calls: they build BridgeResult values, turn device return codes
 * into readable text, clean strings for the receipt, split an item into unit price, count and
 * precision, and apply a subtotal discount. Device calls go through Json_GMPSmartDLL on the
 * interface handle _hInt. FailAndVoid runs FP3_VoidAll and then FP3_Close on the open receipt,
 * resets the active transaction and returns the failed step with the void outcome in Data.
 * FailPaymentRecovery is used once part of a payment is taken, and it leaves the receipt open.
 * Dispose clears the ready flag and the handle under _lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GmpSampleSim;

namespace RenroTra
{
    internal sealed partial class GmpBridge : IDisposable
    {
        /// <summary>
        /// Data becomes extra keys in BridgeResult.ToDict, which never lets them replace ok, code
        /// or message.
        /// </summary>
        private static BridgeResult Ok(uint code, string message, Dictionary<string, object> data)
        {
            return new BridgeResult { Ok = true, Code = code, Message = message, Data = data };
        }

        private static BridgeResult Fail(uint code, string message)
        {
            return Fail(code, message, null);
        }

        private static BridgeResult Fail(uint code, string message, Dictionary<string, object> data)
        {
            return new BridgeResult { Ok = false, Code = code, Message = message, Data = data };
        }

        /// <summary>Cihaz donus kodunun okunur metni; sayisal kodu da tasir.</summary>
        private static string ErrorText(uint rc)
        {
            string text;
            // The number always comes first, so 2341 gives "2341 (fis handle acik degil)". A code
            // not in the list is checked with IsPaperOutError, then with IsBelirsizDllHatasi, and
            // otherwise reads "GMP hata kodu".
            switch (rc)
            {
                case 0: text = "basarili"; break;
                case 1: text = "fis kapatilamadi (basim zinciri tamamlanmadi)"; break;
                case 2080: text = "acik fis/islem var veya kayit zaten iptal"; break;
                case 2341: text = "fis handle acik degil"; break;
                case 2354: text = "fis iptal edilemez (odeme var veya MF basildi)"; break;
                case 2338: text = "TSM hash profili yok"; break;
                case 61440: text = "port acilamadi"; break;
                case 61472: text = "eslesme (pairing) gerekli"; break;
                case 61495: text = "interface zaten tanimli"; break;
                default:
                    text = IsPaperOutError(rc) ? "kagit bitti"
                        : IsBelirsizDllHatasi(rc) ? "belirsiz DLL hatasi / zaman asimi"
                        : "GMP hata kodu";
                    break;
            }
            return rc + " (" + text + ")";
        }

        private static string SafeStr(string s)
        {
            // Only trailing NUL characters and spaces are removed; leading spaces stay, and null
            // gives "".
            return s == null ? "" : s.TrimEnd('\0', ' ');
        }

        private static string Trunc(string s, int max)
        {
            if (s == null) return "";
            // The cut counts UTF-16 characters, not bytes.
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>Fise basilabilir ad: kontrol karakterleri atilir, kirpilir, max ile kesilir; bir sey kalmazsa "".</summary>
        private static string FisAdiTemizle(string s, int max)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                // Surrogates are skipped one half at a time, so a character outside the Basic
                // Multilingual Plane, such as an emoji, is dropped whole.
                if (char.IsControl(c) || char.IsSurrogate(c)) continue;
                sb.Append(c);
            }
            // Trimming before the cut keeps leading spaces from using up max, and trimming after
            // it drops a space the cut may end on: "  Elma\tSuyu " with max 6 becomes "ElmaSuyu"
            // and then "ElmaSu".
            return Trunc(sb.ToString().Trim(), max).Trim();
        }

        /// <summary>Acik fisi VoidAll ile iptal eder; kapat ise FP3_Close ile kapatir. Cihaz kodunu doner.</summary>
        private uint AcikFisIptalZinciri(ulong trx, bool kapat)
        {
            ST_TICKET ticket = new ST_TICKET();
            // Each device call waits up to 10000 ms. A failed void, or kapat false, returns the
            // void's code and leaves the receipt unclosed.
            uint rc = Json_GMPSmartDLL.FP3_VoidAll(_hInt, trx, ref ticket, 10000);
            if (rc != 0 || !kapat) return rc;
            ST_CLOSE close = new ST_CLOSE();
            rc = Json_GMPSmartDLL.FP3_Close(_hInt, trx, ref close, 10000);
            // The active transaction is cleared here only when the close succeeds; FailAndVoid
            // clears it itself in every case.
            if (rc == 0) SetActiveTrx(0);
            return rc;
        }

        private uint TryVoid(ulong trx)
        {
            return AcikFisIptalZinciri(trx, true);
        }

        private BridgeResult FailAndVoid(ulong trx, uint rc, string step)
        {
            return FailAndVoid(trx, rc, step, null);
        }

        /// <summary>Acik fisi iptal edip aktif islemi temizler; adim ve hata metni ile Fail doner.</summary>
        private BridgeResult FailAndVoid(ulong trx, uint rc, string step, ST_TICKET ticket)
        {
            uint voidRc = TryVoid(trx);
            // This runs whatever the void returned, so the bridge stops tracking the receipt even
            // if it is still open on the device.
            SetActiveTrx(0);
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "voided", voidRc == 0 || voidRc == 2341 },
                { "void_rc", voidRc },
            };
            if (ticket != null)
            {
                data["total_receipt"] = (long)ticket.TotalReceiptAmount;
                data["total_payment"] = TicketOdemeToplamKurus(ticket);
            }
            // rc 0 marks a check that failed without a device error, such as a bad discount mode.
            // The message is then the step alone, while Ok stays false.
            return Fail(rc, rc == 0 ? step : step + ": " + ErrorText(rc), data);
        }

        /// <summary>Odemenin bir kismi alindi: fis iptal edilmez, resume_open_ticket ile devam edilir.</summary>
        private BridgeResult FailPaymentRecovery(ulong trx, uint rc, string step, ST_TICKET ticket)
        {
            // Unlike FailAndVoid, no void is tried and the active transaction is left as it is, so
            // the payment already taken stays on the open receipt.
            Dictionary<string, object> data = TicketRecoveryData(trx, rc, step, ticket);
            data["resume_open_ticket"] = true;
            data["paper_stage"] = "payment";
            data["recoverable"] = true;
            string msg = (rc == 0 ? step : step + ": " + ErrorText(rc))
                + " - kismi odeme alindi; fis acik, resume_open_ticket ile kalan tahsilati tamamlayin.";
            return Fail(rc, msg, data);
        }

        /// <summary>
        /// ST_ITEM birim fiyat ve adedi: tam adet precision 0; kesirli adet (1.25 kg) 1250 ve precision 3.
        /// Birim fiyat x adet satir toplami ile 1 kurus icinde uyusmali.
        /// </summary>
        private static bool ItemAdetBirimCoz(long unitPriceKurus, long lineTotalKurus, double count,
            out uint amount, out uint countInt, out byte precision, out string error)
        {
            amount = 0;
            countInt = 0;
            precision = 0;
            error = "";
            // A count of zero or less is taken as 1.
            if (count <= 0) count = 1;
            // A count within 1e-7 of a whole number is sent as that number with precision 0. Any
            // other count is sent in thousandths: 1.25 becomes 1250 with precision 3, and 0.0004
            // rounds to 0 and fails below.
            if (Math.Abs(count - Math.Round(count)) < 1e-7)
                countInt = (uint)Math.Round(count);
            else
            {
                precision = 3;
                countInt = (uint)Math.Round(count * 1000.0);
            }
            // With no unit price, the line total is divided by the count: 1875 kurus over 1.25
            // gives 1500.
            if (unitPriceKurus <= 0 && lineTotalKurus > 0)
                unitPriceKurus = (long)Math.Round(lineTotalKurus / count, MidpointRounding.AwayFromZero);
            if (unitPriceKurus <= 0 || unitPriceKurus > uint.MaxValue || countInt == 0)
            {
                error = "unit_price_kurus veya line_total_kurus zorunlu ve > 0 (adet=" + count + ")";
                return false;
            }
            // The line total is rebuilt from the values sent to the device: 1500 x 1250 / 10^3 =
            // 1875. A gap of 1 kurus is allowed, so unit 999 at count 3 (2997) passes a line total
            // of 2998 but not 3000. With no line total the check is skipped.
            long hesap = (long)Math.Round(unitPriceKurus * (double)countInt / Math.Pow(10, precision), MidpointRounding.AwayFromZero);
            if (lineTotalKurus > 0 && Math.Abs(hesap - lineTotalKurus) > 1)
            {
                error = "birim fiyat x adet (" + hesap + " kurus) satir toplami (" + lineTotalKurus + " kurus) ile uyusmuyor";
                return false;
            }
            amount = (uint)unitPriceKurus;
            return true;
        }

        /// <summary>
        /// body["iskonto"] {mode, value}: "none" veya value &lt;= 0 bir sey yapmaz; "percent" ara toplamin yuzdesi,
        /// "amount" TL tutar. Ara toplam indirimi cihaza FP3_Minus ile yazilir, ticket yenilenir.
        /// </summary>
        private BridgeResult IskontoUygula(ulong trx, Dictionary<string, object> body, ref ST_TICKET ticket)
        {
            object raw = null;
            Dictionary<string, object> isk = body != null && body.TryGetValue("iskonto", out raw)
                ? raw as Dictionary<string, object>
                : null;
            // The mode ignores case and surrounding spaces, so " Percent " counts as percent.
            string mode = JsonUtil.GetString(isk, "mode", "none").Trim().ToLowerInvariant();
            double value = JsonUtil.GetDouble(isk, "value", 0);
            if (mode == "none" || value <= 0)
                return Ok(0, "iskonto yok", null);

            long brut = ticket.TotalReceiptAmount;
            long kurus;
            // Percent is taken of TotalReceiptAmount and rounded half away from zero: 10 percent
            // of 12345 kurus is 1234.5, which becomes 1235. Amount is in TL, so 12.5 gives 1250
            // kurus.
            if (mode == "percent")
                kurus = (long)Math.Round(brut * value / 100.0, MidpointRounding.AwayFromZero);
            else if (mode == "amount")
                kurus = (long)Math.Round(value * 100.0, MidpointRounding.AwayFromZero);
            else
                return FailAndVoid(trx, 0, "iskonto mode gecersiz: " + mode + " (none, percent, amount)");

            // The device updates ticket through ref, and TicketYenile is then called on it before
            // success is returned.
            uint rc = Json_GMPSmartDLL.FP3_Minus(_hInt, trx, (uint)kurus, ref ticket, 10000);
            if (rc != 0)
                return FailAndVoid(trx, rc, "FP3_Minus (iskonto " + kurus + " kurus)", ticket);
            TicketYenile(trx, ref ticket);
            return Ok(0, "iskonto uygulandi", new Dictionary<string, object> { { "iskonto_kurus", kurus } });
        }

        public void Dispose()
        {
            // Only the ready flag and the handle are reset; no receipt is voided here and no
            // interface is removed.
            lock (_lock)
            {
                _ready = false;
                _hInt = 0;
            }
        }
    }
}

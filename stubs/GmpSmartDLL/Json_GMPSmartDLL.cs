// STAND-IN: the part of the vendor's GmpSmartDLL driver that src/ calls through Json_GMPSmartDLL, working on
// the in-memory register of Okc.cs. Timeouts are accepted and not needed. Not the vendor's code; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GmpSampleSim
{
    /// <summary>
    /// As in GMPSmartDLL, hInt is ignored and every call acts on the one register in Okc, not on a
    /// device chosen by interface handle.
    /// </summary>
    public static class Json_GMPSmartDLL
    {
        // ---- interfaces ----

        public static uint FP3_CreateInterface(ref uint handle, string id, uint isDefault, ST_INTERFACE_XML_DATA data)
        {
            lock (Okc.Lock)
            {
                if (string.IsNullOrWhiteSpace(id)) return Okc.ERR_PARAM;
                if (Okc.FindInterface(id) != null) return Okc.ERR_INTERFACE_EXISTS;
                Iface i = new Iface { Handle = ++Okc.LastInterfaceHandle, Id = id, Data = data };
                Okc.Interfaces.Add(i);
                handle = i.Handle;
                return Okc.OK;
            }
        }

        public static uint FP3_UpdateInterfaceXmlDataByHandle(uint handle, ref ST_INTERFACE_XML_DATA data)
        {
            lock (Okc.Lock) return Update(Okc.FindInterface(handle), data);
        }

        public static uint FP3_UpdateInterfaceXmlDataByID(string id, ref ST_INTERFACE_XML_DATA data)
        {
            lock (Okc.Lock) return Update(Okc.FindInterface(id), data);
        }

        private static uint Update(Iface i, ST_INTERFACE_XML_DATA data)
        {
            if (i == null) return Okc.ERR_INTERFACE;
            i.Data = data;
            return Okc.OK;
        }

        // ---- register identity, pairing, tables ----

        public static uint FP3_Echo(uint hInt, ref ST_ECHO echo, int timeoutMs)
        {
            lock (Okc.Lock)
            {
                bool expired = Okc.Paired && DateTime.Now > Okc.HashExpire;
                echo.status = (Okc.Paired ? 1u : 0u) | (expired ? 2u : 0u);
                echo.kvc = Okc.Kvc == null ? new byte[0] : (byte[])Okc.Kvc.Clone();
                echo.szEcrVersion = Okc.Version;
                echo.szEcrNewVersion = "";
                echo.retcode = Okc.OK;
                echo.ZNo = Okc.ZNo;
                echo.FisNo = Okc.FisNo;
                return Okc.OK;
            }
        }

        /// <summary>
        /// Pairing succeeds at once for any brand and serial number given. The stub only sets
        /// Paired, a hash expiry one year ahead, and a KVC from the first 4 bytes of a SHA-256
        /// hash, with no exchange with a register.
        /// </summary>
        public static uint FP3_StartPairingInit(uint hInt, ref ST_GMP_PAIR pair, ref ST_GMP_PAIR_RESP response, int timeoutMs)
        {
            lock (Okc.Lock)
            {
                if (pair == null || string.IsNullOrWhiteSpace(pair.szExternalDeviceBrand)
                    || string.IsNullOrWhiteSpace(pair.szExternalDeviceSerialNumber))
                    return Okc.ERR_PARAM;
                Okc.Paired = true;
                Okc.HashExpire = DateTime.Today.AddYears(1);
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] key = sha.ComputeHash(Encoding.ASCII.GetBytes(Okc.Serial + "|" + pair.szExternalDeviceSerialNumber
                        + "|" + pair.szProcDate + pair.szProcTime));
                    Okc.Kvc = new byte[4];
                    Array.Copy(key, Okc.Kvc, 4);
                }
                response.szEcrBrand = Okc.Brand;
                response.szEcrModel = Okc.Model;
                response.szEcrSerialNumber = Okc.Serial;
                response.szHashExpireDate = Okc.HashExpire.ToString("yyyy-MM-dd");
                return Okc.OK;
            }
        }

        public static uint FP3_GetTaxRates(uint hInt, ref int total, ref int received, ref ST_TAX_RATE[] rates, int max)
        {
            return FP3_GetTaxRates_Ex(hInt, 0, ref total, ref received, ref rates, max);
        }

        /// <summary>Rates from <paramref name="first"/> on; entry k goes to index k of the array.</summary>
        public static uint FP3_GetTaxRates_Ex(uint hInt, byte first, ref int total, ref int received, ref ST_TAX_RATE[] rates, int max)
        {
            lock (Okc.Lock)
            {
                if (rates == null) return Okc.ERR_PARAM;
                total = Okc.TaxRates.Length;
                received = 0;
                for (int k = first; k < total && k < rates.Length && received < max; k++, received++)
                    rates[k].taxRate = Okc.TaxRates[k];
                return Okc.OK;
            }
        }

        public static uint FP3_GetDepartments(uint hInt, ref int total, ref int received, ref ST_DEPARTMENT[] departments, int max)
        {
            return FP3_GetDepartments_Ex(hInt, 0, ref total, ref received, ref departments, max);
        }

        /// <summary>Departments from <paramref name="first"/> on; entry k goes to index k of the array.</summary>
        public static uint FP3_GetDepartments_Ex(uint hInt, byte first, ref int total, ref int received, ref ST_DEPARTMENT[] departments, int max)
        {
            lock (Okc.Lock)
            {
                if (departments == null) return Okc.ERR_PARAM;
                total = Okc.Departments.Count;
                received = 0;
                for (int k = first; k < total && k < departments.Length && received < max; k++, received++)
                    departments[k] = Okc.Departments[k].Copy();
                return Okc.OK;
            }
        }

        /// <summary>Writes departments 0..count-1; behind the supervisor password and only with no receipt since the last Z.</summary>
        public static uint FP3_SetDepartments(uint hInt, ref ST_DEPARTMENT[] departments, byte count, string supervisorPassword)
        {
            lock (Okc.Lock)
            {
                if (supervisorPassword != Okc.SupervisorPassword) return Okc.ERR_PASSWORD;
                if (Okc.ReceiptsSinceZ > 0 || Okc.Open != null) return Okc.ERR_Z_REQUIRED;
                if (departments == null || count == 0 || count > 12 || count > departments.Length) return Okc.ERR_PARAM;
                for (int i = 0; i < count; i++)
                    if (departments[i] == null || departments[i].u8TaxIndex >= Okc.TaxRates.Length) return Okc.ERR_PARAM;
                for (int i = 0; i < count; i++)
                {
                    if (i < Okc.Departments.Count) Okc.Departments[i] = departments[i].Copy();
                    else Okc.Departments.Add(departments[i].Copy());
                }
                return Okc.OK;
            }
        }

        public static uint Json_FP3_GetAllowedKDVInfo(uint hInt, byte[] buffer, int length, int timeoutMs)
        {
            lock (Okc.Lock) return Okc.WriteText(Okc.AllowedKdvJson, buffer, length);
        }

        public static uint Json_FP3_GetNACEInfo(uint hInt, byte[] buffer, int length, int timeoutMs)
        {
            lock (Okc.Lock) return Okc.WriteText(Okc.NaceJson, buffer, length);
        }

        /// <summary>VAS applications of one type (8: meal voucher); <paramref name="total"/> comes in as the array's room.</summary>
        public static uint FP3_GetVasApplicationInfo(uint hInt, ref byte total, ref byte received, ref ST_PAYMENT_APPLICATION_INFO[] apps, int vasType)
        {
            lock (Okc.Lock)
            {
                if (apps == null) return Okc.ERR_PARAM;
                int room = Math.Min(total, apps.Length);
                total = 0;
                received = 0;
                foreach (ST_PAYMENT_APPLICATION_INFO app in Okc.VasApps)
                {
                    if (app.AppType != vasType) continue;
                    total++;
                    if (received >= room) continue;
                    apps[received] = app.Copy();
                    apps[received].index = received;
                    received++;
                }
                return Okc.OK;
            }
        }

        /// <summary>The bank payment applications, one entry each into the caller's array.</summary>
        public static uint FP3_GetPaymentApplicationInfo(uint hInt, ref byte total, ref byte received, ref ST_PAYMENT_APPLICATION_INFO[] apps, int max)
        {
            lock (Okc.Lock)
            {
                if (apps == null) return Okc.ERR_PARAM;
                total = (byte)Okc.Banks.Length;
                received = 0;
                for (int i = 0; i < Okc.Banks.Length && i < apps.Length && i < max; i++, received++)
                {
                    apps[i] = new ST_PAYMENT_APPLICATION_INFO
                    {
                        index = (byte)i,
                        u16AppId = Okc.Banks[i].BkmId,
                        u16BKMId = Okc.Banks[i].BkmId,
                        name = Encoding.ASCII.GetBytes(Okc.Banks[i].Name),
                        Status = 1,
                        Version = "1.0"
                    };
                }
                return Okc.OK;
            }
        }

        // ---- the open ticket ----

        public static uint FP3_GetTicket(uint hInt, ulong hTrx, ref ST_TICKET ticket, int timeoutMs)
        {
            lock (Okc.Lock)
            {
                Receipt r;
                if (Okc.Find(hTrx, out r) != Okc.OK) return Okc.ERR_HANDLE;
                ticket = r.Snapshot();
                return Okc.OK;
            }
        }

        private delegate uint Step(Receipt r);

        /// <summary>Runs one step on the open ticket and hands back its new state.</summary>
        private static uint OnTicket(ulong hTrx, ref ST_TICKET ticket, Step step)
        {
            lock (Okc.Lock)
            {
                Receipt r;
                if (Okc.Find(hTrx, out r) != Okc.OK) return Okc.ERR_HANDLE;
                uint rc = step(r);
                ticket = r.Snapshot();
                return rc;
            }
        }

        public static uint FP3_ItemSale(uint hInt, ulong hTrx, ref ST_ITEM item, ref ST_TICKET ticket, int timeoutMs)
        {
            ST_ITEM sale = item;
            return OnTicket(hTrx, ref ticket, r => Okc.ItemSale(r, sale));
        }

        /// <summary>Voids <paramref name="count"/> (at <paramref name="precision"/>) of the 1-based line; 2080 when it is already voided.</summary>
        public static uint FP3_VoidItem(uint hInt, ulong hTrx, ushort index, ulong count, byte precision, ref ST_TICKET ticket, int timeoutMs)
        {
            return OnTicket(hTrx, ref ticket, r =>
            {
                if (!r.Has(Okc.HEADER) || r.LinesClosed) return Okc.ERR_SEQUENCE;
                if (index < 1 || index > r.Lines.Count || precision > 3) return Okc.ERR_PARAM;
                ST_SALEINFO line = r.Lines[index - 1];
                if (line.ItemCount == 0) return Okc.ERR_TICKET_OPEN;
                double voided = count * Okc.Pow10(line.ItemCountPrecision) / Okc.Pow10(precision);
                if (count == 0 || voided != Math.Floor(voided) || voided > line.ItemCount) return Okc.ERR_PARAM;
                line.ItemCount -= (int)voided;
                if (line.ItemCount == 0) line.ItemPrice = 0;
                return Okc.OK;
            });
        }

        /// <summary>Discount on the subtotal, by amount, before any payment.</summary>
        public static uint FP3_Minus(uint hInt, ulong hTrx, uint amount, ref ST_TICKET ticket, int timeoutMs)
        {
            return OnTicket(hTrx, ref ticket, r =>
            {
                if (!r.Has(Okc.HEADER) || r.Voided || r.Paid > 0 || r.Has(Okc.TOTALS)) return Okc.ERR_SEQUENCE;
                if (amount == 0 || amount >= r.Total) return Okc.ERR_AMOUNT;
                r.Discount += amount;
                return Okc.OK;
            });
        }

        public static uint FP3_Payment(uint hInt, ulong hTrx, ref ST_PAYMENT_REQUEST request, ref ST_TICKET ticket, int timeoutMs)
        {
            ST_PAYMENT_REQUEST req = request;
            return OnTicket(hTrx, ref ticket, r =>
            {
                if (!r.Has(Okc.HEADER) || r.Voided || r.Lines.Count == 0 || r.Has(Okc.MF)) return Okc.ERR_SEQUENCE;
                if (req.payAmount == 0 || req.payAmount > r.Total - r.Paid) return Okc.ERR_AMOUNT;
                ST_PAYMENT p = new ST_PAYMENT { typeOfPayment = req.typeOfPayment, subtypeOfPayment = req.subtypeOfPayment, payAmount = req.payAmount };
                if (req.typeOfPayment == Okc.MEAL_VOUCHER
                    && Array.Find(Okc.VasApps, a => a.u16AppId == req.bankBkmId) == null)
                    return Okc.ERR_VAS_APP;
                // Card payments are approved on the spot by Okc.Approve, with no card reader or
                // bank host involved, unlike a real register, which runs the card transaction
                // before it answers.
                if ((req.typeOfPayment & 4) != 0)
                {
                    Bank bank = req.bankBkmId == 0 ? Okc.Banks[0] : Array.Find(Okc.Banks, b => b.BkmId == req.bankBkmId);
                    if (bank == null) return Okc.ERR_PARAM;
                    p.stBankPayment = Okc.Approve(bank);
                    Okc.Approved.Add(new CardTransaction { TerminalId = bank.TerminalId, Stan = Okc.Stan, Amount = req.payAmount });
                }
                r.Payments.Add(p);
                return Okc.OK;
            });
        }

        public static uint FP3_VoidPayment(uint hInt, ulong hTrx, ushort index, ref ST_TICKET ticket, int timeoutMs)
        {
            return OnTicket(hTrx, ref ticket, r =>
            {
                if (r.Voided || r.Has(Okc.TOTALS)) return Okc.ERR_SEQUENCE;
                if (index >= r.Payments.Count) return Okc.ERR_PARAM;
                ST_PAYMENT p = r.Payments[index];
                if ((p.flags & 4) != 0) return Okc.ERR_TICKET_OPEN;
                p.flags |= 4;
                if (p.stBankPayment != null)
                {
                    CardTransaction card = Okc.FindCard(p.stBankPayment.terminalId, p.stBankPayment.stan);
                    if (card != null) card.Voided = true;
                }
                return Okc.OK;
            });
        }

        /// <summary>Voids a ticket with no payment left; 2354 when one is, or MF is printed.</summary>
        public static uint FP3_VoidAll(uint hInt, ulong hTrx, ref ST_TICKET ticket, int timeoutMs)
        {
            return OnTicket(hTrx, ref ticket, r =>
            {
                if (r.Has(Okc.MF) || r.Paid > 0) return Okc.ERR_CANNOT_VOID;
                r.Voided = true;
                return Okc.OK;
            });
        }

        /// <summary>Closes a ticket whose MF is printed, that was voided or that holds nothing, and numbers it.</summary>
        public static uint FP3_Close(uint hInt, ulong hTrx, ref ST_CLOSE close, int timeoutMs)
        {
            lock (Okc.Lock)
            {
                Receipt r;
                if (Okc.Find(hTrx, out r) != Okc.OK) return Okc.ERR_HANDLE;
                bool empty = r.Lines.Count == 0 && r.Payments.Count == 0;
                if (!r.Has(Okc.MF) && !r.Voided && !empty) return Okc.ERR_NOT_FINISHED;
                Okc.Open = null;
                if (r.Has(Okc.HEADER))
                {
                    Okc.FisNo++;
                    Okc.ReceiptsSinceZ++;
                    close.FisNo = Okc.FisNo;
                }
                close.ZNo = Okc.ZNo;
                close.EkuNo = Okc.EkuNo;
                return Okc.OK;
            }
        }

        public static uint FP3_SetTaxFreeInfo(uint hInt, ulong hTrx, ref ST_TAXFREE_INFO info, ref ST_TICKET ticket, int timeoutMs)
        {
            bool given = info != null;
            return OnTicket(hTrx, ref ticket, r => CustomerInfo(r, TTicketType.TTaxFree, given));
        }

        public static uint FP3_SetOnlineInvoice(uint hInt, ulong hTrx, ref ST_ONLINE_INVOICE_INFO info, ref ST_TICKET ticket, int timeoutMs)
        {
            bool given = info != null;
            return OnTicket(hTrx, ref ticket, r => CustomerInfo(r, TTicketType.TInfo, given));
        }

        /// <summary>Buyer (tax-free) or invoice data belong to a ticket of that type, before its MF.</summary>
        private static uint CustomerInfo(Receipt r, TTicketType type, bool given)
        {
            if (r.Type != (byte)type || r.Voided || r.Has(Okc.MF)) return Okc.ERR_SEQUENCE;
            return given ? Okc.OK : Okc.ERR_PARAM;
        }

        // ---- batched commands ----

        public static int prepare_ItemSale(byte[] buffer, int length, ref ST_ITEM item)
        {
            ST_ITEM it = item;
            if (it == null) return 0;
            return GMPSmartDLL.Command(buffer, length, GMPSmartDLL.CMD_ITEM, w =>
            {
                w.Write(it.deptIndex);
                w.Write(it.amount);
                w.Write(it.count);
                w.Write(it.countPrecition);
                w.Write(it.name ?? "");
            });
        }

        public static int prepare_PrintUserMessage(byte[] buffer, int length, ref ST_USER_MESSAGE[] messages, ushort count)
        {
            ST_USER_MESSAGE[] list = messages ?? new ST_USER_MESSAGE[0];
            int n = Math.Min(count, list.Length);
            return GMPSmartDLL.Command(buffer, length, GMPSmartDLL.CMD_USER_MESSAGE, w =>
            {
                w.Write((ushort)n);
                for (int i = 0; i < n; i++) w.Write(list[i] == null ? "" : list[i].message ?? "");
            });
        }

        /// <summary>Runs the prepared commands one by one on the ticket; stops at the first that fails.</summary>
        public static uint FP3_MultipleCommand(uint hInt, ref ulong hTrx, ref ST_MULTIPLE_RETURN_CODE[] returnCodes, ref ushort returnCount,
            byte[] buffer, ushort length, ref ST_TICKET ticket, int timeoutMs)
        {
            List<KeyValuePair<byte, byte[]>> commands = new List<KeyValuePair<byte, byte[]>>();
            for (int o = 0; o < length;)
            {
                if (buffer == null || o + 3 > length || o + 3 > buffer.Length) return Okc.ERR_PARAM;
                int size = buffer[o + 1] | buffer[o + 2] << 8;
                if (o + 3 + size > length) return Okc.ERR_PARAM;
                byte[] payload = new byte[size];
                Buffer.BlockCopy(buffer, o + 3, payload, 0, size);
                commands.Add(new KeyValuePair<byte, byte[]>(buffer[o], payload));
                o += 3 + size;
            }
            if (returnCodes == null || returnCodes.Length < commands.Count)
                Array.Resize(ref returnCodes, commands.Count);
            lock (Okc.Lock)
            {
                Receipt r;
                if (Okc.Find(hTrx, out r) != Okc.OK) return Okc.ERR_HANDLE;
                returnCount = 0;
                foreach (KeyValuePair<byte, byte[]> c in commands)
                {
                    uint rc;
                    using (BinaryReader rd = new BinaryReader(new MemoryStream(c.Value), Encoding.UTF8))
                        rc = RunCommand(r, c.Key, rd);
                    returnCodes[returnCount++] = new ST_MULTIPLE_RETURN_CODE { retcode = rc };
                    if (rc != Okc.OK) break;
                }
                ticket = r.Snapshot();
                return Okc.OK;
            }
        }

        private static uint RunCommand(Receipt r, byte command, BinaryReader rd)
        {
            try
            {
                switch (command)
                {
                    case GMPSmartDLL.CMD_HEADER:
                        return Okc.Header(r, (TTicketType)rd.ReadInt32());
                    case GMPSmartDLL.CMD_OPTIONS:
                        return Okc.OptionFlags(r, rd.ReadUInt64(), rd.ReadUInt64());
                    case GMPSmartDLL.CMD_ITEM:
                        return Okc.ItemSale(r, new ST_ITEM
                        {
                            deptIndex = rd.ReadByte(),
                            amount = rd.ReadUInt32(),
                            count = rd.ReadUInt32(),
                            countPrecition = rd.ReadByte(),
                            name = rd.ReadString()
                        });
                    case GMPSmartDLL.CMD_TOTALS:
                        return Okc.Print(r, Okc.TOTALS);
                    case GMPSmartDLL.CMD_BEFORE_MF:
                        return Okc.Print(r, Okc.BEFORE_MF);
                    case GMPSmartDLL.CMD_USER_MESSAGE:
                        for (int n = rd.ReadUInt16(); n > 0; n--) rd.ReadString();
                        return Okc.UserMessages(r);
                    case GMPSmartDLL.CMD_MF:
                        return Okc.Print(r, Okc.MF);
                    default:
                        return Okc.ERR_PARAM;
                }
            }
            catch (EndOfStreamException)
            {
                return Okc.ERR_PARAM;
            }
        }

        // ---- reports and card reversals ----

        /// <summary>2 = Z report (supervisor password, no open ticket), 3 = X report.</summary>
        public static uint FP3_FunctionReports(uint hInt, int function, ref ST_FUNCTION_PARAMETERS parameters, int timeoutMs)
        {
            // This stub prints no report: an X report (3) only returns OK, and a Z report (2) only
            // moves the counters.
            lock (Okc.Lock)
            {
                if (function != 2 && function != 3) return Okc.ERR_PARAM;
                if (Okc.Open != null) return Okc.ERR_TICKET_OPEN;
                if (function == 3) return Okc.OK;
                if (parameters == null || parameters.Password.supervisor != Okc.SupervisorPassword) return Okc.ERR_PASSWORD;
                Okc.ZNo++;
                Okc.FisNo = 0;
                Okc.ReceiptsSinceZ = 0;
                Okc.Batch++;
                return Okc.OK;
            }
        }

        /// <summary>Void (0x200000) or refund (0x400000) of a card payment this register approved, found by terminal id and stan.</summary>
        public static uint FP3_FunctionBankingRefundExt(uint hInt, ref ST_PAYMENT_REQUEST request, ref ST_PAYMENT_RESPONSE response, int timeoutMs)
        {
            // Voids and refunds are checked only against approvals recorded in Okc by this stub,
            // with no bank host involved.
            lock (Okc.Lock)
            {
                bool isVoid = request.typeOfPayment == 0x200000UL;
                if (!isVoid && request.typeOfPayment != 0x400000UL) return Okc.ERR_PARAM;
                string terminalId = GMP_Tools.GetStringFromBytes(request.terminalId).Trim();
                CardTransaction card = Okc.FindCard(terminalId, request.stanNo);
                Bank bank = card == null ? null : Array.Find(Okc.Banks, b => b.TerminalId == card.TerminalId);
                string errorCode = "", errorMsg = "";
                if (card == null || card.Voided)
                {
                    errorCode = "12";
                    errorMsg = card == null ? "GECERSIZ ISLEM" : "ISLEM DAHA ONCE IPTAL EDILMIS";
                }
                else if (isVoid ? request.payAmount != card.Amount || card.Refunded > 0
                                : request.payAmount == 0 || request.payAmount > card.Amount - card.Refunded)
                {
                    errorCode = "13";
                    errorMsg = "GECERSIZ TUTAR";
                }
                if (errorCode.Length > 0)
                {
                    response.payAmount = 0;
                    response.stBankPayment = new ST_BANK_PAYMENT_INFO
                    {
                        terminalId = terminalId,
                        stan = request.stanNo,
                        stPaymentErrMessage = new ST_PaymentErrMessage { ErrorCode = errorCode, ErrorMsg = errorMsg }
                    };
                    return Okc.OK;
                }
                if (isVoid) card.Voided = true;
                else card.Refunded += request.payAmount;
                response.payAmount = request.payAmount;
                response.stBankPayment = Okc.Approve(bank);
                return Okc.OK;
            }
        }
    }
}

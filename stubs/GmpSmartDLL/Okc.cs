// STAND-IN: the GMP3 cash register (ÖKC) that the vendor's driver talks to, kept in memory for the life
// of the process. It does the register's work on what it is sent; no serial or network I/O.
// Not the vendor's code; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace GmpSampleSim
{
    internal sealed class Iface
    {
        internal uint Handle;
        internal string Id;
        internal ST_INTERFACE_XML_DATA Data;
    }

    internal sealed class Bank
    {
        internal ushort BkmId;
        internal string Name;
        internal string TerminalId;
        internal string MerchantId;
    }

    internal sealed class CardTransaction
    {
        internal string TerminalId;
        internal uint Stan;
        internal uint Amount;
        internal uint Refunded;
        internal bool Voided;
    }

    /// <summary>The one open ticket of the register.</summary>
    internal sealed class Receipt
    {
        internal ulong Handle;
        internal byte Type;
        internal uint Flags;
        internal ulong Options;
        internal bool Voided;
        internal uint Discount;
        internal string Date;
        internal string Time;
        internal readonly List<ST_SALEINFO> Lines = new List<ST_SALEINFO>();
        internal readonly List<ST_PAYMENT> Payments = new List<ST_PAYMENT>();

        internal bool Has(ETransactionFlags flag)
        {
            return (Flags & (uint)flag) != 0;
        }

        internal uint Total
        {
            get
            {
                long sum = 0;
                foreach (ST_SALEINFO l in Lines)
                    sum += (long)Math.Round(l.ItemPrice * (double)l.ItemCount / Okc.Pow10(l.ItemCountPrecision), MidpointRounding.AwayFromZero);
                return (uint)(sum - Discount);
            }
        }

        internal uint Paid
        {
            get
            {
                uint sum = 0;
                foreach (ST_PAYMENT p in Payments)
                    if ((p.flags & 4) == 0) sum += p.payAmount;
                return sum;
            }
        }

        /// <summary>Lines can no longer change once a discount, a payment or the totals are on the receipt.</summary>
        internal bool LinesClosed
        {
            get { return Voided || Discount > 0 || Paid > 0 || Has(ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED); }
        }

        internal ST_TICKET Snapshot()
        {
            ST_TICKET t = new ST_TICKET
            {
                ticketType = Type,
                TransactionFlags = Flags,
                TotalReceiptAmount = Total,
                TotalReceiptPayment = Paid,
                totalNumberOfItems = Lines.Count,
                numberOfItemsInThis = Lines.Count,
                SaleInfo = new ST_SALEINFO[Lines.Count],
                totalNumberOfPayments = Payments.Count,
                stPayment = new ST_PAYMENT[Payments.Count],
                FNo = Okc.FisNo + 1,
                ZNo = Okc.ZNo,
                EJNo = Okc.EkuNo,
                szTicketDate = Date,
                szTicketTime = Time
            };
            for (int i = 0; i < Lines.Count; i++) t.SaleInfo[i] = Lines[i].Copy();
            for (int i = 0; i < Payments.Count; i++) t.stPayment[i] = Payments[i].Copy();
            return t;
        }
    }

    internal static class Okc
    {
        // Return codes the agent branches on.
        internal const uint OK = 0;
        internal const uint ERR_NOT_FINISHED = 1;
        internal const uint ERR_TICKET_OPEN = 2080;
        internal const uint ERR_HANDLE = 2341;
        internal const uint ERR_CANNOT_VOID = 2354;
        internal const uint ERR_PAIRING = 61472;
        internal const uint ERR_INTERFACE_EXISTS = 61495;
        // The stand-in's own codes.
        internal const uint ERR_PARAM = 2001;
        internal const uint ERR_SEQUENCE = 2002;
        internal const uint ERR_DEPARTMENT = 2003;
        internal const uint ERR_AMOUNT = 2004;
        internal const uint ERR_PASSWORD = 2005;
        internal const uint ERR_Z_REQUIRED = 2006;
        internal const uint ERR_BUFFER = 2007;
        internal const uint ERR_VAS_APP = 2008;
        internal const uint ERR_INTERFACE = 2009;

        internal const ETransactionFlags HEADER = ETransactionFlags.FLG_XTRANS_TICKET_HEADER_PRINTED;
        internal const ETransactionFlags TOTALS = ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED;
        internal const ETransactionFlags BEFORE_MF = ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_BEFORE_MF_PRINTED;
        internal const ETransactionFlags MF = ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_MF_PRINTED;
        internal const int MEAL_VOUCHER = 8;

        internal static readonly object Lock = new object();

        internal const string Brand = "ZALSATEC";
        internal const string Model = "GMP3-SIM";
        internal const string Serial = "ZS10000001";
        internal const string Version = "GMP3 SIM 1.0";
        internal const string SupervisorPassword = "1234";
        internal const string AllowedKdvJson = "{\"AllowedKDV\":[1,10,20]}";
        internal const string NaceJson = "{\"NACE\":[{\"Code\":\"471101\",\"Name\":\"GIDA AGIRLIKLI PERAKENDE\",\"AllowedKDV\":[1,10,20]}]}";

        internal static bool Paired;
        internal static DateTime HashExpire;
        internal static byte[] Kvc;
        internal static uint ZNo = 1;
        internal static uint FisNo;
        internal static uint EkuNo = 1;
        internal static uint ReceiptsSinceZ;
        internal static uint Batch = 1;
        internal static uint Stan;
        internal static ulong LastHandle = 0x1000;
        internal static Receipt Open;
        internal static readonly Random Rnd = new Random();

        /// <summary>Every allowed rate (1, 10, 20) besides older ones (8, 18).</summary>
        internal static readonly ushort[] TaxRates = { 0, 100, 800, 1800, 1000, 2000 };

        /// <summary>A new register's departments are still tied to the older rates.</summary>
        internal static readonly List<ST_DEPARTMENT> Departments = new List<ST_DEPARTMENT>
        {
            Department("KDV1", 1),
            Department("KDV8", 2),
            Department("KDV18", 3)
        };

        internal static readonly Bank[] Banks =
        {
            new Bank { BkmId = 12, Name = "HALKBANK", TerminalId = "HB000171", MerchantId = "000000012004567" },
            new Bank { BkmId = 62, Name = "GARANTI", TerminalId = "GA004402", MerchantId = "000000062008811" }
        };

        internal static readonly ST_PAYMENT_APPLICATION_INFO[] VasApps =
        {
            VasApp(0x2001, "MULTINET"),
            VasApp(0x2002, "SODEXO"),
            VasApp(0x2003, "SETCARD")
        };

        internal static readonly List<CardTransaction> Approved = new List<CardTransaction>();
        internal static readonly List<Iface> Interfaces = new List<Iface>();
        internal static uint LastInterfaceHandle;

        private static ST_DEPARTMENT Department(string name, byte taxIndex)
        {
            return new ST_DEPARTMENT
            {
                szDeptName = name,
                u8TaxIndex = taxIndex,
                iCurrencyType = ECurrency.CURRENCY_TL,
                iUnitType = EItemUnitTypes.ITEM_NUMBER,
                u64Limit = 99999999UL
            };
        }

        private static ST_PAYMENT_APPLICATION_INFO VasApp(ushort appId, string name)
        {
            return new ST_PAYMENT_APPLICATION_INFO
            {
                u16AppId = appId,
                name = Encoding.ASCII.GetBytes(name),
                AppType = MEAL_VOUCHER,
                Status = 1,
                Version = "1.0"
            };
        }

        internal static double Pow10(int precision)
        {
            return Math.Pow(10, precision);
        }

        internal static uint Find(ulong hTrx, out Receipt r)
        {
            r = Open != null && hTrx != 0 && Open.Handle == hTrx ? Open : null;
            return r == null ? ERR_HANDLE : OK;
        }

        internal static uint WriteText(string text, byte[] buffer, int length)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (buffer == null || bytes.Length + 1 > Math.Min(length, buffer.Length)) return ERR_BUFFER;
            Buffer.BlockCopy(bytes, 0, buffer, 0, bytes.Length);
            buffer[bytes.Length] = 0;
            return OK;
        }

        // ---- interfaces (GMP.XML) ----

        internal static uint LoadInterfaces(string path)
        {
            string file = Directory.Exists(path) ? Path.Combine(path, "GMP.XML") : path;
            List<Iface> loaded = new List<Iface>();
            uint rc = OK;
            if (File.Exists(file))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(file);
                    foreach (XmlElement e in doc.GetElementsByTagName("INTERFACE"))
                    {
                        int port;
                        int.TryParse(Tag(e, "Port"), out port);
                        ST_INTERFACE_XML_DATA data = new ST_INTERFACE_XML_DATA
                        {
                            IsTcpConnection = (byte)(string.Equals(Tag(e, "IsTcpConnection"), "TRUE", StringComparison.OrdinalIgnoreCase) ? 1 : 0),
                            IP = Tag(e, "IP"),
                            Port = port,
                            PortName = Tag(e, "PortName")
                        };
                        Iface known = FindInterface(e.GetAttribute("ID"));
                        loaded.Add(new Iface { Handle = known != null ? known.Handle : ++LastInterfaceHandle, Id = e.GetAttribute("ID"), Data = data });
                    }
                }
                catch (XmlException)
                {
                    rc = ERR_PARAM;
                }
            }
            Interfaces.Clear();
            Interfaces.AddRange(loaded);
            return rc;
        }

        private static string Tag(XmlElement e, string name)
        {
            XmlNodeList n = e.GetElementsByTagName(name);
            return n.Count > 0 ? n[0].InnerText.Trim() : "";
        }

        internal static Iface FindInterface(string id)
        {
            return Interfaces.Find(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        internal static Iface FindInterface(uint handle)
        {
            return Interfaces.Find(i => i.Handle == handle);
        }

        // ---- ticket steps (called directly and from FP3_MultipleCommand) ----

        internal static uint Header(Receipt r, TTicketType type)
        {
            if (r.Has(HEADER)) return ERR_SEQUENCE;
            r.Type = (byte)type;
            r.Flags |= (uint)HEADER;
            return OK;
        }

        internal static uint OptionFlags(Receipt r, ulong set, ulong clear)
        {
            r.Options = (r.Options | set) & ~clear;
            return OK;
        }

        internal static uint ItemSale(Receipt r, ST_ITEM item)
        {
            if (!r.Has(HEADER) || r.LinesClosed) return ERR_SEQUENCE;
            if (item == null || item.amount == 0 || item.count == 0 || item.countPrecition > 3) return ERR_PARAM;
            if (item.deptIndex >= Departments.Count) return ERR_DEPARTMENT;
            r.Lines.Add(new ST_SALEINFO
            {
                Name = item.name ?? "",
                ItemPrice = item.amount,
                ItemCount = (int)item.count,
                ItemCountPrecision = item.countPrecition,
                ItemVatIndex = Departments[item.deptIndex].u8TaxIndex
            });
            return OK;
        }

        internal static uint Print(Receipt r, ETransactionFlags flag)
        {
            ETransactionFlags before = flag == TOTALS ? HEADER : flag == BEFORE_MF ? TOTALS : BEFORE_MF;
            if (r.Voided || r.Lines.Count == 0 || !r.Has(before) || r.Has(flag)) return ERR_SEQUENCE;
            if (flag == MF && r.Paid < r.Total) return ERR_AMOUNT;
            r.Flags |= (uint)flag;
            return OK;
        }

        /// <summary>User messages print before the MF.</summary>
        internal static uint UserMessages(Receipt r)
        {
            return r.Voided || r.Has(MF) ? ERR_SEQUENCE : OK;
        }

        /// <summary>The bank's approval of a card transaction, under the next stan.</summary>
        internal static ST_BANK_PAYMENT_INFO Approve(Bank bank)
        {
            Stan++;
            return new ST_BANK_PAYMENT_INFO
            {
                bankName = bank.Name,
                bankBkmId = bank.BkmId,
                terminalId = bank.TerminalId,
                merchantId = bank.MerchantId,
                batchNo = Batch,
                stan = Stan,
                authorizeCode = Rnd.Next(0, 1000000).ToString("D6"),
                rrn = DateTime.Now.ToString("yyMMdd") + Stan.ToString("D6"),
                referenceCodeOfTransaction = Batch.ToString("D4") + Stan.ToString("D6")
            };
        }

        internal static CardTransaction FindCard(string terminalId, uint stan)
        {
            return Approved.Find(t => t.TerminalId == terminalId && t.Stan == stan);
        }
    }
}

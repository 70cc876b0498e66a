// STAND-IN: the part of the vendor's GmpSmartDLL driver that src/ calls through GMPSmartDLL, working on the
// in-memory register of Okc.cs. Timeouts are accepted and not needed. Not the vendor's code; see README.md.
using System;
using System.IO;
using System.Text;

namespace GmpSampleSim
{
    /// <summary>
    /// Every method here ignores hInt and works on the single register held in Okc, unlike the
    /// vendor driver, which sends each call to the device behind the given interface handle.
    /// </summary>
    public static class GMPSmartDLL
    {
        /// <summary>Reads the INTERFACE entries of a GMP.XML file (or of the GMP.XML in a folder).</summary>
        public static uint SetXmlFilePath(string path)
        {
            lock (Okc.Lock) return Okc.LoadInterfaces(path ?? "");
        }

        public static uint FP3_GetInterfaceHandleList(uint[] handles, uint count)
        {
            lock (Okc.Lock)
            {
                uint n = 0;
                for (; n < count && n < handles.Length && n < Okc.Interfaces.Count; n++)
                    handles[n] = Okc.Interfaces[(int)n].Handle;
                return n;
            }
        }

        public static uint FP3_GetInterfaceID(uint handle, byte[] id, uint length)
        {
            lock (Okc.Lock)
            {
                Iface i = Okc.FindInterface(handle);
                return i == null ? Okc.ERR_INTERFACE : Okc.WriteText(i.Id, id, (int)length);
            }
        }

        public static uint FP3_GetInterfaceHandleByID(ref uint handle, byte[] id)
        {
            lock (Okc.Lock)
            {
                Iface i = Okc.FindInterface(GMP_Tools.GetStringFromBytes(id));
                if (i == null) return Okc.ERR_INTERFACE;
                handle = i.Handle;
                return Okc.OK;
            }
        }

        public static uint FP3_RemoveInterfaceByHandle(uint handle)
        {
            lock (Okc.Lock) return Okc.Interfaces.RemoveAll(i => i.Handle == handle) > 0 ? Okc.OK : Okc.ERR_INTERFACE;
        }

        public static uint FP3_RemoveInterfaceByID(string id)
        {
            lock (Okc.Lock)
            {
                Iface i = Okc.FindInterface(id);
                return i != null && Okc.Interfaces.Remove(i) ? Okc.OK : Okc.ERR_INTERFACE;
            }
        }

        /// <summary>The handle of the open ticket, or 0.</summary>
        public static uint FP3_GetCurrentHandle(uint hInt, ref ulong hTrx, byte[] uniqueId, int length, int timeoutMs)
        {
            lock (Okc.Lock)
            {
                hTrx = Okc.Open == null ? 0 : Okc.Open.Handle;
                return Okc.OK;
            }
        }

        public static uint FP3_Start(uint hInt, ref ulong hTrx, byte isBackground, byte[] uniqueId, int uniqueIdLength,
            byte[] uniqueIdSign, int uniqueIdSignLength, byte[] userData, int userDataLength, int timeoutMs)
        {
            lock (Okc.Lock)
            {
                if (!Okc.Paired) return Okc.ERR_PAIRING;
                if (Okc.Open != null)
                {
                    hTrx = Okc.Open.Handle;
                    return Okc.ERR_TICKET_OPEN;
                }
                DateTime now = DateTime.Now;
                Okc.Open = new Receipt { Handle = ++Okc.LastHandle, Date = now.ToString("yyMMdd"), Time = now.ToString("HHmmss") };
                hTrx = Okc.Open.Handle;
                return Okc.OK;
            }
        }

        public static uint FP3_TicketHeader(uint hInt, ulong hTrx, TTicketType type, int timeoutMs)
        {
            lock (Okc.Lock)
            {
                Receipt r;
                return Okc.Find(hTrx, out r) != Okc.OK ? Okc.ERR_HANDLE : Okc.Header(r, type);
            }
        }

        public static uint FP3_OptionFlags(uint hInt, ulong hTrx, ref ulong flags, ulong flagsToSet, ulong flagsToClear, int timeoutMs)
        {
            lock (Okc.Lock)
            {
                Receipt r;
                if (Okc.Find(hTrx, out r) != Okc.OK) return Okc.ERR_HANDLE;
                Okc.OptionFlags(r, flagsToSet, flagsToClear);
                flags = r.Options;
                return Okc.OK;
            }
        }

        public static uint FP3_PrintTotalsAndPayments(uint hInt, ulong hTrx, int timeoutMs)
        {
            return Print(hTrx, Okc.TOTALS);
        }

        public static uint FP3_PrintBeforeMF(uint hInt, ulong hTrx, int timeoutMs)
        {
            return Print(hTrx, Okc.BEFORE_MF);
        }

        public static uint FP3_PrintMF(uint hInt, ulong hTrx, int timeoutMs)
        {
            return Print(hTrx, Okc.MF);
        }

        private static uint Print(ulong hTrx, ETransactionFlags flag)
        {
            lock (Okc.Lock)
            {
                Receipt r;
                return Okc.Find(hTrx, out r) != Okc.OK ? Okc.ERR_HANDLE : Okc.Print(r, flag);
            }
        }

        // ---- one command each for FP3_MultipleCommand: [command][payload length, 2 bytes LE][payload] ----

        internal const byte CMD_HEADER = 1;
        internal const byte CMD_OPTIONS = 2;
        internal const byte CMD_ITEM = 3;
        internal const byte CMD_TOTALS = 4;
        internal const byte CMD_BEFORE_MF = 5;
        internal const byte CMD_USER_MESSAGE = 6;
        internal const byte CMD_MF = 7;

        internal static int Command(byte[] buffer, int length, byte command, Action<BinaryWriter> payload)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(command);
                w.Write((ushort)0);
                if (payload != null) payload(w);
            }
            byte[] bytes = ms.ToArray();
            int size = bytes.Length - 3;
            if (buffer == null || size > ushort.MaxValue || bytes.Length > Math.Min(length, buffer.Length)) return 0;
            bytes[1] = (byte)size;
            bytes[2] = (byte)(size >> 8);
            Buffer.BlockCopy(bytes, 0, buffer, 0, bytes.Length);
            return bytes.Length;
        }

        public static int prepare_TicketHeader(byte[] buffer, int length, TTicketType type)
        {
            return Command(buffer, length, CMD_HEADER, w => w.Write((int)type));
        }

        public static int prepare_OptionFlags(byte[] buffer, int length, ulong flagsToSet, ulong flagsToClear)
        {
            return Command(buffer, length, CMD_OPTIONS, w =>
            {
                w.Write(flagsToSet);
                w.Write(flagsToClear);
            });
        }

        public static int prepare_PrintTotalsAndPayments(byte[] buffer, int length)
        {
            return Command(buffer, length, CMD_TOTALS, null);
        }

        public static int prepare_PrintBeforeMF(byte[] buffer, int length)
        {
            return Command(buffer, length, CMD_BEFORE_MF, null);
        }

        public static int prepare_PrintMF(byte[] buffer, int length)
        {
            return Command(buffer, length, CMD_MF, null);
        }
    }
}

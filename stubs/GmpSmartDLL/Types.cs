// STAND-IN: the data types of the vendor's GmpSmartDLL C# wrapper (namespace GmpSampleSim), written from
// what the agent in src/ reads and writes, not from the vendor's code. Only the members src/ uses.
using System.Text;

namespace GmpSampleSim
{
    public enum TTicketType
    {
        TProcessSale = 1,
        TVoidSale = 14,
        TInfo = 19,
        TTaxFree = 20
    }

    public enum ETransactionFlags : uint
    {
        FLG_XTRANS_TICKET_HEADER_PRINTED = 0x00020000,
        FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED = 0x00040000,
        FLG_XTRANS_TICKET_FOOTER_BEFORE_MF_PRINTED = 0x00080000,
        FLG_XTRANS_TICKET_FOOTER_MF_PRINTED = 0x00100000
    }

    public enum ECurrency
    {
        CURRENCY_TL = 949
    }

    public enum EItemUnitTypes
    {
        ITEM_NUMBER = 1
    }

    public struct ST_INTERFACE_XML_DATA
    {
        public uint RetryCounter;
        public uint IpRetryCount;
        public uint AckTimeOut;
        public uint CommTimeOut;
        public uint InterCharacterTimeOut;
        public string PortName;
        public uint BaudRate;
        public byte ByteSize;
        public byte fParity;
        public byte Parity;
        public byte StopBit;
        public byte IsTcpConnection;
        public string IP;
        public int Port;
        public byte IsTcpKeepAlive;
    }

    public struct ST_TAX_RATE
    {
        /// <summary>Rate in hundredths of a percent (1800 = %18).</summary>
        public ushort taxRate;
    }

    public class ST_ECHO
    {
        public uint status;
        public byte[] kvc;
        public string szEcrVersion;
        public string szEcrNewVersion;
        public uint retcode;
        public uint ZNo;
        public uint FisNo;
    }

    public class ST_GMP_PAIR
    {
        public string szExternalDeviceBrand;
        public string szExternalDeviceModel;
        public string szExternalDeviceSerialNumber;
        public string szEcrSerialNumber;
        public string szProcOrderNumber;
        public string szProcDate;
        public string szProcTime;
    }

    public class ST_GMP_PAIR_RESP
    {
        public string szEcrBrand;
        public string szEcrModel;
        public string szEcrSerialNumber;
        public string szHashExpireDate;
    }

    public class ST_DEPARTMENT
    {
        public string szDeptName;
        public byte u8TaxIndex;
        public ECurrency iCurrencyType;
        public EItemUnitTypes iUnitType;
        public ulong u64Limit;
        public ulong u64Price;
        public byte bLuchVoucher;

        internal ST_DEPARTMENT Copy()
        {
            return (ST_DEPARTMENT)MemberwiseClone();
        }
    }

    public class ST_ITEM
    {
        public byte type;
        public byte subType;
        public byte deptIndex;
        public uint amount;
        public ushort currency;
        public uint count;
        public byte unitType;
        public byte pluPriceIndex;
        public byte countPrecition;
        public string name;
        public string barcode;
    }

    public class ST_SALEINFO
    {
        public string Name;
        public uint ItemPrice;
        public int ItemCount;
        public byte ItemCountPrecision;
        public byte ItemVatIndex;

        internal ST_SALEINFO Copy()
        {
            return (ST_SALEINFO)MemberwiseClone();
        }
    }

    public class ST_PaymentErrMessage
    {
        public string ErrorCode;
        public string ErrorMsg;
        public string AppErrorCode;
        public string AppErrorMsg;
    }

    public class ST_BANK_PAYMENT_INFO
    {
        public string bankName;
        public ushort bankBkmId;
        public string terminalId;
        public string merchantId;
        public uint batchNo;
        public uint stan;
        public string authorizeCode;
        public string rrn;
        public string referenceCodeOfTransaction;
        public ST_PaymentErrMessage stPaymentErrMessage;

        internal ST_BANK_PAYMENT_INFO Copy()
        {
            return (ST_BANK_PAYMENT_INFO)MemberwiseClone();
        }
    }

    public class ST_PAYMENT
    {
        public ulong typeOfPayment;
        public uint subtypeOfPayment;
        public uint payAmount;
        /// <summary>Bit 4: the payment line was voided.</summary>
        public uint flags;
        public ST_BANK_PAYMENT_INFO stBankPayment;

        internal ST_PAYMENT Copy()
        {
            ST_PAYMENT p = (ST_PAYMENT)MemberwiseClone();
            if (stBankPayment != null) p.stBankPayment = stBankPayment.Copy();
            return p;
        }
    }

    public class ST_TICKET
    {
        public byte ticketType;
        public uint TransactionFlags;
        public uint TotalReceiptAmount;
        public uint TotalReceiptPayment;
        public int totalNumberOfItems;
        public int numberOfItemsInThis;
        public ST_SALEINFO[] SaleInfo;
        public int totalNumberOfPayments;
        public ST_PAYMENT[] stPayment;
        public uint FNo;
        public uint ZNo;
        public uint EJNo;
        public string szTicketDate;
        public string szTicketTime;
        public string LastPaymentErrorCode;
        public string LastPaymentErrorMsg;
    }

    public class ST_CLOSE
    {
        public uint FisNo;
        public uint ZNo;
        public uint EkuNo;
    }

    public class ST_ORG_TRANS_DATA
    {
        public uint TransactionAmount;
        public uint LoyaltyAmount;
        public byte NumberOfinstallments;
        public byte[] AuthorizationCode;
        public byte[] rrn;
        public byte TransactionType;
        public byte[] TransactionDate;
        public byte[] MerchantId;
        public byte[] referenceCodeOfTransaction;
    }

    public class ST_PAYMENT_REQUEST
    {
        public ulong typeOfPayment;
        public uint subtypeOfPayment;
        public uint payAmount;
        public uint payAmountBonus;
        public ushort payAmountCurrencyCode;
        public ushort bankBkmId;
        public byte numberOfinstallments;
        public uint transactionFlag;
        public uint flags;
        public uint batchNo;
        public uint stanNo;
        public byte[] terminalId = new byte[8];
        public ST_ORG_TRANS_DATA OrgTransData = new ST_ORG_TRANS_DATA();
    }

    public class ST_PAYMENT_RESPONSE
    {
        public uint payAmount;
        public ST_BANK_PAYMENT_INFO stBankPayment;
    }

    public class ST_PAYMENT_APPLICATION_INFO
    {
        public byte index;
        public ushort u16AppId;
        public ushort u16BKMId;
        public byte[] name;
        public byte AppType;
        public byte Status;
        public byte Priority;
        public string Version;

        internal ST_PAYMENT_APPLICATION_INFO Copy()
        {
            return (ST_PAYMENT_APPLICATION_INFO)MemberwiseClone();
        }
    }

    public class ST_MULTIPLE_RETURN_CODE
    {
        public uint retcode;
    }

    public class ST_USER_MESSAGE
    {
        public uint flag;
        public ushort len;
        public string message;
    }

    public class ST_TAXFREE_INFO
    {
        public string BuyerName;
        public string BuyerSurname;
        public string VKN;
        public string City;
        public string Country;
        public string CountryCode;
        public string Identifier;
    }

    public class ST_ONLINE_INVOICE_INFO
    {
        public string CustomerName;
        public string VKN;
        public string HomeAddress;
        public string District;
        public string City;
        public string Country;
        public string Mail;
        public string Phone;
        public string TaxOffice;
    }

    public class ST_PASSWORD
    {
        public string supervisor;
        public string cashier;
    }

    public class ST_FUNCTION_PARAMETERS
    {
        public ST_PASSWORD Password = new ST_PASSWORD();
    }

    public static class GMP_Tools
    {
        /// <summary>Text of a NUL-terminated buffer.</summary>
        public static string GetStringFromBytes(byte[] bytes)
        {
            if (bytes == null) return "";
            int n = System.Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, n < 0 ? bytes.Length : n);
        }
    }
}

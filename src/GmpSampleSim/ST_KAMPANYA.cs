/*
 * Collects offer records in a public list: one overload builds a record from separate values and
 * appends it, the other appends a record the caller already built.
 */
namespace GmpSampleSim
{
    using System.Collections.Generic;

    public class ST_KAMPANYA
    {
        public List<ST_TEKLIF> stTeklifler = new List<ST_TEKLIF>();

        /// <summary>
        /// Each argument goes into the new record's field of the same name, unchecked, so null text
        /// and duplicate offers are kept.
        /// </summary>
        public void addTeklif(byte OfferType, string TransId, uint DiscountAmount, byte DiscountType, byte DiscountID, uint ObjectNumber, string Text)
        {
            ST_TEKLIF item = new ST_TEKLIF
            {
                OfferType = OfferType,
                TransId = TransId,
                DiscountAmount = DiscountAmount,
                DiscountType = DiscountType,
                DiscountID = DiscountID,
                ObjectNumber = ObjectNumber,
                Text = Text
            };
            this.stTeklifler.Add(item);
        }

        /// <summary>
        /// The caller's object itself is appended, so later changes to it show up in the list.
        /// </summary>
        public void addTeklif(ST_TEKLIF stTeklif)
        {
            this.stTeklifler.Add(stTeklif);
        }

        public class ST_TEKLIF
        {
            public byte OfferType;
            public string TransId;
            public uint DiscountAmount;
            public byte DiscountType;
            public byte DiscountID;
            public uint ObjectNumber;
            public string Text;
        }
    }
}

/*
 * Models a completed trade between a buyer and a seller, with agreement and instrument ids, a
 * price value and a volume, layered on the base id and timestamp. Initialize runs the base step
 * first, so the message id and UTC time are set together with the trade fields. It then fills the
 * four ids with new GUIDs and the two numbers with scaled random doubles as test data. Setters
 * ignore assignments equal to the stored value.
 */
using System;

namespace Cybelio.Messaging.Common
{
    [Serializable]
    public class PayloadTrade : PayloadBase
    {
        Guid buyerId;
        Guid sellerId;
        Guid tradeAgreementId;
        Guid instrumentId;
        double value;
        double volume;
        public override PayloadType PayloadType { get { return PayloadType.Trade; } }
        public override void Initialize()
        {
            base.Initialize();
            Random rnd = new Random();
            buyerId = System.Guid.NewGuid();
            sellerId = System.Guid.NewGuid();
            instrumentId = System.Guid.NewGuid();
            tradeAgreementId = System.Guid.NewGuid();
            // NextDouble returns a number in [0, 1), so multiplying by 100 keeps value in [0,
            // 100); a draw of 0.42 gives 42.0.
            value = rnd.NextDouble() * 100.0;
            // The following draw, scaled by 1000, keeps volume in [0, 1000); a draw of 0.42 would
            // give 420.0.
            volume = rnd.NextDouble() * 1000.0;
        }
        public Guid BuyerId
        {
            get
            { 
                return buyerId; 
            }
            set
            {
                if (buyerId == value) return;
                buyerId = value;
            }

        }
        public Guid SellerId
        {
            get
            { 
                return sellerId; 
            }
            set
            {
                if (sellerId == value) return;
                sellerId = value;
            }

        }
        public Guid TradeAgreementId
        {
            get 
            { 
                return tradeAgreementId; 
            }
            set
            {
                if (tradeAgreementId == value) return;
                tradeAgreementId = value;
            }
        }
        public Guid InstrumentId
        {
            get
            { 
                return instrumentId; 
            }
            set
            {
                if (instrumentId == value) return;
                instrumentId = value;
            }
        }
        public double Value
        {
            get
            { 
                return value; 
            }
            set
            {
                // this.value names the field, while the bare value is the setter's incoming
                // argument that shadows it.
                if (this.value == value) return;
                this.value = value;
            }
        }
        public double Volume
        {
            get
            { 
                return volume; 
            }
            set
            {
                if (volume == value) return;
                volume = value;
            }
        }
    }
}

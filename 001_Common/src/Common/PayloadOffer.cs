/*
 * Models a sale offer with seller, sale-condition and instrument ids plus a price value and a
 * volume, added to the base id and timestamp. Initialize calls the base first, then fills the ids
 * with new GUIDs and the numbers with scaled random doubles for test data. Every setter exits
 * early when the new value equals the current one.
 */
using System;

namespace Cybelio.Messaging.Common
{
    [Serializable]
    public class PayloadOffer : PayloadBase
    {
        Guid sellerId;
        Guid saleConditionsId;
        Guid instrumentId;
        double value;
        double volume;
        public override PayloadType PayloadType { get { return PayloadType.Offer; } }
        public override void Initialize()
        {
            base.Initialize();
            Random rnd = new Random();
            sellerId = System.Guid.NewGuid();
            instrumentId = System.Guid.NewGuid();
            saleConditionsId = System.Guid.NewGuid();
            // Scaling NextDouble, which lies in [0, 1), puts value in [0, 100); for example 0.6
            // becomes 60.0.
            value = rnd.NextDouble() * 100.0;
            // Volume uses the next draw scaled by 1000, so it lies in [0, 1000); 0.6 would give
            // 600.0.
            volume = rnd.NextDouble() * 1000.0;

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
        public Guid SalesConditionsId
        {
            get
            { 
                return saleConditionsId; 
            }
            set
            {
                if (saleConditionsId == value) return;
                saleConditionsId = value;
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
                // Without this., the comparison and assignment would refer to the setter's value
                // parameter rather than the field.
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

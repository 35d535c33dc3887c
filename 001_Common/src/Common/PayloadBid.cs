/*
 * Models a bid with bidder, instrument and bid-condition ids plus a price value and a volume, on
 * top of the base id and timestamp. Initialize fills every field with generated test data: new
 * GUIDs for the ids and doubles scaled from one Random draw sequence. Each setter returns early
 * when the incoming value equals the stored one, so a repeated assignment leaves the field
 * untouched.
 */
using System;

namespace Cybelio.Messaging.Common
{
    [Serializable]
    public class PayloadBid : PayloadBase
    {
        Guid bidderId;
        Guid instrumentId;
        Guid bidConditionsId;
        double value;
        double volume;
        public override PayloadType PayloadType { get { return PayloadType.Bid; } }
        public override void Initialize()
        {
            base.Initialize();
            Random rnd = new Random();
            bidderId = System.Guid.NewGuid();
            instrumentId = System.Guid.NewGuid();
            bidConditionsId = System.Guid.NewGuid();
            // NextDouble yields a number in [0, 1), so value falls in [0, 100); a draw of 0.25
            // gives 25.0.
            value = rnd.NextDouble() * 100.0;
            // The second draw is scaled to [0, 1000), so 0.25 would give a volume of 250.0.
            volume = rnd.NextDouble() * 1000.0;
        }
        public Guid BidderId
        {
            get
            { 
                return bidderId; 
            }
            set
            {
                if (bidderId == value) return;
                bidderId = value;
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
        public Guid BidConditionsId
        {
            get
            { 
                return bidConditionsId; 
            }
            set
            {
                if (bidConditionsId == value) return;
                bidConditionsId = value;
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
                // The this. qualifier is required because the setter's implicit value parameter
                // hides the field of the same name.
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

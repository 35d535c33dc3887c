/*
 * Defines the serializable base for the bid, offer and trade messages. It holds an id and a UTC
 * timestamp, which are filled either by Initialize or from values passed in, and each subclass
 * reports its kind through PayloadType.
 */
using System;

namespace Cybelio.Messaging.Common
{
    public enum PayloadType
    { 
        Bid,
        Offer,
        Trade
    }
    [Serializable]
    public abstract class PayloadBase
    {
        Guid id;
        DateTime timeStamp;
        /// <summary>
        /// Assigns a new random GUID and the current UTC time; the subclass overrides call this
        /// first.
        /// </summary>
        public virtual void Initialize()
        {
            id = Guid.NewGuid();
            timeStamp = DateTime.UtcNow;
        }
        /// <summary>
        /// Leaves id as Guid.Empty and timeStamp as DateTime.MinValue until Initialize or the
        /// setters run.
        /// </summary>
        public PayloadBase()
        { 
        }
        public PayloadBase(Guid id, DateTime timeStamp)
        {
            this.id = id;
            this.timeStamp = timeStamp;
        }

        public Guid Id
        {
            get
            { 
                return id;
            }
            set
            { 
                if (id == value)
                    return;
                id = value;
            }
        }
        public DateTime TimeStamp
        {
            get
            {
                return timeStamp;
            }
            set
            {
                if (timeStamp == value)
                    return;
                timeStamp = value;
            }
        }
        public abstract PayloadType PayloadType { get; }
    }
}

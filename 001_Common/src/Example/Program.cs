/*
 * Opens the shared queue, creating it when missing, and sets the binary formatter on it, then
 * sends count rounds of a new bid, offer and trade, calling Initialize on each just before it is
 * sent.
 */
using System;
using System.Messaging;

namespace Cybelio.Messaging.Common
{
    // Sends the given number (10,000 by default) of random bids, offers and trades to the servers' queue.
    public static class Example
    {
        public static void Main( string[] args )
        {
            // int.Parse throws on a non-numeric argument; "3334" sends 3334 of each kind, 10,002
            // in all.
            int count = args.Length > 0 ? int.Parse( args[0] ) : 10000;
            string queueName = Constants.QueueName;
            MessageQueue queue = MessageQueue.Exists( queueName ) ? new MessageQueue( queueName ) : MessageQueue.Create( queueName );
            queue.Formatter = new BinaryMessageFormatter();
            for ( int i = 0; i < count; i++ )
            {
                foreach ( PayloadBase payload in new PayloadBase[] { new PayloadBid(), new PayloadOffer(), new PayloadTrade() } )
                {
                    payload.Initialize();
                    queue.Send( payload );
                }
            }
            Console.WriteLine( "Sent {0} payloads of each kind to {1}", count, queueName );
        }
    }
}

/*
 * Checks that the second server's form stores each payload in the database and goes on after
 * errors. It sends a System.Version, a bid, a second bid with the same Id, an offer and a trade,
 * then waits for the trade's row, since the trade goes last. Each payload must then be found once
 * with every field matching, and the form's text must name the duplicate-key error and the refused
 * type.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Messaging;
using System.Threading;
using System.Windows.Forms;
using Cybelio.Messaging.Common;
using Xunit;

namespace Cybelio.Messaging.Server2.Tests
{
    public class ServerMainFormTests
    {
        [Fact]
        public void StoresEachPayloadAndGoesOnAfterADatabaseError()
        {
            var bid = new PayloadBid();
            var repeatedBid = new PayloadBid();
            var offer = new PayloadOffer();
            var trade = new PayloadTrade();
            PayloadBase[] payloads = { bid, repeatedBid, offer, trade };
            foreach ( PayloadBase payload in payloads )
            {
                payload.Initialize();
            }
            // The shared Id makes the second BID insert fail on its unique key; the offer and
            // trade after it must still be stored.
            repeatedBid.Id = bid.Id;
            var form = new ServerMainForm();
            new Thread( () => Application.Run( form ) ).Start();

            string queueName = Constants.QueueName;
            MessageQueue queue = MessageQueue.Exists( queueName ) ? new MessageQueue( queueName ) : MessageQueue.Create( queueName );
            queue.Formatter = new BinaryMessageFormatter();
            queue.Send( new Version( 1, 0 ) );
            foreach ( PayloadBase payload in payloads )
            {
                queue.Send( payload );
            }
            // Up to 600 tries, 100 ms apart; the form's handle must also exist, since Invoke below
            // needs one.
            for ( int i = 0; i < 600 && ( Count( "TRADE", "Id", trade.Id ) == 0 || !form.IsHandleCreated ); i++ )
            {
                Thread.Sleep( 100 );
            }
            string text = (string)form.Invoke( new Func<string>( () => form.Controls[0].Text ) );
            form.Invoke( new Action( form.Close ) );

            // A count of exactly 1 also shows the repeated bid added no second row.
            Assert.Equal( 1, Count( "BID", "Id", bid.Id, "TimeStamp", bid.TimeStamp, "BidderId", bid.BidderId, "InstrumentId", bid.InstrumentId,
                "BidConditionsId", bid.BidConditionsId, "Value", bid.Value, "Volume", bid.Volume ) );
            Assert.Equal( 1, Count( "OFFER", "Id", offer.Id, "TimeStamp", offer.TimeStamp, "SellerId", offer.SellerId, "SaleConditionsId", offer.SalesConditionsId,
                "InstrumentId", offer.InstrumentId, "Value", offer.Value, "Volume", offer.Volume ) );
            Assert.Equal( 1, Count( "TRADE", "Id", trade.Id, "TimeStamp", trade.TimeStamp, "SellerId", trade.SellerId, "BuyerId", trade.BuyerId,
                "TradeAgreementId", trade.TradeAgreementId, "InstrumentId", trade.InstrumentId, "Value", trade.Value, "Volume", trade.Volume ) );
            Assert.Contains( "SQLite Error 19: 'UNIQUE constraint failed: BID.Id'.", text );
            Assert.Contains( "System.Version is not a payload", text );
        }

        static int Count( string table, params object[] columnsAndValues )
        {
            using ( var connection = new SqlConnection( ConfigurationManager.ConnectionStrings["CybelioMessagingData"].ConnectionString ) )
            using ( SqlCommand command = connection.CreateCommand() )
            {
                connection.Open();
                command.CommandText = "SELECT COUNT(*) FROM " + table + " WHERE 1=1";
                for ( int i = 0; i < columnsAndValues.Length; i += 2 )
                {
                    command.CommandText += " AND " + columnsAndValues[i] + "=@p" + i;
                    command.Parameters.AddWithValue( "@p" + i, columnsAndValues[i + 1] );
                }
                return Convert.ToInt32( command.ExecuteScalar() );
            }
        }
    }
}

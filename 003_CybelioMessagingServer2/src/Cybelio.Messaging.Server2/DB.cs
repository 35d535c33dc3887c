/*
 * Persists the three payload kinds the server receives, each as one row in the TRADE, BID or OFFER
 * table. Each nested class pairs a parameterized INSERT text with a static Insert method. That
 * method creates a command on a connection the caller has already opened, binds every payload
 * field to a named parameter and runs the statement once. The caller owns the connection: these
 * methods neither open nor close it and set no transaction on the command. Any database error from
 * the insert propagates to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Cybelio.Messaging.Server2
{
    using Cybelio.Messaging.Common;

    namespace DB
    {
        public class Trade
        {
            public const string INSERT_STATEMENT = 
                "INSERT INTO TRADE(Id,TimeStamp,SellerId,BuyerId,TradeAgreementId,InstrumentId,Value,Volume)" + 
                " VALUES(@id,@timeStamp,@sellerId,@buyerId,@tradeAgreementId,@instrumentId,@value,@volume)";

            /// <summary>
            /// Requires an open connection. The command is built, run and disposed within the call,
            /// so nothing is kept between calls.
            /// </summary>
            public static void Insert(SqlConnection connection, PayloadTrade trade)
            {
                using ( SqlCommand insertCommand = connection.CreateCommand() )
                {
                    insertCommand.CommandText = INSERT_STATEMENT;
                    // Each Add creates a typed parameter. Guid fields go as UniqueIdentifier, the
                    // timestamp as DateTime, and Value and Volume as Float, SQL Server's 8-byte
                    // floating type.
                    insertCommand.Parameters.Add( "@id", System.Data.SqlDbType.UniqueIdentifier ).Value = trade.Id;
                    insertCommand.Parameters.Add( "@timeStamp", System.Data.SqlDbType.DateTime ).Value = trade.TimeStamp;
                    insertCommand.Parameters.Add( "@sellerId", System.Data.SqlDbType.UniqueIdentifier ).Value = trade.SellerId;
                    insertCommand.Parameters.Add( "@buyerId", System.Data.SqlDbType.UniqueIdentifier ).Value = trade.BuyerId;
                    insertCommand.Parameters.Add( "@tradeAgreementId", System.Data.SqlDbType.UniqueIdentifier ).Value = trade.TradeAgreementId;
                    insertCommand.Parameters.Add( "@instrumentId", System.Data.SqlDbType.UniqueIdentifier ).Value = trade.InstrumentId;
                    insertCommand.Parameters.Add( "@value", System.Data.SqlDbType.Float ).Value = trade.Value;
                    insertCommand.Parameters.Add( "@volume", System.Data.SqlDbType.Float ).Value = trade.Volume;
                    // ExecuteNonQuery returns the affected row count, which is discarded here;
                    // exceptions reach the caller.
                    insertCommand.ExecuteNonQuery( );
                }
            }
        };

        /// <summary>
        /// Writes one PayloadBid as one BID row, using the same command pattern as Trade.Insert
        /// with the bidder and bid-conditions identifiers in place of seller, buyer and agreement.
        /// </summary>
        public class Bid
        {
            public const string INSERT_STATEMENT =
                "INSERT INTO BID(Id,TimeStamp,BidderId,InstrumentId,BidConditionsId,Value,Volume)" +
                " VALUES(@id,@timeStamp,@bidderId,@instrumentId,@bidConditionsId,@value,@volume)";

            public static void Insert(SqlConnection connection, PayloadBid bid)
            {
                using ( SqlCommand insertCommand = connection.CreateCommand() )
                {
                    insertCommand.CommandText = INSERT_STATEMENT;
                    insertCommand.Parameters.Add( "@id", System.Data.SqlDbType.UniqueIdentifier ).Value = bid.Id;
                    insertCommand.Parameters.Add( "@timeStamp", System.Data.SqlDbType.DateTime ).Value = bid.TimeStamp;
                    insertCommand.Parameters.Add( "@bidderId", System.Data.SqlDbType.UniqueIdentifier ).Value = bid.BidderId;
                    insertCommand.Parameters.Add( "@instrumentId", System.Data.SqlDbType.UniqueIdentifier ).Value = bid.InstrumentId;
                    insertCommand.Parameters.Add( "@bidConditionsId", System.Data.SqlDbType.UniqueIdentifier ).Value = bid.BidConditionsId;
                    insertCommand.Parameters.Add( "@value", System.Data.SqlDbType.Float ).Value = bid.Value;
                    insertCommand.Parameters.Add( "@volume", System.Data.SqlDbType.Float ).Value = bid.Volume;
                    insertCommand.ExecuteNonQuery( );
                }
            }
        };

        /// <summary>
        /// Writes one PayloadOffer as one OFFER row, using the same command pattern as the other
        /// two classes.
        /// </summary>
        public class Offer
        {
            public const string INSERT_STATEMENT =
                "INSERT INTO OFFER(Id,TimeStamp,SellerId,SaleConditionsId,InstrumentId,Value,Volume)" +
                " VALUES(@id,@timeStamp,@sellerId,@saleConditionsId,@instrumentId,@value,@volume)";

            public static void Insert(SqlConnection connection, PayloadOffer offer)
            {
                using ( SqlCommand insertCommand = connection.CreateCommand() )
                {
                    insertCommand.CommandText = INSERT_STATEMENT;
                    insertCommand.Parameters.Add( "@id", System.Data.SqlDbType.UniqueIdentifier ).Value = offer.Id;
                    insertCommand.Parameters.Add( "@timeStamp", System.Data.SqlDbType.DateTime ).Value = offer.TimeStamp;
                    insertCommand.Parameters.Add( "@sellerId", System.Data.SqlDbType.UniqueIdentifier ).Value = offer.SellerId;
                    insertCommand.Parameters.Add( "@instrumentId", System.Data.SqlDbType.UniqueIdentifier ).Value = offer.InstrumentId;
                    // Parameters are bound by name, so adding @instrumentId before
                    // @saleConditionsId is harmless even though the column list names
                    // SaleConditionsId first. The payload property SalesConditionsId feeds the
                    // parameter spelled @saleConditionsId.
                    insertCommand.Parameters.Add( "@saleConditionsId", System.Data.SqlDbType.UniqueIdentifier ).Value = offer.SalesConditionsId;
                    insertCommand.Parameters.Add( "@value", System.Data.SqlDbType.Float ).Value = offer.Value;
                    insertCommand.Parameters.Add( "@volume", System.Data.SqlDbType.Float ).Value = offer.Volume;
                    insertCommand.ExecuteNonQuery( );
                }
            }
        };

    };
};

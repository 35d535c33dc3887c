/*
 * Runs a window that drains a message queue and stores each received bid, offer or trade through
 * the DB insert methods on one SQL connection. The constructor opens that connection from the
 * CybelioMessagingData connection string, then opens or creates the queue and starts one
 * asynchronous receive. OnReceiveCompleted handles each message and starts the next receive,
 * forming a loop that lasts while isRunning is true. Progress and errors go to the text box
 * through LogMessage, which moves the write onto the UI thread. Closing the form clears isRunning,
 * which stops the loop and silences error logging, and disposes the connection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Messaging;
using System.Configuration;
using System.Data.SqlClient;
using System.Runtime.Serialization.Formatters.Binary;

using Cybelio.Messaging.Common;
using Cybelio.Messaging.Server2.DB;

namespace Cybelio.Messaging.Server2
{
    public class ServerMainForm : Form
    {
        /// <summary>
        /// State shared between the UI thread and the receive callbacks. isRunning gates re-arming
        /// and logging, receivedCounter and firstMessageReceived drive progress reports, and every
        /// insert uses sqlConnection.
        /// </summary>
        MessageQueue messageQueue;
        bool isRunning = false;
        long receivedCounter = 0;
        SqlConnection sqlConnection = null;
        DateTime firstMessageReceived;
        private System.ComponentModel.IContainer components = null;

        public ServerMainForm()
        {   
            InitializeComponent();
            isRunning = true;
            // The connection is opened before the first BeginReceive because the handler inserts
            // through sqlConnection. isRunning is already true, so the first callback re-arms the
            // receive.
            InitializeDatabaseConnection();
            InitializeQueue();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Once this is false, a callback that completes later neither starts another receive
            // nor logs its errors.
            isRunning = false;
            sqlConnection.Dispose();
            sqlConnection = null;
        }

        void InitializeDatabaseConnection()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["CybelioMessagingData"].ConnectionString;
            sqlConnection = new SqlConnection( connectionString );
            sqlConnection.Open( );
        }

        void InitializeQueue()
        {
            receivedCounter = 0;
            string queueName = Constants.QueueName;

            // MessageQueue.Create throws if the path already exists, hence the check. A queue
            // created here is non-transactional.
            if ( !MessageQueue.Exists(queueName ) )
            {
                messageQueue = MessageQueue.Create( queueName );
            }
            else
            {
                messageQueue = new MessageQueue(queueName);
            }
            messageQueue.Formatter = new BinaryMessageFormatter();
            messageQueue.ReceiveCompleted += OnReceiveCompleted;
            messageQueue.BeginReceive();
        }

        delegate void LogMessageDelegate( String text );

        void LogMessage(String text)
        {
            // Receive callbacks run off the UI thread, so the call is re-dispatched through
            // Invoke. Invoke blocks the calling thread until the text has been appended on the UI
            // thread.
            if ( this.InvokeRequired )
            {
                LogMessageDelegate d = LogMessage;
                this.Invoke( d, new object[] { text } );
            }
            else
            {
                messageTextBox.AppendText( text + Environment.NewLine );
            }
        }

        void OnReceiveCompleted( Object source, ReceiveCompletedEventArgs asyncResult )
        {
            try
            {
                MessageQueue mq = (MessageQueue)source;
                if ( mq != null )
                {
                    try
                    {
                        System.Messaging.Message msg = null;
                        try
                        {
                            // If EndReceive throws, the error is logged and msg stays null. The
                            // finally block below still starts the next receive.
                            msg = mq.EndReceive( asyncResult.AsyncResult );
                        }
                        catch ( Exception e )
                        {
                            LogMessage( e.Message );
                        }

                        if ( msg != null )
                        {
                            // Read through PayloadBinder, which refuses a body of any other type before building it.
                            PayloadBase message = new BinaryFormatter { Binder = new PayloadBinder() }.Deserialize( msg.BodyStream ) as PayloadBase;
                            if ( message != null )
                            {
                                // The clock starts at the first accepted payload, and a report is
                                // logged every 10000 messages. So the 20000th message logs the
                                // time elapsed since message 1, not since startup.
                                if ( receivedCounter == 0 )
                                {
                                    firstMessageReceived = DateTime.Now;
                                }
                                ++receivedCounter;
                                if ( ( receivedCounter % 10000 ) == 0 )
                                {
                                    TimeSpan t = DateTime.Now - firstMessageReceived;
                                    var text = String.Format( "Received {0} messages in {1}", receivedCounter, t );
                                    LogMessage( text );

                                }
                                try
                                {
                                    // The PayloadType tag picks the cast. A tag that disagrees
                                    // with the runtime type throws InvalidCastException, which is
                                    // caught below. Any tag not listed is dropped with no row and
                                    // no log entry.
                                    switch ( message.PayloadType )
                                    {
                                        case PayloadType.Bid:
                                            {
                                                PayloadBid bid = (PayloadBid)message;
                                                DB.Bid.Insert( sqlConnection, bid );
                                            }
                                            break;
                                        case PayloadType.Offer:
                                            {
                                                PayloadOffer offer = (PayloadOffer)message;
                                                DB.Offer.Insert( sqlConnection, offer );
                                            }
                                            break;
                                        case PayloadType.Trade:
                                            {
                                                PayloadTrade trade = (PayloadTrade)message;
                                                DB.Trade.Insert( sqlConnection, trade );
                                            }
                                            break;
                                    }
                                }
                                catch ( Exception e )
                                {
                                    // Errors from the cast or insert are logged only while
                                    // running, so failures during shutdown stay silent. The loop
                                    // continues either way.
                                    if ( isRunning )
                                    {
                                        LogMessage( e.Message );
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Re-arming in finally keeps the loop alive after any failure above;
                        // without it only one message would ever be received.
                        if ( isRunning )
                        {
                            mq.BeginReceive( );
                        }
                    }
                }
            }
            catch ( Exception e )
            {
                // Catches failures outside the inner block, including a BeginReceive that throws
                // in the finally. In that case the loop ends, because no further receive is
                // pending.
                if ( isRunning )
                {
                    LogMessage( e.Message );
                }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.messageTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // messageTextBox
            // 
            this.messageTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.messageTextBox.Location = new System.Drawing.Point(0, 0);
            this.messageTextBox.MaxLength = 327670;
            this.messageTextBox.Multiline = true;
            this.messageTextBox.Name = "messageTextBox";
            this.messageTextBox.Size = new System.Drawing.Size(1093, 565);
            this.messageTextBox.TabIndex = 1;
            this.messageTextBox.WordWrap = false;
            // 
            // ServerMainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1093, 565);
            this.Controls.Add(this.messageTextBox);
            this.Name = "ServerMainForm";
            this.Text = "Cybelio Messaging Server";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Only LogMessage writes to this box, and only on the UI thread.
        /// </summary>
        private global::System.Windows.Forms.TextBox messageTextBox;
        #endregion
    }
}

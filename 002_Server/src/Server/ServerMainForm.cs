/*
 * A Windows Forms window that opens or creates a message queue and reads its messages
 * asynchronously, showing progress in a text box. The constructor builds the text box, then sets
 * up the queue with a binary formatter, attaches the completion handler and starts the first
 * receive. Each completion ends that receive, deserializes the body, counts it and logs every
 * ten-thousandth message. It then starts the next receive, so one receive is pending at a time
 * while isRunning is true. Any thread can log, because LogMessage moves the text onto the UI
 * thread.
 */
using System;
using Cybelio.Messaging.Common;
using System.ComponentModel;
using System.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace Cybelio.Messaging.Server
{
    public class ServerMainForm : Form
    {
        private IContainer components = null;
        private MessageQueue messageQueue;
        /// <summary>
        /// Checked in the handler's finally block to decide whether to start the next receive; it
        /// is set to true once the queue is ready.
        /// </summary>
        private bool isRunning = false;
        /// <summary>
        /// Counts bodies that deserialized to a PayloadBase; it is reset whenever the queue is
        /// initialized.
        /// </summary>
        private int receivedCounter = 0;
        private TextBox messageTextBox;

        public ServerMainForm()
        {
            // The text box must exist before InitializeQueue, because the first receive can
            // complete and log before the constructor returns.
            InitializeComponent();
            InitializeQueue();
        }

        private void InitializeQueue()
        {
            receivedCounter = 0;
            string queueName = Constants.QueueName;
            // Reuses an existing queue of this name and creates one only when none exists.
            if (!MessageQueue.Exists(queueName))
            {
                messageQueue= MessageQueue.Create(queueName);
            }
            else
            {
                messageQueue = new MessageQueue(queueName);
            }
            isRunning = true;

            messageQueue.Formatter = new BinaryMessageFormatter();
            // The handler is attached before BeginReceive, so the first completion is not missed.
            messageQueue.ReceiveCompleted += OnReceiveCompleted;            
            messageQueue.BeginReceive();

        }
        delegate void LogMessageDelegate ( string text );
        void LogMessage(string text)
        {
            // ReceiveCompleted runs off the UI thread, so Invoke calls this method again on the UI
            // thread, where the else branch appends the text; Invoke waits until that is done.
            if ( this.InvokeRequired )
            {
                Invoke ( new LogMessageDelegate ( LogMessage ), text );
            }
            else
            {
                messageTextBox.AppendText ( text + Environment.NewLine );        
            }
        }

        void OnReceiveCompleted ( object source, ReceiveCompletedEventArgs asyncResult )
        {
            try
            {
                MessageQueue mq = (MessageQueue)source;                
                if ( mq!= null )
                {
                    try
                    {
                        System.Messaging.Message message;                        
                        try
                        {
                            // The thread that calls EndReceive can be unexpectedly terminated if
                            // MessageQueue.Close has been called before EndReceive is (or is in the
                            // process of) being called.
                            //
                            // See the documentation for MessageQueue.BeginReceive: "Message queue threads are 
                            // not stopped gracefully when the associated MessageQueue object is closed or disposed. 
                            // Therefore, in the event handler, do not access any objects that the thread might need. 
                            // Instead, check the state of queue components and catch any exceptions that may result 
                            // during the Close or Dispose call."

                            message = mq.EndReceive ( asyncResult.AsyncResult );
                        }
                        catch ( Exception exception )
                        {
                            LogMessage ( exception.Message );
                            // A failed EndReceive is logged and treated as no message, so the
                            // finally block still restarts the receive.
                            message = null;
                        }

                        if ( message != null )
                        {
                            // Read through PayloadBinder, which refuses a body of any other type before building it.
                            PayloadBase payload = new BinaryFormatter { Binder = new PayloadBinder() }.Deserialize( message.BodyStream ) as PayloadBase;
                            // The as cast gives null for a body of any other type, and such a body
                            // is not counted.
                            if ( payload != null )
                            {
                                receivedCounter++;
                                // For example, messages 10000 and 20000 each log one line, while
                                // messages 1 to 9999 log nothing.
                                if ( receivedCounter % 10000 == 0 )
                                {
                                    string logRecord = String.Format ( "Received {0} messages", receivedCounter );
                                    LogMessage ( logRecord );
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Restart the asynchronous receive operation
                        if ( isRunning )
                        {
                            // Because this runs in finally, a deserialization exception still
                            // restarts the receive before the outer catch logs it.
                            mq.BeginReceive ();                        
                        }
                    }
                    
                }
            }
            catch ( Exception exception )
            {                
                // Logs failures from the cast, deserialization or BeginReceive; if BeginReceive
                // itself throws, no further receive is pending.
                LogMessage ( exception.Message );
            }
        }

        protected override void Dispose ( bool disposing )
        {
            if ( disposing && (components != null) )
            {
                components.Dispose ();
            }
            base.Dispose ( disposing );
        }

        /// <summary>
        /// Sets up one multiline, non-wrapping text box that fills the 680 by 326 client area.
        /// </summary>
        private void InitializeComponent()
        {
            messageTextBox = new System.Windows.Forms.TextBox ();
            SuspendLayout ();
            // 
            // messageTextBox
            // 
            messageTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            messageTextBox.Location = new System.Drawing.Point ( 0, 0 );
            messageTextBox.MaxLength = 327670;
            messageTextBox.Multiline = true;
            messageTextBox.Name = "messageTextBox";
            messageTextBox.Size = new System.Drawing.Size ( 680, 326 );
            messageTextBox.TabIndex = 0;
            messageTextBox.WordWrap = false;
            // 
            // ServerMainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF ( 6F, 13F );
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size ( 680, 326 );
            Controls.Add ( messageTextBox );
            Name = "ServerMainForm";
            Text = "Cybelio Messaging Server";
            ResumeLayout ( false );
            PerformLayout ();
        }
    }
}

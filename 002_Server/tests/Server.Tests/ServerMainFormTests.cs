/*
 * Checks that the first server's form counts the example's payloads after two bad messages: bytes
 * the binary formatter can't parse, then a System.Version that PayloadBinder refuses. The form
 * runs its message loop on a thread of its own, and the text of its first control, read through
 * Invoke, must list both errors and then the count.
 */
using System;
using System.Messaging;
using System.Threading;
using System.Windows.Forms;
using Cybelio.Messaging.Common;
using RabbitMQ.Client;
using Constants = Cybelio.Messaging.Common.Constants;
using Xunit;

namespace Cybelio.Messaging.Server.Tests
{
    public class ServerMainFormTests
    {
        [Fact]
        public void CountsThePayloadsThatTheExampleSendsAndGoesOnAfterAReceiveError()
        {
            using ( IConnection connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection() )
            using ( IModel channel = connection.CreateModel() )
            {
                channel.QueueDeclare( Constants.QueueName, true, false, false, null );
                // Purging drops messages left from earlier runs, so only this run's are counted.
                channel.QueuePurge( Constants.QueueName );
                channel.BasicPublish( "", Constants.QueueName, null, new byte[] { 1, 2, 3 } );
            }
            var form = new ServerMainForm();
            new Thread( () => Application.Run( form ) ).Start();
            WaitFor( form, "End of Stream" );
            new MessageQueue( Constants.QueueName ) { Formatter = new BinaryMessageFormatter() }.Send( new Version( 1, 0 ) );

            Example.Main( new[] { "3334" } );

            string text = WaitFor( form, "Received 10000 messages" );
            form.Invoke( new Action( form.Close ) );
            Assert.Equal( "End of Stream encountered before parsing was completed." + Environment.NewLine
                + "System.Version is not a payload" + Environment.NewLine
                + "Received 10000 messages" + Environment.NewLine, text );
        }

        /// <summary>
        /// Tries 600 times, 100 ms apart, and returns the last text even without a match, so the
        /// assertion reports a timeout; Invoke waits for the handle, which it needs.
        /// </summary>
        static string WaitFor( ServerMainForm form, string expected )
        {
            string text = "";
            for ( int i = 0; i < 600 && !text.Contains( expected ); i++ )
            {
                Thread.Sleep( 100 );
                if ( form.IsHandleCreated )
                {
                    text = (string)form.Invoke( new Func<string>( () => form.Controls[0].Text ) );
                }
            }
            return text;
        }
    }
}

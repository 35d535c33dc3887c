// Stand-in for System.Messaging (MSMQ), which is Windows-only and whose Mono copy never raises
// ReceiveCompleted. Only the members that the servers, the example and the tests call; each queue
// path names a RabbitMQ queue on the broker at localhost.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace System.Messaging
{
    public delegate void ReceiveCompletedEventHandler( object sender, ReceiveCompletedEventArgs e );

    public class ReceiveCompletedEventArgs : EventArgs
    {
        internal ReceiveCompletedEventArgs( IAsyncResult asyncResult ) { AsyncResult = asyncResult; }
        public IAsyncResult AsyncResult { get; }
    }

    /// <summary>
    /// Only BodyStream is here, while System.Messaging's Message also offers Body, read through the
    /// queue's formatter.
    /// </summary>
    public class Message
    {
        public Stream BodyStream { get; set; }
    }

    /// <summary>
    /// Only Write is here, while the System.Messaging formatter can also read bodies back.
    /// </summary>
    public class BinaryMessageFormatter
    {
        readonly BinaryFormatter formatter = new BinaryFormatter();

        internal byte[] Write( object body )
        {
            var stream = new MemoryStream();
            formatter.Serialize( stream, body );
            return stream.ToArray();
        }
    }

    public class MessageQueue
    {
        static readonly ConnectionFactory factory = new ConnectionFactory { HostName = "localhost" };
        readonly IConnection connection = factory.CreateConnection();
        readonly IModel channel;
        readonly string path;

        public MessageQueue( string path )
        {
            this.path = path;
            channel = connection.CreateModel();
            // The client sends on a thread of its own: closing at exit sends what is still waiting there.
            AppDomain.CurrentDomain.ProcessExit += ( sender, e ) => connection.Close();
        }

        public BinaryMessageFormatter Formatter { get; set; }

        public event ReceiveCompletedEventHandler ReceiveCompleted;

        public static bool Exists( string path )
        {
            using ( IConnection connection = factory.CreateConnection() )
            using ( IModel channel = connection.CreateModel() )
            {
                try
                {
                    channel.QueueDeclarePassive( path );
                    return true;
                }
                catch ( OperationInterruptedException )
                {
                    return false;
                }
            }
        }

        public static MessageQueue Create( string path )
        {
            var queue = new MessageQueue( path );
            queue.channel.QueueDeclare( path, true, false, false, null );
            return queue;
        }

        public void Send( object obj )
        {
            channel.BasicPublish( "", path, null, Formatter.Write( obj ) );
        }

        // Waits on a worker thread for the next message, then raises ReceiveCompleted.
        public IAsyncResult BeginReceive()
        {
            Task<BasicGetResult> receive = Task.Run( () =>
            {
                BasicGetResult result;
                while ( ( result = channel.BasicGet( path, true ) ) == null )
                {
                    Thread.Sleep( 10 );
                }
                return result;
            } );
            receive.ContinueWith( task => ReceiveCompleted?.Invoke( this, new ReceiveCompletedEventArgs( task ) ) );
            return receive;
        }

        public Message EndReceive( IAsyncResult asyncResult )
        {
            BasicGetResult result = ( (Task<BasicGetResult>)asyncResult ).GetAwaiter().GetResult();
            return new Message { BodyStream = new MemoryStream( result.Body.ToArray() ) };
        }
    }
}

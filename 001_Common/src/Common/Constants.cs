/*
 * Joins the private-queue prefix and the default name into one queue path, giving
 * .\Private$\CybelioInputQueue.
 */
namespace Cybelio.Messaging.Common
{
    public class Constants
    {
        public const string DEFAULT_QUEUE_NAME = "CybelioInputQueue";   
        public const string QUEUENAME_PREFIX = @".\Private$\";
        public static string QueueName
        {
            get
            {
                return string.Format("{0}{1}", QUEUENAME_PREFIX, DEFAULT_QUEUE_NAME);
            }
        }
    }
}

using System;
using System.Runtime.Serialization;

namespace Cybelio.Messaging.Common
{
    // Lets the binary formatter build the payloads and the Guids they hold, and no other type: a message
    // body that names another type is refused before anything in it is built.
    public class PayloadBinder : SerializationBinder
    {
        static readonly Type[] payloadTypes = { typeof( PayloadBid ), typeof( PayloadOffer ), typeof( PayloadTrade ), typeof( Guid ) };

        public override Type BindToType( string assemblyName, string typeName )
        {
            foreach ( Type type in payloadTypes )
            {
                // Only the full type name is compared; the assembly name is ignored.
                if ( type.FullName == typeName )
                {
                    return type;
                }
            }
            // The servers' tests expect this text, as in "System.Version is not a payload".
            throw new SerializationException( typeName + " is not a payload" );
        }
    }
}

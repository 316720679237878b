/*
 * Pairs a decoded response with the call it answers, or with null for a server push.
 */
namespace com.torvinex.network
{
    class InboundMessage
    {
        public NetworkCall AssociatedCall;
        public NetworkResponse Message;

        public InboundMessage(NetworkResponse response)
        {
            Message = response;
        }
    }
}

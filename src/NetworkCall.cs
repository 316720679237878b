/*
 * Wraps one request: it holds the header, payload and listener, frames them into the bytes sent
 * over the socket, tracks the call's status and matches replies by tokenid. DalneTec calls
 * PrepareToSend when the call leaves the queue, IsExpectedResponse on each reply, ProcessResponse
 * to deliver the match, and ResetStatus before a resend.
 */
using System;

namespace com.torvinex.network
{
    public enum NetworkCallStatus
    {
        Queued,
        Sent,
        Received,
        Cancelled
    }

    internal class NetworkCall : INetworkCall
    {
        private byte[] payload;
        private proto.ClientServerMessageHeader header;
        private INetworkResponseListener responseListener;
        private DalneTec network;
        /// <summary>
        /// Id from DalneTec's counter, used only in generated token names.
        /// </summary>
        private int uid;

        public NetworkCallStatus Status { get; private set; }
        /// <summary>
        /// Set on each PrepareToSend, so a resent call gets a fresh deadline.
        /// </summary>
        public DateTime ExpiryTime { get; private set; }

        public NetworkCall(byte[] payload, proto.ClientServerMessageHeader header, INetworkResponseListener responseListener, DalneTec network, int uid)
        {
            this.payload = payload;
            this.header = header;       // header is subject to change
            this.responseListener = responseListener;
            this.network = network;
            this.uid = uid;
        }

        //
        // prepares the payload to be sent over the socket. an UTC timestamp is added, as well 
        // as a (potentially compressed) binary representation of the client header.
        //
        public byte[] PrepareToSend(int defaultTimeOutMs)
        {
            // The tokenid is fixed before the header is encoded, so the reply can be matched to
            // this call.
            EnsureTokenName();

            Status = NetworkCallStatus.Sent;

            // compute the expiration datetime for this call
            int timeout = (responseListener != null ? responseListener.TimeoutMilliseconds : defaultTimeOutMs);
            // A listener timeout of 0 or less, or no listener, uses defaultTimeOutMs; a listener
            // timeout of 3000 gives now plus 3 s.
            ExpiryTime = DateTime.UtcNow.AddMilliseconds(timeout > 0 ? timeout : defaultTimeOutMs);

            NetworkConfiguration config = this.network.Config;
			
			// first decide if supports-compression flag needs to be set
			header.supportsCompression = config.useCompression;

            // header is subject to change
            byte[] encodedClientHeader = config.headerExternalizer.GetBytes(header);

            // encode length of ClientMessageHeader
            byte[] encodedHeaderLength = NetworkUtils.intToByteArray(encodedClientHeader.Length);

            // encode full message length (encoded header length + encoded header + payload)
            int totalMessageLength = encodedHeaderLength.Length + encodedClientHeader.Length + payload.Length;
            // The total leaves out its own length field: with L-byte length fields, a 10-byte
            // header and a 5-byte payload, the total is L+15 and the buffer is 2L+15.
            byte[] encodedMessageLength = NetworkUtils.intToByteArray(totalMessageLength);

            // final data structure content: <totalMessageLength><encodedHeaderLength><encodedClientHeader><payload>
            byte[] finalPayload = new byte[encodedMessageLength.Length + totalMessageLength];

            int offset = 0;
            Buffer.BlockCopy(encodedMessageLength, 0, finalPayload, offset, encodedMessageLength.Length);
            offset += encodedMessageLength.Length;

            Buffer.BlockCopy(encodedHeaderLength, 0, finalPayload, offset, encodedHeaderLength.Length);
            offset += encodedHeaderLength.Length;

            Buffer.BlockCopy(encodedClientHeader, 0, finalPayload, offset, encodedClientHeader.Length);
            offset += encodedClientHeader.Length;

            Buffer.BlockCopy(payload, 0, finalPayload, offset, payload.Length);   

			return finalPayload;		
        }

        private void EnsureTokenName()
        {
            if (string.IsNullOrEmpty(header.tokenid))
            {
                string listenerType = (responseListener != null ? responseListener.GetType().FullName : "unknown");

                // Made from the listener type name, the uid and the current ticks; it is set once
                // and kept across resends.
                header.tokenid = listenerType + "-" + uid + "-" + DateTime.UtcNow.Ticks;
            }
        }

        public string GetTokenName()
        {
            EnsureTokenName();
            return header.tokenid;
        }

        public bool IsExpectedResponse(NetworkResponse response)
        {
            // Compares tokenid only, so any reply carrying this id matches, whatever its status.
            return header.tokenid == response.header.tokenid;
        }

        public void ProcessResponse(NetworkResponse response)
        {
            // A cancelled call or a null response leaves the status unchanged and does not call
            // the listener.
            if (Status != NetworkCallStatus.Cancelled && response != null)
            {
                Status = NetworkCallStatus.Received;
                if (responseListener != null) responseListener.OnNetworkResponse(response);
            }
        }

        public void ResetStatus()
        {
            Status = NetworkCallStatus.Queued;
        }

        public void Cancel() 
        {
            Status = NetworkCallStatus.Cancelled;

            // Unity's object test skips the removal once the network is destroyed; the status is
            // still set to Cancelled.
            if (this.network)
            {
                this.network.CancelCall(this);
            }
        }
    }
}

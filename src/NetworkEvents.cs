/*
 * Defines the connection states, the failure reasons passed to the fatal-error callback, and the
 * listener told when a connection comes up or ends.
 */
using UnityEngine;
using com.torvinex.network.proto;

namespace com.torvinex.network
{
    /////////////////////////////////////////////////
    public enum NetworkState
    {
        /// <summary>
        /// NetworkConnection reports these values. DalneTec also reports NotConnected while it has
        /// no connection.
        /// </summary>
        NotConnected,
        Connecting,
        Connected,
    }

    /////////////////////////////////////////////////
    public enum NetworkErrorType
    {
        /// <summary>
        /// Remains the reason when no attempt recorded a timeout, a decode failure or connection
        /// error text.
        /// </summary>
        UNKNOWN,
        DISCONNECT,
        TIMEOUT,
        DECODE
    }

    /////////////////////////////////////////////////
    public delegate void NetworkFatalError(NetworkErrorType errorType);

	/////////////////////////////////////////////////
	public interface NetworkListener
	{
		void OnNetworkConnected();
		void OnNetworkDisconnected();
	}
}

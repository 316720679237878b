/*
 * Declares the public contracts of the network layer: the network itself, a handle for a queued
 * call, the per-call response listener, a logger and a read-only view of connection state.
 */
using System;

namespace com.torvinex.network
{
    /////////////////////////////////////////////////
    public interface ConnectionInfo
    {
        DateTime LastSendTime { get; }
        DateTime LastReceiveTime { get; }
        NetworkState State { get; }
    }

    /////////////////////////////////////////////////
    public interface INetwork
    {
        void Connect();
        void Disconnect();
        
        void Pause();
        void Resume();

        void Dispose();

        /// <summary>
        /// Returns a handle at once; the call is only queued at this point.
        /// </summary>
        INetworkCall Send(proto.ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener);

        bool FlushCallsBlocking(float secondsGiven, bool processResponses = false);

        int NumberOfRequestsInQueue { get; }

        NetworkFatalError OnFatalError { set; }
        Action<byte[]> OnSend { set; }

		NetworkListener NetworkListener { set; }
        ConnectionInfo ConnectionInfo { get; }
        event Action<NetworkResponse> OnPushMessageReceived;
    }

    /////////////////////////////////////////////////
    public interface INetworkCall
    {
        NetworkCallStatus Status { get; }
        /// <summary>
        /// After Cancel, a call that is still queued is not sent, and a late reply is ignored.
        /// </summary>
        void Cancel();
    }

    /////////////////////////////////////////////////
    public interface INetworkResponseListener 
	{
        void OnNetworkResponse(NetworkResponse response);
        /// <summary>
        /// Per-call reply timeout in ms; NetworkCall falls back to the default when this is 0 or
        /// less.
        /// </summary>
        int TimeoutMilliseconds { get; }
    }

    /////////////////////////////////////////////////
    public interface INetworkLoggable
    {
        void LogNetwork(string message);
        void LogNetworkError(string message);
    }
}

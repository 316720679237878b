/*
 * Runs one server connection inside a persistent Unity object and moves request and response
 * messages over it. Callers queue calls with Send. The ConnectionTask coroutine, started by
 * Connect, opens the link, sends queued calls one at a time, decodes each received frame and hands
 * it either to the call it answers or to push handlers, and reconnects up to the configured retry
 * count. The outbound list, currentCall and inbound list are shared by that coroutine and by
 * FlushCallsBlocking, CloseForRetry and Disconnect; on each reconnect the in-flight call goes back
 * to the front of the queue, so order holds. When the retries run out it raises OnFatalError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace com.torvinex.network
{
    //
    // Connects, receives and sends events to/from the server.
    // It also ensures messages are sent in order, retries, etc..
    //
    public class DalneTec : MonoBehaviour, INetwork
    {
        /// <summary>
        /// Calls waiting to be sent, in send order; index 0 goes next, and a call being retried is
        /// put back there.
        /// </summary>
        private List<NetworkCall> outbound = new List<NetworkCall>();
        /// <summary>
        /// Decoded responses waiting to be handed out; ProcessInboundMessages runs them after the
        /// receive step, so listeners do not run inside the socket handling.
        /// </summary>
        private List<InboundMessage> inbound = new List<InboundMessage>();

        /// <summary>
        /// Time of the last send or connection attempt; the keep-alive check measures idle time
        /// from it.
        /// </summary>
        private DateTime lastSendUtcTime = DateTime.MinValue;

        public event Action<NetworkResponse> OnPushMessageReceived;
        internal NetworkConnection connection;

        /// <summary>
        /// The one call that was sent and still awaits its reply; while it is set HandleSendingTask
        /// sends nothing else, so only one request is outstanding at a time.
        /// </summary>
        private NetworkCall currentCall;

        private bool m_Paused;
        /// <summary>
        /// Error text copied from the connection in Close; a non-empty value makes the loop report
        /// DISCONNECT, and only Disconnect clears it.
        /// </summary>
        private string errorMessage = null;

        /// <summary>
        /// Static, so ids are shared by all instances and only ever incremented; each Send and each
        /// ping takes the next value.
        /// </summary>
        private static int incrementalID = 0;

        private NetworkFatalError m_OnFatalError;
        private Action<byte[]> m_OnSend;

        private NetworkConfiguration m_Config;
        private NetworkListener m_NetworkListener;
        /// <summary>
        /// Makes OnNetworkConnected fire once per Connect; only Connect resets it, so reconnects
        /// after a drop do not raise the event again.
        /// </summary>
        private bool sentConnectedEvent = false;

        // creates a unity object and attaches to it
        public static DalneTec Create(NetworkConfiguration config)
        {
            // AddComponent runs Awake before Config is assigned, so Awake must not read Config.
            GameObject gameObject = new GameObject("Network");
            DalneTec network = gameObject.AddComponent<DalneTec>();
            network.Config = config;
            return network;
        }

        private void Awake()
        {
            // Keeps the network object alive across scene loads.
            DontDestroyOnLoad(gameObject);
        }

        public bool Paused
        {
            get { return m_Paused; }
            protected set { m_Paused = value; }
        }

        public NetworkFatalError OnFatalError
        {
            protected get { return m_OnFatalError; }
            set { m_OnFatalError = value; }
        }

        public Action<byte[]> OnSend
        {
            protected get { return m_OnSend; }
            set { m_OnSend = value; }
        }

        public NetworkConfiguration Config
        {
            get { return m_Config; }
            protected set { m_Config = value; }
        }

        /// <summary>
        /// Does nothing while a connection object exists. StopAllCoroutines ends any earlier loop
        /// still waiting between retries, so only one ConnectionTask runs.
        /// </summary>
        public void Connect()
        {
            if (Config == null)
            {
                throw new Exception("Attempted to start connection with null NetworkConfiguration");
            }
            if (State == NetworkState.NotConnected)
            {
                sentConnectedEvent = false;
                StopAllCoroutines();
                StartCoroutine(ConnectionTask());
            }
        }

        /// <summary>
        /// Only queues the call, even when not connected; the connection loop or FlushCallsBlocking
        /// sends it later, in the order added, and it can be cancelled while still queued.
        /// </summary>
        public INetworkCall Send(proto.ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener)
        {
            incrementalID++;
            NetworkCall call = new NetworkCall(payload, header, messageListener, this, incrementalID);
            outbound.Add(call);

            return call;
        }

        /// <summary>
        /// Removes only a call that is still queued; an in-flight call stays as currentCall, where
        /// its Cancelled status makes ProcessResponse ignore the reply and CloseForRetry drop it.
        /// </summary>
        internal void CancelCall(NetworkCall call)
        {
            if (call != null && outbound.Remove(call))
            {
                Log("--- Cancelled: " + call.GetTokenName());
            }
        }

        /// <summary>
        /// Stopping the coroutines first ends the retry loop, so no fatal error follows; queued and
        /// in-flight calls are dropped without their listeners being called, and the listener is
        /// told directly.
        /// </summary>
        public void Disconnect()
        {
            StopAllCoroutines();
            
            Close();

            errorMessage = null;
            currentCall = null;

            outbound.Clear();
            inbound.Clear();

            lastSendUtcTime = DateTime.MinValue;
            if(NetworkListener != null) NetworkListener.OnNetworkDisconnected();
        }

        public void Dispose() 
        {
            // Unity's object test is false once the object is destroyed, so a second Dispose does
            // nothing.
            if (this)
            {
                Destroy(this.gameObject);
            }
        }

        /// <summary>
        /// Closes the socket when the object goes away, including through Dispose.
        /// </summary>
        protected void OnDestroy()
        {
            Close();
        }

        /// <summary>
        /// The loop only waits while paused, and the time since last activity keeps growing, so a
        /// long pause can trip a connection or response timeout on resume.
        /// </summary>
        public void Pause()
        {
            Paused = true;
        }

        public void Resume()
        {
            Paused = false;
        }

        /// <summary>
        /// Keeps the connection's error text so the loop can report DISCONNECT instead of the last
        /// local error. It is read before the close, so an error that the close itself causes
        /// does not count.
        /// </summary>
        private void Close()
        {
            if (connection != null)
            {
                if (!string.IsNullOrEmpty(connection.ErrorMessage))  errorMessage = connection.ErrorMessage;
                connection.Close();
                connection = null;
            }
        }

        /// <summary>
        /// Counts the in-flight call as well: two queued calls plus one awaiting a reply gives 3.
        /// </summary>
        public int NumberOfRequestsInQueue
        {
            get
            {
                int current = currentCall != null ? 1 : 0;
                return outbound.Count + current;
            }
        }

        /// <summary>
        /// Each pass of the outer loop is one connection attempt. The inner loop polls once per
        /// frame until State reads NotConnected, which happens after CloseForRetry drops the
        /// connection object or the link drops by itself.
        /// </summary>
        private IEnumerator ConnectionTask()
        {
            // Keeps the latest local failure reason across attempts; this is the value passed to
            // OnFatalError.
            NetworkErrorType error = NetworkErrorType.UNKNOWN;
            // With retryCount 3 there are up to four attempts, but an attempt that delivers any
            // message resets the counter, so only consecutive failed attempts use it up. Resetting
            // the send time on each attempt keeps a ping from being queued as soon as the link
            // comes up.
            for (int retryCount = 0; retryCount <= Config.retryCount; retryCount++)
            {
                // reset the last send time to now
                BumpLastSendTime();

                // setup the connection
                InitConnection();

                while (State != NetworkState.NotConnected)
                {
                    while (Paused) yield return null;

                    DateTime now = DateTime.UtcNow;
                    // Milliseconds since the connection last showed activity; both timeout checks
                    // below use it.
                    double diffmsec = (now - connection.LastActivityUtcTime).TotalMilliseconds;

                    // With timeTravelTolerance 500, a clock jump back that gives diffmsec -800
                    // yields -300 and restarts the attempt, while a -200 jump is tolerated.
                    if (diffmsec + Config.timeTravelTolerance < 0.0)
                    {
                        Log("!!! Time gone backward! " + diffmsec + "ms. Restarting to avoid confusion.");
                        CloseForRetry();
                    }
                    else if (connection.State != NetworkState.Connected && diffmsec > Config.connectionTimeout)
                    {
                        // Applies only before Connected; for example, connectionTimeout 5000 with
                        // the link still Connecting after 5001 ms.
                        Log("!!! Waited too long (" + diffmsec + "ms) for connection to be established.");

                        error = NetworkErrorType.TIMEOUT;
                        CloseForRetry();
                    }
                    else if (currentCall != null && (currentCall.ExpiryTime < now || diffmsec > Config.responseTimeout))
                    {
                        // The call times out at its own ExpiryTime or when the link is silent for
                        // longer than responseTimeout, whichever comes first.
                        Log("!!! Waited too long (" + diffmsec + "ms) for response.");

                        error = NetworkErrorType.TIMEOUT;
                        CloseForRetry();
                    }
                    else if (connection.State == NetworkState.Connected)
                    {
                        if (!sentConnectedEvent)
                        {
                            sentConnectedEvent = true;
                            if(NetworkListener != null) NetworkListener.OnNetworkConnected();
                        }
                        if (Config.keepAliveTimer > 0 && currentCall == null && outbound.Count == 0 && (DateTime.UtcNow - lastSendUtcTime).TotalMilliseconds > Config.keepAliveTimer)
                        {
                            // A ping goes out only when nothing is queued or in flight and nothing
                            // has been sent for more than keepAliveTimer ms; a value of 0 turns
                            // pings off.
                            outbound.Add(CreatePingCall());
                        }

                        HandleSendingTask();

                        // Reads at most one received frame per Unity frame.
                        if (TryHandleReceivingTask())
                        {
                            if (ProcessInboundMessages())
                            {
                                // Any delivered message shows the link works, so the count
                                // restarts. After a later drop the for loop raises it to 1, so
                                // that reconnect happens without the wait, just like after a first
                                // failure.
                                retryCount = 0;
                            }
                        }
                        else
                        {
                            // A frame that cannot be decoded ends the attempt.
                            error = NetworkErrorType.DECODE;
                            CloseForRetry();
                        }
                    }

                    yield return null;
                }

                // A link that dropped by itself is closed here too, so its error text is read and
                // its in-flight call is resent first.
                CloseForRetry();

                if (string.IsNullOrEmpty(errorMessage))
                {
                    Log("Disconnected: " + error);
                }
                else
                {
                    Log("Disconnected: " + errorMessage);
                    // Error text from the connection takes precedence over the local reason.
                    error = NetworkErrorType.DISCONNECT;
                }

                // There is no wait after the first failed attempt, or after an attempt that
                // received messages; retryWaitTime is in ms, so 2500 waits 2.5 s.
                if (retryCount > 0)
                {
                    yield return new WaitForSeconds(Config.retryWaitTime / 1000f);
                }

                // Waits out a pause before reconnecting.
                while (Paused)
                {
                    yield return null;
                }
            }

            // Reached only when every attempt has failed; queued calls, including the requeued
            // in-flight one, stay in outbound, so a later Connect sends them.
            if(NetworkListener != null) NetworkListener.OnNetworkDisconnected();
            if (OnFatalError != null) OnFatalError(error);
        }

        /// <summary>
        /// Closes any previous connection first, so its error text is captured; a redirect has
        /// already written the new host and port to Config by the time this runs.
        /// </summary>
        private void InitConnection()
        {
            // tear down
            Close();

            connection = new NetworkConnection(Config.host, Config.port, Config.useSsl, Config.connectionTimeout);
            connection.Logger = Config.logger;
            // Because this runs on this component, StopAllCoroutines in Connect or Disconnect
            // stops it too.
            StartCoroutine(connection.Connect());
        }

        /// <summary>
        /// Reports NotConnected whenever there is no connection object, which is what ends the
        /// inner loop after Close.
        /// </summary>
        public NetworkState State
        {
            get
            {
                return connection != null ? connection.State : NetworkState.NotConnected;
            }
        }

        /// <summary>
        /// Blocks the calling thread, sending and reading in 100 ms steps, until every queued call
        /// is answered or secondsGiven runs out. It returns true only when the queue and the
        /// in-flight slot are both empty. Calls go out one at a time, so each one needs a reply
        /// within the time given.
        /// </summary>
        public bool FlushCallsBlocking(float secondsGiven, bool processResponses = false)
        {
            bool callsFlushed = false;

            DateTime startTime = DateTime.UtcNow;
            while (State == NetworkState.Connected && (DateTime.UtcNow - startTime).TotalSeconds < secondsGiven)
            {
                // send calls
                HandleSendingTask();

                // read response
                if (!TryHandleReceivingTask())
                {
                    // Drops the link and requeues the in-flight call; State then reads
                    // NotConnected.
                    CloseForRetry();
                    break;
                }
                
                // calls have been flushed, we're done
                if (outbound.Count == 0 && currentCall == null)
                {
                    callsFlushed = true;
                    break;
                }

                // simulates being idle
                System.Threading.Thread.Sleep(100);
            }

            // Runs even after a timeout or a failure and hands out whatever arrived; without it,
            // answers only sit in inbound.
            if (processResponses)
            {
                ProcessInboundMessages();
            }

            return callsFlushed;
        }

        /// <summary>
        /// Drops the connection and puts the in-flight call back at index 0 with status Queued, so
        /// it is sent again first and order holds. A cancelled call is dropped.
        /// </summary>
        private void CloseForRetry()
        {
            Close();
            
            // put the call back on the queue as first element
            if (currentCall != null && currentCall.Status != NetworkCallStatus.Cancelled)
            {
                // Queued status, together with the unchanged tokenid, lets the reply to the resend
                // still match this call.
                currentCall.ResetStatus();
                outbound.Insert(0, currentCall);
            }
            currentCall = null;
        }

        /// <summary>
        /// Moves the head of the queue into currentCall before sending, so it counts as in flight;
        /// OnSend receives the exact framed bytes.
        /// </summary>
        private void HandleSendingTask()
        {
            if (currentCall == null && outbound.Count > 0 && connection != null && connection.state == NetworkState.Connected)
            {
                currentCall = outbound[0];
                outbound.RemoveAt(0);

                BumpLastSendTime();

                byte[] data = currentCall.PrepareToSend(Config.responseTimeout);
                if (data != null)
                {
                    Log(">>> Send: " + currentCall.GetTokenName() + " size: " + data.Length);

                    if (OnSend != null)
                    {
                        OnSend(data);
                    }

                    connection.Send(data);
                }
            }
        }

        private void BumpLastSendTime()
        {
            lastSendUtcTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Empty payload and no listener; tokenid "ping" makes the reply match this call, so it is
        /// absorbed by ProcessResponse rather than treated as a push.
        /// </summary>
        private NetworkCall CreatePingCall()
        {
            proto.ClientServerMessageHeader header = new proto.ClientServerMessageHeader();

            header.service = "ping";
            header.tokenid = "ping";

            incrementalID++;
            return new NetworkCall(new byte[0], header, null, this, incrementalID);
        }

        /// <summary>
        /// Returns false only when there is no connection or a frame cannot be decoded; an empty
        /// receive counts as success. The gateway statuses for waiting and for a redirect end the
        /// attempt instead of reaching a listener.
        /// </summary>
        private bool TryHandleReceivingTask()
        {
            if (connection == null)
                return false;

            byte[] data = connection.PopReceivedMessage();
            if (data != null)
            {
                NetworkResponse response = null;
                try
                {
                    response = DecodeMessageData(data);
                }
                catch (Exception)
                {
                    return false;
                }

                if (response != null)
                {
                    Log("<<< Received: " + response.header.tokenid + " @ " + response.header.timestamp + " size: " + response.payload.Length);

                    switch (response.header.status)
                    {
                        case proto.GatewayStatus.GW_WAIT_AND_RETRY:
                            Log("--- GatewayStatus.GW_WAIT_AND_RETRY, closing connection temporially");
                            CloseForRetry();
                            break;
                        case proto.GatewayStatus.GW_REDIRECT:
                            Log("--- GatewayStatus.GW_REDIRECT, updating host to: " + response.header.redirectHost + ":" + response.header.redirectPort);

                            // Redirect values overwrite the shared Config, so they last beyond
                            // this connection; a redirect to port 443 on a plain link also turns
                            // SSL on.
                            if(!string.IsNullOrEmpty(response.header.redirectHost)) Config.host = response.header.redirectHost;
                            if(response.header.redirectPort != 0) Config.port = response.header.redirectPort;
                            if (!Config.useSsl && Config.port == 443) Config.useSsl = true;

                            CloseForRetry();
                            break;
                        default:
                            InboundMessage msg = new InboundMessage(response);
                            // see if this belongs to the current send
                            if (currentCall != null && currentCall.IsExpectedResponse(response))
                            {
                                // Only a reply whose tokenid matches the in-flight call clears it
                                // and frees the slot for the next send; any other frame is treated
                                // as a push.
                                msg.AssociatedCall = currentCall;
                                currentCall = null;
                            }

                            // enqueue the message so it's not handled inside the networking coroutin
                            inbound.Add(msg);
                            break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Hands out messages in arrival order, removing each entry before its handler runs, so an
        /// exception loses that entry and leaves the rest queued. Returns true if at least one
        /// message was handled, which ConnectionTask uses to reset retries.
        /// </summary>
        private bool ProcessInboundMessages()
        {
            bool receivedPackages = false;

            // move all responses
            while (inbound.Count > 0)
            {
                InboundMessage inboundMessage = inbound[0];
                inbound.RemoveAt(0);
                receivedPackages = true;

                if (inboundMessage.AssociatedCall != null)
                {
                    inboundMessage.AssociatedCall.ProcessResponse(inboundMessage.Message);
                }
                else
                {
                    if (OnPushMessageReceived == null)
                    {
                        // With no logger, LogError throws here.
                        LogError("Could not find message with token id: " + inboundMessage.Message.header.tokenid + ". No server push message handlers registered.");
                    }
                    else OnPushMessageReceived(inboundMessage.Message);
                }
            }
            
            return receivedPackages;
        }
        
        //[<headerLength><header><data>] 
        private NetworkResponse DecodeMessageData(byte[] data)
        {
            // Frame layout is a 4-byte header length, then the header, then the content; 20 bytes
            // with length 6 give header bytes 4 to 9 and 10 content bytes.
            byte[] encodedHeaderLength = new byte[4];
            if (data.Length < encodedHeaderLength.Length)
            {
                throw new Exception("Received message is too short: " + data.Length + " bytes");
            }
            Buffer.BlockCopy(data, 0, encodedHeaderLength, 0, encodedHeaderLength.Length);

            int headerLength = NetworkUtils.byteArrayToInt(encodedHeaderLength);
            // Rejects lengths that would read past the end: with 20 bytes, 17 fails because only
            // 16 bytes follow the length field, while 0 gives an empty header.
            if (headerLength < 0 || headerLength > data.Length - encodedHeaderLength.Length)
            {
                throw new Exception("Received message has invalid header length: " + headerLength);
            }
            
            byte[] encodedHeader = new byte[headerLength];
            byte[] content = new byte[data.Length - encodedHeaderLength.Length - encodedHeader.Length];

            Buffer.BlockCopy(data, encodedHeaderLength.Length, encodedHeader, 0, encodedHeader.Length);
            Buffer.BlockCopy(data, encodedHeaderLength.Length + encodedHeader.Length, content, 0, content.Length);

            NetworkResponse response = new NetworkResponse();

            // parse the header
            response.header = Config.headerExternalizer.Parse<proto.ServerClientMessageHeader>(encodedHeader);

            // decompress content if is set in the header
            if (response.header.compressed)
            {
                // Only the content is decompressed; the header is parsed as received.
                content = NetworkUtils.Decompress(content);
            }
            response.payload = content;
            response.network = this;

            return response;
        }

        /// <summary>
        /// Logging is skipped when no logger is set.
        /// </summary>
        private void Log(string message)
        {
            if (Config.logger != null)
                Config.logger.LogNetwork(message);
        }

        /// <summary>
        /// Without a logger the error is thrown instead, so it reaches the caller.
        /// </summary>
        private void LogError(string message)
        {
            if(Config.logger != null)
                Config.logger.LogNetworkError(message);
            else
                throw new Exception(message);
        }

        /// <summary>
        /// Live connection details, or a fixed NotConnected placeholder with MinValue times when
        /// there is no connection.
        /// </summary>
        public ConnectionInfo ConnectionInfo 
        {
            get
            {
                if (connection != null)
                {
                    return connection;
                } 
                else
                {
                    return NOT_CONNECTED_INFO;
                }
            } 
        }

        private NotConnectedInfo NOT_CONNECTED_INFO = new NotConnectedInfo();
        /// <summary>
        /// Callers can set it, but only this class reads it.
        /// </summary>
        public NetworkListener NetworkListener
        {
            private get { return m_NetworkListener; }
            set { m_NetworkListener = value; }
        }
        public class NotConnectedInfo : ConnectionInfo {
            public DateTime LastSendTime {
                get { return DateTime.MinValue; }
            }

            public DateTime LastReceiveTime {
                get { return DateTime.MinValue; }
            }

            public NetworkState State {
                get { return NetworkState.NotConnected; }
            }
        }
    }
}

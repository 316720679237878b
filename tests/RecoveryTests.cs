/*
 * Drives a client network against a local test gateway through failures: muted replies, dropped
 * links, refused and stalled connections, undecodable frames, wait and redirect replies, pausing,
 * disconnecting and flushing. Each test builds on the NetworkTest helpers and steers the gateway
 * with text commands. It uses Pump to wait until a condition holds. It then asserts on the calls
 * and connections the gateway recorded and on the event strings the network reported.
 */
using System.Net;
using System.Net.Sockets;
using com.torvinex.network;
using gateway;
using Xunit;

namespace tests
{
    public class RecoveryTests : NetworkTest
    {
        [Fact]
        public void ResponseTimeoutResendsTheCallAfterReconnecting()
        {
            NetworkConfiguration config = Config(gateway.Port);
            config.retryCount = 2;
            config.responseTimeout = 10000;
            Connect(config);
            gateway.Command("mute");
            Listener listener = Send(network, "late");
            // the listener's own expiry, well inside the Pump's bound
            listener.TimeoutMilliseconds = 300;
            // When the listener expires, the call is resent over a new connection, so the gateway
            // records a second copy while still muted.
            Pump(() => gateway.Calls.Count == 2);
            // Issuing mute a second time is what lets a later copy be answered in this test.
            gateway.Command("mute");
            Pump(() => listener.Answers.Count == 1);
            // One initial connection plus two reconnects: the answer came only after the second
            // reconnect.
            Assert.Equal(3, gateway.Connections);
            // Every resend reuses the original tokenid, so the gateway sees copies of a single
            // call rather than new calls.
            Assert.All(gateway.Calls, call => Assert.Equal(listener.Header.tokenid, call.tokenid));
        }

        [Fact]
        public void RetriesRunOutIntoFatalTimeout()
        {
            Connect(Config(gateway.Port));
            gateway.Command("mute");
            Send(network, "never answered");
            Pump(() => events.Contains("fatal TIMEOUT"));
            // With Config's settings, one reconnect is tried, as the two connections show, before
            // the unanswered call ends in a fatal TIMEOUT.
            Assert.Equal(new[] { "connected", "disconnected", "fatal TIMEOUT" }, events);
            Assert.Equal(2, gateway.Connections);
        }

        [Fact]
        public void RefusedConnectionEndsInFatalDisconnect()
        {
            // Binding port 0 picks a free port; stopping the listener right away leaves nothing
            // accepting there, so the connect is refused.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            NetworkConfiguration config = Config(port);
            // With no retries, the refusal is fatal at once and no connected event is ever raised.
            config.retryCount = 0;
            Create(config).Connect();
            Pump(() => events.Count == 2);
            Assert.Equal(new[] { "disconnected", "fatal DISCONNECT" }, events);
        }

        [Fact]
        public void DroppedLinkResendsTheCallFirst()
        {
            Connect(Config(gateway.Port));
            gateway.Command("mute");
            Listener listener = Send(network, "dropped");
            Pump(() => gateway.Calls.Count == 1);
            gateway.Command("mute");
            // Dropping the link after unmuting makes the network reconnect and resend the pending
            // call, so the gateway records it twice.
            gateway.Command("drop");
            Pump(() => listener.Answers.Count == 1, 400);
            Assert.Equal(2, gateway.Calls.Count);
        }

        [Fact]
        public void CallCancelledInFlightDoesNotBlockTheNextAfterATimeout()
        {
            Connect(Config(gateway.Port));
            gateway.Command("mute");
            Listener cancelled = Send(network, "cancelled");
            Pump(() => gateway.Calls.Count == 1);
            // Cancelling after the gateway holds the call must not keep the next call from being
            // answered, and the cancelled listener must receive nothing.
            cancelled.Call.Cancel();
            Listener next = Send(network, "next");
            gateway.Command("mute");
            Pump(() => next.Answers.Count == 1);
            Assert.Empty(cancelled.Answers);
        }

        [Fact]
        public void HandshakeThatNeverEndsTimesOut()
        {
            // The listener accepts TCP but never answers the TLS handshake, so the connection
            // stalls until the 200 connectionTimeout expires; with no retries, that is a fatal
            // TIMEOUT.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                NetworkConfiguration config = Config(((IPEndPoint)silent.LocalEndpoint).Port);
                config.useSsl = true;
                config.connectionTimeout = 200;
                config.retryCount = 0;
                Create(config).Connect();
                Pump(() => events.Count == 2);
                Assert.Equal(new[] { "disconnected", "fatal TIMEOUT" }, events);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void UndecodableFrameReconnectsThenEndsInFatalDecode()
        {
            Connect(Config(gateway.Port));
            Pump(() => gateway.Connections == 1);
            // Sent as the start of a frame, these bytes give a length of 0x7fffffff, which cannot
            // be decoded; the first such frame leads to a reconnect.
            byte[] headerLengthOutOfRange = { 0x7f, 0xff, 0xff, 0xff };
            gateway.SendToAll(headerLengthOutOfRange);
            // Waiting for the Connected state as well makes sure the second bad frame reaches the
            // new connection, where a second failure becomes fatal DECODE.
            Pump(() => gateway.Connections == 2 && network.ConnectionInfo.State == NetworkState.Connected);
            gateway.SendToAll(headerLengthOutOfRange);
            Pump(() => events.Contains("fatal DECODE"));
        }

        [Fact]
        public void WaitAndRetryAnswersAfterReconnectingOnce()
        {
            Connect(Config(gateway.Port));
            gateway.Command("wait");
            Listener listener = Send(network, "patience");
            Pump(() => listener.Answers.Count == 1);
            // The extra frames after the answer check that the call is not answered a second time
            // after the reconnect.
            Frames(100);
            Assert.Equal(new[] { "patience" }, listener.Answers);
            Assert.Equal(2, gateway.Connections);
        }

        [Fact]
        public void RedirectMovesToTheNewGateway()
        {
            Gateway second = StartGateway();
            try
            {
                Connect(Config(gateway.Port));
                gateway.Command("redirect " + second.Port);
                Listener listener = Send(network, "over there");
                Pump(() => listener.Answers.Count == 1);
                // The redirect rewrites the network's own configuration, and the resent call lands
                // only on the second gateway.
                Assert.Equal(("127.0.0.1", second.Port), (network.Config.host, network.Config.port));
                Assert.Single(second.Calls);

                // Redirecting to port 443 also turns on useSsl, so the test waits only for the
                // port change and expects no answer.
                second.Command("redirect 443");
                Send(network, "to 443");
                Pump(() => network.Config.port == 443);
                Assert.True(network.Config.useSsl);
            }
            finally
            {
                second.Stop();
            }
        }

        [Fact]
        public void NothingIsSentWhilePaused()
        {
            Connect(Config(gateway.Port));
            network.Pause();
            Listener listener = Send(network, "later");
            // Even after 200 frames the paused network has sent nothing; only Resume lets the
            // queued call go out and be answered.
            Frames(200);
            Assert.Empty(gateway.Calls);
            network.Resume();
            Pump(() => listener.Answers.Count == 1);
        }

        [Fact]
        public void DisconnectClearsTheQueueAndDisposeDestroys()
        {
            Connect(Config(gateway.Port));
            gateway.Command("mute");
            Send(network, "in flight");
            Listener queued = Send(network, "queued");
            Pump(() => gateway.Calls.Count == 1);
            // With one call in flight and another queued, Disconnect empties the queue and raises
            // only a disconnected event, with no fatal one.
            network.Disconnect();
            Assert.Equal(0, network.NumberOfRequestsInQueue);
            Assert.Equal(NetworkState.NotConnected, network.ConnectionInfo.State);
            Assert.Equal(new[] { "connected", "disconnected" }, events);

            // The same instance can connect again after Disconnect.
            network.Connect();
            Pump(() => events.Count == 3);
            Assert.Equal("connected", events[2]);

            network.Dispose();
            // After Dispose the network converts to false, and cancelling a call it held must not
            // throw.
            Assert.False(network);
            queued.Call.Cancel();
        }

        [Fact]
        public void FlushCallsBlockingReportsWhetherAllWereAnswered()
        {
            Connect(Config(gateway.Port));
            Listener first = Send(network, "first");
            Listener second = Send(network, "second");
            // Returns true because both calls were answered within the limit; with the gateway
            // muted, the flush below gives up at the 0.5 limit and returns false.
            Assert.True(network.FlushCallsBlocking(3, true));
            Assert.Equal(new[] { "first" }, first.Answers);
            Assert.Equal(new[] { "second" }, second.Answers);

            gateway.Command("mute");
            Send(network, "unanswered");
            Assert.False(network.FlushCallsBlocking(0.5f));
        }
    }
}

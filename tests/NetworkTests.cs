using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using com.torvinex.network;
using com.torvinex.network.proto;
using Xunit;

namespace tests
{
    public class NetworkTests : NetworkTest
    {
        [Fact]
        public void ConnectRaisesConnectedOnce()
        {
            Connect(Config(gateway.Port));
            // The extra frames leave time for a second connected event or an error, either of
            // which fails the exact match below.
            Frames(100);
            Assert.Equal(new[] { "connected" }, events);
            Assert.Equal(NetworkState.Connected, network.ConnectionInfo.State);
        }

        [Fact]
        public void CallsAreSentInOrderOneAtATime()
        {
            Connect(Config(gateway.Port));
            List<Listener> listeners = new List<Listener>();
            List<int> answeredBeforeSend = new List<int>();
            network.OnSend = frame =>
            {
                Assert.Equal(frame.Length - 4, NetworkUtils.byteArrayToInt(frame[..4]));
                // Counts the answers already in when each frame goes out; 0, 1, 2 shows that a
                // call is written only after the one before it is answered.
                answeredBeforeSend.Add(listeners.FindAll(l => l.Answers.Count > 0).Count);
            };
            foreach (string text in new[] { "one", "two", "three" })
                listeners.Add(Send(network, text));
            Assert.Equal(3, network.NumberOfRequestsInQueue);

            Pump(() => network.NumberOfRequestsInQueue == 0);
            Assert.Equal(new[] { "one", "two", "three" }, listeners.ConvertAll(l => string.Join(",", l.Answers)));
            Assert.Equal(new[] { 0, 1, 2 }, answeredBeforeSend);
            // The token ids on the headers handed to Send match those the gateway received, in the
            // same order.
            Assert.Equal(listeners.ConvertAll(l => l.Header.tokenid), gateway.Calls.ConvertAll(c => c.tokenid));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CompressionIsAskedForAndUnzipped(bool useCompression)
        {
            NetworkConfiguration config = Config(gateway.Port);
            config.useCompression = useCompression;
            Connect(config);
            Listener listener = Send(network, "zipped both ways");
            Pump(() => listener.Answers.Count == 1);
            Assert.Equal("zipped both ways", listener.Answers[0]);
            Assert.Equal(useCompression, gateway.Calls[0].supportsCompression);
        }

        [Fact]
        public void PushesGoToTheHandlerOrAreReported()
        {
            Connect(Config(gateway.Port));
            // Waits until the gateway has registered the client stream; a push sent earlier would
            // find no client to write to.
            Pump(() => gateway.Connections == 1);
            gateway.Command("push news");
            Pump(() => events.Count == 2);
            // With no push handler, the push is logged as an error naming its token id; events[0]
            // is the connected event.
            Assert.StartsWith("error Could not find message with token id: push-", events[1]);

            List<string> pushes = new List<string>();
            network.OnPushMessageReceived += response => pushes.Add(System.Text.Encoding.UTF8.GetString(response.payload));
            gateway.Command("push more news");
            Pump(() => pushes.Count == 1);
            Assert.Equal("more news", pushes[0]);
        }

        [Fact]
        public void FrameWhoseLengthArrivesInPiecesIsRead()
        {
            ServerClientMessageHeader header = new ServerClientMessageHeader();
            header.tokenid = "split";
            byte[] body = gateway.Frame(header, Encoding.UTF8.GetBytes("in pieces"));
            byte[] frame = [.. NetworkUtils.intToByteArray(body.Length), .. body];
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                List<string> pushes = new List<string>();
                Create(Config(((IPEndPoint)server.LocalEndpoint).Port)).OnPushMessageReceived += response => pushes.Add(Encoding.UTF8.GetString(response.payload));
                network.Connect();
                Pump(() => server.Pending());
                using (TcpClient client = server.AcceptTcpClient())
                {
                    // NoDelay lets the two-byte write go out alone, so half of the four-byte
                    // length can arrive about 100 ms before the rest.
                    client.NoDelay = true;
                    client.GetStream().Write(frame, 0, 2);
                    Frames(100);
                    client.GetStream().Write(frame, 2, frame.Length - 2);
                    Pump(() => pushes.Count == 1);
                }
                Assert.Equal("in pieces", pushes[0]);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void CancelledCallsAreNotSentOrAnswered()
        {
            // Created but not connected, so both calls stay queued and cancelling queued takes it
            // out before anything is sent.
            Create(Config(gateway.Port));
            Listener inFlight = Send(network, "in flight");
            Listener queued = Send(network, "queued");
            queued.Call.Cancel();
            Assert.Equal(1, network.NumberOfRequestsInQueue);
            // Cancels the first call as its frame is written: the gateway still logs it, but its
            // answer must not reach the listener.
            network.OnSend = frame => inFlight.Call.Cancel();

            network.Connect();
            Pump(() => network.NumberOfRequestsInQueue == 0);
            // Gives a late answer time to arrive before the listeners are checked.
            Frames(100);
            Assert.Equal(new[] { "echo" }, gateway.Calls.ConvertAll(c => c.service));
            Assert.Empty(inFlight.Answers);
            Assert.Empty(queued.Answers);
        }

        [Theory]
        [InlineData(100, true)]
        [InlineData(0, false)]
        public void IdleConnectionPings(int keepAliveTimer, bool pings)
        {
            NetworkConfiguration config = Config(gateway.Port);
            config.keepAliveTimer = keepAliveTimer;
            Connect(config);
            // 150 ms of frames covers more than one 100 ms keep-alive period; Config sets the
            // timer to 0 for every other test.
            Frames(150);
            Assert.Equal(pings, gateway.Calls.Exists(c => c.service == "ping"));
        }
    }
}

// Stand-in for the game's gateway server, not the server itself: it answers every call with its
// own payload and takes operator commands for what a real gateway does and the client handles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;

namespace gateway
{
    public class Gateway
    {
        /// <summary>
        /// Every call header received, in order.
        /// </summary>
        public readonly List<ClientServerMessageHeader> Calls = new List<ClientServerMessageHeader>();
        /// <summary>
        /// Clients that connected (after the TLS handshake, if any) and can be sent to.
        /// </summary>
        public int Connections { get; private set; }
        public Action<string> Log = Console.WriteLine;

        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly List<Stream> clients = new List<Stream>();
        private readonly HeaderExternalizer headerExternalizer = new HeaderExternalizer();
        private bool muted;
        private GatewayStatus nextStatus = GatewayStatus.GW_OK;
        private int redirectPort;
        private int pushCount;

        /// <summary>
        /// Listens on 127.0.0.1:port (0 picks a free port); serves TLS when given a certificate.
        /// </summary>
        public Gateway(int port, X509Certificate2 certificate = null)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.certificate = certificate;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            Command("drop");
        }

        /// <summary>
        /// push TEXT | wait | redirect PORT | mute | drop
        /// </summary>
        public void Command(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            switch (words[0])
            {
                case "drop":
                    lock (clients)
                    {
                        foreach (Stream client in clients)
                            client.Dispose();
                    }
                    break;
                case "push":
                    ServerClientMessageHeader header = NewHeader("push-" + Interlocked.Increment(ref pushCount));
                    SendToAll(Frame(header, Encoding.UTF8.GetBytes(words.Length > 1 ? words[1] : "")));
                    break;
                case "wait":
                    nextStatus = GatewayStatus.GW_WAIT_AND_RETRY;
                    break;
                case "redirect":
                    redirectPort = int.Parse(words[1]);
                    nextStatus = GatewayStatus.GW_REDIRECT;
                    break;
                case "mute":
                    muted = !muted;
                    Log(muted ? "muted" : "unmuted");
                    break;
                default:
                    Log("commands: push TEXT | wait | redirect PORT | mute | drop");
                    break;
            }
        }

        /// <summary>
        /// Writes the bytes to every connected client after their length.
        /// </summary>
        public void SendToAll(byte[] body)
        {
            lock (clients)
            {
                foreach (Stream client in clients)
                    Send(client, body);
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            try
            {
                if (certificate != null)
                {
                    SslStream secureStream = new SslStream(stream);
                    secureStream.AuthenticateAsServer(certificate);
                    stream = secureStream;
                }
                lock (clients)
                {
                    clients.Add(stream);
                    Connections++;
                }
                byte[] length = new byte[4];
                while (true)
                {
                    stream.ReadExactly(length);
                    byte[] frame = new byte[NetworkUtils.byteArrayToInt(length)];
                    stream.ReadExactly(frame);
                    Answer(stream, frame);
                }
            }
            catch (Exception ex)
            {
                Log("client gone: " + ex.Message);
            }
            finally
            {
                lock (clients) clients.Remove(stream);
                client.Close();
            }
        }

        // [int32 header length][ClientServerMessageHeader][payload]
        private void Answer(Stream stream, byte[] frame)
        {
            int headerLength = NetworkUtils.byteArrayToInt(frame[..4]);
            ClientServerMessageHeader call = headerExternalizer.Parse<ClientServerMessageHeader>(frame[4..(4 + headerLength)]);
            byte[] payload = frame[(4 + headerLength)..];
            // decided before the call is seen in Calls, so an unmute that follows it counts from the next call
            bool answer = !muted;
            lock (Calls) Calls.Add(call);
            Log("<<< " + call.service + " " + call.tokenid + " size: " + payload.Length);
            if (!answer)
                return;

            ServerClientMessageHeader header = NewHeader(call.tokenid);
            header.status = nextStatus;
            nextStatus = GatewayStatus.GW_OK;
            if (header.status == GatewayStatus.GW_REDIRECT)
            {
                header.redirectHost = "127.0.0.1";
                header.redirectPort = redirectPort;
            }
            if (call.supportsCompression)
            {
                header.compressed = true;
                payload = NetworkUtils.Compress(payload);
            }
            lock (clients) Send(stream, Frame(header, payload));
        }

        private static ServerClientMessageHeader NewHeader(string tokenid)
        {
            ServerClientMessageHeader header = new ServerClientMessageHeader();
            header.tokenid = tokenid;
            header.timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return header;
        }

        // [int32 header length][ServerClientMessageHeader][payload]
        public byte[] Frame(ServerClientMessageHeader header, byte[] payload)
        {
            byte[] encodedHeader = headerExternalizer.GetBytes(header);
            return [.. NetworkUtils.intToByteArray(encodedHeader.Length), .. encodedHeader, .. payload];
        }

        private void Send(Stream stream, byte[] body)
        {
            try
            {
                stream.Write([.. NetworkUtils.intToByteArray(body.Length), .. body]);
            }
            catch (Exception ex)
            {
                Log("send failed: " + ex.Message);
            }
        }
    }
}

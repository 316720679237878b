// The host's part, which Unity plays in a game: creates the network, runs the frame loop and sends
// each stdin line "SERVICE TEXT" as a call.
// dotnet run --project example -- HOST PORT [ssl]
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using UnityEngine;

namespace example
{
    /// <summary>
    /// One instance serves as the network's logger, its listener for connection events and the
    /// response listener of every call sent from stdin.
    /// </summary>
    public class Program : NetworkListener, INetworkLoggable, INetworkResponseListener
    {
        /// <summary>
        /// Expects HOST and PORT as the first two arguments: fewer throws IndexOutOfRangeException,
        /// and a port that is not a number makes int.Parse throw.
        /// </summary>
        public static int Main(string[] args)
        {
            NetworkConfiguration config = new NetworkConfiguration();
            config.host = args[0];
            config.port = int.Parse(args[1]);
            // TLS is on only when a third argument is exactly "ssl"; any other third word leaves
            // it off.
            config.useSsl = args.Length > 2 && args[2] == "ssl";
            Program host = new Program();
            config.logger = host;

            DalneTec network = DalneTec.Create(config);
            network.NetworkListener = host;
            network.OnFatalError = error => Console.WriteLine("fatal error: " + error);
            network.OnPushMessageReceived += response => Console.WriteLine("push " + response.header.tokenid + ": " + Encoding.UTF8.GetString(response.payload));
            network.Connect();

            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            bool endOfInput = false;
            // Console.ReadLine blocks, so stdin is read on a background thread and handed over
            // through the queue while the main thread keeps running frames.
            new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null)
                    lines.Enqueue(read);
                endOfInput = true;
            }) { IsBackground = true }.Start();

            // Stops only once stdin has ended and the queue is drained, so lines read just before
            // the end are still sent.
            while (!endOfInput || !lines.IsEmpty)
            {
                while (lines.TryDequeue(out string line))
                {
                    // Splits at the first space only: "chat hello world" gives service "chat" and
                    // text "hello world"; a single word is sent with an empty payload.
                    string[] words = line.Trim().Split(' ', 2);
                    if (words[0].Length == 0)
                    {
                        Console.WriteLine("blank line: nothing sent");
                        continue;
                    }
                    ClientServerMessageHeader header = new ClientServerMessageHeader();
                    header.service = words[0];
                    network.Send(header, Encoding.UTF8.GetBytes(words.Length > 1 ? words[1] : ""), host);
                }
                Frame();
            }

            // After input ends, frames keep running for at most 30 seconds while requests are
            // queued, then the network is disconnected either way.
            DateTime giveUp = DateTime.UtcNow.AddSeconds(30);
            while (network.NumberOfRequestsInQueue > 0 && DateTime.UtcNow < giveUp)
                Frame();
            network.Disconnect();
            network.Dispose();
            return 0;
        }

        private static void Frame()
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(5);
        }

        public void OnNetworkResponse(NetworkResponse response)
        {
            Console.WriteLine("answer " + response.header.tokenid + " " + response.header.status + ": " + Encoding.UTF8.GetString(response.payload));
        }

        public int TimeoutMilliseconds
        {
            get { return 0; }
        }

        public void OnNetworkConnected() { Console.WriteLine("connected"); }
        public void OnNetworkDisconnected() { Console.WriteLine("disconnected"); }
        public void LogNetwork(string message) { Console.WriteLine("log: " + message); }
        public void LogNetworkError(string message) { Console.WriteLine("error: " + message); }
    }
}

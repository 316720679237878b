using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using gateway;
using UnityEngine;
using Xunit;

// The frame loop is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Runs the network against a gateway stand-in on a free loopback port, as the host does.
    /// </summary>
    public abstract class NetworkTest : IDisposable, NetworkListener, INetworkLoggable
    {
        protected readonly Gateway gateway = StartGateway();
        protected DalneTec network;
        /// <summary>
        /// connected, disconnected, fatal TYPE, error TEXT: in the order they came.
        /// </summary>
        protected readonly List<string> events = new List<string>();

        // The test thread blocks while it runs frames, and the sockets' callbacks need pool threads:
        // with the pool's default of one thread a core they wait for the pool to grow.
        static NetworkTest()
        {
            ThreadPool.SetMinThreads(16, 16);
        }

        protected static Gateway StartGateway(X509Certificate2 certificate = null)
        {
            Gateway started = new Gateway(0, certificate);
            started.Log = line => { };
            started.Start();
            return started;
        }

        protected NetworkConfiguration Config(int port)
        {
            NetworkConfiguration config = new NetworkConfiguration();
            config.host = "127.0.0.1";
            config.port = port;
            config.useSsl = false;
            config.logger = this;
            config.connectionTimeout = 1000;
            config.responseTimeout = 500;
            config.retryCount = 1;
            config.keepAliveTimer = 0;
            config.retryWaitTime = 100;
            return config;
        }

        protected DalneTec Create(NetworkConfiguration config)
        {
            network = DalneTec.Create(config);
            network.NetworkListener = this;
            network.OnFatalError = error => events.Add("fatal " + error);
            return network;
        }

        protected void Connect(NetworkConfiguration config)
        {
            Create(config).Connect();
            Pump(() => network.ConnectionInfo.State == NetworkState.Connected);
        }

        protected static Listener Send(DalneTec network, string text, string service = "echo")
        {
            Listener listener = new Listener();
            ClientServerMessageHeader header = new ClientServerMessageHeader();
            header.service = service;
            listener.Header = header;
            listener.Call = network.Send(header, Encoding.UTF8.GetBytes(text), listener);
            return listener;
        }

        /// <summary>
        /// Runs frames until the condition holds, failing after a few seconds.
        /// </summary>
        protected static void Pump(Func<bool> until, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
                Frame();
            }
        }

        /// <summary>
        /// Runs frames for this long.
        /// </summary>
        protected static void Frames(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
                Frame();
        }

        private static void Frame()
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(2);
        }

        protected int Count(string name)
        {
            return events.FindAll(e => e == name).Count;
        }

        public virtual void Dispose()
        {
            if (network != null)
                network.Dispose();
            gateway.Stop();
        }

        public void OnNetworkConnected() { events.Add("connected"); }
        public void OnNetworkDisconnected() { events.Add("disconnected"); }
        public void LogNetwork(string message) { }
        public void LogNetworkError(string message) { events.Add("error " + message); }
    }

    public class Listener : INetworkResponseListener
    {
        public ClientServerMessageHeader Header;
        public INetworkCall Call;
        public readonly List<string> Answers = new List<string>();
        public int TimeoutMilliseconds { get; set; }

        public void OnNetworkResponse(NetworkResponse response)
        {
            Answers.Add(Encoding.UTF8.GetString(response.payload));
        }
    }
}

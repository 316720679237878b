/*
 * Runs one length-prefixed TCP connection, optionally over TLS. Connect is a Unity coroutine that
 * dials on a background thread, then OnConnectComplete wraps the socket stream and OnStreamReady
 * starts an asynchronous read loop. The loop alternates between reading a 4-byte big-endian length
 * and reading that many body bytes, queuing each complete body for PopReceivedMessage. Any read,
 * write or handshake failure goes through OnError to Close, which empties the queue, marks the
 * state NotConnected and releases the socket. The queue is guarded by lock(this) because read
 * callbacks fill it off the calling thread while PopReceivedMessage drains it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using com.torvinex.network.proto;
using UnityEngine;

namespace com.torvinex.network
{
    internal class NetworkConnection : ConnectionInfo
	{
		/// <summary>
		/// Size of the big-endian length prefix in front of each frame; the decoded value sizes the
		/// body buffer alone.
		/// </summary>
		public const int FRAME_LENGTH_SIZE = 4;
		/*
		 * First 4 bytes define length of the content.  Frame = contents + length size
		 */
		public NetworkState state;
		public INetworkLoggable Logger;

		/* get set */
		public NetworkState State
		{
			get { return state; }
			// Each assignment fires OnStateChange, even with an unchanged value, on whichever
			// thread made it; writing the public state field directly skips the callback.
			set { state = value; if (OnStateChange != null) OnStateChange(value); }
		}

		/* Created by network only */
		private string host;
		private int port;
		private bool useSsl;
		private int timeout;

		private TcpClient tcpClient;
		private Stream stream;
		/// <summary>
		/// Set by the first Connect so each instance dials only once; connecting again needs a new
		/// instance.
		/// </summary>
		private bool used  = false;

		public Action<NetworkState> OnStateChange;

		/* get */
		public DateTime LastActivityUtcTime { get; private set; }
		public string ErrorMessage { get; private set; }
		public DateTime LastSendTime { get; private set; }
		public DateTime LastReceiveTime { get; private set; }

		private Queue<byte[]> ReceivedQueue = new Queue<byte[]>();

		/// <summary>
		/// timeout is in milliseconds and becomes the stream's read and write timeout once
		/// connected.
		/// </summary>
		public NetworkConnection(string host, int port, bool useSsl, int timeout = 20000)
		{
			this.host = host;
			this.port = port;
			this.useSsl = useSsl;
			this.timeout = timeout;
		}


		/// <summary>
		/// Must be driven as a coroutine: it yields one frame at a time while the connect thread
		/// runs, then finishes setup on the iterating thread. A second call throws.
		/// </summary>
		public IEnumerator Connect()
		{
			if (used)
				throw new Exception("Already used to connect.");
			used = true;
			// start actutal connection thread
			ErrorMessage = null;
			tcpClient = new TcpClient();
			State = NetworkState.Connecting;
			BumpLastActivityTime();
            if (Logger != null) Logger.LogNetwork("Connecting " + host + ":" + port + "  ssl:" + useSsl);
			Thread cthread = new Thread(ThreadedTCPConnect);
			cthread.Start();
			while (cthread.IsAlive) {
				yield return null;
			}
			// complete / set proper value
			OnConnectComplete();
		}

		/// <summary>
		/// Runs on the background thread; a failure is recorded only in ErrorMessage, which
		/// OnConnectComplete checks after the thread ends.
		/// </summary>
		void ThreadedTCPConnect()
		{
			try {
				tcpClient.Connect(host, port);
			}
			catch (Exception ex) {
				lock (this) {
					ErrorMessage = ex.Message + "\n " + ex.StackTrace;
					return;
				}
			}
		}

		/// <summary>
		/// Returns the oldest complete body, without its length prefix, or null when none is
		/// queued.
		/// </summary>
		public byte[] PopReceivedMessage()
		{
			byte[] data = null;
			lock (this)
			{
				if (ReceivedQueue.Count > 0)
					data = ReceivedQueue.Dequeue();
			}
			return data;
		}

		/// <summary>
		/// Throws unless Connected, then writes the bytes exactly as given, asynchronously; a
		/// failure when starting or completing the write closes the connection through OnError.
		/// </summary>
		public void Send(byte[] payload)
		{
			if (State != NetworkState.Connected)
				throw new Exception("Not connected to send payload");

			try
			{
				LastSendTime = System.DateTime.Now;
                stream.BeginWrite(payload, 0, payload.Length, result => {
                    try {
                        if (stream != null) stream.EndWrite(result);
                    }
                    catch (Exception ex) {
                        OnError(ex);
                    }
                }, null);
			}
			catch (Exception ex)
			{
				OnError(ex);
			}
		}

		/// <summary>
		/// Proceeds only if the socket connected and the thread recorded no error. With SSL the
		/// stream is stored before the handshake, so a Close meanwhile disposes it;
		/// SslProtocols.None lets the operating system pick the protocol, and the handshake result
		/// is accepted only while the state is still Connecting, otherwise OnError runs.
		/// </summary>
		void OnConnectComplete()
		{
			if (tcpClient != null && tcpClient.Connected && string.IsNullOrEmpty(ErrorMessage))
			{
				BumpLastActivityTime();
				// connection successful
				try
				{
					if (useSsl) {
						if (Logger != null) Logger.LogNetwork("Connected. Starting SSL stream");
						// setup ssl
						SslStream secureStream = new SslStream(tcpClient.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
						stream = secureStream; 
						secureStream.BeginAuthenticateAsClient(host, null, SslProtocols.None, false, streamResult => {
                            try {
                                secureStream.EndAuthenticateAsClient(streamResult);   
                                if (streamResult.IsCompleted && State == NetworkState.Connecting) {
                                    OnStreamReady();
                                }
                                else {
                                    if (Logger != null) Logger.LogNetwork("SSL failed " + streamResult.AsyncState);
                                    OnError();
                                }
                            }
                            catch (Exception ex) {
                                if (Logger != null) Logger.LogNetwork("SSL failed2 " + ex.StackTrace);
                                OnError(ex);
                            }
						}, null);
					} else {
						if (Logger != null) Logger.LogNetwork("Connected. No SSL.");
						stream = tcpClient.GetStream();
						OnStreamReady();
					}
				}
				catch (Exception ex)
				{
					OnError(ex);
				}
			}
			else
			{
				OnError();
			}
		}

		/// <summary>
		/// Connected is set under the lock before the first read starts, because the read callbacks
		/// return early unless the state is Connected.
		/// </summary>
		void OnStreamReady()
		{
			if (Logger != null) Logger.LogNetwork ("stream ready");
			try
			{
				stream.WriteTimeout = timeout;
				stream.ReadTimeout = timeout;
				lock (this)
				{
					BumpLastActivityTime();
					State = NetworkState.Connected;
				}
				ReadMessageHeader();
			}
			catch (Exception ex)
			{
				OnError(ex);
			}
		}

		/// <summary>
		/// Reads the 4-byte prefix, calling itself again with the running count after a short read,
		/// e.g. 2 bytes then 2 more complete it. A zero-byte read means the peer closed and ends in
		/// OnError. The decoded value sizes the body, e.g. bytes 00 00 01 2C give a 300-byte
		/// buffer.
		/// </summary>
		void ReadMessageHeader(byte[] buffer = null, int bytesRead = 0)
		{
			if (buffer == null) buffer = new byte[FRAME_LENGTH_SIZE];
			stream.BeginRead(buffer, bytesRead, FRAME_LENGTH_SIZE - bytesRead, result => {
				if (State != NetworkState.Connected)
					return;

				LastReceiveTime = System.DateTime.Now;
				int read;
				try
				{
					read = stream.EndRead(result);
				}
				catch (Exception ex)
				{
					OnError(ex);
					return;
				}

				if (read == 0)
				{
					OnError();
					return;
				}
				BumpLastActivityTime();
				if (bytesRead + read < FRAME_LENGTH_SIZE) {
					ReadMessageHeader(buffer, bytesRead + read); // just need more.
					return;
				}

				int bufferLength = NetworkUtils.byteArrayToInt(buffer);

				ReadMessageBodyRecursive(new byte[bufferLength], 0);
			}, null);
		}

		/// <summary>
		/// Keeps reading into the same buffer at the bytesRead offset until it is full, then queues
		/// it and starts the next header read, so frames are read strictly one after another.
		/// </summary>
		void ReadMessageBodyRecursive(byte[] buffer, int bytesRead)
		{
			int expectedSize = buffer.Length;
			stream.BeginRead(buffer, bytesRead, expectedSize - bytesRead, result =>
			{
				LastReceiveTime = System.DateTime.Now;
				if (State != NetworkState.Connected)
					return;

				int len = 0;
				try
				{
					len = stream.EndRead(result);
					bytesRead += len;
					if (len > 0)
						BumpLastActivityTime();
				}
				catch (Exception ex)
				{
					OnError(ex);
					return;
				}

				if (len == 0)
				{
					OnError();
					return;
				}
				if (bytesRead < expectedSize) {
					ReadMessageBodyRecursive(buffer, bytesRead); // just need more.
					return;
				}
				lock (this)
				{
					ReceivedQueue.Enqueue(buffer);
				}
				ReadMessageHeader(); // read next message
			}, null);            
		}

		void BumpLastActivityTime()
		{
			LastActivityUtcTime = DateTime.UtcNow;
		}

		/// <summary>
		/// Without an exception, ErrorMessage keeps whatever it already held.
		/// </summary>
		void OnError(Exception ex = null)
		{
			if (ex != null)
				ErrorMessage = ex.Message + "\n " + ex.StackTrace;
			Close();
		}

		/// <summary>
		/// Can run more than once: disposal errors are ignored and both references are nulled, so
		/// later calls find nothing to release. Pending read callbacks then see NotConnected and
		/// stop.
		/// </summary>
		public void Close()
		{
			lock(this)
			{
				ReceivedQueue.Clear();
				State = NetworkState.NotConnected;
			}

			try
			{
				if (stream != null)
				{
					stream.Dispose();
				}
			}
			catch (Exception)
			{
				// tcp connection could be  closed already
			}
			try
			{
				if (tcpClient != null)
				{
					tcpClient.Close();
				}
			}
			catch (Exception)
			{
				// tcp connection could be  closed already
			}
			stream = null;
			tcpClient = null; 
		}
			
		static bool ValidateServerCertificate(System.Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Do not allow this client to communicate with unauthenticated servers.
			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}
}

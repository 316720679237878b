namespace com.torvinex.network
{
    /// <summary>
    /// Mutable settings with defaults: SSL on port 443 and compression on. Each instance gets its
    /// own HeaderExternalizer.
    /// </summary>
    public class NetworkConfiguration
    {
        public INetworkLoggable logger;
		public bool useSsl = true;
		public bool useCompression = true;
		public string host = "gw.int.example";
		public int port = 443;
		public HeaderExternalizer headerExternalizer = new HeaderExternalizer();
		public int connectionTimeout = 15000;    // Timeout until connection to server
		public int responseTimeout = 25000;   // Timeout until we receive a response; So on top of the pinging of the server.
		public int retryCount = 3;         // Number of retries 
		public int keepAliveTimer = 10000;// milliseconds 
		public int retryWaitTime = 2000;   // milliseconds retry duration
        public int timeTravelTolerance = 500; // milliseconds
    }

}

/*
 * Holds a parsed server header, its raw payload bytes and an INetwork reference.
 */
using com.torvinex.network.proto;
using UnityEngine;

namespace com.torvinex.network
{
	public class NetworkResponse
	{
		public ServerClientMessageHeader header;
		public byte[] payload;
		public INetwork network;
	}
}

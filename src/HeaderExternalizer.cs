/*
 * Serializes any ProtoItem to bytes and parses bytes back into a requested ProtoItem type through
 * the proto library.
 */
using com.torvinex.network.proto;
using raksha.io;
using raksha;

namespace com.torvinex.network
{
	public class HeaderExternalizer
	{
		public byte[] GetBytes(ProtoItem obj)
		{
			return ProtoOutput.ToBytes(obj, 128);
		}

		public T Parse<T>(byte[] data) where T : ProtoItem
		{
			return ProtoInput.FromBytes<T>(data);
		}
	}
}

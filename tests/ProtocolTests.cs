/*
 * Checks the header codec and NetworkUtils. Headers are encoded, parsed back and re-encoded to the
 * same bytes. Fields left at their default are not written, and keys a header type does not know
 * are skipped by their wire type. Text and byte payloads survive compression, and ints convert to
 * and from four bytes, most significant first.
 */
using System.Text;
using com.torvinex.network;
using com.torvinex.network.proto;
using Xunit;

namespace tests
{
    public class ProtocolTests
    {
        private readonly HeaderExternalizer externalizer = new HeaderExternalizer();

        [Fact]
        public void HeadersComeBackEqual()
        {
            ClientServerMessageHeader call = new ClientServerMessageHeader();
            call.version = "1.2"; call.service = "shop"; call.tokenid = "t-1"; call.authentication = "auth";
            call.ignoreMaintenance = true; call.supportsCompression = true; call.platform = Platform.ANDROID;
            call.shard = -7; call.clide = "c";
            byte[] callBytes = externalizer.GetBytes(call);
            ClientServerMessageHeader callBack = externalizer.Parse<ClientServerMessageHeader>(callBytes);
            // Comparing the re-encoded bytes, rather than only the fields asserted below, means
            // every field set above must survive Parse, including the negative shard and the enum.
            Assert.Equal(callBytes, externalizer.GetBytes(callBack));
            Assert.Equal(Platform.ANDROID, callBack.platform);
            Assert.Equal(-7, callBack.shard);

            ServerClientMessageHeader reply = new ServerClientMessageHeader();
            reply.tokenid = "t-1"; reply.timestamp = 1797158953534L; reply.status = GatewayStatus.GW_REDIRECT;
            reply.compressed = true; reply.redirectHost = "h"; reply.redirectPort = 9;
            reply.newversion = new VersionInfoTO();
            reply.newversion.latestVersion = "2.0"; reply.newversion.forcedUpgrade = true;
            // Two messages check that a repeated field keeps its order on the way back; only the
            // second sets expiry, so elements with different fields set are covered.
            reply.messages = new[] { new SystemMessageTO(), new SystemMessageTO() };
            reply.messages[0].text = "first"; reply.messages[1].text = "second"; reply.messages[1].expiry = 5;
            byte[] replyBytes = externalizer.GetBytes(reply);
            ServerClientMessageHeader replyBack = externalizer.Parse<ServerClientMessageHeader>(replyBytes);
            Assert.Equal(replyBytes, externalizer.GetBytes(replyBack));
            Assert.Equal("2.0", replyBack.newversion.latestVersion);
            Assert.Equal(new[] { "first", "second" }, System.Array.ConvertAll(replyBack.messages, m => m.text));
            Assert.Equal(5, replyBack.messages[1].expiry);
        }

        [Fact]
        public void FieldsAtTheirDefaultAreNotWritten()
        {
            ClientServerMessageHeader call = new ClientServerMessageHeader();
            // Each key is the field number times eight plus wire type 2 for length-delimited data,
            // so 2*8+2 = 0x12 and 3*8+2 = 0x1a; the fields left unset add no bytes.
            call.service = "s"; call.tokenid = "t";
            // field 2 "s", field 3 "t"
            Assert.Equal(new byte[] { 0x12, 1, (byte)'s', 0x1a, 1, (byte)'t' }, externalizer.GetBytes(call));

            // version, timestamp, tokenid and the empty messages array are always written
            Assert.Equal(new byte[] { 0x0a, 0, 0x10, 0, 0x1a, 0, 0x32, 0 }, externalizer.GetBytes(new ServerClientMessageHeader()));
        }

        [Fact]
        public void UnknownKeysAreSkipped()
        {
            // field 2 "a", field 15 varint 300, field 16 bytes "xy", field 17 fixed32, field 3 "b"
            byte[] data = { 0x12, 1, (byte)'a', 0x78, 0xac, 0x02, 0x82, 0x01, 2, (byte)'x', (byte)'y', 0x8d, 0x01, 1, 2, 3, 4, 0x1a, 1, (byte)'b' };
            // Varints carry seven bits per byte, low group first: 0xac 0x02 is 44 + 2*128 = 300,
            // and the two-byte key 0x82 0x01 is 130 = 16*8+2. Parse must use each wire type to
            // know how many bytes to skip, or field 3 would not be found.
            ClientServerMessageHeader call = externalizer.Parse<ClientServerMessageHeader>(data);
            Assert.Equal("a", call.service);
            Assert.Equal("b", call.tokenid);
        }

        [Fact]
        public void NetworkUtilsCompressAndConvert()
        {
            string text = "a call payload, a call payload, a call payload";
            string compressed = NetworkUtils.Compress(text);
            // A repetitive payload makes sure compression visibly changes the string, and
            // Decompress must return the exact text.
            Assert.NotEqual(text, compressed);
            Assert.Equal(text, NetworkUtils.Decompress(compressed));
            Assert.Equal(Encoding.UTF8.GetBytes(text), NetworkUtils.Decompress(NetworkUtils.Compress(Encoding.UTF8.GetBytes(text))));

            // intToByteArray writes the most significant byte first, and a negative value keeps
            // its two's-complement bits, so -2 becomes 0xff 0xff 0xff 0xfe and reads back as -2.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, NetworkUtils.intToByteArray(0x01020304));
            Assert.Equal(new byte[] { 0xff, 0xff, 0xff, 0xfe }, NetworkUtils.intToByteArray(-2));
            Assert.Equal(0x01020304, NetworkUtils.byteArrayToInt(new byte[] { 1, 2, 3, 4 }));
            Assert.Equal(-2, NetworkUtils.byteArrayToInt(NetworkUtils.intToByteArray(-2)));
        }
    }
}

// Replacement for the raksha proto library, which no registry serves: only what the messages and
// HeaderExternalizer call. The wire coding is protobuf's, handed on to Google.Protobuf.
using System;
using System.Collections.Generic;
using System.IO;
using Google.Protobuf;

namespace raksha
{
    public abstract class ProtoItem
    {
        protected abstract void ReadKey(int key, ProtoInput input);
        public abstract void Write(ProtoOutput output);

        internal void ReadFrom(ProtoInput input)
        {
            for (int key = input.NextKey(); key != 0; key = input.NextKey())
                ReadKey(key, input);
        }
    }

    public class ProtoInput
    {
        private readonly CodedInputStream input;

        private ProtoInput(byte[] data)
        {
            input = new CodedInputStream(data);
        }

        public static T FromBytes<T>(byte[] data) where T : ProtoItem
        {
            return (T)FromBytes(typeof(T), data);
        }

        private static ProtoItem FromBytes(Type type, byte[] data)
        {
            ProtoItem item = (ProtoItem)Activator.CreateInstance(type);
            item.ReadFrom(new ProtoInput(data));
            return item;
        }

        // 0 at the end of the data.
        internal int NextKey()
        {
            return WireFormat.GetTagFieldNumber(input.ReadTag());
        }

        public string ReadString() { return input.ReadString(); }
        public bool ReadBool() { return input.ReadBool(); }
        public uint ReadUint() { return input.ReadUInt32(); }
        public int ReadInt() { return input.ReadInt32(); }
        public long ReadLong() { return input.ReadInt64(); }

        public ProtoItem ReadObject(Type type)
        {
            return FromBytes(type, input.ReadBytes().ToByteArray());
        }

        /// <summary>
        /// One field holding every element as length-delimited bytes; returns a typed array.
        /// </summary>
        public Array ReadObjects(Type type)
        {
            CodedInputStream elements = new CodedInputStream(input.ReadBytes().ToByteArray());
            List<ProtoItem> items = new List<ProtoItem>();
            while (!elements.IsAtEnd)
                items.Add(FromBytes(type, elements.ReadBytes().ToByteArray()));
            Array array = Array.CreateInstance(type, items.Count);
            for (int i = 0; i < items.Count; i++)
                array.SetValue(items[i], i);
            return array;
        }

        /// <summary>
        /// Passes over the field whose key was just read, whatever its wire type.
        /// </summary>
        public void Skip()
        {
            input.SkipLastField();
        }
    }

    public class ProtoOutput
    {
        private readonly CodedOutputStream output;

        private ProtoOutput(Stream stream)
        {
            output = new CodedOutputStream(stream, true);
        }

        public static byte[] ToBytes(ProtoItem item, int initialCapacity)
        {
            MemoryStream memory = new MemoryStream(initialCapacity);
            ProtoOutput protoOutput = new ProtoOutput(memory);
            item.Write(protoOutput);
            protoOutput.output.Flush();
            return memory.ToArray();
        }

        public void Write(int key, string value) { Tag(key, WireFormat.WireType.LengthDelimited); output.WriteString(value); }
        public void Write(int key, bool value) { Tag(key, WireFormat.WireType.Varint); output.WriteBool(value); }
        public void Write(int key, uint value) { Tag(key, WireFormat.WireType.Varint); output.WriteUInt32(value); }
        public void Write(int key, int value) { Tag(key, WireFormat.WireType.Varint); output.WriteInt32(value); }
        public void Write(int key, long value) { Tag(key, WireFormat.WireType.Varint); output.WriteInt64(value); }

        public void Write(int key, ProtoItem value)
        {
            Tag(key, WireFormat.WireType.LengthDelimited);
            output.WriteBytes(ByteString.CopyFrom(ToBytes(value, 64)));
        }

        public void Write(int key, ProtoItem[] values)
        {
            MemoryStream memory = new MemoryStream();
            CodedOutputStream elements = new CodedOutputStream(memory, true);
            foreach (ProtoItem value in values)
                elements.WriteBytes(ByteString.CopyFrom(ToBytes(value, 64)));
            elements.Flush();
            Tag(key, WireFormat.WireType.LengthDelimited);
            output.WriteBytes(ByteString.CopyFrom(memory.ToArray()));
        }

        private void Tag(int key, WireFormat.WireType wireType)
        {
            output.WriteTag(key, wireType);
        }
    }
}

// The messages and HeaderExternalizer import these namespaces; nothing of them is called.
namespace raksha.io { internal static class Namespace { } }
namespace raksha.util { internal static class Namespace { } }

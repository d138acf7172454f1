/*
 * Encodes and decodes message fields. Ints are four little-endian bytes, and strings are a
 * four-byte byte count followed by UTF-8 bytes. InStream builds a body for sending and OutStream
 * reads a received one, throwing EndOfStreamException when the data runs short.
 */
using System.IO;
using System.Text;

namespace VirtualWorld
{
    public class InStream
    {
        private BinaryWriter writer = new BinaryWriter(new MemoryStream());

        public void WriteInt(int value)
        {
            writer.Write(value);
        }

        public void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteInt(bytes.Length);
            writer.Write(bytes);
        }

        public byte[] GetByteStream()
        {
            return ((MemoryStream)writer.BaseStream).ToArray();
        }
    }

    public class OutStream
    {
        private BinaryReader reader;

        public OutStream(byte[] array)
        {
            reader = new BinaryReader(new MemoryStream(array));
        }

        public int ReadInt()
        {
            return reader.ReadInt32();
        }

        public string ReadString()
        {
            int length = ReadInt();
            // Rejects negative or oversized counts before reading: "hi" arrives as the count 2
            // followed by two bytes.
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(reader.ReadBytes(length));
        }
    }
}

// Stand-in for Mirror's NetworkWriter / NetworkReader and the Writer<T> / Reader<T> registries:
// little-endian values, var-ints (zig-zag, 7 bits a byte), strings as UTF-8 with a u16 length + 1 (0 = null).
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public static class Writer<T> { public static Action<NetworkWriter, T> write; }

    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public class NetworkWriter
    {
        private byte[] _buffer = new byte[64];

        private int Position { get; set; }

        public byte[] ToArray()
        {
            var copy = new byte[Position];
            Array.Copy(_buffer, copy, Position);
            return copy;
        }

        public void WriteByte(byte value)
        {
            if (Position == _buffer.Length) Array.Resize(ref _buffer, _buffer.Length * 2);
            _buffer[Position++] = value;
        }

        public void WriteBytes(byte[] bytes, int offset, int count)
        {
            if (Position + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(Position + count, _buffer.Length * 2));
            Array.Copy(bytes, offset, _buffer, Position, count);
            Position += count;
        }

        public void WriteUShort(ushort value) { WriteByte((byte)value); WriteByte((byte)(value >> 8)); }

        public void WriteUInt(uint value) { for (int i = 0; i < 32; i += 8) WriteByte((byte)(value >> i)); }

        public void WriteULong(ulong value) { WriteUInt((uint)value); WriteUInt((uint)(value >> 32)); }

        public void WriteFloat(float value) => WriteUInt((uint)BitConverter.SingleToInt32Bits(value));

        public void WriteVector3(Vector3 value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); }

        public void WriteQuaternion(Quaternion value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); WriteFloat(value.w); }

        public void WriteVarInt(int value)
        {
            uint zigzag = (uint)((value << 1) ^ (value >> 31));
            while (zigzag >= 0x80) { WriteByte((byte)(zigzag | 0x80)); zigzag >>= 7; }
            WriteByte((byte)zigzag);
        }

        public void WriteString(string value)
        {
            if (value == null) { WriteUShort(0); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length >= ushort.MaxValue) throw new InvalidDataException("String too long: " + bytes.Length + " bytes");
            WriteUShort((ushort)(bytes.Length + 1));
            WriteBytes(bytes, 0, bytes.Length);
        }

        public void Write<T>(T value)
        {
            // Throws when no writer is registered, where Mirror logs an error and writes nothing.
            if (Writer<T>.write == null) throw new InvalidOperationException("No writer for " + typeof(T));
            Writer<T>.write(this, value);
        }
    }

    public class NetworkReader
    {
        private readonly byte[] _buffer;

        public NetworkReader(byte[] bytes) => _buffer = bytes;

        private int Position { get; set; }
        internal int Remaining => _buffer.Length - Position;

        public byte ReadByte()
        {
            if (Position >= _buffer.Length) throw new EndOfStreamException("Read past the end of the message");
            return _buffer[Position++];
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException("Read past the end of the message");
            var bytes = new byte[count];
            Array.Copy(_buffer, Position, bytes, 0, count);
            Position += count;
            return bytes;
        }

        public ushort ReadUShort() => (ushort)(ReadByte() | ReadByte() << 8);

        public uint ReadUInt() { uint v = 0; for (int i = 0; i < 32; i += 8) v |= (uint)ReadByte() << i; return v; }

        public ulong ReadULong() => ReadUInt() | (ulong)ReadUInt() << 32;

        public float ReadFloat() => BitConverter.Int32BitsToSingle((int)ReadUInt());

        public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());

        public Quaternion ReadQuaternion() => new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());

        public int ReadVarInt()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 28) throw new InvalidDataException("Var-int too long");
                byte b = ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if (b < 0x80) break;
            }
            return (int)(value >> 1) ^ -(int)(value & 1);
        }

        public string ReadString()
        {
            ushort size = ReadUShort();
            if (size == 0) return null;
            return Encoding.UTF8.GetString(ReadBytes(size - 1));
        }

        public T Read<T>()
        {
            // Throws when no reader is registered, where Mirror logs an error and returns default.
            if (Reader<T>.read == null) throw new InvalidOperationException("No reader for " + typeof(T));
            return Reader<T>.read(this);
        }
    }
}

// Stand-in for Unity.Netcode's FastBufferWriter / FastBufferReader (Allocator is Stub.Unity's):
// values copied as their bytes (little-endian here), strings as a u32 length and two bytes a char.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    /// A writer is a handle: copies share one buffer, as with the real one.
    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            internal byte[] Bytes;
            internal int Length;
            internal int MaxSize;
        }

        private readonly Buffer _buffer;

        /// <summary>
        /// The allocator is ignored and the bytes sit in a managed array, while Unity.Netcode
        /// allocates native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new Buffer { Bytes = new byte[Math.Max(size, 0)], MaxSize = Math.Max(size, maxSize) };
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity.Netcode, where Dispose frees the writer's native
        /// memory.
        /// </summary>
        public void Dispose() { }

        public byte[] ToArray()
        {
            var copy = new byte[_buffer.Length];
            Array.Copy(_buffer.Bytes, copy, _buffer.Length);
            return copy;
        }

        private Span<byte> Take(int count)
        {
            var b = _buffer;
            int need = b.Length + count;
            if (need > b.MaxSize)
                throw new OverflowException($"Writing past the end of the buffer ({need} > {b.MaxSize} bytes)");
            if (need > b.Bytes.Length)
                Array.Resize(ref b.Bytes, Math.Min(b.MaxSize, Math.Max(need, b.Bytes.Length * 2)));
            var span = new Span<byte>(b.Bytes, b.Length, count);
            b.Length = need;
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1));
            bytes.CopyTo(Take(bytes.Length));
        }

        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            int n = value.Length;
            WriteValueSafe(n);
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(value));
            bytes.CopyTo(Take(bytes.Length));
        }

        /// <summary>
        /// Has no oneByteChars flag, unlike Unity.Netcode's overload, so every character is written
        /// as two bytes.
        /// </summary>
        public void WriteValueSafe(string s)
        {
            uint n = (uint)s.Length;
            WriteValueSafe(n);
            var span = Take(s.Length * 2);
            for (int i = 0; i < s.Length; i++) { span[2 * i] = (byte)s[i]; span[2 * i + 1] = (byte)(s[i] >> 8); }
        }
    }

    internal static class SizeOf<T> where T : unmanaged
    {
        internal static readonly int Bytes = MemoryMarshal.AsBytes(new Span<T>(new T[1])).Length;
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Buffer
        {
            internal byte[] Bytes;
            internal int Position;
        }

        private readonly Buffer _buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            _buffer = new Buffer { Bytes = buffer };
        }

        /// <summary>
        /// Does nothing here, while Unity.Netcode's reader frees its native copy of the bytes on
        /// Dispose.
        /// </summary>
        public void Dispose() { }

        private ReadOnlySpan<byte> Take(int count)
        {
            var b = _buffer;
            if (count < 0 || b.Position + count > b.Bytes.Length)
                throw new OverflowException($"Reading past the end of the buffer ({b.Position + count} > {b.Bytes.Length} bytes)");
            var span = new ReadOnlySpan<byte>(b.Bytes, b.Position, count);
            b.Position += count;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(SizeOf<T>.Bytes));
        }

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int n);
            if (n < 0) throw new OverflowException("Negative array length");
            value = MemoryMarshal.Cast<byte, T>(Take(n * SizeOf<T>.Bytes)).ToArray();
        }

        public void ReadValueSafe(out string s)
        {
            ReadValueSafe(out uint n);
            if (n > int.MaxValue / 2) throw new OverflowException("String length out of range");
            var span = Take((int)n * 2);
            var chars = new char[n];
            for (int i = 0; i < chars.Length; i++) chars[i] = (char)(span[2 * i] | span[2 * i + 1] << 8);
            s = new string(chars);
        }
    }
}

// Stand-in for the netcode library's FastBufferWriter and FastBufferReader: values copied byte for byte into a buffer.
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode;

public struct FastBufferWriter : IDisposable
{
    public struct ForPrimitives { }

    private sealed class State { public byte[] Data; public int Position, Length, MaxCapacity; }
    private readonly State s;

    /// maxSize below size means the buffer cannot grow past size (as in the library).
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        // The allocator argument is ignored: the bytes always live in a managed array, not in
        // native memory as in the library.
        s = new State { Data = new byte[Math.Max(size, 0)], MaxCapacity = Math.Max(size, maxSize) };
    }

    public int Length => Math.Max(s.Position, s.Length);

    /// Makes room for the next bytes, growing up to MaxCapacity; false when they do not fit.
    public bool TryBeginWrite(int bytes)
    {
        int needed = s.Position + bytes;
        if (needed > s.MaxCapacity) return false;
        if (needed > s.Data.Length) Array.Resize(ref s.Data, Math.Min(s.MaxCapacity, Math.Max(needed, s.Data.Length * 2)));
        return true;
    }

    public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged
    {
        int size = Unsafe.SizeOf<T>();
        if (!TryBeginWrite(size)) throw new OverflowException("Writing past the end of the buffer");
        Unsafe.WriteUnaligned(ref s.Data[s.Position], value);
        s.Position += size;
    }

    /// A uint character count, then the characters (one byte each, or two).
    public void WriteValueSafe(string value, bool oneByteChars = false)
    {
        WriteValueSafe((uint)value.Length);
        if (oneByteChars) foreach (char c in value) WriteValueSafe((byte)c);
        else foreach (char c in value) WriteValueSafe(c);
    }

    public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
    {
        if (size < 0) size = value.Length - offset;
        if (!TryBeginWrite(size)) throw new OverflowException("Writing past the end of the buffer");
        Buffer.BlockCopy(value, offset, s.Data, s.Position, size);
        s.Position += size;
    }

    public byte[] ToArray() => s.Data.AsSpan(0, Length).ToArray();

    /// <summary>
    /// Dispose frees nothing, so the writer keeps working afterwards, unlike the library, which
    /// releases the buffer's memory here.
    /// </summary>
    public void Dispose() { }
}

public struct FastBufferReader : IDisposable
{
    private sealed class State { public byte[] Data; public int Position, Length; }
    private readonly State s;

    public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
    {
        if (length < 0) length = buffer.Length - offset;
        s = new State { Data = buffer.AsSpan(offset, length).ToArray(), Length = length };
    }

    public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
        : this(writer.ToArray(), allocator, length, offset) { }

    public int Position => s.Position;
    public int Length => s.Length;

    public bool TryBeginRead(int bytes) => bytes >= 0 && s.Position + bytes <= s.Length;

    public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged
    {
        int size = Unsafe.SizeOf<T>();
        if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer");
        value = Unsafe.ReadUnaligned<T>(ref s.Data[s.Position]);
        s.Position += size;
    }

    public void ReadValueSafe(out string value, bool oneByteChars = false)
    {
        ReadValueSafe(out uint count);
        if (!TryBeginRead((int)Math.Min(count * (oneByteChars ? 1u : 2u), int.MaxValue))) throw new OverflowException("Reading past the end of the buffer");
        var text = new StringBuilder((int)count);
        for (uint i = 0; i < count; i++)
        {
            if (oneByteChars) { ReadValueSafe(out byte b); text.Append((char)b); }
            else { ReadValueSafe(out char c); text.Append(c); }
        }
        value = text.ToString();
    }

    public void ReadBytesSafe(ref byte[] value, int bytes, int offset = 0)
    {
        if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
        value ??= new byte[offset + bytes];
        Buffer.BlockCopy(s.Data, s.Position, value, offset, bytes);
        s.Position += bytes;
    }

    /// <summary>
    /// This is also a no-op, while the library releases the reader's internal buffer here.
    /// </summary>
    public void Dispose() { }
}

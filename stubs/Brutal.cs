// Stand-in for the game engine's base library (Brutal): sizes, numerics, logging and pointer helpers.
// Only the members the mod calls; no GPU work.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Brutal
{
    public readonly struct ByteSize(ulong bytes)
    {
        public ulong Bytes { get; } = bytes;
        public static ByteSize Zero => default;
        public static ByteSize Of<T>() where T : unmanaged => new((ulong)Unsafe.SizeOf<T>());
        public static explicit operator ByteSize(int bytes) => new((ulong)bytes);
        public static implicit operator ByteSize32(ByteSize size) => new((uint)size.Bytes);
    }

    public readonly record struct ByteSize32(uint Bytes);

    public readonly record struct ByteSize64(ulong Bytes)
    {
        public static ByteSize64 operator +(ByteSize64 size, ulong bytes) => new(size.Bytes + bytes);
    }
}

namespace Brutal.Numerics
{
    public struct float2(float x, float y) { public float X = x, Y = y; }

    public struct float3(float x, float y, float z)
    {
        public float X = x, Y = y, Z = z;
        public static float3 Pack(ref double3 value) => new((float)value.X, (float)value.Y, (float)value.Z);
        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct float4(float x, float y, float z, float w)
    {
        public float X = x, Y = y, Z = z, W = w;
        public float4(float3 xyz, float w) : this(xyz.X, xyz.Y, xyz.Z, w) { }
    }

    public struct double3(double x, double y, double z)
    {
        public double X = x, Y = y, Z = z;
        public static double3 operator *(double3 v, double s) => new(v.X * s, v.Y * s, v.Z * s);
        public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct int2(int x, int y) { public int X = x, Y = y; }

    public struct byte4 { public byte X, Y, Z, W; }

    /// <summary>Row-major 4x4 matrix, laid out like System.Numerics.Matrix4x4.</summary>
    public struct float4x4
    {
        public System.Numerics.Matrix4x4 Value;
        public float M34 => Value.M34;
        public static float4x4 Identity => new() { Value = System.Numerics.Matrix4x4.Identity };
        public static float4x4 operator *(float4x4 a, float4x4 b) => new() { Value = a.Value * b.Value };
        /// <summary>
        /// When System.Numerics.Matrix4x4.Invert reports that the matrix cannot be inverted, this
        /// stub returns Identity.
        /// </summary>
        public float4x4 Inverse() =>
            System.Numerics.Matrix4x4.Invert(Value, out var inverse) ? new() { Value = inverse } : Identity;
    }
}

namespace Brutal.Logging.Internal
{
    public struct Information;

    public readonly struct LogString<T>(string text)
    {
        public string Text { get; } = text;
        public static explicit operator LogString<T>(string text) => new(text);
    }
}

namespace Brutal.Logging
{
    using Brutal.Logging.Internal;

    public sealed class Logger
    {
        /// <summary>Every line logged in this process, in order.</summary>
        public List<string> Lines { get; } = [];

        public void Info(string message, string member = "", string file = "", int line = 0)
        {
            lock (Lines)
                Lines.Add(message);
            Console.WriteLine("log: " + message);
        }

        public void Info(LogString<Information> message) => Info(message.Text);
    }

    public static class DefaultCategory
    {
        public static Logger Log { get; } = new();
    }
}

namespace Brutal.Memory
{
    /// <summary>Owns one unmanaged copy of a value, and converts to a pointer to it.</summary>
    public sealed unsafe class PtrOwner<T> where T : unmanaged
    {
        private readonly T* _pointer;

        public PtrOwner(T value)
        {
            _pointer = (T*)NativeMemory.Alloc((nuint)sizeof(T));
            *_pointer = value;
        }

        public static implicit operator T*(PtrOwner<T> owner) => owner._pointer;
    }
}

namespace Brutal.Pointers.Extensions
{
    public static unsafe class SpanPointerExtensions
    {
        /// <summary>Only for spans over memory that cannot move (stack, native or literal data).</summary>
        public static T* AsPointer<T>(this Span<T> span) where T : unmanaged =>
            (T*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(span));

        public static T* AsPointer<T>(this ReadOnlySpan<T> span) where T : unmanaged =>
            (T*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(span));
    }
}

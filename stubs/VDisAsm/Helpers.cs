// Stand-in for the stream readers of the VDisAsm helper library, which no package registry serves.
// Written from the calls in Script.cs: little-endian reads on a Stream; a stream that ends early
// throws EndOfStreamException.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace VDisAsm.Helpers
{
    public static class StreamHelpers
    {
        public static byte[] ReadBytes(this Stream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes, 0, count);
            return bytes;
        }

        public static byte ReadUInt8(this Stream stream)
        {
            var b = stream.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)b;
        }

        public static sbyte ReadInt8(this Stream stream) => (sbyte)stream.ReadUInt8();

        public static ushort ReadUInt16(this Stream stream) => BinaryPrimitives.ReadUInt16LittleEndian(stream.ReadBytes(2));

        public static short ReadInt16(this Stream stream) => BinaryPrimitives.ReadInt16LittleEndian(stream.ReadBytes(2));

        public static uint ReadUInt32(this Stream stream) => BinaryPrimitives.ReadUInt32LittleEndian(stream.ReadBytes(4));

        public static int ReadInt32(this Stream stream) => BinaryPrimitives.ReadInt32LittleEndian(stream.ReadBytes(4));

        public static long ReadInt64(this Stream stream) => BinaryPrimitives.ReadInt64LittleEndian(stream.ReadBytes(8));

        /// <summary>
        /// An 80-bit extended value (64-bit mantissa with explicit integer bit, 15-bit exponent,
        /// sign bit) as the nearest double.
        /// </summary>
        public static double Read10ByteExtended(this Stream stream)
        {
            var mantissa = BinaryPrimitives.ReadUInt64LittleEndian(stream.ReadBytes(8));
            var signExp = stream.ReadUInt16();
            var exponent = signExp & 0x7FFF;
            var sign = (signExp & 0x8000) != 0 ? -1.0 : 1.0;
            if (exponent == 0x7FFF)
            {
                return (mantissa << 1) == 0 ? sign * double.PositiveInfinity : double.NaN;
            }
            var scale = (exponent == 0 ? 1 : exponent) - 16383 - 63;
            return sign * Math.ScaleB(mantissa, scale);
        }

        public static string ReadString(this Stream stream, int length, Encoding encoding)
        {
            return encoding.GetString(stream.ReadBytes(length));
        }
    }
}

/*
 * Converts between big-endian byte runs and numbers or strings, and FontDataReader walks a byte
 * array with a cursor using these conversions. Integers are built byte by byte into a long, and
 * signed values are made by sign-extending the top bit. Fixed-point values combine a signed
 * integer part with an unsigned fraction, and the writers reverse this by peeling low bytes from
 * the end. The string helpers return null on failure, while the numeric helpers throw
 * IndexOutOfRangeException for offsets past the array.
 */
using System;
using System.Text;

namespace fit.PDFLib.FontLib
{
    /// <summary>
    /// ビッグエンディアンのバイト列と数値・文字列の変換
    /// </summary>
    public static class ByteConverter
    {
        // 失敗時はnull。encがnullのときはUTF-8
        public static string BytesToString(byte[] data, long offset, int length, string enc)
        {
            try
            {
                // An unknown encoding name or an out-of-range slice throws inside the try and
                // comes back as null.
                Encoding encoding = enc == null ? Encoding.UTF8 : Encoding.GetEncoding(enc);
                return encoding.GetString(data, (int)offset, length);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 先頭1バイトが長さのPascal文字列
        public static string PascalStringToString(byte[] data, long offset, string enc)
        {
            if (data == null || offset < 0 || offset >= data.Length) return null;
            // The first byte gives the length, 0–255: bytes [3,'a','b','c'] give "abc".
            return BytesToString(data, offset + 1, data[offset], enc);
        }

        public static uint BEBytesToUint(byte[] data, long offset, int length)
        {
            return (uint)BEBytesToLong(data, offset, length);
        }

        // 符号付き（最上位ビットを符号とする）
        public static int BEBytesToInt(byte[] data, long offset, int length)
        {
            long v = BEBytesToLong(data, offset, length);
            int bits = length * 8;
            // Sign extension: length 2 with bytes FF FE gives 65534, bit 15 is set, and
            // subtracting 65536 gives -2. At length 8 the shift in the loop has already produced
            // the sign.
            if (bits < 64 && (v & (1L << (bits - 1))) != 0) v -= 1L << bits;
            return (int)v;
        }

        public static long BEBytesToLong(byte[] data, long offset, int length)
        {
            long v = 0;
            // Each byte shifts the value left by 8, so 01 02 gives 0x0102 = 258; beyond 8 bytes
            // the top bytes are lost.
            for (int i = 0; i < length; i++) v = (v << 8) | data[offset + i];
            return v;
        }

        // 16.16などの固定小数点（整数部は符号付き）
        public static double BEBytesToDouble(byte[] data, long offset, int upperLength, int lowerLength)
        {
            int upper = BEBytesToInt(data, offset, upperLength);
            long lower = BEBytesToLong(data, offset + upperLength, lowerLength);
            // For 16.16, bytes 00 01 80 00 give 1 + 32768/65536 = 1.5, and FF FF 80 00 give -1 +
            // 0.5 = -0.5.
            return upper + lower / (double)(1L << (lowerLength * 8));
        }

        public static void BEIntToBytes(int value, byte[] data, long offset, int length)
        {
            BELongToBytes(value, data, offset, length);
        }

        public static void BELongToBytes(long value, byte[] data, long offset, int length)
        {
            // Fills from the last byte backward: 258 at length 2 writes 01 02, -2 writes FF FE,
            // and bits above the length are dropped.
            for (int i = length - 1; i >= 0; i--)
            {
                data[offset + i] = (byte)(value & 0xff);
                value >>= 8;
            }
        }

        public static void BEDoubleToBytes(double value, byte[] data, long offset, int upperLength, int lowerLength)
        {
            // -0.5 at 2+2 bytes scales to -32768 and is written as FF FF 80 00, which
            // BEBytesToDouble reads back as -0.5; Math.Round rounds exact halves to even.
            long fixedValue = (long)Math.Round(value * (1L << (lowerLength * 8)));
            BELongToBytes(fixedValue, data, offset, upperLength + lowerLength);
        }
    }

    /// <summary>
    /// フォントデータをビッグエンディアンで順に読むクラス
    /// </summary>
    public class FontDataReader
    {
        private byte[] raw;
        /// <summary>
        /// Absolute index into raw, advanced by every Read call; Seek moves it without any range
        /// check.
        /// </summary>
        private long position;

        public FontDataReader(byte[] data) : this(data, 0)
        {
        }

        public FontDataReader(byte[] data, long offset)
        {
            raw = data;
            position = offset;
        }

        public byte[] GetRaw
        {
            get { return raw; }
        }

        public long getPosition()
        {
            return position;
        }

        public void Seek(long offset)
        {
            position = offset;
        }

        public byte ReadByte()
        {
            return raw[position++];
        }

        public short ReadInt16()
        {
            // Reinterprets the unsigned value, so 0xFFFE reads as -2.
            return (short)ReadUInt16();
        }

        public ushort ReadUInt16()
        {
            ushort v = (ushort)ByteConverter.BEBytesToUint(raw, position, 2);
            position += 2;
            return v;
        }

        public uint ReadUInt24()
        {
            uint v = ByteConverter.BEBytesToUint(raw, position, 3);
            position += 3;
            return v;
        }

        public uint ReadUInt32()
        {
            uint v = ByteConverter.BEBytesToUint(raw, position, 4);
            position += 4;
            return v;
        }
    }
}

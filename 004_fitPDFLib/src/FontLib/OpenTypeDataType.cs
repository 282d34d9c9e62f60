/*
 * Static helpers for the big-endian layout of OpenType fonts: byte widths of the spec's data
 * types, platform and encoding IDs, table tags packed into ints, and bit positions of composite
 * glyph flags. The offset-based readers and writers pass one of the length_ widths to
 * ByteConverter, while the getBE and putBE methods do the shifts inline on an array and index. The
 * string helpers try ASCII first and retry with a null encoding when ByteConverter returns null.
 * CalcCheckSum sums words in a long and pads the tail itself; calcSum uses an int and a
 * caller-supplied pad length.
 */
using System;

namespace fit.PDFLib.FontLib
{
    internal class OpenTypeDataType
    {
        //TrueType data size
        public static readonly int length_BYTE = 1;				        //byte
        public static readonly int length_CHAR = 1;				        //byte
        public static readonly int length_USHORT = 2;					//unsigned short
        public static readonly int length_SHORT = 2;					//short
        public static readonly int length_UINT24 = 3;					//uint24
        public static readonly int length_ULONG = 4;					//unsigned long
        public static readonly int length_LONG = 4;						//long
        public static readonly int length_FIXED = 4;					//Fixed
        public static readonly int length_FIXED_UPPER = 2;				//Fixed(upper 2bytes)
        public static readonly int length_FIXED_LOWER = 2;				//Fixed(lower 2bytes)
        public static readonly int length_FUNIT = 2;                    //Font design units
        public static readonly int length_FWORD = 2;					//Font design units(short)
        public static readonly int length_UFWORD = 2;					//Font design units(unsigned short)
        public static readonly int length_F2DOT14 = 2;					//F2DOT14
        public static readonly int length_LONGDATETIME = 8;				//LONGDATETIME
        public static readonly int length_TAG = 4;						//tag
        public static readonly int length_GLYPHID = 2;					//Glyph ID
        public static readonly int length_OFFSET = 2;					//Offsets
        public static readonly int unitsOfGlyphSpace = 1000;            //glyph space

        //our definitions
        public static readonly int PLATFORM_ID_UNICODE = 0;
        /// <summary>
        /// Platform IDs as used in cmap encoding records; the ENCODING_ID values below are encoding
        /// IDs under platform 3 (Microsoft), which is why they jump from 6 to 10.
        /// </summary>
        public static readonly int PLATFORM_ID_MACINTOSH = 1;
        public static readonly int PLATFORM_ID_ISO = 2;
        public static readonly int PLATFORM_ID_MICROSOFT = 3;

        public static readonly int ENCODING_ID_MICROSOFT_SYMBOL = 0;
        public static readonly int ENCODING_ID_MICROSOFT_UNICODEBMP = 1;
        public static readonly int ENCODING_ID_MICROSOFT_SHIFTJIS = 2;
        public static readonly int ENCODING_ID_MICROSOFT_PRC = 3;
        public static readonly int ENCODING_ID_MICROSOFT_BIG5 = 4;
        public static readonly int ENCODING_ID_MICROSOFT_WANSUNG = 5;
        public static readonly int ENCODING_ID_MICROSOFT_JOHAB = 6;
        public static readonly int ENCODING_ID_MICROSOFT_UNICODEFULL = 10;

        //TrueType tags
        public static readonly int cmap = getId("cmap");
        /// <summary>
        /// Each tag is its four ASCII characters packed big-endian by getId, e.g. head gives
        /// 0x68656164; three-letter names keep a trailing space, as in "cvt " and "CFF ".
        /// </summary>
        public static readonly int head = getId("head");
        public static readonly int hhea = getId("hhea");
        public static readonly int hmtx = getId("hmtx");
        public static readonly int maxp = getId("maxp");
        public static readonly int name = getId("name");
        public static readonly int OS_2 = getId("OS/2");
        public static readonly int post = getId("post");
        public static readonly int cvt = getId("cvt ");
        public static readonly int fpgm = getId("fpgm");
        public static readonly int glyf = getId("glyf");
        public static readonly int loca = getId("loca");
        public static readonly int prep = getId("prep");
        public static readonly int CFF = getId("CFF ");
        public static readonly int VORG = getId("VORG");
        public static readonly int EBDT = getId("EBDT");
        public static readonly int EBLC = getId("EBLC");
        public static readonly int EBSC = getId("EBSC");
        public static readonly int BASE = getId("BASE");
        public static readonly int GDEF = getId("GDEF");
        public static readonly int GPOS = getId("GPOS");
        public static readonly int GSUB = getId("GSUB");
        public static readonly int JSTF = getId("JSTF");
        public static readonly int DSIG = getId("DSIG");
        public static readonly int gasp = getId("gasp");
        public static readonly int hdmx = getId("hdmx");
        public static readonly int kern = getId("kern");
        public static readonly int LTSH = getId("LTSH");
        public static readonly int PCLT = getId("PCLT");
        public static readonly int VDMX = getId("VDMX");
        public static readonly int vhea = getId("vhea");
        public static readonly int vmtx = getId("vmtx");
        public static readonly int acnt = getId("acnt");
        public static readonly int avar = getId("avar");
        public static readonly int bdat = getId("bdat");
        public static readonly int bhed = getId("bhed");
        public static readonly int bloc = getId("bloc");
        public static readonly int bsln = getId("bsln");
        public static readonly int cvar = getId("cvar");
        public static readonly int fdsc = getId("fdsc");
        public static readonly int feat = getId("feat");
        public static readonly int fmtx = getId("fmtx");
        public static readonly int fvar = getId("fvar");
        public static readonly int gvar = getId("gvar");
        public static readonly int hsty = getId("hsty");
        public static readonly int just = getId("just");
        public static readonly int lcar = getId("lcar");
        public static readonly int mort = getId("mort");
        public static readonly int morx = getId("morx");
        public static readonly int opbd = getId("opbd");
        public static readonly int prop = getId("prop");
        public static readonly int trak = getId("trak");
        public static readonly int Zapf = getId("Zapf");
        public static readonly int edt0 = getId("edt0");
        public static readonly int MTfn = getId("MTfn");
        public static readonly int UNKN = getId("UKNK");

        /// <summary>
        /// These are bit positions, not masks, the form isSetBit takes; position 4 has no constant
        /// here.
        /// </summary>
        public static readonly int ARG_1_AND_2_ARE_WORDS = 0;
        public static readonly int ARGS_ARE_XY_VALUES = 1;
        public static readonly int ROUND_XY_TO_GRID = 2;
        public static readonly int WE_HAVE_A_SCALE = 3;
        public static readonly int MORE_COMPONENTS = 5;
        public static readonly int WE_HAVE_AN_X_AND_Y_SCALE = 6;
        public static readonly int WE_HAVE_A_TWO_BY_TWO = 7;
        public static readonly int WE_HAVE_INSTRUCTIONS = 8;
        public static readonly int USE_MY_METRICS = 9;
        public static readonly int OVERLAP_COMPOUND = 10;
        public static readonly int SCALED_COMPONENT_OFFSET = 11;
        public static readonly int UNSCALED_COMPONENT_OFFSET = 12;


        /// <summary>
        /// Only isSetBit(byte[], int, int) needs an instance; every other member is static.
        /// </summary>
        public OpenTypeDataType()
        {


        }
        /// <summary>
        /// Returns floor(log2(p_value)) by halving until below 2: 20 goes 10, 5, 2, 1 and returns
        /// 4. Values below 2, including 0 and negatives, return 0, so the result is an exponent,
        /// not a power.
        /// </summary>
        public static int PowerOf2(int p_value)
        {
            int ret = 0;
            int tmpValue = p_value;
            while (tmpValue >= 2)
            {
                ret++;
                tmpValue /= 2;
            }
            return ret;
        }
        /// <summary>
        /// A null from ByteConverter means the first encoding failed; the retry passes a null
        /// encoding and its result is returned even if it is null too.
        /// </summary>
        public static string BytesToString(byte[] p_data, long p_offset, int p_Length, string p_encoding)
        {
            string p_encoded = p_encoding;
            string name = ByteConverter.BytesToString(p_data, p_offset, p_Length, p_encoded);
            if (name == null)
            {
                //Utf8Encodingused(default)
                p_encoded = null;
                name = ByteConverter.BytesToString(p_data, p_offset, p_Length, p_encoded);
            }
            return name;
        }////BytesToString
        /// <summary>
        /// Reads the 4 bytes at p_offset, the size of a tag; a null p_data returns null without
        /// calling ByteConverter.
        /// </summary>
        public static string UlongToAsciiString(byte[] p_data, long p_offset)
        {
            string ret = null;
            string p_encode = "ASCII";
            if (p_data != null)
            {
                ret = ByteConverter.BytesToString(p_data, p_offset, length_ULONG, p_encode);
                if (ret == null)
                {
                    //Utf8Encodingused(default)
                    p_encode = null;
                    ret = ByteConverter.BytesToString(p_data, p_offset, length_ULONG, p_encode);
                }
            }
            return ret;
        }////UlongToAsciiString
        /// <summary>
        /// Converts the whole array from index 0, whatever its length, with the same
        /// ASCII-then-null fallback.
        /// </summary>
        public static string FixedToAsciiString(byte[] p_data)
        {
            string ret = null;
            string p_encode = "ASCII";
            if (p_data != null)
            {
                ret = ByteConverter.BytesToString(p_data, 0, p_data.Length, p_encode);
                if (ret == null)
                {
                    //Utf8Encodingused(default)
                    p_encode = null;
                    ret = ByteConverter.BytesToString(p_data, 0, p_data.Length, p_encode);
                }
            }
            return ret;
        }////FixedToAsciiString
        /// <summary>
        /// Unlike the two methods above, p_data goes to ByteConverter without a null check, so null
        /// handling depends on ByteConverter.
        /// </summary>
        public static string PascalStringToAsciiString(byte[] p_data, long p_offset)
        {
            string ret = null;
            string p_encode = "ASCII";
            ret = ByteConverter.PascalStringToString(p_data, p_offset, p_encode);
            if (ret == null)
            {
                //Utf8Encodingused(default)
                p_encode = null;
                ret = ByteConverter.PascalStringToString(p_data, p_offset, p_encode);
            }
            return ret;
        }////PascalStringToAsciiString

        /// <summary>
        /// Each reader hands ByteConverter a width taken from the length_ constants, e.g. width 1
        /// here and width 2 in UshortToUInt, so those constants must match the spec sizes.
        /// </summary>
        public static uint ByteToInt(byte[] p_data, long p_offset)
        {
            return ByteConverter.BEBytesToUint(p_data, p_offset, length_BYTE);
        }////ByteToInt
        public static int CharToInt(byte[] p_data, long p_offset)
        {
            return ByteConverter.BEBytesToInt(p_data, p_offset, length_CHAR);
        }////CharToInt
        public static uint UshortToUInt(byte[] p_data, long p_offset)
        {
            return ByteConverter.BEBytesToUint(p_data, p_offset, length_USHORT);
        }////UshortToUInt
        public static int ShortToInt(byte[] p_data, long p_offset)
        {
            return ByteConverter.BEBytesToInt(p_data, p_offset, length_SHORT);
        }////ShortToInt
        public static int FwordToInt(byte[] p_data, long p_offset)
        {
            return ByteConverter.BEBytesToInt(p_data, p_offset, length_FWORD);
        }////FwordToInt
        public static long UlongToLong(byte[] p_data, long p_offset)
        {
            return ByteConverter.BEBytesToLong(p_data, p_offset, length_ULONG);
        }
        /// <summary>
        /// A Fixed value is passed as its 2-byte upper part and 2-byte lower part; the conversion
        /// to double is left to ByteConverter.
        /// </summary>
        public static double FixedToDouble(byte[] p_data, long p_offset)
        {
            return ByteConverter.BEBytesToDouble(p_data, p_offset, length_FIXED_UPPER, length_FIXED_LOWER);
        }
        /// <summary>
        /// Writers mirror the readers, passing the value, target array, p_offset and the named
        /// type's width, e.g. width 2 for IntToShortBytes.
        /// </summary>
        public static void IntToCharBytes(int p_value, byte[] p_data, long p_offset)
        {
            ByteConverter.BEIntToBytes(p_value, p_data, p_offset, length_CHAR);
        }////IntToCharBytes
        public static void IntToShortBytes(int p_value, byte[] p_data, long p_offset)
        {
            ByteConverter.BEIntToBytes(p_value, p_data, p_offset, length_SHORT);
        }////IntToShortBytes
        public static void IntToUshortBytes(int p_value, byte[] p_data, long p_offset)
        {
            ByteConverter.BEIntToBytes(p_value, p_data, p_offset, length_USHORT);
        }////IntToUshortBytes
        public static void LongToUlongBytes(long p_value, byte[] p_data, long p_offset)
        {
            ByteConverter.BELongToBytes(p_value, p_data, p_offset, length_ULONG);
        }////LongToUlongBytes
        public static void DoubleToFixed(double p_value, byte[] p_data, long p_offset)
        {
            ByteConverter.BEDoubleToBytes(p_value, p_data, p_offset, length_FIXED_UPPER, length_FIXED_LOWER);
        }
        /// <summary>
        /// Writes nothing unless 4 bytes fit at p_offset. Exactly 4 bytes are copied, so p_value
        /// must encode to at least 4: a 2-character ASCII string makes Array.Copy throw
        /// ArgumentException, and longer strings are cut to their first 4 bytes.
        /// </summary>
        public static void StringToUlongBytes(string p_value, byte[] p_data, long p_offset)
        {
            if (p_data != null && p_offset + length_ULONG <= p_data.Length)
            {
                System.Text.Encoding encode = System.Text.Encoding.GetEncoding("ASCII");
                byte[] str = null;
                try
                {
                    str = encode.GetBytes(p_value);
                }
                catch (Exception ex)
                {
                    string msg = ex.ToString();
                    // Fallback bytes are UTF-16 little-endian, two per character, so only the
                    // first two characters land in the 4 bytes.
                    str = System.Text.Encoding.Unicode.GetBytes(p_value);
                }
                System.Array.Copy(str, 0, p_data, p_offset, length_ULONG);
            }
        }////StringToUlongBytes
        /// <summary>
        /// Adds each full 4-byte word as read by UlongToLong, then pads a 1-3 byte tail with zeros
        /// on the right. The sum stays in a long and is never cut to 32 bits, so callers needing a
        /// 32-bit checksum must mask it. E.g. 00 00 00 01 00 02 gives 1 + 0x00020000 = 0x20001;
        /// null gives 0.
        /// </summary>
        public static long CalcCheckSum(byte[] p_data)
        {
            long ret = 0;
            if (p_data != null)
            {
                long offset = 0;
                while (offset + length_ULONG <= p_data.Length)
                {
                    ret += UlongToLong(p_data, offset);
                    offset += length_ULONG;
                }
                if (p_data.Length % 4 != 0)
                {
                    byte[] tmp = new byte[4];
                    int m = p_data.Length % 4;
                    for (int i = 0; i < m; i++)
                    {
                        tmp[i] = p_data[p_data.Length - (m - i)];
                    }
                    ret += UlongToLong(tmp, 0);
                }
            }
            return ret;
        }////CalcCheckSum

        /// <summary>
        /// put 2bytes(Big-endian) to byte[].
        /// </summary>
        /// <param name="buf">target byte[]</param>
        /// <param name="idx">start index</param>
        /// <param name="val">value to put(int length must be 2bytes)</param>
        /// <returns>Set the next start index.</returns>
        public static int putBE2Bytes(byte[] buf, int idx, int val)
        {
            // Only the low 16 bits of val are written: val 0x1234 at idx 5 sets buf[5] = 0x12 and
            // buf[6] = 0x34, then returns 7.
            buf[idx++] = (byte)(val >> 8);
            buf[idx++] = (byte)(val >> 0);
            return idx;
        }////putBE2Bytes
        /// <summary>
        /// put 4bytes(Big-endian) to byte[].
        /// </summary>
        /// <param name="buf">target byte[]</param>
        /// <param name="idx">start index</param>
        /// <param name="val">value to put(int length must be 4bytes)</param>
        /// <returns>Set the next start index.</returns>
        public static int putBE4Bytes(byte[] buf, int idx, int val)
        {
            // High byte first; val -1 writes FF FF FF FF, and the return value is idx + 4.
            buf[idx++] = (byte)(val >> 24);
            buf[idx++] = (byte)(val >> 16);
            buf[idx++] = (byte)(val >> 8);
            buf[idx++] = (byte)(val >> 0);
            return idx;
        }////putBE4Bytes

        public static int getBE4Signed(byte[] b, int ofs)
        {
            // Bit 31 comes from the top bit of b[ofs], so the result can be negative: 80 00 00 01
            // gives -2147483647. Needs 4 bytes from ofs.
            return (b[ofs + 0] << 24) | ((b[ofs + 1] & 0xff) << 16) | ((b[ofs + 2] & 0xff) << 8) | (b[ofs + 3] & 0xff);
        }////getBE4Signed
        public static int getBE2Unsigned(byte[] b, int ofs)
        {
            // Always in 0..65535: FF FE gives 65534.
            return ((b[ofs + 0] & 0xff) << 8) | (b[ofs + 1] & 0xff);
        }////getBE2Unsigned
        public static long getBE3Unsigned(byte[] b, int ofs)
        {
            // The 0xffL mask promotes to long, so the 24-bit result is never negative: FF FF FF
            // gives 16777215.
            return ((b[ofs + 0] & 0xffL) << 16) | ((b[ofs + 1] & 0xff) << 8) | (b[ofs + 2] & 0xff);
        }////getBE3Unsigned

        /// <summary>
        /// Needs at least 4 ASCII bytes, else getBE4Signed indexes past the array; characters past
        /// the fourth are ignored, and non-ASCII characters encode as '?' under Encoding.ASCII.
        /// </summary>
        public static int getId(string text)
        {
            byte[] b = System.Text.Encoding.ASCII.GetBytes(text);
            int ret = getBE4Signed(b, 0);
            return ret;
        }
        /// <summary>
        /// Sums Length / 4 full big-endian words in an int, which wraps under unchecked arithmetic.
        /// padlen is the number of pad bytes, not tail bytes: a 7-byte table has one full word and
        /// needs padlen 1, which reads the tail bytes at 4, 5 and 6, while padlen 3 reads one byte.
        /// A padlen not matching the tail can read past the end.
        /// </summary>
        public static int calcSum(byte[] table, int padlen)
        {
            int sum = 0;
            int offset = 0;
            int i = table.Length >> 2;
            while (i-- > 0)
            {
                sum += ((table[offset] << 24)
                        | ((table[offset + 1] & 0xff) << 16)
                        | ((table[offset + 2] & 0xff) << 8)
                        | (table[offset + 3] & 0xff));
                offset += 4;
            }
            if (0 < padlen && padlen < 4)
            {
                sum += ((table[offset] << 24)
                        | (padlen < 3 ? ((table[offset + 1] & 0xff) << 16) : 0)
                        | (padlen < 2 ? ((table[offset + 2] & 0xff) << 8) : 0));
            }
            return sum;
        }////calcSum
        /// <summary>
        /// With padlen 0, any 1-3 trailing bytes are left out of the sum.
        /// </summary>
        public static int calcSum(byte[] table)
        {
            return calcSum(table, 0);
        }////calcSum
        /// <summary>
        /// Counts bits from the end of the array: byte b.Length - 1 - bitnum / Length, bit bitnum %
        /// Length. With Length 8 and b = {0x01, 0x80}, bitnum 7 tests 0x80 in b[1] and bitnum 8
        /// tests 0x01 in b[0]; both are true.
        /// </summary>
        public bool isSetBit(byte[] b, int bitnum, int Length)
        {
            return isSetBit(b[b.Length - 1 - (bitnum / Length)], bitnum % Length);
        }
        public static bool isSetBit(short num, int bitnum, int Length)
        {
            // BitConverter gives the machine's byte order; reversing it on a little-endian machine
            // puts the high byte first, so the last byte holds bits 0-7. With num 0x0102 and
            // Length 8, bitnum 8 is true and bitnum 9 is false.
            byte[] b = System.BitConverter.GetBytes(num);
            Array.Reverse(b);
            return isSetBit(b[b.Length - 1 - (bitnum / Length)], bitnum % Length);
        }
        public static bool isSetBit(byte b, int bitnum)
        {
            // True only when that one bit is 1; bitnum 8 to 31 on a byte always gives false.
            if ((b & (1 << bitnum)) == (1 << bitnum)) return true;
            else return false;
        }
    }
}

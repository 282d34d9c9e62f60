/*
 * Holds the raw bytes of a font's glyf table along with an array of per-glyph offsets, and slices
 * glyph records out of those bytes. Every lookup treats fOffsets[id] as the start of glyph id and
 * fOffsets[id + 1] as its end. fOffsets must therefore be assigned before any accessor is called,
 * with one entry more than the highest glyph id used. getCompositGlyph reads the component records
 * of a composite glyph from a FontDataReader and returns the component glyph indices. The nested
 * F2DOT14 type decodes the signed 2.14 fixed-point scale values those records carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace fit.PDFLib.FontLib
{
    public class GLYFTable
    {
        public GLYFTable()
        {

        }


        private long _address;
        public long Address
        {
            get { return _address; }
            set { _address = value; }
        }
        private uint _length;
        public uint Length
        {
            get { return _length; }
            set { _length = value; }
        }
        /// <summary>
        /// Glyph bytes that getGlyphData and getOffsetShortGlyphData copy from; both throw when it
        /// is null.
        /// </summary>
        private byte[] _raw;
        public byte[] Raw
        {
            get { return _raw; }
            set { _raw = value; }
        }
        private int _tag;
        public int tag
        {
            get { return _tag; }
            set { _tag = value; }
        }
        private uint _checksum;
        public uint CheckSum
        {
            get { return _checksum; }
            set { _checksum = value; }
        }

        /// <summary>
        /// Indexed by glyph id; consecutive entries bound one glyph, so equal neighbours mean a
        /// glyph with no data.
        /// </summary>
        private uint[] _offsets;
        public uint[] fOffsets
        {
            get { return _offsets; }
            set { _offsets = value; }
        }

        /// <summary>
        /// Returns the glyph's start offset, or 0 when any exception occurs, such as an id past the
        /// end of fOffsets or fOffsets being null.
        /// </summary>
        public uint getOffset(char id)
        {
            try
            {
                return fOffsets[id];
            }
            catch (Exception e)
            {
                string str = e.ToString();
                return 0;
            }
        }
        /// <summary>
        /// Returns -1 for a glyph with no outline, the start offset otherwise, and 0 if either
        /// lookup throws; the last entry has no following entry, so an id pointing at it lands in
        /// the catch.
        /// </summary>
        public int getOffsetEx(char id)
        {

            try
            {
                uint val = fOffsets[id];
                uint next = fOffsets[id + 1];
                if (val == next)
                {
                    // Any glyph that does not outline a shape, such as the space character, has no data, and the corresponding entry has the same value as that immediately preceding it.
                    return -1;
                }
                return (int)val;
            }
            catch (Exception e)
            {
                string str = e.ToString();
                return 0;
            }
        }
        /// <summary>
        /// No guard here, so an id without a following entry throws, unlike getOffset.
        /// </summary>
        public uint getLength(char id)
        {
            return fOffsets[id + 1] - fOffsets[id];
        }

        public byte[] getGlyphData(uint id)
        {
            uint offset = fOffsets[id];
            uint next = fOffsets[id + 1];
            // Rejects reversed offsets, a missing table and an end past the table, so Array.Copy
            // stays inside Raw; for example offsets 120 and 180 copy 60 bytes starting at
            // Raw[120].
            if (next < offset || Raw == null || next > (uint)Raw.Length)
            {
                throw new InvalidDataException("Glyph offsets are outside the glyf table.");
            }
            uint length = next - offset;
            byte[] ret = new byte[length];
            Array.Copy(Raw, offset, ret, 0, ret.Length);
            return ret;
        }

        public byte[] getOffsetShortGlyphData(uint id)
        {
            // Both offsets and the length are halved before copying, so offsets 40 and 100 copy 30
            // bytes from Raw[20]; only the halved end is checked against Raw.
            if (fOffsets[id + 1] < fOffsets[id] || Raw == null || fOffsets[id + 1] / 2 > (uint)Raw.Length)
            {
                throw new InvalidDataException("Glyph offsets are outside the glyf table.");
            }
            uint length = (fOffsets[id + 1] - fOffsets[id]);
            byte[] ret = new byte[length / 2];
            int offset = (int)(fOffsets[id] / 2);
            Array.Copy(Raw, offset, ret, 0, ret.Length);
            return ret;
        }

        private static byte[] Reverse(byte[] bytes, Endian endian)
        {
            // == binds tighter than ^, so the bytes are reversed exactly when the host byte order
            // differs from the requested one.
            if (BitConverter.IsLittleEndian ^ endian == Endian.Little)
                return bytes.Reverse().ToArray();
            return bytes;
        }
        private enum Endian
        {
            Little,
            Big
        }


        private class GlyphComponent
        {
            public short flags;
            public short glyphIndex;
            public short argument1;
            public short argument2;
            /// <summary>
            /// Holds both arguments packed into one 16-bit word when they are not stored as
            /// separate words.
            /// </summary>
            public UInt16 arg1and2;

            public F2DOT14 scale;
            public F2DOT14 xscale, yscale;
            public F2DOT14 scale01, scale10;
        }

        /// <summary>
        /// The reader must be positioned at the first component record. Each pass reads flags and
        /// glyph index, then one or two argument words, then at most one of the three scale forms.
        /// The loop stops after a component whose flags lack MORE_COMPONENTS. Only the glyph
        /// indices are returned, cast to char, in file order; arguments and scales are read so the
        /// reader advances past them.
        /// </summary>
        public char[] getCompositGlyph(FontDataReader reader)
        {
            List<GlyphComponent> components = new List<GlyphComponent>();

            GlyphComponent gc;
            do
            {
                gc = new GlyphComponent();
                gc.flags = reader.ReadInt16();
                gc.glyphIndex = reader.ReadInt16();

                if (OpenTypeDataType.isSetBit(gc.flags, OpenTypeDataType.ARG_1_AND_2_ARE_WORDS, 8))
                {
                    gc.argument1 = reader.ReadInt16();
                    gc.argument2 = reader.ReadInt16();
                }
                else
                {
                    gc.arg1and2 = reader.ReadUInt16();
                }

                if (OpenTypeDataType.isSetBit(gc.flags, OpenTypeDataType.WE_HAVE_A_SCALE, 8))
                {
                    gc.scale = new F2DOT14(reader.ReadInt16());
                }
                else if (OpenTypeDataType.isSetBit(gc.flags, OpenTypeDataType.WE_HAVE_AN_X_AND_Y_SCALE, 8))
                {
                    gc.xscale = new F2DOT14(reader.ReadInt16());
                    gc.yscale = new F2DOT14(reader.ReadInt16());
                }
                else if (OpenTypeDataType.isSetBit(gc.flags, OpenTypeDataType.WE_HAVE_A_TWO_BY_TWO, 8))
                {
                    gc.xscale = new F2DOT14(reader.ReadInt16());
                    gc.scale01 = new F2DOT14(reader.ReadInt16());
                    gc.scale10 = new F2DOT14(reader.ReadInt16());
                    gc.yscale = new F2DOT14(reader.ReadInt16());
                }

                components.Add(gc);
            } while (OpenTypeDataType.isSetBit(gc.flags, OpenTypeDataType.MORE_COMPONENTS, 8));

            GlyphComponent[] accent = new GlyphComponent[components.Count()];

            char[] idx = new char[accent.Length];
            for (int i = 0; i < components.Count(); i++)
            {

                accent[i] = components[i];
                idx[i] = (char)accent[i].glyphIndex;
            }
            return idx;
        }

        public class F2DOT14
        {
            double value;
            /// <summary>
            /// Only the low 16 bits of num are used, so a sign-extended short from ReadInt16
            /// decodes the same as its unsigned form.
            /// </summary>
            public F2DOT14(int num)
            {
                this.value = GLYFTable.F2DOT14.getF2DOT14Value(num);
            }
            public double get()
            {
                return value;
            }
            public static int length()
            {
                return 2;
            }
            public bool isSigned()
            {
                return true;
            }
            /// <summary>
            /// The top two bits pick the integer part: 00 gives 0, 01 gives 1, 10 gives -2 and 11
            /// gives -1. The low 14 bits add a fraction in units of 1/16384. For example 0x7000
            /// yields 1 + 12288/16384 = 1.75, and 0xC000 yields -1.
            /// </summary>
            public static double getF2DOT14Value(int lv)
            {
                bool neg1 = (lv & 0x8000) != 0;
                bool neg0 = (lv & 0x4000) != 0;

                double ret = (neg1 ? (neg0 ? -1 : -2) : (neg0 ? 1 : 0));
                int fraction = lv & 0x3FFF;
                if (fraction != 0)
                {
                    ret += fraction / 16384.0D;
                }
                return ret;
            }
        }
    }
}

/*
 * Maps character codes to glyph ids from a font's character-map data, held as three parallel
 * views: a format 4 table as 16-bit words, a format 12 table as 32-bit ints and a format 14 table
 * as raw big-endian bytes. The getGlyphId overloads route each lookup. A positive variation
 * selector first tries the format 14 data. Code points from 0x10000 to 0x10FFFF then go to the
 * format 12 data, and all others are cast to char for format 4. The fCmap fields must be filled
 * before lookups, and getCmap returns the bytes of the first subtable matching a format, platform
 * and encoding.
 */
using System;
using System.Linq;
using fit.PDFLib.FontLib.OpenType.CmapFormat;


namespace fit.PDFLib.FontLib
{
    public class CMAPTable
    {
        public static readonly int FORMAT4 = 4;
        public static readonly int FORMAT12 = 12;
        public static readonly int FORMAT14 = 14;
        public static readonly int PLATFORM_UNICODE = 0;
        public static readonly int PLATFORM_MACINTOSH = 1;
        public static readonly int PLATFORM_ISO = 2;
        public static readonly int PLATFORM_MICROSOFT = 3;
        public static readonly int PLATFORM_CUSTOM = 4;
        public static readonly int ENCODING_SYMBOL = 0;
        public static readonly int ENCODING_UNICODEBMP = 1;
        public static readonly int ENCODING_UNICODE_VARIATION_SEQUENCES = 5;
        /// <summary>
        /// Marker that getGlyphId14 returns when a sequence uses the default glyph. It exceeds any
        /// 16-bit glyph id, so it cannot collide with a real one, and getGlyphId then falls back to
        /// the ordinary lookup.
        /// </summary>
        public static readonly int DEFAULT_UVS_GLYPH_INDEX = 0xFFFFFF;
        public static readonly int MISSING_GLYPH_INDEX = 0;

        /// <summary>
        /// Byte offsets in the format 14 header: format at 0, length at 2 and numVarSelectorRecords
        /// at 6, with the records beginning at 10.
        /// </summary>
        protected static readonly int OFFSET_FORMAT = 0;
        protected static readonly int OFFSET_LENGTH = OFFSET_FORMAT + 2;
        protected static readonly int OFFSET_NUM_VAR_SELECTOR_RECORDS = OFFSET_LENGTH + 4;
        protected static readonly int OFFSET_NUM_VAR_SELECTOR_RECORDS_START = OFFSET_NUM_VAR_SELECTOR_RECORDS + 4;

        /// <summary>
        /// Within each 11-byte variation selector record, a 24-bit selector comes first, then the
        /// 32-bit default and non-default UVS table offsets at 3 and 7.
        /// </summary>
        protected static readonly int OFFSET_VAR_SELECTOR = 0;
        protected static readonly int OFFSET_DEFAULT_UVS_OFFSET = OFFSET_VAR_SELECTOR + 3;
        protected static readonly int OFFSET_NON_DEFAULT_UVS_OFFSET = OFFSET_DEFAULT_UVS_OFFSET + 4;

        /// <summary>
        /// A 5-byte non-default mapping holds a 24-bit code point, then a 16-bit glyph id at 3. A
        /// 4-byte default range holds a 24-bit start, then an 8-bit additional count at 3.
        /// </summary>
        protected static readonly int OFFSET_UNICODE_VALUE = 0;
        protected static readonly int OFFSET_GLYPH_ID = OFFSET_UNICODE_VALUE + 3;

        protected static readonly int OFFSET_START_UNICODE_VALUE = 0;
        protected static readonly int OFFSET_ADDITIONAL_COUNT = OFFSET_START_UNICODE_VALUE + 3;

        protected static readonly int NUM_VAR_SELECTOR_RECORDS_LENGTH = 11;
        protected static readonly int UVS_MAPPINGS_LENGTH = 5;
        protected static readonly int UNICODE_VALUE_RANGES_LENGTH = 4;


        public CMAPTable()
        {
           
        }

        /// <summary>
        /// fCmap4 is read as 16-bit words, fCmap12 as 32-bit values and fCmap14 as bytes.
        /// getGlyphId4 reads fCmap4 without a null check, so it must be set before any call reaches
        /// it; the other two give the missing glyph when null.
        /// </summary>
        public char[] fCmap4;
        public int[] fCmap12;
        public byte[] fCmap14;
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
        private ushort _version;
        public ushort Version
        {
            get { return _version; }
            set { _version = value; }
        }
        private ushort _numTables;
        public ushort NumTables
        {
            get { return _numTables; }
            set { _numTables = value; }
        }
        /// <summary>
        /// PlatformID and EncodingID are indexed in parallel with SubTables, and getCmap assumes
        /// both are at least as long.
        /// </summary>
        private ushort[] _ushortPID;
        public ushort[] PlatformID
        {
            get { return _ushortPID; }
            set { _ushortPID = value; }
        }
        private ushort[] _ushortEID;
        public ushort[] EncodingID
        {
            get { return _ushortEID; }
            set { _ushortEID = value; }
        }

        private uint[] _uintOffset;
        public uint[] Offset
        {
            get { return _uintOffset; }
            set { _uintOffset = value; }
        }

        private CmapFormat[] _cmpfmt;
        internal CmapFormat[] SubTables
        {
            get { return _cmpfmt; }
            set { _cmpfmt = value; }
        }

        /// <summary>
        /// Returns the bytes of the first non-null subtable whose format, platform id and encoding
        /// id all match, or null when none does.
        /// </summary>
        public byte[] getCmap(int format, int platform, int encoding) 
        {
            for (int i = 0; i < this.SubTables.Length; i++)
            {

                if (this.SubTables[i] != null && (this.SubTables[i]).getFormatNum() == format && this.PlatformID[i] == platform && this.EncodingID[i] == encoding) 
                {
                    return (this.SubTables[i]).getBytes();
                }
            }
            return null;
        }

        public char getGlyphId(char c) 
        {
            return getGlyphId4(c, this.fCmap4);
        }

        public char getGlyphId(int c) 
        {
            return getGlyphId(c, 0);
        }

        /// <summary>
        /// Only a concrete glyph id from format 14 is returned. The default marker or a miss falls
        /// through to the plain mapping of c, so a sequence marked as default resolves like the
        /// base character.
        /// </summary>
        public char getGlyphId(int c, int varSelector)
        {
            if (varSelector > 0) 
            {
                int ret = getGlyphId14(c, varSelector, this.fCmap14);
     
                if (ret != DEFAULT_UVS_GLYPH_INDEX && ret != MISSING_GLYPH_INDEX) 
                {
                    return (char)ret;
                }
            }

            if (c >= 0x10000 && c <= 0x10FFFF) 
            {
                return getGlyphId12(c, this.fCmap12);
            } 
            else 
            {
                return getGlyphId4((char)c, this.fCmap4);
            }
        }
        /// <summary>
        /// The format 4 header fills words 0 to 6, so endCount starts at word 7. One reserved word
        /// follows it before startCount, then idDelta and idRangeOffset, each segCount words long.
        /// Example: cmap[3] = 8 gives segCount 4, endCount at 7..10, startCount at 12..15, idDelta
        /// at 16..19 and idRangeOffset at 20..23.
        /// </summary>
        private char getGlyphId4(char c, char[] cmap) {
	       // Number of Segments
	       ushort segCount = (ushort)(cmap[3] / 2);
	       int endCounts = 7; // 8 bytes come before start of endCounts array
	       ushort startCounts = (ushort)(endCounts + segCount + 1);
	       ushort deltaArray = (ushort)(startCounts + segCount);
	       ushort rangeOffsetArray = (ushort)(deltaArray + segCount);
           // Finds the first segment whose end code is at or above c; that segment must still
           // start at or below c, which is tested next.
           ushort item = GEbinsearch(cmap, (ushort)(segCount), c, endCounts);

	       if (item == ushort.MaxValue)
	       {
	      	 return (char)MISSING_GLYPH_INDEX;
	       }
           int glyphIndex;
		   if (cmap[startCounts + item] > c)
		   {
			return (char)MISSING_GLYPH_INDEX;
		   }
		   // A nonzero idRangeOffset is a byte distance from its own word into the glyph index
		   // array. Halving it and adding c's distance from the segment start lands on the glyph
		   // word.
		   if (cmap[rangeOffsetArray + item] != 0)
		     {
	      	      glyphIndex = (cmap[rangeOffsetArray + item + (cmap[rangeOffsetArray + item] / 2 + (c - cmap[startCounts + item]))]);
	           }
	       	   else
		     {
    		      // The glyph is idDelta plus c modulo 65536; for example idDelta 65533 and c 65
    		      // give 65598, which wraps to 62.
    		      glyphIndex = (ushort)(cmap[deltaArray + item] + c) % 65536;
	           }

	       return (char)glyphIndex;
        }

        /// <summary>
        /// Binary search over sequential groups of three ints starting at index 4: start code, end
        /// code and start glyph id. cmap[3] supplies the group count and cmap[1] the table length
        /// in bytes. The bound is capped at the groups that fit after the 16-byte header.
        /// </summary>
        private char getGlyphId12(int c, int[] cmap) {
            if (cmap == null) return (char)MISSING_GLYPH_INDEX;

            int ends = cmap[3];
            int starts = 0;
            int idx = ends;
            if (idx > (cmap[1] - 16) / 12) {
                // 16 Bytes before start of array
                idx = (cmap[1] - 16) / 12;
            }

            while (starts < idx) {
                int mids = (starts + idx) / 2;
                int gp = 4 + 3 * mids;

                int @gs = cmap[gp];
                int ge = cmap[gp + 1];

                if (c < @gs) {
                    idx = mids;
                } else if (c > ge) {
                    starts = mids + 1;
                } else {
                    // Glyphs run consecutively inside a group: start 0x1F600 with glyph 500 maps
                    // 0x1F602 to 502. The char cast truncates the sum to 16 bits.
                    char res = (char)cmap[gp + 2];
                    res += (char)(c - @gs);

                    return res;
                }

            }


            return (char)MISSING_GLYPH_INDEX;
        }

        /// <summary>
        /// Lower-bound search over length words of ar starting at idx. It returns the smallest m
        /// with ar[idx + m] &gt;= toSearch, or ushort.MaxValue when none qualifies or length is 0
        /// or 65535. For end codes 0x40, 0x7A, 0xFFFF and toSearch 0x41 it returns 1. An index
        /// outside ar makes it return 0.
        /// </summary>
        private ushort GEbinsearch(char [] ar, int length, char toSearch, int idx) {

            int x, y, m;
            int return_value = System.UInt16.MaxValue;

            if (length == 0 || length == System.UInt16.MaxValue)
                return System.UInt16.MaxValue;

            x = 0;
	 y = (ushort)(length - 1);
            try {
	    while (y >= x)
	      {
		m = (y + x) / 2;
		ushort ch = ((ushort)((ar[idx + m])));
		if (ch >= toSearch)
		  {
		    // Records the candidate and keeps searching left for an earlier qualifying entry.
		    return_value = m;
		    y = m = m - 1;
		  }
		else
		  {
		    x = m = m + 1;
		  }
	      }
            } catch(Exception) {
	      return_value = 0;
	    }

	    return (ushort)return_value;
        }

        /// <summary>
        /// Walks the variation selector records in order and examines only the first whose selector
        /// equals p_varSelector. Its non-default mappings yield an explicit glyph id, and its
        /// default ranges yield DEFAULT_UVS_GLYPH_INDEX. Anything else, including a null table or
        /// no matching selector, yields MISSING_GLYPH_INDEX. All offsets are relative to the start
        /// of the byte array.
        /// </summary>
        public int getGlyphId14(int p_codePoint, int p_varSelector, byte [] cmap) {
            if (cmap == null) {
                return MISSING_GLYPH_INDEX;
            }
            int cPos = 0;
            int num_var = (int)ReadUInt32(cmap, cPos + OFFSET_NUM_VAR_SELECTOR_RECORDS);
            int defNonUVSstart = cPos + OFFSET_NUM_VAR_SELECTOR_RECORDS_START;

            int i;
            int varSelector;
            int def_uvs_table_pntr;
            int nondef_uvs_table_pntr;
            int nondef_uvs_table;
            int def_uvs_table;
            for (i = 0; i < num_var; defNonUVSstart += NUM_VAR_SELECTOR_RECORDS_LENGTH, i++) {
                varSelector = (int)ReadUInt24(cmap, defNonUVSstart + OFFSET_VAR_SELECTOR);
                def_uvs_table_pntr = (int)ReadUInt32(cmap, defNonUVSstart + OFFSET_DEFAULT_UVS_OFFSET);
                nondef_uvs_table_pntr = (int)ReadUInt32(cmap, defNonUVSstart + OFFSET_NON_DEFAULT_UVS_OFFSET);

                // An offset of 0 means that table is absent, so it has no entries.
                nondef_uvs_table = nondef_uvs_table_pntr == 0 ? 0 : (int) ReadUInt32(cmap, cPos + nondef_uvs_table_pntr);
                def_uvs_table = def_uvs_table_pntr == 0 ? 0 : (int)ReadUInt32(cmap, cPos + def_uvs_table_pntr);
                // Skips the 32-bit count so the pointers address the first entry. For an absent
                // table the count is 0, so the pointer is never read.
                nondef_uvs_table_pntr = cPos + nondef_uvs_table_pntr + 4;
                def_uvs_table_pntr = cPos + def_uvs_table_pntr + 4;
                int uvsmappingStart;
                int otherMappingStart;
                int utmp;
                int gidtmp;
                int defStart;
                int defCnt;
                if (p_varSelector == varSelector) {
                    otherMappingStart = nondef_uvs_table_pntr;
                    for (utmp = 0; utmp < nondef_uvs_table; utmp++) {
                        uvsmappingStart = otherMappingStart;
                        otherMappingStart += UVS_MAPPINGS_LENGTH;
                        gidtmp = ReadUInt16(cmap, uvsmappingStart + OFFSET_GLYPH_ID);
                        uint unicodeValue = ReadUInt24(cmap, uvsmappingStart + OFFSET_UNICODE_VALUE);
                        if (p_codePoint == unicodeValue) {
                            return gidtmp;
                        }

                        // Mappings are in ascending code point order, so once one passes
                        // p_codePoint no later entry can match.
                        if (p_codePoint < unicodeValue) {
                            break;
                        }
                    }

                    defStart = def_uvs_table_pntr;
                    defCnt = def_uvs_table;
                    for (utmp = 0; utmp < defCnt; utmp++) {
                        int dUVStart = defStart;
                        defStart += UNICODE_VALUE_RANGES_LENGTH;
                        int unicodeValueStart = (int)ReadUInt24(cmap, dUVStart + OFFSET_START_UNICODE_VALUE);
                        int unicodeValueAdditionalCount = cmap[dUVStart + OFFSET_ADDITIONAL_COUNT];
                        if (unicodeValueStart == p_codePoint) {
                            return DEFAULT_UVS_GLYPH_INDEX;
                        } else if (unicodeValueStart < p_codePoint) {
                            // A range covers start through start plus additionalCount; start
                            // 0x4E00 with count 3 covers 0x4E02. With a count of 0 only the start
                            // itself matches, which the equality test above already handles.
                            if (unicodeValueAdditionalCount != 0 && unicodeValueStart + unicodeValueAdditionalCount >= p_codePoint) {
                                return DEFAULT_UVS_GLYPH_INDEX;
                            }
                        } else {
                            break;
                        }
                    }
                    // Stops after the matching selector's tables.
                    break;
                }
            }
            return MISSING_GLYPH_INDEX;
        }

        public ushort ReadUInt16(byte[] data, long offset)
        {
            return BitConverter.ToUInt16(ReadByteCount(data, offset, 2), 0);
        }

        public uint ReadUInt32(byte[] data, long offset)
        {
            return BitConverter.ToUInt32(ReadByteCount(data, offset, 4), 0);
        }
        /// <summary>
        /// Reads three big-endian bytes into the low bytes of a zeroed four-byte buffer: bytes 01
        /// F6 02 become 02 F6 01 00, read as 0x01F602.
        /// </summary>
        public uint ReadUInt24(byte[] data, long offset)
        {
            byte[] inta = new byte[4];

            Array.Copy(ReadByteCount(data, offset, 3), inta, 3);

            uint i24 = BitConverter.ToUInt32(inta, 0);
            
            return i24;
        }

        /// <summary>
        /// Copies count bytes from offset and reverses them, turning the font's big-endian order
        /// into the little-endian order that BitConverter reads on little-endian machines. Reading
        /// past the end of data throws.
        /// </summary>
        private byte[] ReadByteCount(byte[] data, long offset, int count)
        {
            byte[] outbyted = new byte[count];
            Array.Copy(data, offset, outbyted, 0, outbyted.Length);
            Array.Reverse(outbyted);
            return outbyted;
        }
    }
}

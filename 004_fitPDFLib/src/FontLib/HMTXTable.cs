/*
 * Holds an hmtx table's bytes and looks up glyph advance widths straight from Raw at computed
 * offsets. The constructor sizes the AdvanceWidth, Lsb and LeftSideBearing arrays from the glyph
 * counts. It also fixes the record layout that getAdvanceWidth relies on: 4-byte records, advance
 * width at byte 0, lsb at byte 2. Raw has to be assigned before a lookup, since getAdvanceWidth
 * reads only Raw and never the arrays.
 */
namespace fit.PDFLib.FontLib
{
    public class HMTXTable
    {
        public ushort[] AdvanceWidth;
        public short[] Lsb;
        public ushort numberOfHMetrics;
        public short[] LeftSideBearing;
        public ushort numGlyphs;


        public HMTXTable(ushort numberOfHMetrics, ushort numGlyphs)
        {
            AdvanceWidth = new ushort[numberOfHMetrics];
            Lsb = new short[numberOfHMetrics];
            // The subtraction is done in int. numGlyphs 100 and numberOfHMetrics 40 give 60
            // entries, while a numberOfHMetrics above numGlyphs gives a negative length and new
            // throws OverflowException.
            LeftSideBearing = new short[(numGlyphs - numberOfHMetrics)];
            this.numGlyphs = numGlyphs;
            this.numberOfHMetrics = numberOfHMetrics;
            OFFSET_H_METRICS = 0;
            LENGTH_USHORT = 2;

            OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH = 0;
            // These layout values must be set here because getAdvanceWidth reads them; they put
            // lsb at 0 + 2 = 2 and make each record 2 + 2 = 4 bytes.
            OFFSET_LONG_HOR_METRICS_LSB = OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH + LENGTH_USHORT;
            LENGTH_LONG_HOR_METRICS = LENGTH_USHORT + LENGTH_USHORT;
        }

        private long _address;
        /// <summary>
        /// Address.
        /// </summary>
        public long Address
        {
            get { return _address; }
            set { _address = value; }
        }

        private uint _length;
        /// <summary>
        /// Length.
        /// </summary>
        public uint Length
        {
            get { return _length; }
            set { _length = value; }
        }

        private byte[] _raw;
        /// <summary>
        /// Raw Data.
        /// </summary>
        public byte[] Raw
        {
            get { return _raw; }
            set { _raw = value; }
        }

        private int _tag;
        /// <summary>
        /// table tag(ASCII).
        /// </summary>
        public int tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        private uint _checkSum;
        /// <summary>
        /// CheckSum.
        /// </summary>
        public uint CheckSum
        {
            get { return _checkSum; }
            set { _checkSum = value; }
        }
        //Data Field
        private long _OFFSET_H_METRICS;   //offset to the beginning of hMetrics (= 0)
        public long OFFSET_H_METRICS
        {
            get { return _OFFSET_H_METRICS; }
            set { _OFFSET_H_METRICS = value; }
        }
        private int _LENGTH_USHORT;		//sizeof unsigned short (= 2)
        public int LENGTH_USHORT
        {
            get { return _LENGTH_USHORT; }
            set { _LENGTH_USHORT = value; }
        }
        private long _OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH;	//offset to advanceWidth value (=0)
        public long OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH
        {
            get { return _OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH; }
            set { _OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH = value; }
        }
        private long _OFFSET_LONG_HOR_METRICS_LSB;               //offset to lsb value (= OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH
                                                                 // + LENGTH_USHORT)
        public long OFFSET_LONG_HOR_METRICS_LSB
        {
            get { return _OFFSET_LONG_HOR_METRICS_LSB; }
            set { _OFFSET_LONG_HOR_METRICS_LSB = value; }
        }
        private int _LENGTH_LONG_HOR_METRICS;	//( = LENGTH_USHORT + LENGTH_USHORT)
        protected int LENGTH_LONG_HOR_METRICS
        {
            get { return _LENGTH_LONG_HOR_METRICS; }
            set { _LENGTH_LONG_HOR_METRICS = value; }
        }

        /// <summary>
        /// Uses the p_numOfHMetrics argument, not the numberOfHMetrics field, to choose between the
        /// glyph's own record and the last record.
        /// </summary>
        public uint getAdvanceWidth(int p_numOfHMetrics, int p_gid)
        {
            uint ret = 0;
            long offset = OFFSET_H_METRICS;
            if (p_gid < p_numOfHMetrics)
            {
                // E.g. p_gid 2 reads the ushort at 0 + 4 * 2 + 0 = 8 in Raw through UshortToUInt.
                offset = OFFSET_H_METRICS + LENGTH_LONG_HOR_METRICS * p_gid;
                offset += OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH;
                ret = OpenTypeDataType.UshortToUInt(Raw, offset);
            }
            else
            {
                // Glyphs past the last full record share its advance width: with p_numOfHMetrics
                // 3, p_gid 7 reads offset 0 + 4 * 2 = 8, the same bytes as glyph 2.
                offset = OFFSET_H_METRICS + LENGTH_LONG_HOR_METRICS * (p_numOfHMetrics - 1);
                offset += OFFSET_LONG_HOR_METRICS_ADVANCE_WIDTH;
                ret = OpenTypeDataType.UshortToUInt(Raw, offset);
            }
            return ret;
        }////getAdvanceWidth
    }
}

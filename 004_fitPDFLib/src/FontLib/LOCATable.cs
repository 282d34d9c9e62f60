/*
 * Stores the location, raw bytes, tag, checksum and a decoded offsets array of a font's loca
 * table, with no parsing or checks of its own, so whatever fills it must set each value.
 */
namespace fit.PDFLib.FontLib
{
    public class LOCATable
    {
        public LOCATable()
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

        private uint[] _offsets;
        /// <summary>
        /// The array type matches GLYFTable.fOffsets, so the same array can be assigned to it.
        /// </summary>
        public uint[] fOffsets
        {
            get { return _offsets; }
            set { _offsets = value; }
        }
    }
}

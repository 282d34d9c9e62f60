/*
 * Plain holder for one font table's location (Address, Length), bytes, tag and checksum, plus a
 * short array. Nothing here parses Raw, so whatever fills these properties has to keep _cvt in
 * step with Raw itself.
 */
namespace fit.PDFLib.FontLib
{
    public class CVTTable
    {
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

        /// <summary>
        /// Same int form as the OpenTypeDataType tag constants, where getId packs four ASCII bytes
        /// big-endian, e.g. "cvt " becomes 0x63767420.
        /// </summary>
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

        private short[] cvt;
        /// <summary>
        /// array of FUnit.
        /// </summary>
        public short[] _cvt
        {
            get { return cvt; }
            set { cvt = value; }
        }

    }
}

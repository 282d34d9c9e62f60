namespace fit.PDFLib.FontLib
{
    /// <summary>
    /// Fields of the maxp table. Version 0.5 fonts, used with CFF, carry only the glyph count, so
    /// the other maximums apply only to version 1.0 tables.
    /// </summary>
    public class MAXPTable
    {

        /// <summary>
        /// Offset of the table within the font file.
        /// </summary>
        private long _address;
        /// <summary>
        /// Address.
        /// </summary>
        public long Address
        {
            get { return _address; }
            set { _address = value; }
        }

        /// <summary>
        /// Length of the table in bytes as given in the table directory, not including padding.
        /// </summary>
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
        /// Packed like the OpenTypeDataType tag constants, so it can be compared with
        /// OpenTypeDataType.maxp.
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

        /// <summary>
        /// Checksum as stored in the table directory; it stays zero until it is set.
        /// </summary>
        private uint _checkSum = 0;
        /// <summary>
        /// CheckSum.
        /// </summary>
        public uint CheckSum
        {
            get { return _checkSum; }
            set { _checkSum = value; }
        }

        private ushort _Version;
        /// <summary>
        /// 0x00010000(major version) for TrueType.
        /// 0x00005000(subversion) for CFF.
        /// </summary>
        public ushort Version
        {
            get { return _Version; }
            set { _Version = value; }
        }

        private ushort _subVersion;
        /// <summary>
        /// Zero(minor version) for TrueType.
        /// 0x1000 for CFF.
        /// </summary>
        public ushort subVersion
        {
            get { return _subVersion; }
            set { _subVersion = value; }
        }

        /// <summary>
        /// Upper bound for every glyph ID, and the count that sizes the hmtx and loca arrays.
        /// </summary>
        private ushort _numGlyphs;
        /// <summary>
        /// The number of glyphs in the font.
        /// </summary>
        public ushort NumGlyphs
        {
            get { return _numGlyphs; }
            set { _numGlyphs = value; }
        }

        private ushort _maxPoints;
        /// <summary>
        /// Maximum points in a non-composite glyph.
        /// </summary>
        public ushort MaxPoints
        {
            get { return _maxPoints; }
            set { _maxPoints = value; }
        }

        private ushort _maxContours;
        /// <summary>
        /// Maximum contours in a non-composite glyph.
        /// </summary>
        public ushort MaxContours
        {
            get { return _maxContours; }
            set { _maxContours = value; }
        }

        private ushort _maxCompositePoints;
        /// <summary>
        /// Maximum points in a composite glyph.
        /// </summary>
        public ushort MaxCompositePoints
        {
            get { return _maxCompositePoints; }
            set { _maxCompositePoints = value; }
        }

        private ushort _maxCompositeContours;
        /// <summary>
        /// Maximum contours in a composite glyph.
        /// </summary>
        public ushort MaxCompositeContours
        {
            get { return _maxCompositeContours; }
            set { _maxCompositeContours = value; }
        }

        private ushort _maxZones;
        /// <summary>
        /// 1 if instructions do not use the twilight zone (Z0),
        /// or 2 if instructions do use Z0; should be set to 2 in most cases.
        /// </summary>
        public ushort MaxZones
        {
            get { return _maxZones; }
            set { _maxZones = value; }
        }

        private ushort _maxTwilightPoints;
        /// <summary>
        /// Maximum points used in Z0.
        /// </summary>
        public ushort MaxTwilightPoints
        {
            get { return _maxTwilightPoints; }
            set { _maxTwilightPoints = value; }
        }

        private ushort _maxStorage;
        /// <summary>
        /// Number of Storage Area locations.
        /// </summary>
        public ushort MaxStorage
        {
            get { return _maxStorage; }
            set { _maxStorage = value; }
        }

        private ushort _maxFunctionDefs;
        /// <summary>
        /// Number of FDEFs.
        /// </summary>
        public ushort MaxFunctionDefs
        {
            get { return _maxFunctionDefs; }
            set { _maxFunctionDefs = value; }
        }

        private ushort _maxInstructionDefs;
        /// <summary>
        /// Number of IDEFs.
        /// </summary>
        public ushort MaxInstructionDefs
        {
            get { return _maxInstructionDefs; }
            set { _maxInstructionDefs = value; }
        }

        private ushort _maxStackElements;
        /// <summary>
        /// Maximum stack depth.
        /// </summary>
        public ushort MaxStackElements
        {
            get { return _maxStackElements; }
            set { _maxStackElements = value; }
        }

        private ushort _maxSizeOfInstructions;
        /// <summary>
        /// Maximum byte counts for glyph instructions.
        /// </summary>
        public ushort MaxSizeOfInstructions
        {
            get { return _maxSizeOfInstructions; }
            set { _maxSizeOfInstructions = value; }
        }

        private ushort _maxComponentElements;
        /// <summary>
        /// Maximum number of components referenced at the top level for any composite glyph.
        /// </summary>
        public ushort MaxComponentElements
        {
            get { return _maxComponentElements; }
            set { _maxComponentElements = value; }
        }

        private ushort _maxComponentDepth;
        /// <summary>
        /// Maximum levels of recursion;
        /// 1 for simple components.
        /// </summary>
        public ushort MaxComponentDepth
        {
            get { return _maxComponentDepth; }
            set { _maxComponentDepth = value; }
        }
    }
}

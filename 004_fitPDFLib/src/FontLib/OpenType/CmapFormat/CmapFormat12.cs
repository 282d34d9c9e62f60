/*
 * Parses a cmap format 12 subtable from a FontDataReader positioned just after its format field,
 * filling the header fields and the parallel startCharCode, endCharCode and startGlyphID arrays,
 * one entry per group. It totals the bytes read. It then copies that many bytes of reader.GetRaw
 * into Raw, starting at the format field. getBytes returns Raw and getSize returns the total.
 */
using System;
using System.IO;

namespace fit.PDFLib.FontLib.OpenType.CmapFormat
{
    sealed class CmapFormat12 : CmapFormat
    {
        public readonly ushort formatnum = 12;

        public ushort format;//format标号，格式向上兼容CMAP Format4，format的值为12
        public ushort reserved;//保留，必须设置为0
        public UInt32 length;//当前子表的长度（以字节计数）
        public UInt32 language;//语言码，详见OpenType规范
        public UInt32 nGroups;//接下来的groups的个数
        public uint[] startCharCode;//字符映像片断的开始
        public uint[] endCharCode;//字符映像片断的结束
        public uint[] startGlyphID;//字符映像的开始GlyphID

        public int size;
        byte[] Raw;
        public override int getFormatNum()
        {
            return this.formatnum;
        }
        public override int getSize()
        {
            return this.size;
        }
        public override byte[] getBytes()
        {
            return this.Raw;
        }
        public CmapFormat12(FontDataReader reader)
        {
            // Counts bytes, not shorts: 2 (format) + 2 + 4 + 4 + 4 for the header, then 12 per
            // group, so nGroups 2 gives 16 + 24 = 40.
            int numOfShorts = 0;
            long cmapCopyOffset = reader.getPosition() - 2;  //因为程序前面已经读取了editorCmapFormat12.cmapFormat,
                                                             //因此cmapCopyOffset需要前移2个字节,这样才能向Raw[]里面拷贝完整的cmap format12
            this.format = formatnum;
            numOfShorts += OpenTypeDataType.length_USHORT;

            this.reserved = reader.ReadUInt16();
            numOfShorts += OpenTypeDataType.length_USHORT;

            this.length = reader.ReadUInt32();//读取CMap Format12中当前子表的长度（以字节计数）
            numOfShorts += OpenTypeDataType.length_ULONG;

            this.language = reader.ReadUInt32();//语言码，详见OpenType规范
            numOfShorts += OpenTypeDataType.length_ULONG;

            this.nGroups = reader.ReadUInt32();//接下来的groups的个数
            numOfShorts += OpenTypeDataType.length_ULONG;

            // Runs before the arrays are sized from nGroups, so a count larger than the remaining
            // bytes allow at 12 per group throws instead of allocating.
            checkCount(reader, this.nGroups, OpenTypeDataType.length_ULONG * 3);
            this.startCharCode = new uint[this.nGroups];
            this.endCharCode = new uint[this.nGroups];
            this.startGlyphID = new uint[this.nGroups];
            for (int i = 0; i < this.nGroups; i++)
            {
                this.startCharCode[i] = reader.ReadUInt32();
                numOfShorts += OpenTypeDataType.length_ULONG;

                this.endCharCode[i] = reader.ReadUInt32();
                numOfShorts += OpenTypeDataType.length_ULONG;

                this.startGlyphID[i] = reader.ReadUInt32();
                numOfShorts += OpenTypeDataType.length_ULONG;
            }//for

            // size comes from what was actually read, not from the length field.
            this.size = numOfShorts;
            this.Raw = new byte[numOfShorts];
            Array.Copy(reader.GetRaw, cmapCopyOffset, this.Raw, 0, (long)Raw.Length);
        }//ctor

        /// <summary>
        /// Divides the remaining byte count instead of multiplying count, so no product can
        /// overflow; a position past the end makes remaining negative and also throws.
        /// </summary>
        private static void checkCount(FontDataReader reader, uint count, int recordSize)
        {
            long remaining = reader.GetRaw.Length - reader.getPosition();
            if (remaining < 0 || count > remaining / recordSize)
                throw new InvalidDataException("cmap format 12 group count exceeds the font data.");
        }
    }//CmapFormat12
}

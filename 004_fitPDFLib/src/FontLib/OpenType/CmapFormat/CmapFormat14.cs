/*
 * Parses a cmap format 14 subtable from a FontDataReader positioned just after its format field.
 * It first reads every variation selector record. It then seeks to each record's default and
 * non-default UVS tables, at offsets from the format field, and builds a CMAPSubtableVSRecord
 * stored in format14 under the selector's value. Finally it copies length bytes from the format
 * field into Raw and sets size to length. The reader is left wherever the last table read ended,
 * not at the end of the subtable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace fit.PDFLib.FontLib.OpenType.CmapFormat
{
    sealed class CmapFormat14 : CmapFormat
    {
        public readonly int formatnum = 14;
        public ushort format;
        public uint length;
        public uint numVarSelectorRecords;
        public UInt24[] varSelector;
        public uint[] defaultUVSOffset;
        public uint[] nonDefaultUVSOffset;
        public class CMAPSubtableVSRecord
        {
            public UInt24 varSelector;
            public uint numUnicodeValueRanges;
            public uint[] startUnicodeValue;      // Unicode是一个UInt24数组,我们把它存储为uint
            public uint[] additionalCount;
            public uint numUVSMappings;
            public uint[] unicodeValue;         // Unicode是一个UInt24数组,我们把它存储为uint
            public uint[] glyphID;
        }//CMAPSubtableVSRecord
        public uint numUnicodeValueRanges;
        public UInt24 startUnicodeValue;
        public byte additionalCount;
        public uint numUVSMappings;
        public UInt24 unicodeValue;
        public ushort glyphID;

        public Dictionary<uint, CMAPSubtableVSRecord> format14;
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
        public CmapFormat14(FontDataReader reader)
        {
            // The format field has already been read, so the start of the bytes copied into Raw
            // is moved back over its two bytes.
            long beginPosition = reader.getPosition() - 2;

            this.format = (ushort)formatnum;

            // length counts from the format field, which is why the final copy starts at
            // beginPosition.
            this.length = reader.ReadUInt32();//字节数

            this.numVarSelectorRecords = reader.ReadUInt32();//numVarSelectorRecords，变化根选择器的个数
            // Selector records are 11 bytes each (3-byte selector and two 4-byte offsets), so 5
            // records need 55 bytes left after the count.
            checkCount(reader, this.numVarSelectorRecords, OpenTypeDataType.length_UINT24 + OpenTypeDataType.length_ULONG * 2);
            this.varSelector = new UInt24[numVarSelectorRecords];
            this.defaultUVSOffset = new uint[numVarSelectorRecords];
            this.nonDefaultUVSOffset = new uint[numVarSelectorRecords];
            for (int i = 0; i < numVarSelectorRecords; i++)
            {
                varSelector[i] = new UInt24(reader.ReadUInt24());//readUInt24()读取3个byte存储成为一个uint变量
                defaultUVSOffset[i] = reader.ReadUInt32();
                nonDefaultUVSOffset[i] = reader.ReadUInt32();
            }//for
            // Keyed by UInt24.Value of the selector; Add throws ArgumentException if two records
            // share a selector.
            format14 = new Dictionary<uint, CMAPSubtableVSRecord>();
            CMAPSubtableVSRecord sub14 = null;
            //读取字表，CMAP Format14包含若干对变化根选择器 (VSID or VS or VSIDs)
            for (int i = 0; i < numVarSelectorRecords; i++)
            {
                // Each table is read at its offset from the start of the subtable.
                uint currOffset = this.defaultUVSOffset[i];
                // A zero default offset skips the whole record, so its non-default table is not
                // read either.
                if (currOffset == 0) continue;//读取需要的字表
                reader.Seek(beginPosition + currOffset);
                sub14 = new CMAPSubtableVSRecord();
                sub14.numUnicodeValueRanges = reader.ReadUInt32();
                sub14.varSelector = varSelector[i];//记下VarSelector
                // Default UVS ranges take 4 bytes each: a 3-byte start value and a 1-byte
                // additionalCount.
                checkCount(reader, sub14.numUnicodeValueRanges, OpenTypeDataType.length_UINT24 + OpenTypeDataType.length_BYTE);
                sub14.startUnicodeValue = new uint[sub14.numUnicodeValueRanges];
                sub14.additionalCount = new uint[sub14.numUnicodeValueRanges];
                for (int j = 0; j < sub14.numUnicodeValueRanges; j++)
                {
                    sub14.startUnicodeValue[j] = reader.ReadUInt24();
                    sub14.additionalCount[j] = reader.ReadByte();
                }//for
                //接着读取非默认UVS表，要求并不是必须存在的
                currOffset = this.nonDefaultUVSOffset[i];
                // This continue comes before Add, so a record with default ranges but no
                // non-default table is dropped; format14 only gets records whose two offsets are
                // both nonzero.
                if (currOffset == 0) continue;
                reader.Seek(beginPosition + currOffset);
                sub14.numUVSMappings = reader.ReadUInt32();
                // Mappings take 5 bytes each: a 3-byte Unicode value and a 2-byte glyph ID.
                checkCount(reader, sub14.numUVSMappings, OpenTypeDataType.length_UINT24 + OpenTypeDataType.length_USHORT);
                sub14.unicodeValue = new uint[sub14.numUVSMappings];
                sub14.glyphID = new uint[sub14.numUVSMappings];
                for (int j = 0; j < sub14.numUVSMappings; j++)
                {
                    sub14.unicodeValue[j] = reader.ReadUInt24();
                    sub14.glyphID[j] = reader.ReadUInt16();
                }//for
                format14.Add(varSelector[i].Value, sub14);
            }//for i
            //Raw修改为用于存储CMAP Format14原始数据，后面的程序用得着
            if (beginPosition < 0 || this.length > reader.GetRaw.Length - beginPosition)
                throw new InvalidDataException("cmap format 14 length exceeds the font data.");
            // Raw and size are filled once for the whole subtable.
            this.Raw = new byte[this.length];
            // Copies from the saved beginPosition, so the result does not depend on where the
            // seeks left the reader.
            Array.Copy(reader.GetRaw, beginPosition, this.Raw, 0, this.Raw.Length);
            this.size = (int)this.length;
        }//ctor

        /// <summary>
        /// Measures from the current position, which after a Seek is the start of the table just
        /// found; dividing instead of multiplying keeps count times recordSize from overflowing.
        /// </summary>
        private static void checkCount(FontDataReader reader, uint count, int recordSize)
        {
            long remaining = reader.GetRaw.Length - reader.getPosition();
            if (remaining < 0 || count > remaining / recordSize)
                throw new InvalidDataException("cmap format 14 record count exceeds the font data.");
        }
    }//CmapFormat14
}

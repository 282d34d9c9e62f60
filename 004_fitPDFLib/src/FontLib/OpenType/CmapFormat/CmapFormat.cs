/*
 * Base for parsed cmap subtables, each reporting its format number, byte size and raw bytes; the
 * nested UInt24 keeps a 24-bit value as three bytes, low byte first.
 */
namespace fit.PDFLib.FontLib.OpenType.CmapFormat
{
    abstract class CmapFormat
    {
        protected CmapFormat()
        {
        }

        public struct UInt24
        {
            byte b0;
            byte b1;
            byte b2;
            public UInt24(uint value)
            {
                // Bits above 23 are dropped: 0x01FE0F00 reads back as 0xFE0F00.
                b0 = (byte)(value & 0xFF);
                b1 = (byte)(value >> 8);
                b2 = (byte)(value >> 16);
            }
            public uint Value
            {
                get
                {
                    return
                        (uint)((b0 | b1 << 8 | b2 << 16));
                }
            }
        }
        public abstract int getFormatNum();
        public abstract int getSize();
        public abstract byte[] getBytes();
    }//CmapFormat
}

/*
 * Names the OpenType GPOS lookup types one to seven and the ValueFormat flag bits. A value record
 * carries one 16-bit field for each set bit, in bit order starting from XPlacement.
 */
namespace fit.PDFLib.FontLib.OpenType
{
    #region Enumulation

    public enum GposLookupType : ushort
    {
        SingleAdjustment = 1,
        PairAdjustment = 2,
        CursiveAttachment = 3,
        MarkToBaseAttachment = 4,
        MarkToLigatureAttachment = 5,
        MarkToMarkAttachment = 6,
        ContextPositioning = 7,
    }

    public enum ValueFormat : ushort
    {
        XPlacement = 0x0001,
        YPlacement = 0x0002,
        XAdvance = 0x0004,
        YAdvance = 0x0008,
        XPlaDevice = 0x0010,
        YPlaDevice = 0x0020,
        XAdvDevice = 0x0040,
        YAdvDevice = 0x0080
    }

    #endregion
}

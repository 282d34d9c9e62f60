namespace fit.PDFLib.FontLib.OpenType
{
    /// <summary>
    /// Flags combine with bitwise OR; Reserved covers the upper twelve bits, so test with AND.
    /// </summary>
    public enum LookupFlag : ushort
    {
        /// <summary>
        /// 右から左に評価します。
        /// フォントが対応していない場合は、左から右になります。
        /// </summary>
        RightToLeft = 0x0001,
        /// <summary>
        /// 基本字形をLookupの評価対象外にします。
        /// </summary>
        IgnoreBaseGlyphs = 0x0002,
        /// <summary>
        /// 合字をLookupの評価対象外にします。
        /// </summary>
        IgnoreLigatures = 0x0004,
        /// <summary>
        /// 発音記号をLookupの評価対象外にします。
        /// </summary>
        IgnoreMarks = 0x0008,
        Reserved = 0xFFF0
    }


}

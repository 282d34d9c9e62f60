/*
 * Names the OpenType GSUB lookup type codes one to five as unsigned 16-bit values.
 */
namespace fit.PDFLib.FontLib.OpenType
{
    #region

    public enum GsubLookupType : ushort
    {
        SingleSubstitution = 1,
        MultipleSubstitution = 2,
        AlternateSubstitution = 3,
        LigatureSubstitution = 4,
        ContextualSubstitution = 5,
    }
    #endregion
}

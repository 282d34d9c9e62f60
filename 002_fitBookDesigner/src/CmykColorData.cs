/*
 * Plain holder for a colour given as CMYK and RGB strings.
 */
namespace fit.BookDesigner
{
    public class CmykColorData{
        public string Cmyk;
        public string Rgb;
    }
}

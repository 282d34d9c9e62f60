/*
 * Holds one page's object numbers, an ordered list of font reference records and an optional font
 * list for the page. Callers add a record with setFontRefData, then read or fill its PDF object
 * numbers (font, descendant font, ToUnicode, font file, descriptor) by the record's position in
 * the list, which follows insertion order.
 */
using System;
using System.Collections.Generic;
using fit.PDFLib.FontLib;

namespace fit.PDFLib
{
    public class PDFPageResources
    {
        public int pageNum
        {
            get; set;
        }

        public int objRef
        {
            get; set;
        }

        public int versionNum
        {
            get; set;
        }

        public int parentsRef
        {
            get; set;
        }


        /// <summary>
        /// Position in this list is the index that every accessor takes; an index outside 0 to
        /// Count - 1 throws ArgumentOutOfRangeException from the List indexer.
        /// </summary>
        private List<FontRefData> fontRefData = new List<FontRefData>();    // Font Object
        /// <summary>
        /// Only objRef and versionNum are set here; pageNum and parentsRef stay 0 until assigned.
        /// </summary>
        public PDFPageResources(int orf, int vm)
        {
            this.objRef = orf;
            this.versionNum = vm;
        }
        public void setFontRefData(FontRefData frd)
        {
            this.fontRefData.Add(frd);
        }
        public int getFontRefDataCount()
        {
            return this.fontRefData.Count;
        }
        public string getFontRefDataName(int i)
        {
            return this.fontRefData[i].fontName;
        }
        public void setFontRefDataRefNum(int i, int num)
        {
            this.fontRefData[i].objRef = num;
        }
        public int getFontRefDataRefNum(int i)
        {
            return this.fontRefData[i].objRef;
        }
        public void setRefFontData(int i, int num)
        {
            this.fontRefData[i].refFontData = num;
        }
        public int getRefFontData(int i)
        {
            return this.fontRefData[i].refFontData;
        }
        public void setRefFontsObjDescendantFonts(int i, int num)
        {
            this.fontRefData[i].refFontsObjDescendantFonts = num;
        }
        public int getRefFontsObjDescendantFonts(int i)
        {
            return this.fontRefData[i].refFontsObjDescendantFonts;
        }
        public int getRefFontsObjToUnicode(int i)
        {
            return this.fontRefData[i].refFontsObjToUnicode;
        }
        public void setRefFontsObjToUnicode(int i, int num)
        {
            this.fontRefData[i].refFontsObjToUnicode = num;
        }
        public int getRefFontsObjFontFile2(int i)
        {
            return this.fontRefData[i].refFontsObjFontFile2;
        }
        public void setRefFontsObjFontFile2(int i, int num)
        {
            this.fontRefData[i].refFontsObjFontFile2 = num;
        }
        public void setFontsObjFontDescriptor(int i, int num)
        {
            this.fontRefData[i].refFontsObjFontDescriptor = num;
        }
        public int getFontsObjFontDescriptor(int i)
        {
            return this.fontRefData[i].refFontsObjFontDescriptor;
        }

        /// <summary>
        /// Returns the fontNum stored in the record at list position i, not the position itself.
        /// </summary>
        public int getFontRefDataIndex(int i)
        {
            return this.fontRefData[i].fontNum;
        }
        /// <summary>
        /// Searches linearly by exact, case-sensitive name and returns the first match's fontNum,
        /// or -1 when nothing matches or the list is empty.
        /// </summary>
        public int getFontRefDataIndex(string fontname)
        {
            for (int i = 0; i < fontRefData.Count; i++)
            {
                if (fontRefData[i].fontName == fontname)
                {
                    return fontRefData[i].fontNum;
                }
            }
            return -1;
        }
        public FontData getFontData(int i)
        {
            return this.fontRefData[i].fontdata;
        }
        public bool getIsEmbed(int i)
        {
            return this.fontRefData[i].isEmbed;
        }
        public int getAscent(int i)
        {
            return this.fontRefData[i].getAscent();
        }
        // UPDF用フォント情報が必要
        private FontList fontInfoList;
        /// <summary>
        /// Returns null until setFontInfo is called.
        /// </summary>
        public FontList getFontInfo()
        {
            return this.fontInfoList;
        }
        public void setFontInfo(FontList fi)
        {
            this.fontInfoList = fi;
        }
    }
}

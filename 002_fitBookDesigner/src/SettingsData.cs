/*
 * Plain data types for settings, registered images, fonts, colours, themes and working state. The
 * [Serializable] classes use public fields and parameterless constructors so they can be written
 * to XML and read back as their summaries name. XmlSerializer leaves the initializer value on a
 * field that is missing from the file. The sorting, group and drag classes only bundle values in
 * memory. POINT and RECT are sequential int structs for native interop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Shapes;

namespace fit.BookDesigner
{
    /// <summary>
    /// アプリケーションの動作用設定値（ActSettings.xml）
    /// </summary>
    [Serializable]
    public class ActSettings
    {
        public double ImageMinSize = 10.0;          // 画像枠の最小サイズ（ドット）
        public double MoveStartDist = 3.0;          // 移動開始とみなすマウス移動量（画面ピクセル）
        public double TextLineWidth = 0.5;          // テキスト枠の線幅
        public double TextInputFillOpacity = 0.3;   // 入力中テキスト枠の塗り不透明度
        public double PaperTop = 3.0;               // 塗り足し(mm)
        public double PaperOuter = 3.0;
        public double PaperCenter = 3.0;
        public double PaperBottom = 3.0;
        public double PdfAdjustV_Han;               // PDF出力時の文字位置調整
        public double PdfAdjustV_Zen;
        public double PdfAdjustH_Han;
        public double PdfAdjustH_Zen;
        /// <summary>
        /// Fields with no initializer start at false or 0 until a loaded file sets them.
        /// </summary>
        public bool TextDispTuning;
        public bool TextDispTuningV;
        public bool CacheImage;
        public bool RestrictPageMovement;
        public bool UseDetailTextFrame;
        public bool SaveTemplateThumb;
        public bool OutputTextFrame;
        public bool UseImageMerge;
        public int PageNumStart = 2;
        public int PresetImageW = 150;
        public int PresetImageH = 82;
        public int JpegQualityLevel = 75;
        public int AdobeReaderZoom = 100;
        public double OutlineLineWidth;
        /// <summary>
        /// Both resolutions start at 200 and are set independently.
        /// </summary>
        public double PdfDraftResol32 = 200.0;
        public double PdfDraftResol64 = 200.0;
        /// <summary>
        /// Strings start empty rather than null, so string calls on them work before any file is
        /// loaded.
        /// </summary>
        public string PDFXVersion = "";
        public string AcroRd32Path = "";
        public string FontDuplicatedURI = "";
        public string MessageURI = "";
        /// <summary>
        /// Kept as a string, unlike the other widths, so callers must parse it.
        /// </summary>
        public string GuideLineThickness = "0.5";
    }

    /// <summary>
    /// 自動組版の見出し設定（HeadingTextAttr.xml）
    /// </summary>
    [Serializable]
    public class HeadingTextAttr
    {
        public enum HeadSymbols
        {
            /// <summary>
            /// NONE is 0, so a Symbol field that was never set reads as NONE.
            /// </summary>
            NONE,
            SYMBOL,
        }

        public string ReferMark = "";       // 見出しとみなす行頭の記号
        public int LineCount = 1;           // 見出しの行数（中央に配置）
        public int IndentCharC;             // 字下げ文字数
        public HeadSymbols Symbol;
        /// <summary>
        /// Defaults to '\0' when the file does not give a character.
        /// </summary>
        public char SymbolChar;
        public string SymbolColor = "";     // CMYK
        public double SymbolFontSz;
        public string TextColor = "";       // CMYK
        public double TextFontSize;
    }

    /// <summary>
    /// XmlSerializer で辞書を保存するための要素
    /// </summary>
    [Serializable]
    public class KeyAndValue<TKey, TValue>
    {
        public TKey Key;
        public TValue Value;

        /// <summary>
        /// XmlSerializer needs this constructor to create instances when reading.
        /// </summary>
        public KeyAndValue()
        {
        }

        /// <summary>
        /// Copies one dictionary entry, so enumerating a Dictionary yields a list of these ready to
        /// serialize.
        /// </summary>
        public KeyAndValue(KeyValuePair<TKey, TValue> pair)
        {
            Key = pair.Key;
            Value = pair.Value;
        }
    }

    /// <summary>
    /// 登録写真の情報
    /// </summary>
    [Serializable]
    public class PhotoRegInfo
    {
        public string FileName = "";
        /// <summary>
        /// The registration time is kept as text, so any sorting on it is by string.
        /// </summary>
        public string RegDatetime = "";
        /// <summary>
        /// XmlSerializer writes a byte array as base64 text.
        /// </summary>
        public byte[] ThumbnailImage;
        public int PixelWidth;
        public int PixelHeight;
        public int ImageSpace;
    }

    /// <summary>
    /// 登録イラストの情報
    /// </summary>
    [Serializable]
    public class IllustRegInfo
    {
        public string FileName = "";
        public byte[] ThumbnailImage;
    }

    /// <summary>
    /// 写真一覧の並べ替え用
    /// </summary>
    public class PhotoSortInfo
    {
        /// <summary>
        /// This class has no [Serializable] attribute and only carries values for sorting.
        /// </summary>
        public string FileName;
        public string FileNameWithoutDir;
        public string FileDatetime;
        public string RegDatetime;
        public int FileSize;
        public byte[] ThumbnailImage;
        public int ImageSpace;
        public int PixelWidth;
        public int PixelHeight;
    }

    /// <summary>
    /// テンプレート一覧の並べ替え用
    /// </summary>
    public class TemplateSortInfo
    {
        public int ImageCount;
        public int TextCount;
        public double AveImageSize;
        public double AveTextSize;
        public TemplateData tempData;
    }

    /// <summary>
    /// 出力・表示順の並べ替え用（data は TextArea / MShape / ImageRect など）
    /// </summary>
    public class ItemSortData
    {
        /// <summary>
        /// Typed as object, so readers must cast it to the element type they expect.
        /// </summary>
        public object data;
        public int LayerNum;
        public int TextIndex;
        public int OriginalIdx;
    }

    /// <summary>
    /// 編集中のグループ（保存形は GroupData）
    /// </summary>
    public class GroupInfo
    {
        /// <summary>
        /// Starts as an empty list, so a new group can be filled at once.
        /// </summary>
        public List<object> list = new List<object>();
        public Rectangle selectRect;
        public Rectangle saveRectGroup;
        public string strGroupName = "";
        public bool invalid;
    }

    /// <summary>
    /// グリフの上下サイドベアリング
    /// </summary>
    [Serializable]
    public class FontBearingInfo
    {
        /// <summary>
        /// A ushort limits glyph ids to 0 through 65535.
        /// </summary>
        public ushort Gid;
        public double TopSideBearing;
        public double BottomSideBearing;
    }

    /// <summary>
    /// フォントごとのベアリング情報（GidList と ListBearing は同じ添字で対応）
    /// </summary>
    [Serializable]
    public class FontBearingFileInfo
    {
        public string FontName = "";
        public ushort[] GidList;
        /// <summary>
        /// Both arrays stay null until assigned.
        /// </summary>
        public FontBearingInfo[] ListBearing;
    }

    /// <summary>
    /// カスタム色（CMYK "c,m,y,k"）
    /// </summary>
    [Serializable]
    public class CustomColorInfo
    {
        public string strCmyk = "";
    }

    /// <summary>
    /// 最近使った色（CMYK "c,m,y,k"）
    /// </summary>
    [Serializable]
    public class RecentColorInfo
    {
        public string strCmyk = "";
    }

    /// <summary>
    /// 太字・斜体が使えないフォント（CantBI.xml）
    /// </summary>
    [Serializable]
    public class CantBI
    {
        public string FontName = "";
        public bool Bold;
        public bool Italic;
    }

    /// <summary>
    /// 使用できないフォント
    /// </summary>
    [Serializable]
    public class CantUseFontInfo
    {
        public string FontName = "";
    }

    /// <summary>
    /// フォントごとの文字位置調整（em に対する %）
    /// </summary>
    [Serializable]
    public class LocalFontInfo
    {
        public string FontName = "";
        public double HankakuAdjustX;
        public double HankakuAdjustY;
        public double ZenkakuAdjustY;
        public double ZenkakuVAdjustY;
    }

    /// <summary>
    /// テーマ（ListThemeInfo.xml）
    /// </summary>
    [Serializable]
    public class ThemeInfo
    {
        public string ThemeName = "";
        public bool IsRightBinding;
        public int MaxPageNum;
        public int MinPageNum;
        /// <summary>
        /// Created empty, so a theme with no categories still has a usable list.
        /// </summary>
        public List<string> CategoryList = new List<string>();
    }

    /// <summary>
    /// カテゴリーの表示順
    /// </summary>
    [Serializable]
    public class CategoryOrder
    {
        public string Name = "";
    }

    /// <summary>
    /// PDF出力時のフォントごとの位置調整（%）
    /// </summary>
    [Serializable]
    public class PdfAdjustInfo
    {
        public string FontName = "";
        /// <summary>
        /// Separates half-width and full-width entries for the same font.
        /// </summary>
        public bool IsHankaku;
        public double AdjustPercentageT;
        public double AdjustPercentageY;
    }

    /// <summary>
    /// ICCプロファイル
    /// </summary>
    [Serializable]
    public class IccInfo
    {
        public string FileName = "";
        public string ProfileName = "";
        public string ReferenceName = "";
    }

    /// <summary>
    /// 写真一覧からのドラッグで運ぶ画像
    /// </summary>
    public class ImageDragItem
    {
        public System.Windows.Controls.Image image;
        public string FileName;
        public int ListBoxIndex;
    }

    /// <summary>
    /// Sequential layout keeps x before y in memory, as native point structs expect.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// The fields follow the left, top, right, bottom order of native rectangles.
        /// </summary>
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    public class GroupIndexInfo
    {
    }

    public class Toolbar_Event
    {
    }

    /// <summary>
    /// HIGH is the only member and so also the default value 0.
    /// </summary>
    public enum ImageSizeAdjust
    {
        HIGH,
    }
}

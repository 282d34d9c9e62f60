/*
 * Defines the XML-serializable model of a book design: BookData holds page records, while template
 * and ready-made data hold shapes, images, text and illustrations as lists of ItemBaseProperty
 * subclasses. So that one list can hold mixed subclasses, ListOfItem writes each item inside an
 * ItemData element tagged with its assembly-qualified type name, and on reading uses that name to
 * build a serializer for the exact type. ImageData.Copy transfers layout, image and stroke
 * settings from one image item onto another existing object. GaugeLabel is a WPF control that
 * renders ruler numbers every 5 mm, with font size and positions scaled by the toolbar's zoom
 * ratio.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;

namespace fit.BookDesigner
{
    #region 本データクラス
    /// <summary>
    /// 本データクラス
    /// </summary>
    [Serializable]
    [XmlRoot("BookData")]
    public class BookData
    {
        public int             PageCount;
        public int             PaperType = 0;   // 0:Default 1:FAC 2:PRT

        public string          Version;
        public string          ThemeName;
        public string          BookName;        // or Project name
        public string          OriginalBookName;
        public bool            UseRelativeFolder;
        public bool            IsUploaded;
        public bool            ForOrder = false;
        public bool            For32BitOS = false;
        /// <summary>
        /// Each page is serialized as a BookPageData element in list order; the list has no
        /// initializer, so it stays null after reading when its element is absent.
        /// </summary>
        public List<BookPageData> PageDatas;
        public List<List<string>> PresetData;
    }
    #endregion

    #region ページデータ
    /// <summary>
    /// ページデータ情報クラス
    /// </summary>
    [Serializable]
    public class BookPageData
    {
        public bool SpreadTwoPage;  // 見開き2Pフラグ
        public bool IsEmptyPage;    // 白紙頁フラグ
        public bool UseSystemFile;
        public string TemplateName;

        public List<string>     TextDefAttrList;
        public List<string>     TextAttrList;    // テキストに適用した文字属性(TextData.FAttribute)
        public List<string>     TextNameList;
        public List<List<int>>  TextSpaceList;   // 文字間詰め設定

        public List<string>     ImageFileList;   // 配置したイメージ
        public List<ImageData>  ImageDataList;   // 配置したイメージのデータ
        public List<string>     ImageOrgFileList;// イメージファイルの置換前ファイル

        public List<string>     IllustFileList;  // 配置したイラスト
        public List<ImageData>  IllustDataList;  // 配置したイラスト(イメージ)のデータ

        public string        BackColor;       // 設定した背景色
        public string        BackIllustName;  // 設定した背景パターン
        public string    BeforeChgColor; // LV6反転元色コード
        public string    ChangeColor; // LV6変更先色コード
        public string        FrameColor; // フレーム線の色
        public bool            FrameIsRoundCorner; // フレーム線の角を丸める
        public int             FrameType;  // 枠の種類

        /// <summary>
        /// XmlSerializer writes a byte array as base64 text by default, unlike
        /// TemplateData.CanvasImage, which is marked for hex encoding.
        /// </summary>
        public byte[]          ThumbnailImage;

        public List<string>     DesignItemNames; // 配置したパーツ名
        public List<string>     DesignItemColors;// そのパーツのベース色
        public List<int>        DesignItemOpacities;// そのパーツの不透明度

        /// <summary>
        /// Each entry becomes its own base64 element, and list order is kept on reading.
        /// </summary>
        public List<byte[]>     TextDataBinList; // テキスト情報
        public List<PageAdditionalData> AddtionalData;

        public string           TemplateTextData64;      // 背景の模様や枠内のテキストの情報

    }

    #endregion

    #region テンプレートデータクラス
    /// <summary>
    /// テンプレートデータクラス
    /// </summary>
    [Serializable]
    [XmlRoot("TemplateData")]
    public class TemplateData
    {
        public string     Version;
        public string     PageColor;
        /// <summary>
        /// Field initializers run when XmlSerializer creates the object, so Paper and the lists
        /// below stay non-null when their elements are missing from the XML.
        /// </summary>
        public PaperInfo  Paper = new PaperInfo();   // 用紙（紙面・断ち面）
        public double     MarginSpacing; // マージン間隔(全頁テキストの間隔に「0」を入れる)

        public Rect       Margin1;
        public Rect       Margin2;
        public bool       MarginExist1 = false;
        public bool       MarginExist2 = false;
        public bool       MarginIsVert;
        public bool       MarginSame4;

        public int        MarginSetRange;   // マージン設定範囲(0:全頁 1:同じ設定を2P-3Pに設定)
        public int        MarginParaCount;

        /// <summary>
        /// hexBinary stores each byte as two hex characters, so bytes 0x0A 0xFF become 0AFF,
        /// whereas CanvasImg4Book below uses the default base64; a field must be read with the same
        /// encoding that wrote it.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[]     CanvasImage;

        public byte[]     CanvasImg4Book;

        public List<BasicLine>  GuideList = new List<BasicLine>();
        public List<GroupData>  GroupList = new List<GroupData>();
        public List<BasicLine>  GuideUsrList = new List<BasicLine>();
        /// <summary>
        /// Handled by ListOfItem's WriteXml and ReadXml, and ReadXml expects its wrapper element to
        /// be named ItemList, which is the element name XmlSerializer gives this field.
        /// </summary>
        public ListOfItem       ItemList = new ListOfItem();
        public string           FileName = "";
    }
    #endregion

    #region レディメイドデータクラス
    /// <summary>
    /// レディメイドデータクラス
    /// </summary>
    [Serializable]
    [XmlRoot("ReadyMadeData")]
    public class ReadyMadeData
    {
        /// <summary>
        /// Also named ItemList, so ListOfItem.ReadXml finds the wrapper element it expects.
        /// </summary>
        public ListOfItem ItemList = new ListOfItem();
    }
    #endregion

    #region 用紙情報構造体
    /// <summary>
    /// XmlSerializer needs only a public parameterless constructor and public members, so this
    /// class serializes without the Serializable attribute.
    /// </summary>
    public class PaperInfo
    {
        public int    PaperType;   // 0:Default 1:FAC 2:PRT
        public int    PageAttrib;  // 1:表紙 2:中紙

        public double PaperTop;
        public double PaperOuter;
        public double PaperCenter;
        public double PaperBottom;

        public double MarginTop = 0;
        public double MarginOuter = 0;
        public double MarginCenter = 0;
        public double MarginBottom = 0;

        public bool   SpreadTwoPage = false;  // 見開き2Pフラグ
    }
    #endregion

    #region 描画パーツ基底クラス
    /// <summary>
    /// ItemBaseProperty のリストをXMLシリアライズするためのクラス
    /// </summary>
    [XmlRoot("ListOfItem")]
    public class ListOfItem : System.Collections.Generic.List<ItemBaseProperty>, IXmlSerializable
    {
        /// <summary>XmlSerializer.Deserialize メソッドによって呼び出されます</summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // IXmlSerializable asks for a schema here; returning null is the usual answer when
            // none is supplied.
            return null;
        }

        /// <summary>XmlSerializer.Deserialize メソッドによって呼び出されます</summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Any failure while reading is written to the debug output and then passed on to the
            // caller.
            try
            {
                // Checked before ReadStartElement because the reader moves past a self-closed
                // <ItemList/>, which has no end tag to consume; an empty list written by WriteXml
                // can come back in that form.
                bool isEmpty = reader.IsEmptyElement;
                reader.ReadStartElement("ItemList");
                if (isEmpty) return;
                // Children are read only while the next element is ItemData; any other child ends
                // the loop and makes the final ReadEndElement throw, since it is not the closing
                // tag.
                while (reader.IsStartElement("ItemData"))
                {
                    // 要素の属性"AssemblyQualifiedName"から型情報を取得してシリアライザを作成
                    string typeName = reader.GetAttribute("AssemblyQualifiedName");
                    // Type.GetType returns null for a name it cannot resolve; a missing attribute
                    // gives a null name, for which Type.GetType throws ArgumentNullException.
                    Type t = Type.GetType(typeName);
                    // Only ItemBaseProperty and its subclasses are built, so an entry naming
                    // System.String, for example, is rejected before any serializer is created.
                    if (t == null || !typeof(ItemBaseProperty).IsAssignableFrom(t))
                    {
                        throw new InvalidOperationException("Unsupported item type: " + typeName);
                    }

                    // A serializer for the exact runtime type also reads the subclass fields, such
                    // as LineData.X1; it expects the item's root element to carry the class name,
                    // for example LineData.
                    XmlSerializer s = new XmlSerializer(t);
                    // ItemData is consumed first so the nested serializer starts on the item's own
                    // element; ReadEndElement afterwards closes ItemData before the next loop
                    // test.
                    reader.ReadStartElement("ItemData");
                    // 型情報から自動生成されたXmlSerializerを使ってXMLから復元
                    this.Add((ItemBaseProperty)s.Deserialize(reader));
                    reader.ReadEndElement();
                }
                // Closes ItemList so the outer XmlSerializer resumes at the next sibling element.
                reader.ReadEndElement();
            }
            catch (Exception ex)
            {
                // The inner exception is logged as well because XmlSerializer wraps parse errors
                // in InvalidOperationException with the cause inside.
                if (null != ex.InnerException) System.Diagnostics.Debug.WriteLine(ex.InnerException.StackTrace);
                System.Diagnostics.Debug.WriteLine(ex.StackTrace);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>XmlSerializer.Serialize メソッドから呼び出されます</summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // The outer XmlSerializer has already opened this list's element, so only children are
            // written, and an empty list writes nothing here; a null entry makes GetType throw
            // NullReferenceException.
            foreach (ItemBaseProperty item in this)
            {
                writer.WriteStartElement("ItemData");
                // "AssemblyQualifiedName"属性に型情報を保存
                writer.WriteAttributeString("AssemblyQualifiedName", item.GetType().AssemblyQualifiedName);
                // 型情報から自動生成されたXmlSerializerを使ってXMLへ保存
                XmlSerializer s = new XmlSerializer(item.GetType());
                // Writes the item under its class name inside ItemData, which is the layout
                // ReadXml reads back.
                s.Serialize(writer, item);
                writer.WriteEndElement();
            }
        }
    }
    #endregion

    #region グループ化情報表クラス
    /// <summary>
    /// グループ化情報クラス
    /// </summary>
    [Serializable]
    public class GroupData
    {
        public Rect         rect;
        public string       GroupName;
        public List<string> Items = new List<string>();
    }

    #endregion

    #region 基礎線情報構造体
    /// <summary>
    /// シリアライズ用。基礎線情報
    /// </summary>
    [Serializable]
    public class BasicLine
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
    }
    #endregion

    #region パーツ基底クラス
    [Serializable]
    public class ItemBaseProperty
    {
        /// <summary>
        /// Fields on this base class are shared by every item type and are serialized inside each
        /// subclass's own element.
        /// </summary>
        public int layerNum;
        public string Name;
        public int Transparent;
        public bool IsEnabled = true;
    }

    #endregion

    #region 線クラス
    [Serializable]
    public class LineData : ItemBaseProperty
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
        public double Thickness;
        public string strColor;

        public int type; // 種類
        public int ArrowStType;
        public int ArrowExType;
    }
    #endregion

    #region 長方形クラス
    [Serializable]
    public class RectData : ItemBaseProperty
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public double Radius;
        public StrokeData Stroke = new StrokeData();
        public FillData Fill = new FillData();
    }
    #endregion

    #region 円クラス
    [Serializable]
    public class CircleData : ItemBaseProperty
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public StrokeData Stroke = new StrokeData();
        public FillData Fill = new FillData();
    }
    #endregion

    #region パス構成点
    [Serializable]
    public class PointData
    {
        public double X;
        public double Y;
        public int Type;
        /// <summary>
        /// XmlSerializer needs this parameterless constructor, because otherwise the three-argument
        /// one would be the only constructor.
        /// </summary>
        public PointData() { }
        public PointData(double X, double Y, int type)
        {
            this.X = X;
            this.Y = Y;
            this.Type = type; // 1: 直線 2:自由曲線
        }
    }
    #endregion

    #region パスクラス
    [Serializable]
    public class PathData : ItemBaseProperty
    {
        public bool IsClosed;
        public List<PointData> Points = new List<PointData>();
        public StrokeData Stroke = new StrokeData();
        public FillData Fill = new FillData();
    }
    #endregion

    #region イラスト構成点
    [Serializable]
    public  class Point4Path
    {
        public double         X1;
        public double         Y1;
        public double         X2;
        public double         Y2;
        public double         X3;
        public double         Y3;
        public PathTypes      type;
    }
    #endregion

    #region イラスト構成空間
    [Serializable]
    public  class Figure4Path
    {
        public double    StartX;
        public double    StartY;
        public  bool     IsClosed;
        public List<Point4Path> Points = new List<Point4Path>();
    }
    #endregion

    #region イラストクラス
    /// <summary>
    /// イラストクラス
    /// </summary>
    [Serializable]
    public class Path4Illust : ItemBaseProperty
    {
        public string           strCmyk;
        public List<Figure4Path> Figures = new List<Figure4Path>();
    }
    #endregion

    #region イメージクラス
    [Serializable]
    public class ImageData : ItemBaseProperty
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public int RealPixelWidth;  // 選択したファイルのピクセルサイズを格納する
        public int RealPixelHeight;
        public double Radius;
        public int Monochrome;
        public int RotateAngle;
        public int GrayIndex;
        public int UniqueID;
        public string FileName = "";
        public ImageRect.DrawModes DrawMode;
        public bool IsIllust;
        public int JustifyMode = 0;     // 0:Full 1:Fit 2:Manual
        public Point MovePos = new Point(0.0, 0.0);  // Visible area
        public bool SetMovePos = false; // Ture:指定のJustify＆定位置
        public StrokeData Stroke = new StrokeData();
        public bool SourceIsMono;       // 増設枠画像の動的着色(BWの場合は着色しない)
        public double ResizeX;          // イメージ＆イラストのリサイズ
        public double ResizeY;          // イメージ＆イラストのリサイズ

        public List<string> AvailableList;  // 複数枚の画像枠対応
        /// <summary>
        /// Overwrites dest in place. Name, layerNum, Transparent, IsEnabled, GrayIndex, UniqueID
        /// and SourceIsMono are not copied and keep dest's values; dest.Stroke must be non-null,
        /// and FileName must be non-null because string.Copy throws ArgumentNullException on null.
        /// </summary>
        public void Copy(ImageData dest)
        {
            dest.X = this.X;
            dest.Y = this.Y;
            dest.Width = this.Width;
            dest.Height = this.Height;
            dest.FileName = string.Copy(this.FileName);
            dest.Monochrome = this.Monochrome;
            dest.RotateAngle = this.RotateAngle;
            dest.Radius = this.Radius;
            dest.DrawMode = this.DrawMode;
            dest.JustifyMode = this.JustifyMode;
            dest.MovePos = new System.Windows.Point(this.MovePos.X, this.MovePos.Y);
            dest.SetMovePos = this.SetMovePos;
            dest.Stroke.Existing = this.Stroke.Existing;
            // Color, thickness and type are copied only when a stroke exists, and Color must then
            // be non-null; otherwise only Existing changes and dest keeps its previous stroke
            // values.
            if (this.Stroke.Existing)
            {
                dest.Stroke.Color = string.Copy(this.Stroke.Color);
                dest.Stroke.Thickness = this.Stroke.Thickness;
                dest.Stroke.Type = this.Stroke.Type;
            }

            dest.ResizeX = this.ResizeX;
            dest.ResizeY = this.ResizeY;

            dest.IsIllust        = this.IsIllust;
            dest.RealPixelWidth  = this.RealPixelWidth;
            dest.RealPixelHeight = this.RealPixelHeight;
            // Only illustrations copy AvailableList, into a fresh list so later edits to one list
            // leave the other alone; this.AvailableList must be non-null when IsIllust is true,
            // and for a non-illustration dest.AvailableList is left as it was.
            if (this.IsIllust)
            {
                dest.AvailableList = new List<string>();

                for (int i = 0; i < this.AvailableList.Count; i++) dest.AvailableList.Add(this.AvailableList[i]);
            }
        }
    }
    #endregion

    #region テキストクラス
    [Serializable]
    public class TextData : ItemBaseProperty
    {
        public double X;        // 座標
        public double Y;
        public double Width;
        public double Height;
        public bool IsParagraph;// Paragraph
        public bool IsVert;     // Item:Vert Picture On Image
        public bool GridDisp;   // 原稿用紙グリッド表示フラグ
        public bool PageNumber; // 仮ノンブル専用のテキストは固定化する
        public bool PageTitle;  // 〔自由設定用〕タイトル専用のテキストに変更する
        public int CharCount;   // テキスト枠の字詰め
        public int LineCount;   // 行詰め数
        public int LineSpacing; // 行間
        public string FontName; // 表示フォント名
        public string FontNameE;// 英字フォント名
        public string FontColor;// 表示色
        public string LinkName; // 連結してある次の枠名
        public string PastLinkName;// 連結してた枠名
        public double FontSize; // サイズ
        public double BaselineShift;
        public bool IsBold;     // 太字
        public bool IsItalic;   // 斜体
        public bool IsOutline;  // 袋文字
        public bool IsUnderline;// 下線
        public double IndentSt;
        public double IndentEx;
        public int Justify;     // 横書揃え
        public int JustifyV;    // 縦書揃え
        public int MojiTume;    // 文字詰め
        public double KernManual;    // 文字カーニング
        public bool AutoHinV;   // 縦中横自動判定
        public bool SameFontJ;  // 途中で異なる言語の文字列が混じっても同じフォントを使用する
    }
    #endregion

    #region ストローク属性
    [Serializable]
    public class StrokeData
    {
        public bool Existing;
        public string Color = "";
        public double Thickness;
        public int Type;
    }
    #endregion

    #region 塗り属性
    [Serializable]
    public class FillData
    {
        public int Type;
        public string Color = "";
        // Linerは座標はパーセントで指定
        public Point LinearGraStartPos;
        public Point LinearGraEndPos;
        public Point RadialGraCenterPos;
        public double[] GraStops;
        public string[] GraColors;
    }

    #endregion


    #region GaugeLabel
    /// <summary>
    /// 目盛りの数値(mm)を描画する
    /// </summary>
    public class GaugeLabel : System.Windows.Controls.Control
    {
        public ToolbarBD toolbarBD;
        public double offset = 0.0;
        public double StartMMx = 10.0;
        public double StartMMy = 10.0;
        public bool IsVertical = false;//→横向き
        public double EndMMx = 210.0;
        public double EndMMy = 297.0;

        /// <summary>
        /// toolbarBD must be set before rendering, and its zoomRatio is used as a divisor for both
        /// font size and positions.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            // Base size steps down as zoom shrinks: zoom 1.0 gives 11, 0.6 gives 10, 0.45 gives 9
            // and 0.3 gives 8, because each lower threshold is tested after the higher one and
            // overrides it.
            double size = 11.0;
            if (toolbarBD.zoomRatio <= 0.7)
                size = 10;
            if (toolbarBD.zoomRatio <= 0.5)
                size = 9;
            if (toolbarBD.zoomRatio <= 0.4)
                size = 8;


            if (!this.IsVertical)
            {
                // Dividing by zoomRatio enlarges the font as zoom drops; at zoom 0.5 the size is 9
                // and FontSize is 18.
                double FontSize = size / toolbarBD.zoomRatio;
                // Starts below any possible position, so the spacing test never drops the first
                // label.
                double tempY = -100.0;
                // One label per 5 mm from 0 through EndMMx inclusive; with the default 210 that is
                // 43 candidates before filtering.
                for (double mm=0;mm<=EndMMx;mm+=5)
                {
                    int _mm = (int)mm;
                    string mm_str = _mm.ToString();
                    FormattedText fTxt = new FormattedText(mm_str,
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface(new System.Windows.Media.FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                        FontSize, System.Windows.Media.Brushes.Gray);
                    // Shifts by StartMMx and converts millimetres to device-independent pixels at
                    // 96 per inch; mm 0 with StartMMx 10 gives 10 / 25.4 * 96, about 37.8.
                    double fontY = (mm + StartMMx) / 25.4 * 96.0;
                    // A label is skipped when its scaled position falls before the end of the last
                    // label considered. At zoom 0.5, a label 20 wide at 37.8 sets tempY to 115.6,
                    // and the next one at 56.7 scales to 113.4 and is skipped. tempY is updated
                    // before the offset test, so a label dropped there still pushes back the next
                    // one.
                    if (fontY / toolbarBD.zoomRatio < tempY) continue;
                    tempY = (fontY + fTxt.Width) / toolbarBD.zoomRatio;

                    // Labels are centred on their tick and shifted left by offset; any whose left
                    // edge would fall before x 0 is not drawn.
                    if (fontY - fTxt.Width / 2 - offset < 0)
                        continue;
                    // Labels at multiples of 10 mm sit 2/zoom higher than the 5 mm labels between
                    // them.
                    if (mm % 10 == 0)
                    {
                        dc.DrawText(fTxt, new Point(fontY - fTxt.Width / 2 - offset, 9 / toolbarBD.zoomRatio));
                    }
                    else
                    {
                        dc.DrawText(fTxt, new Point(fontY - fTxt.Width / 2 - offset, 11 / toolbarBD.zoomRatio));
                    }
                }
            }
            else
            {
                double FontSize = size / toolbarBD.zoomRatio;
                double tempY = -100.0;
                for (double mm = 0; mm <= EndMMy; mm += 5)
                {
                    int _mm = (int)mm;
                    string mm_str = _mm.ToString();
                    FormattedText fTxt = new FormattedText(mm_str,
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface(new System.Windows.Media.FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                        FontSize, System.Windows.Media.Brushes.Gray);
                    double fontY = (mm + StartMMy) / 25.4 * 96.0;
                    if (fontY / toolbarBD.zoomRatio < tempY) continue;
                    // The spacing filter works as in the horizontal case but uses text height,
                    // because these labels run downward.
                    tempY = (fontY + fTxt.Height) / toolbarBD.zoomRatio;
 
                    if (fontY - fTxt.Height / 2 - offset < 0)
                        continue;
                    // The x position drops by 6 per digit from 23, so longer numbers start further
                    // left: "5" starts at 17 and "100" at 5, each then divided by zoomRatio.
                    dc.DrawText(fTxt, new Point((23 - (mm_str.Length * 6))  / toolbarBD.zoomRatio, fontY - fTxt.Height / 2 - offset));
                }
            }
        }
    }
    #endregion
}

/*
 * Declares the state of the book-page editor control and its constructor: layer Z values,
 * selection and drawing state, font tables, template, page, margin, guide, colour and print
 * settings, and the timers and popups that the rest of the partial class uses. Field initializers
 * run first. They include opening the Windows Fonts registry key under HKLM read-only, and that
 * step sits outside the constructor's try block. The constructor then prepares per-user data
 * folders, loads the theme, illustration, environment and application settings, and gives helper
 * objects a reference back to this instance. The App-level PrintModeFor32BitOs flag decides
 * whether the XAML visual tree and its toolbar command bindings are built. All constructor work
 * sits in one try block whose catch reports the exception, so a failure leaves the remaining setup
 * steps unrun while the object is still created.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using C1.WPF.Toolbar;
using C1.WPF;
using System.IO;
using C1.WPF.Theming;
using System.Windows;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Threading;
using System.Web;
using System.Windows.Markup;
using Ionic.Zip;
using fit.PDFLib;

namespace fit.BookDesigner {
  /// <summary>
  /// ToolbarBD.xaml の相互作用ロジック
  /// 本の画面の本体
  /// </summary>
  public partial class ToolbarBD : UserControl {

    public int CORNER_HANDLE_OFF = 20;

    // 実際のキャンバス表示エリアでのレイヤー順序定義
    // ※ここで決められたZ値がMShapeのオブジェクトに強制的に設定される。

    public int LAYER_BACKGROUND = 1;
    /// <summary>
    /// The grid sits just above the background (1) and below every illustration layer, so lower
    /// values are drawn first and end up behind.
    /// </summary>
    public int LAYER_GRID = 2;
    /// <summary>
    /// Provided background illustrations (3) sit below the rear-most user layer (4), so user
    /// content placed at the rear still covers them.
    /// </summary>
    public int LAYER_BACK_ILLUSTP = 3; // 背景イラスト提供分（桜吹雪等）
    public int LAYER_REAR_MOST = 4;
    public int LAYER_BACK_ILLUST1 = 5;
    public int LAYER_BACK_ILLUST2 = 6;
    /// <summary>
    /// The frame design (7) is drawn above both back-illustration layers (5 and 6) and below the
    /// design parts (8).
    /// </summary>
    public int LAYER_FRAME_DESIGN = 7;
    public int LAYER_DESIGN_PARTS = 8;
    /// <summary>
    /// With 10, text boxes are ordered above the frame design (7) and the design parts (8), so text
    /// stays readable over decorative parts.
    /// </summary>
    public int LAYER_TEXT_BOX = 10; // 見える框（○画像など）の前にした 2012/8/26
    /// <summary>
    /// Layout-mode values start at 700, far above this value, so editing aids always draw over any
    /// page content layer.
    /// </summary>
    public int LAYER_FRONT_MOST = 10;

    // レイアウトモード用追加Z値
    public int LAYER_SNAP_LINE = 700;
    /// <summary>
    /// The foreground grid (777) draws above snap lines (700) but below the editing handles.
    /// </summary>
    public int LAYER_GRID_FORE = 777;
    public int LAYER_HANDLE_SUB = 887;
    /// <summary>
    /// The main handle (888) is one above the sub handle (887), so a main knob wins where the two
    /// overlap. The caret (999) is above both.
    /// </summary>
    public int LAYER_HANDLE = 888;
    public int LAYER_CARET = 999;

    // 図形描画モードのときの描画方法
    public DRAW_MODE drawMode = DRAW_MODE.DRAW_NONE; // 図形編集モード

    // 図形描画モードのときの描画方法2（塗りか線かどちらか、一般化されていないので、カスタマイズして使っている）
    private SUB_DRAW_MODE subDrawMode = SUB_DRAW_MODE.FILL;
    /// <summary>
    /// Starts null and is assigned elsewhere when a drawing tool is toggled.
    /// </summary>
    C1.WPF.Toolbar.C1ToolbarToggleButton drawToggleBtn = null;

    // ズーム比率
    public double zoomRatio = 2.0; // 拡大率２倍設定で始める

    // 描画モードのときの線属性
    Color lineColor = Colors.Transparent;
    /// <summary>
    /// Both line colours start Transparent, so a drawn outline stays invisible until a colour is
    /// chosen.
    /// </summary>
    Color boxLineColor = Colors.Transparent;

    // 選択中の一個のものGと形、画像、テキスト（複数は考えない）
    // 点線矩形エリアを持っている子オブジェクト
    public Shape selectedShape = null;
    public Image selectedImage = null;
    public ImageRect selectedIllust = null;

    // 選択中のオブジェクトを操作する編集ツールノブハンドルのリスト
    public List<UIElement> handleList = new List<UIElement>();

    // 座標変化時の調整対象へのリンクリスト
    List<FrameworkElement> CoordAdjList = new List<FrameworkElement>();

    // グループオブジェクトの選択情報
    GroupInfo selectedGroup = null;

    // 画像移動の開始点が未確定か
    bool StartPointIsNotReadyForImageMove = false;

    // 描画中・選択中の図形
    MShape currentLine = null;
    /// <summary>
    /// Defaults to the arrow cursor, so restoring the cursor before any other one has been saved
    /// leaves the arrow showing.
    /// </summary>
    Cursor prevCursor = Cursors.Arrow;
    MShape currentRect = null;
    MShape currentEllipse = null;
    System.Windows.Shapes.Path currentPath = null;
    /// <summary>
    /// Holds plain objects so that shapes, images and text areas of different types can be kept in
    /// one list.
    /// </summary>
    List<object> SaveObjectList = new List<object>();
    public TextArea currentTA = null;
    /// <summary>
    /// currentTA and selectedTA are separate references. The text area being worked on and the one
    /// shown as selected can differ.
    /// </summary>
    public TextArea selectedTA = null;
    ImageRect currentImage = null;
    ImageRect currentIllust = null;
    /// <summary>
    /// Holds the handle path under the mouse during a handle drag. Null means no handle is grabbed.
    /// </summary>
    System.Windows.Shapes.Path selectedHandle = null;
    /// <summary>
    /// Holds plain objects alongside the single-object selection fields above, so a mixed set of
    /// shapes can be selected.
    /// </summary>
    List<object> selectedList = new List<object>();

    // グループ情報
    public List<GroupInfo> groupList = new List<GroupInfo>();
    /// <summary>
    /// Each group has a Canvas box, and the nested lists below keep one inner list per group for
    /// its member elements and their original index information.
    /// </summary>
    public List<Canvas> GroupBoxList = new List<Canvas>();
    public List<List<UIElement>> GroupInnerObjects = new List<List<UIElement>>();
    /// <summary>
    /// Each inner list stores GroupIndexInfo entries, which lets members be put back in their
    /// earlier positions when a group is broken up.
    /// </summary>
    public List<List<GroupIndexInfo>> GroupInnerOrgIndexes = new List<List<GroupIndexInfo>>();

    // グループ編集時に選択された新グループボックスへのリンク
    Canvas selectedNewGroup = null;

    // フォント情報
    public List<String> fontNameList = new List<string>();
    /// <summary>
    /// The E-suffixed font collections here and below are the Latin-script counterparts of the
    /// Japanese lists and dictionaries next to them.
    /// </summary>
    public List<String> fontNameListE = new List<string>();

    public List<bool?> ProportionalFlagsJ = new List<bool?>();
    /// <summary>
    /// The flags are nullable bool, so a font's proportional setting can be true, false or not yet
    /// known.
    /// </summary>
    public List<bool?> ProportionalFlagsE = new List<bool?>();

    //お知らせ：2014/7/4 日本語フォントをGlyphに対応 このリストは将来使わないことになる予定 
    public List<System.Windows.Media.GlyphTypeface> FontName2TypefaceList = new List<System.Windows.Media.GlyphTypeface>();
    /// <summary>
    /// Holds one GlyphTypeface per entry, parallel in purpose to the font name lists above.
    /// </summary>
    public List<System.Windows.Media.GlyphTypeface> FontName2TypefaceListE = new List<System.Windows.Media.GlyphTypeface>();

    // 実際の書体名とファイル名の対応コレクション
    public Dictionary<string, string> dicFontName2FileName = new Dictionary<string, string>();

    // 実際の書体名と表示コンボBOXのキーの対応コレクション（フォント名のルビつき対応のため）
    public Dictionary<string, string> dicFontName2ListKey = new Dictionary<string, string>();
    /// <summary>
    /// The Japanese and Latin key maps are kept apart, so the same family name can map to different
    /// combo keys in each list.
    /// </summary>
    public Dictionary<string, string> dicFontName2ListKeyE = new Dictionary<string, string>();

    // 実際に読み込んだ一覧リスト（ローカル環境と埋め込みリソースの合計書体一覧） 内容は書体名とURI
    public SortedList<String, Uri> fontListJpn = null;
    /// <summary>
    /// Both lists stay null until fonts are loaded. A SortedList keeps family names in key order,
    /// and each name maps to its source Uri.
    /// </summary>
    public SortedList<String, Uri> fontListEng = null;

    // 異なるコードで存在する漢字を置き換える辞書
    private Dictionary<string, string> dicFontNameToLocalFontName = new Dictionary<string, string>();

    // 図形一連番号カウンタ
    public int lineMaxNum = 0;
    /// <summary>
    /// Each shape kind has its own serial counter starting at 0, so numbering of one kind does not
    /// affect another.
    /// </summary>
    public int rectMaxNum = 0;
    public int imageMaxNum = 0;
    public int textMaxNum = 0;
    public int ellipseMaxNum = 0;
    public int pathMaxNum = 0;
    public int groupMaxNum = 0;
    public int illustMaxNum = 0;
    /// <summary>
    /// The illustration box counter is kept apart from illustMaxNum, so boxes and illustrations are
    /// numbered independently.
    /// </summary>
    public int IllustBoxMaxNum = 0;

    // MainWindow オブジェクト
    public MainWindow mainWin = null;

    // 作成キャンバスエリアの実体
    public Canvas CanvasAreaX = null;

    // ファイルマネージャ
    public FileManager fileMgr = new FileManager();

    // Undo管理情報
    public UndoManager UnDoMgrT = new UndoManager();
    /// <summary>
    /// Two separate undo managers are kept. The constructor gives both a reference back to this
    /// control.
    /// </summary>
    public UndoManager UnDoMgr = new UndoManager();

    // 用紙サイズ[mm]
    public double PaperSizeX = PaperSizeXs[(int)PAPER_TYPES.A4];
    /// <summary>
    /// PaperSizeXs and PaperSizeYs are indexed by the PAPER_TYPES value cast to int, so the A4
    /// entry gives the starting width and height in mm.
    /// </summary>
    public double PaperSizeY = PaperSizeYs[(int)PAPER_TYPES.A4];
    /// <summary>
    /// Starts as A4, matching the paper size chosen just above.
    /// </summary>
    public PAPER_TYPES TemplateSize = PAPER_TYPES.A4;

    // ページ余白（罫線）の最大Blockの描画矩形（可能な場合はオブジェクトへのリンク）
    public Rectangle MarginRect = null;
    /// <summary>
    /// A second margin rectangle, next to MarginRect, for the other side of the page area.
    /// </summary>
    public Rectangle MarginRect2 = null;

    // 見開き左右でそれぞれ持つ場合に対応するデータリスト
    public double PaperTop  = 3.0;
    public double PaperCenter = 3.0;
    public double PaperOuter  = 3.0;
    /// <summary>
    /// All four page edge values start equal at 3.0, so top, centre, outer and bottom begin
    /// symmetric.
    /// </summary>
    public double PaperBottom  = 3.0;
    public List<Rectangle> MarginRectList1 = new List<Rectangle>();
    /// <summary>
    /// The 1 and 2 lists hold margin rectangles for each side of a spread, so a spread keeps two
    /// independent sets.
    /// </summary>
    public List<Rectangle> MarginRectList2 = new List<Rectangle>();

    // 見開きページ表示になっているか
    public bool SpreadTwoPage = false;

    // テンプレート定義編集モード
    public bool TemplateEditMode = false;
    public bool BookTemplateEdit = false;
    /// <summary>
    /// TemplateEditMode and ForManager are overwritten from App settings in the constructor. Only
    /// BookTemplateEdit keeps this default.
    /// </summary>
    public bool ForManager = false;

    // ショートカットパターン
    public bool isShortcutPattern = false;

    // 編集モード Trueのときでも編集できない
    public bool isEditMode = false;

    // 外部データに保存するページ属性
    public int PageAttrib = 0;

    // 外部データに保存するカテゴリ名
    //お知らせ：2013/5/2　カテゴリー名がパス名になり、フォルダ選択の結果として取得することに変更、このプロパティはいずれ使わなくなると思われる
    public string CategoryName = "";
    /// <summary>
    /// Starts false. Nothing is considered changed when the control is created.
    /// </summary>
    public bool UpdateFlag = false;

    // ページの背景色属性
    public string PageColor = "0,0,0,0";

    // システムで保持している固定名が設定できない場合はこれらをくっつけて使うイラストフォルダ
    public string IllustBaseDir = "";
    /// <summary>
    /// Both base folders start empty and are set in the constructor to subfolders of the
    /// application data folder.
    /// </summary>
    public string TemplateBaseDir = "";

    // ガイドラインへスナップするか
    public bool DoGuideToSnap = false;

    // 表示を見開きにするか
    public bool ViewSpreadTwoPage = false;

    // カスタムテンプレートを使用するか
    public bool UseCustomTemplate = false;

    // ページテンプレートカテゴリ名リスト
    public List<string> CategoryList = new List<String>();

    // ページテンプレートデータ
    public List<TemplateData> TemplateList = new List<TemplateData>();

    // ページテンプレート画像のBitmapリスト
    public Dictionary<string, BitmapImage> DicName2Illust = new  Dictionary<string, BitmapImage>();

    // 書体表示色のCMYK値文字列
    public string FontColorCmykStr = "0,0,0,100";

    // カスタム色のリスト 色辞書で対応する配列
    public List<byte[]> CustomColors = new List<byte[]>();

    // 最近使った色のリスト
    public List<byte[]> RecentColors = new List<byte[]>();

    // 西洋絵の具色リスト
    public List<CmykColorData> ThemeColorList = null;

    // ガイドラインのリスト 外にデータが持てないオブジェクトへの参照 XamlAnalyzer等で画像の表示のみをしている場合
    public List<Line> GuideLineList1 = new List<Line>();//画像表示の時。保存込み
    /// <summary>
    /// The three guide line counters start at zero, separate from the GuideLineList1 collection
    /// that holds the Line objects.
    /// </summary>
    public int GuideLineCount = 0;
    public int PGuideLineCount = 0;
    public int GuideUsrLineCount = 0;
    /// <summary>
    /// Private reference to the guide line picked on the canvas. Null means none is selected.
    /// </summary>
    private MShape SelectedGuideLine = null;

    // テンプレート適用時余白設定
    public double MarginTop = 15.0;
    public double MarginOuter = 15.0;
    public double MarginCenter = 15.0;
    /// <summary>
    /// Outer, centre and bottom margins start at the same 15.0 as the top, so a template starts
    /// with equal margins on all sides.
    /// </summary>
    public double MarginBottom = 15.0;
    public double MarginBlockOffX = 0.0;
    public double MarginBlockOffY = 0.0;
    public double MarginBlockWidth = 0.0;
    /// <summary>
    /// The block offset and size start at zero, and the block spacing starts at 5.0.
    /// </summary>
    public double MarginBlockHeight = 0.0;
    public double MarginSpacingDot = 0.0;
    public double MarginSpacing = 5.0;
    public bool MarginIsVert = false;
    /// <summary>
    /// MarginSame4 starts false, so the four margins begin as independent values even though their
    /// defaults are equal.
    /// </summary>
    public bool MarginSame4 = false;
    public int MarginParaCount = 1;
    /// <summary>
    /// One paragraph by default. MarginSetRange starts at 0.
    /// </summary>
    public int MarginSetRange = 0;
    public List<TextArea> MarginParaList = new List<TextArea>();
    /// <summary>
    /// Two paragraph lists are kept, like the paired margin rectangle lists, so each side can hold
    /// its own text areas.
    /// </summary>
    public List<TextArea> MarginParaList2 = new List<TextArea>();

    // イラストの表示色
    public System.Windows.Media.Color[] illustColors = new  System.Windows.Media.Color[]{Colors.Black, Colors.Blue, Colors.Green, Colors.Red, Colors.Gray, Colors.GreenYellow, Colors.Cyan, Colors.Magenta, Colors.Orange, Colors.Olive, Colors.SlateBlue, Colors.Brown, Colors.DarkOliveGreen, Colors.Firebrick, Colors.Teal, Colors.Salmon};

    #region ダイアログ表示データ定義

    // 図形表示ダイアログ用参照
    CheckBox    CImageLineStroke  = null;
    /// <summary>
    /// These dialog control references start null and are filled when the shape attribute dialog is
    /// built.
    /// </summary>
    StackPanel  CLineWidthPanel   = null;
    StackPanel  CLineTypePanel    = null;
    StackPanel  CArrowStPanel     = null;
    StackPanel  CArrowExPanel     = null;
    StackPanel  CCornerRPanel     = null;
    ComboBox    CImageLineTypeCombo = null;
    ComboBox    CArrowStartCombo    = null;
    ComboBox    CArrowEndCombo      = null;
    ComboBox    CBoxFillCombo       = null;
    C1.WPF.C1NumericBox CImageLineWidthSpinner = null;
    /// <summary>
    /// Numeric spinners from the C1 WPF library, for the line width and corner radius values.
    /// </summary>
    C1.WPF.C1NumericBox CCornerRadiusSpinner   = null;

    #endregion

    #region フォントに渡すデータ構造のためのプロパティ

    // 日本語環境用のフォントファイルURLと書体名の対
    public Dictionary<string, string> OriginalItemList = new  Dictionary<string, string>();

    // 元の情報保存用
    public Dictionary<string, string> TemplateItemList = new  Dictionary<string, string>();

    // 欧文環境用のフォントファイルURLと書体名の対
    public Dictionary<string, string> OriginalItemList2 = new  Dictionary<string, string>();

    // 元文字間情報保存用
    public Dictionary<string, string> OriginalItemList1R = new  Dictionary<string, string>();

    // 保存時の状態復旧用にMember変数にしました。
    public Dictionary<string, string> TemplateItemList2 = new  Dictionary<string, string>();

    // テンプレートのリストを内部にも認識コンボのインデックスで順序で対応つくっておけばこの変数で済む
    public Dictionary<string, ImageRect> TemplateImageList = new  Dictionary<string, ImageRect>();

    #endregion
    
    #region  本ページの全ページ表示

    // ブックの全ページ数
    public int BookPageCount = 0;

    // テンプレートページ内で選択したインデックス
    public int TemplateSelectIdx = -1;

    // PageUnit4のインデックス開始時のオフセット分
    public int PageUnit4Index = 0;

    // 今表示中のページNoのインデックス
    public int CurrentPageIdx = 0;

    // ページ画像表示領域のグリッド表示
    public System.Windows.Controls.Grid PageUnit4Grid = null;

    // ブック全ページのMDBX書き込み文字リスト
    public BookPage PageDatas = new BookPage();

    #endregion

    // 写真 一時登録用リスト
    public List<PhotoRegInfo> PhotoFileList = new List<PhotoRegInfo>();
    // イラスト 一時登録用リスト
    List<IllustRegInfo> IllustFileList = new List<IllustRegInfo>();
    // テーマのデフォルトリスト
    List<ThemeInfo> ThemeList = new List<ThemeInfo>();

    // 画像の再割り当て回数表示のグレーチェックフラグ
    public bool[] UsedGrayFlags4Image = new bool[ImageRect.GrayColors.Length];

    // 表示するイラストのサイズ 
    public int IllustThumbSize = 200;

    // 表示する写真のサイズ 
    public int ImageThumbSize = 200;

    // 表示サイズ変更時の拡大縮小方法
    public System.Windows.Media.BitmapScalingMode IllustScalingMode = BitmapScalingMode.NearestNeighbor;
    /// <summary>
    /// Both illustration and photo thumbnails use nearest-neighbour scaling. The common image and
    /// template modes elsewhere use HighQuality.
    /// </summary>
    public System.Windows.Media.BitmapScalingMode ImageScalingMode = BitmapScalingMode.NearestNeighbor;

    // 線幅変更用　外線と内線の幅情報のリスト
    public List<List<int>> DoubleLineWidths = new List<List<int>>();

    // ガイドラインへ自動でスナップするときの垂直水平方向スナップ距離
    public double GuideSnapDistMM = 0.1;
    /// <summary>
    /// Snap distances come in two pairs: 0.1 mm with 1.0, and 0.5 mm with 1.0, so the second pair's
    /// mm distance is five times the first.
    /// </summary>
    public double GuideSnapDist = 1.0;
    public double GuideSnapDistMM2 = 0.5;
    public double GuideSnapDist2 = 1.0;

    // テキストの最終行を強制末尾箇所引き伸ばしする最大の長さ 単位ミリ
    public double BracketJustify4LineBE = 50;

    // 倍率（％）
    public int ZoomWinRatio = 400;

    // カーソルの移動を矢印キー押下で分散するか
    public bool AllowArrowKeyToMove = false;
    /// <summary>
    /// Arrow-key moves are off by default. When enabled, each press moves by ArrowMoveUnit, which
    /// starts at 1.0.
    /// </summary>
    public double ArrowMoveUnit = 1.0;

    // 上付き添え字、下付き添え字の大きさ／位置
    public double SuperScriptSize = 60.0;
    /// <summary>
    /// Superscript and subscript use the same defaults, size 60.0 and position 40.0.
    /// </summary>
    public double SuperScriptPos = 40.0;
    public double SubScriptSize = 60.0;
    public double SubScriptPos = 40.0;

    // 特殊スペース%コンボリストのインデックスと実際の%値の対
    public List<int> SpacePercentages = new List<int>();

    // お知らせ：Mainと同じ　意味は進行番号
    public int PageNumStart = 2;

    // プリセット画像の大きさ
    public int PresetImageW = 150;
    /// <summary>
    /// The preset image is 150 by 82, so thumbnails are wider than tall.
    /// </summary>
    public int PresetImageH = 82;

    // テンプレートFileの画像の大きさ
    public int TemplateImageResol = 96;
    /// <summary>
    /// Template images default to 96 resolution and the png extension.
    /// </summary>
    public string TemplateImageExt = "png";

    // テンプレートを認識させるときに重なりチェック対象エリアを決める座標マージン
    private double AttAreaTop = 3.0;
    private double AttAreaOuter = 3.0;
    private double AttAreaCenter = 3.0;
    private double AttAreaBottom = 3.0;
    /// <summary>
    /// The spread-centre margin (5.0) is wider than the other three attention margins (3.0 each).
    /// </summary>
    private double AttAreaSpreadCenter = 5.0;

    // 注意喚起エリアを表示するか
    public bool DispAttentionArea = false;

    // テキスト入力領域を自動拡大するか
    public bool AutoZoomTextBox = false;

    // 漢字英数混在時に数字を半角にして見栄えを改善するか
    public bool AutoHalfNumHinV = false;

    // アップロード済みかどうか（上書きするかしないかの判定に使う）
    public bool IsUploaded = false;

    // 32ビット環境かどうか Windowsの制限
    public bool PrintModeFor32BitOs = false;
    /// <summary>
    /// Is32BitOs is set in the constructor when pointers are 4 bytes. The constructor tests the
    /// App-level PrintModeFor32BitOs, not this field.
    /// </summary>
    public bool Is32BitOs = false;

    // 太字を合成太字にして太さを調整するか
    public bool ConvertToDoubleMute = true;

    // 注意喚起エリアをいつも表示しないか
    public bool NeverDispTAareaOver = false;

    // EPSを使用するか
    public bool UseEPS = false;

    // フォント PDFライブラリで読み込んだ情報を保持して再利用する
    public List<TypefaceData> listTypeface = new List<TypefaceData>();
    /// <summary>
    /// FontList from the PDF library is created empty here and filled later so loaded font data can
    /// be reused.
    /// </summary>
    public fit.PDFLib.FontLib.FontList FontListForPDF = new fit.PDFLib.FontLib.FontList();

    // LocalFonts.xml ローカルフォント情報
    public List<LocalFontInfo> listFontPosInfo = new List<LocalFontInfo>();
    /// <summary>
    /// The list keeps the order read from the file, and the dictionary gives lookup of the same
    /// info by name.
    /// </summary>
    public Dictionary<string, LocalFontInfo> dicName2FontPosInfo = new Dictionary<string, LocalFontInfo>();

    // PdfAdjust.xml（ローカルフォント調整表）
    public List<PdfAdjustInfo> listPdfAdjInfo = new List<PdfAdjustInfo>();
    /// <summary>
    /// Same list-plus-dictionary pairing as the local font info above, here for PDF adjustment
    /// entries.
    /// </summary>
    public Dictionary<string, PdfAdjustInfo> dicName2PdfAdjInfo = new Dictionary<string, PdfAdjustInfo>();

    // CantBI.xml　グリフ間隔調整用「日：本文用、字：キャプション」
    public List<CantBI> listCantBI = new List<CantBI>();
    /// <summary>
    /// List-plus-dictionary pairing again, here for the glyph spacing entries.
    /// </summary>
    public Dictionary<string, CantBI> dicNameToCantBI = new Dictionary<string, CantBI>();

    // FontBearingInfo.xml グリフ間隔情報
    // 原寸での ベアリング値（左側空きスペース量）、送り幅（送り量）保存
    public Dictionary<string, Dictionary<ushort, FontBearingInfo>> dicFontName2BearingDic = new Dictionary<string, Dictionary<ushort, FontBearingInfo>>();
    /// <summary>
    /// The outer key is the font name and the inner ushort key is a glyph index. This flag marks
    /// the nested data as modified.
    /// </summary>
    private bool BearingDicIsChanged = false;

    // ガイドラインの太さ mm
    public double GuideLineThickness = 0.5;

    // 挿入メニューのClickイベント抑制用（Itemを無効にして表示しているようでも暗転を無視してClickイベントが来てしまう
    bool deleteMenuItemClicked = false;

    // イラストフォルダIDとイラストリストへの参照
    private Dictionary<string, IllustRegInfo> dicStrToIllustInfo = new Dictionary<string, IllustRegInfo>();

    // イラストの設定ポップアップへのリンク
    Popup IllustSettingPopup = null;
    /// <summary>
    /// The illustration settings popup and its timer start null and are created on demand.
    /// </summary>
    DispatcherTimer dispatcherTimerILS = null;

    // テンプレート選択画面の縮小表示方法を指定
    BitmapScalingMode TemplateScalingMode = BitmapScalingMode.HighQuality;
    /// <summary>
    /// Template thumbnails use HighQuality scaling with an unspecified edge mode, unlike the
    /// nearest-neighbour thumbnail modes above.
    /// </summary>
    EdgeMode TemplateEdgeMode = EdgeMode.Unspecified;

    /// <summary>
    /// DispatcherTimer ticks run on the UI thread's dispatcher, so handlers for this and the other
    /// timers here can touch controls directly.
    /// </summary>
    DispatcherTimer dispatcherTimerDTU = null;
    Dictionary<string, BitmapImage> dicTemplateName2Image = new Dictionary<string, BitmapImage>();
    /// <summary>
    /// Two dictionaries keyed by template name, one for the preview bitmap and one for the data.
    /// </summary>
    Dictionary<string, TemplateData> dicTemplateName2Data = new Dictionary<string, TemplateData>();
    /// <summary>
    /// Starts false, so the template list box is rebuilt normally until this is set.
    /// </summary>
    bool DontRemakeTemplateLB = false;

    // Menu1リストを追加するときの改ページ条件
    bool Already_Menu1_Loaded = false;

    // テンプレートの属性リストと属性がついているカテゴリ名のリストの対応
    public Dictionary<int, List<String>> dicPageAttr2Categories = new Dictionary<int, List<string>>();

    /// <summary>
    /// Starts null and is assigned when the guide line animation is set up.
    /// </summary>
    Storyboard GuideLineStory = null;

    // テキスト枠の修正キー処理用
    DispatcherTimer dispatcherTimerC = null;

    // ブランク画像用ファイル名
    string[] BlankImageNames = new string[] { "BlankPageImageA4.png", "BlankPageImageA3.png" };

    // テンプレートページ操作メニュー
    Popup TempInsertPopup = null;

    // メイン画面のページサムネイルマウスホバー表示用のタイマー
    DispatcherTimer dispatcherTimerT = null;

    Popup PageThumbPopup = null;

    /// <summary>
    /// The popup starts unlocked. MouseEnteredPageGrid records which page grid the mouse last
    /// entered.
    /// </summary>
    bool PageThumbPopupLocked = false;
    Grid MouseEnteredPageGrid = null;
    /// <summary>
    /// A separate timer for the page thumbnail popup, distinct from dispatcherTimerT.
    /// </summary>
    DispatcherTimer dispatcherTimerPTP = null;

    // 入替・シフトを実施したときに、元のページのレイアウトに変更がある場合のアラート
    Popup popupPageShiftWarning = null;

    // 表紙見開きサムネイル表示上の位置調整
    DispatcherTimer dispatcherTimerTLT3 = null;
    bool ShiftIsRightCommon = false;
    /// <summary>
    /// Both page shift values start at their defaults: shift-right off and index 0.
    /// </summary>
    int selectIndexForPageShift = 0;

    // ページ番号表示の大きさ（単位t）
    public double PageLabelFontS = -1.0; // sizes page-number-style に相当
    /// <summary>
    /// Both page label sizes start at -1.0, a value that no real font size takes.
    /// </summary>
    public double PageLabelFontD = -1.0; // sizes page-number-style に相当

    int[] nChangePos = new int[] {
		12, 14, 13, 14, 11, 15, 12, 15, 13, 15, 14, 15, 10, 16, 11, 16, 12, 16, 13, 16, 16, 16, 9, 17,
		10, 17, 11, 17, 12, 17, 15, 17, 16, 17, 17, 17, 8, 18, 9, 18, 10, 18, 11, 18, 14, 18, 15, 18, 16, 18,
		7, 19, 8, 19, 9, 19, 10, 19, 13, 19, 14, 19, 5, 20, 6, 20, 7, 20, 8, 20, 9, 20, 12, 20, 13, 20,
		4, 21, 5, 21, 6, 21, 7, 21, 8, 21, 11, 21, 12, 21, 3, 22, 4, 22, 5, 22, 6, 22, 7, 22, 10, 22, 11, 22,
		3, 23, 4, 23, 5, 23, 6, 23, 9, 23, 10, 23, 3, 24, 4, 24, 5, 24, 8, 24, 9, 24, 2, 25, 3, 25, 4, 25, 5, 25, 6, 25, 7, 25, 8, 25,
		1, 26, 2, 26, 3, 26, 4, 26, 5, 26, 6, 26, 7, 26, 1, 27, 2, 27, 3, 27, 4, 27, 5, 27, 1, 28, 2, 28
	};

    // グループがくっついていて近い図形を細かく移動できない問題の改善
    DispatcherTimer dispatcherTimerG = null;
    /// <summary>
    /// Snap state starts idle, with an empty position string and snapping to the paper allowed.
    /// </summary>
    bool DuringSnapping = false;
    string snapPosStr = "";
    bool CantSnapToPaper = false;
    /// <summary>
    /// The gather allowance starts at 2.0.
    /// </summary>
    double GuideGatherAllowance = 2.0;

    //--------------------------------------------------------    
    //〓〓〓〓〓〓〓〓〓　ズーム画面設定　〓〓〓〓〓〓〓〓〓
    //--------------------------------------------------------

    //内部情報
    private bool ZoomCanvasByAreaZoom = false;
    private bool ZoomCanvasByTextSelected = false;
    private bool ToDoScrollPosChange = false;
    /// <summary>
    /// All zoom trigger flags start false, so no zoom is pending when the control is created.
    /// </summary>
    private bool ZoomCanvasByTextSelectedTA = false;

    //設定
    private int ToBeChangeCursorPos = 0;
    /// <summary>
    /// The pending cursor position and target text area are kept together and applied after a zoom.
    /// </summary>
    private TextArea ToBeChangeFocusTA = null;

    //テキストズーム中はフレームワークデバイス整理不可。ズームを開始した時、完了時点でフラグを外す。一応ハンドルもつけておく。
    private bool TextZoomIsEnd = true;

    //カスタムマウスカーソルの設定
    private ToolbarBD.CustomCursors CurCustomCursor = ToolbarBD.CustomCursors.None;

    #region アクティブウインドウをコーディングと連結

    // アクティブウインドウをコーディングと連結するときの原本のタイトルを保持しておく領域
    string strOrgTitle = null;

    #endregion

    /// <summary>
    /// Plain object references, so any kind of selected item can be stored.
    /// </summary>
    object SelectedObj4Custom = null;

    /// <summary>
    /// An array, unlike the single SelectedObj4Custom, so several items can be held at once.
    /// </summary>
    object[] SelectedObjList4C = null;

    #region オブジェクト選択ロジックを複数選択できるように変更

    // オブジェクト選択ロジックを複数選択できるように変更（CollectHits4Rubberの代替）
    // ※PolyとCollect関数の移植

    bool MultiSelectMode = false;
    /// <summary>
    /// Readonly only fixes the list reference, so hit-test results can still be cleared and
    /// refilled between selections.
    /// </summary>
    readonly List<DependencyObject> _hitResults = new List<DependencyObject>();

    #endregion

    #region 輪郭を矩形で囲む編集ツールを実施中の表現用の操作変数

    // 輪郭を矩形で囲む編集ツールを実施中の表現用の操作変数
    public Storyboard storySelection = null;
    /// <summary>
    /// storySelObj stores the object the selection animation is running on, next to the storyboard
    /// itself.
    /// </summary>
    public object storySelObj = null;

    #endregion

    #region キャンバス上の図形を右クリックしたときメニュ生成用登録変数

    // キャンバス上の図形を右クリックしたときメニュ生成用登録変数
    ContextMenu ItemRButtonMenu = null;

    #endregion

    // クリックされたリンク指定テキストエリアへのリンク

    TextArea LinkDispOnOffTA = null;

    #region グループ機能（A）

    // コピーリスト三面同時処理用変数（枠…左、画像…中、イラスト…右）
    int GroupCopyIndex = -1;

    #endregion

    #region 描画回数を減らす仕組み＆選択操作不可オブジェクト線

    // 描画回数を減らす仕組み 座標が変わらないものは直接ビットマップ化して以後はそれを持ちまわる
    //   イラスト＆画像＆Circle系イラスト画像＆グループに対応

    // 選択操作不可オブジェクト線
    Dictionary<object, Image> dicLockedObjectList = new Dictionary<object, Image>();

    #endregion

    // グループ移動ガイドポップアップ
    Popup GroupMoveGuidePopup = null;
    /// <summary>
    /// The group move guide popup and its timer start null.
    /// </summary>
    DispatcherTimer dispatcherTimerGRPT = null;

    /// <summary>
    /// Tracks whether the mouse is inside a group area, starting outside.
    /// </summary>
    bool MouseIsGroupAreaEntered = false;

    #region グループ移動時の枠外移動対応（グループ間のコピペのさせ方の代替）

    /// <summary>
    /// Plain objects again, so items of different kinds can be saved for a group move.
    /// </summary>
    List<object> saveObjList4GrpMove = new List<object>();

    //核移動時は、移動先が決まるまで、移動対象Rectをcnvasから移動させる。(移動枝を作るため)
    Rectangle saveRect4GrpMove = null;

    /// <summary>
    /// Along with saveRect4GrpMove and saveRect4GrpMove2, this is one of three Rectangle references
    /// used during a group move.
    /// </summary>
    Rectangle selectedGroupRect = null;

    //掴んだ核Rectが、最初に置かれていたCnavasに戻るときに存在。
    Rectangle saveRect4GrpMove2 = null;

    //保存しておくインデックス
    int moveGroupIndex = -1;

    public double PrevDistanceX = 0.0;
    /// <summary>
    /// Public X and Y distances for group moves, both starting at zero.
    /// </summary>
    public double PrevDistanceY = 0.0;

    #endregion

    /// <summary>
    /// Debug message mode starts off.
    /// </summary>
    private bool MsgDebugMode = false;

    bool moveAvailable = false;
    /// <summary>
    /// Both move flags start false. groupMoveStarted below is false as well.
    /// </summary>
    bool groupMoveMode = false;

    /// <summary>
    /// Kept apart from groupMoveMode, so being in group move mode does not by itself mean a move
    /// has begun.
    /// </summary>
    bool groupMoveStarted = false;

    #region ハンドル操作系ロジック
          
              
    /// <summary>
    /// Handle setup starts false, and handlePath stays null until a handle path is in use.
    /// </summary>
    bool HandleOpSetup = false;

    /// <summary>
    /// A Path from System.Windows.Shapes, fully qualified to avoid System.IO.Path, which is also
    /// imported.
    /// </summary>
    System.Windows.Shapes.Path handlePath = null;

    #region グラデーション機能追加 

    // グラデーション機能追加          
    ContextMenu menuGradient = null;

    #endregion

    /// <summary>
    /// The gradient stop to be edited and a saved handle path, used together while a handle is
    /// dragged.
    /// </summary>
    GradientStop toBeChangeStop = null;
    System.Windows.Shapes.Path SavePathForHandleMove = null;

    #endregion

    /// <summary>
    /// Stores the corner radius tooltip as a plain object so it can be put back later.
    /// </summary>
    object TE_CornerR_TooltipSave = null;

    /// <summary>
    /// Handle-operation flag, starting false.
    /// </summary>
    bool ProcessInHangleOp = false;

    bool IgnoreChangeImageSizeRate = false;
    DispatcherTimer dispatcherTimerNCI = null;
    /// <summary>
    /// Image attribute guard flags next to a timer, all starting false or null.
    /// </summary>
    bool NotChangeImageAttr = false;

    /// <summary>
    /// Timer for updating text attributes, created on demand.
    /// </summary>
    private DispatcherTimer Timer4TextAttrUpd = null;

    // ドラッグ＆ドロップ
    DispatcherTimer dispatcherTimer = null;
    /// <summary>
    /// The drop timer and the text area receiving a drop, both starting null.
    /// </summary>
    TextArea DroppedTextArea = null;

    // 太字にしたときの強制的なページ内レイアウト調整対象処理中フラグ
    internal bool CantUpdAttr2SelectText = false;

    // 画像縮小方法
    private System.Windows.Media.BitmapScalingMode ImageScalingModeCommon = BitmapScalingMode.HighQuality;

    /// <summary>
    /// Image loading starts at the HIGH size adjustment.
    /// </summary>
    ImageSizeAdjust LoadImageSizeAdj = ImageSizeAdjust.HIGH;

    // 縮小モードになっている写真のファイル名
    Dictionary<string, string> ImageFileNames = new Dictionary<string, string>();

    /// <summary>
    /// Paragraph settings window reference, created when first needed.
    /// </summary>
    ParagraphSettings paraWin = null;

    #region ボタンに割り当てるイベントを作りだすためのもの

    // ボタンに割り当てるイベントを作りだすためのもの    
    // 文字列列挙型で表現したファイルタブのイベント処理
    // メイン画面のファイルタブイベントに効かせる値（アプリケーション固有内部値）
    private Dictionary<string, Toolbar_Event> dicStr2Event = new Dictionary<string, Toolbar_Event>();
    private Dictionary<string, string> dicKey2Command = new Dictionary<string, string>();
    /// <summary>
    /// Three lookup tables keyed by string: event, command text and button object.
    /// </summary>
    private Dictionary<string, Object> dicStr2Button = new Dictionary<string, Object>();

    #endregion

    // PDFアダプタファイル名
    string PdfAdjFileName = "";

    /// <summary>
    /// Starts null, like the other timers in this class.
    /// </summary>
    DispatcherTimer dispatcherTimerAT = null;

    // 新規作成対応
    DispatcherTimer dispatcherTimerNV = null;

    // CanvasAreaが初期化されてデータロードが自動的にできる状態になったか
    public bool IsCanvasAreaLoaded = false;

    //20130805発色・スクリーンセイフター対応
    public string BookThemeName = "";

    //本体情報その２
    public int SaveWarningTimer = 300;
    public int SaveAlertDispTimer = 30;
    /// <summary>
    /// Save warning timing defaults: 300, 30 and 5.
    /// </summary>
    public int SaveWarningTimeSpan = 5;

    //用紙サイズのスケール
    public int PaperSizeRatio = 100;

    //20140410 用紙サイズマスクをCategory依存に変更
    private List<string> RealCategoryList = new List<string>();

    /// <summary>
    /// Starts true, so the first theme initialization can be told apart from later ones.
    /// </summary>
    private bool FirstTimeToThemeInit = true;

    /// <summary>
    /// 注文直前に、次回以降のワーニング表示を非表示にする
    /// </summary>
    private bool NextNeverDispOrderRemark = false;

    /// <summary>
    /// テンプレート作成室モードの初回起動時（テンプレートフォルダが印刷所共通フォルダ）にテンプレートフォルダ警告を非表示にする
    /// </summary>
    private bool NextNevertDispTempEditWarning = false;

    /// <summary>
    /// The C1 theme stays null until one is applied.
    /// </summary>
    private C1Theme theme = null;

    /// <summary>
    /// Starts true, so the first order warning can be told apart from later ones.
    /// </summary>
    private bool FirstTimeToOrderWarning = true;

    #region 自動保存機能追加

    // 自動保存機能追加
    private DispatcherTimer dispatcherTimerOW = null;

    /// <summary>
    /// The auto-save related timers below all start null.
    /// </summary>
    private DispatcherTimer dispatcherTimerSV = null;

    /// <summary>
    /// Starts true until the first document has been opened.
    /// </summary>
    private bool FirstTimeDocOpen = true;

    private DispatcherTimer dispatcherTimerSC = null;

    private DispatcherTimer dispatcherTimerPM = null;

    /// <summary>
    /// Last of the auto-save timers.
    /// </summary>
    private DispatcherTimer dispatcherTimerIMB = null;

    #endregion

    #region 表紙ページ最大ページ数と最小ページ数の制限値

    // 表紙ページ最大ページ数と最小ページ数の制限値（これは全般に修正するとき目印になるように別に設けた変数だが制限値は変更しにくいので固定した　テンプレート側でもこのように調整している
    int LimitMaxPage = 8;
    /// <summary>
    /// The minimum of 4 is kept apart from the maximum of 8 above.
    /// </summary>
    int LimitMinPage = 4;

    #endregion

    #region ×呼び出しをページ画面に対して可能にした

    // ×呼び出しをページ画面に対して可能にした
    public bool ForceTerminate = false;

    #endregion

    #region 本ウィザード用Windowの追加

    // 本ウィザード用Windowの追加
    BookWizardWin bookWizard = null;

    #region ページサムネイル画像を逆順表示にするかどうか

    // ページサムネイル画像を逆順表示にするかどうか
    public bool PageThumbOpositeDir = false;

    #endregion

    /// <summary>
    /// An embedded WebBrowser control for the wizard, starting null.
    /// </summary>
    WebBrowser WebWizard = null;

    #endregion

    #region 起動時の用紙デフォルトサイズ　＆　枠外からの移動対処ガイド周りのマージン

    //起動時の用紙デフォルトサイズ　＆　枠外からの移動対処ガイド周りのマージン
    public double DEFAULT_MARGIN = 15.0; //20100727	25以下だと移動時カクカクになる

    #endregion

    #region インストール時に配られる日本語書体の製品版ホルダーファイル名と、client.xxhで利用される最初の書体名の対応

    public string CanvasTitle_SaveType = "";
    /// <summary>
    /// Title text parts for the canvas, all starting as empty strings.
    /// </summary>
    public string CanvasTitle_SaveAdd3 = "";

    // canvasのT枠に保存モード等を追記
    public string CanvasTitle_SaveMode = "";
    public string CanvasTitle_SaveAdd = "";
    /// <summary>
    /// Empty by default, so the title shows no extra text until these are set.
    /// </summary>
    public string CanvasTitle_SaveAdd2 = "";

    // 用紙サイズの表示文字
    public string[] strPapers = new string[] { "Ａ４", "Ｂ５", "Ａ６" };
    // 用紙サイズの内部文字
    public string[] strPapersH = new string[] { "A4", "B5", "A6" };

    #endregion

    // テキストのデバッグモード
    public bool TextDebugMode = false;

    // データ作成時の備考・案内URI
    public string DataCreateRemark = "";
    public string UploadHelpURI = "";
    /// <summary>
    /// The remark and URI strings start empty.
    /// </summary>
    public string MailSendURI = "";

    // アプリケーション動作設定
    public ActSettings actSettings = null;

    // カテゴリの並び順
    public List<CategoryOrder> CategoryOrderList = new List<CategoryOrder>();

    // 見出し属性情報
    public List<HeadingTextAttr> listHeaderInfo = new List<HeadingTextAttr>();

    // 写真名と写真情報の対応
    private Dictionary<string, PhotoRegInfo> dicPhotoName2Info = new Dictionary<string, PhotoRegInfo>();
    private string ListPhotoFileName = "";
    private int PhotoSortType = 1;
    private int PhotoSortDir = 1;
    /// <summary>
    /// Photo list defaults: sort type 1, direction 1, and progress display on.
    /// </summary>
    private bool UseProgress4Image = true;

    // 写真の設定ポップアップへのリンク
    private Popup ImageSettingPopup = null;
    private DispatcherTimer dispatcherTimerIS = null;
    /// <summary>
    /// Photo settings popup state, with its timer and an in-settings flag.
    /// </summary>
    private bool IsInImageSetting = false;

    // 写真取り込み
    private List<string> ImportPhotoFileList = new List<string>();
    private bool useProgress4ImportPhoto = false;
    /// <summary>
    /// Import progress is off by default, and the loading warning popup starts null.
    /// </summary>
    private Popup ImageLoadingWarning = null;

    // テンプレート変更関係
    public int InnerTemplateSelectIndex = -1;
    private string TEMPCHG_SAVE_BOOK_FN = "$BOOK~SAVE4UNDO~";
    /// <summary>
    /// A fixed file name and a list of temporary file names used when templates are changed.
    /// </summary>
    private List<string> TempSaveFList = new List<string>();
    public bool TempChg4ReDo = false;
    public string ChangeTemplateName = "";
    public System.Windows.Controls.WrapPanel SelectedChgTemplateLBI = null;
    private bool DuringTemplateChanging = false;
    /// <summary>
    /// Template change state: both flags off and an empty name.
    /// </summary>
    public bool OnlyApplyTextAttr = false;

    // 画像・イラストのキャッシュ
    public Dictionary<string, BitmapSource> dicImageCashe = new Dictionary<string, BitmapSource>();
    /// <summary>
    /// Photos are cached by string key and illustrations by int key.
    /// </summary>
    public Dictionary<int, BitmapSource> dicIllustCashe = new Dictionary<int, BitmapSource>();

    // ページ変更・挿入関係
    private int ChangeToPageIndex = 0;
    private Grid ChangePageGrid = null;
    private ContextMenu PageInsertMenu = null;
    private int RequiredInsertPageCnt = 0;
    private bool OnePage2TwoPage = false;
    /// <summary>
    /// Page insert state, with all counts at zero.
    /// </summary>
    private int AddPageCountForAfterExe = 0;

    // テンプレート一覧の並べ替え
    private bool TempImageSizeIsSort = false;
    private bool TempImageCntIsSort = false;
    private bool TempTextSizeIsSort = false;
    /// <summary>
    /// The four template sort flags start false.
    /// </summary>
    private bool TempTextCntIsSort = false;

    /// <summary>
    /// The zoom window reference starts null.
    /// </summary>
    private RoundWindow zoomWindow = null;

    // 背景イラスト・背景色関係
    private string ChangeIllustFileName = "";
    private string ChangeIllustFromColor = "";
    private bool DoChangeColorBackIllust = false;
    private ApplyRanges BackIllustApplyRange = ApplyRanges.One;
    private bool CantCanvasEventProcess = false;
    private bool SetBackIllustProcessing = false;
    private List<string> IllustBmpNames = new List<string>();
    private bool SetBackColorProcessing = false;
    private string ChangeBackColorCMYK = "";
    private DragAdorner DragGhostBtn = null;
    private Color BackSpuitColor = Colors.Transparent;
    private Popup BackIllustPopup = null;
    private int DragItemIndex = -1;
    private ApplyRanges BackIllustRemoveRange = ApplyRanges.One;
    private DispatcherTimer dispatcherTimerB = null;
    private bool NoUpdateBackIllust = false;
    /// <summary>
    /// Background illustration and colour state: both apply ranges start at One and every flag
    /// starts false.
    /// </summary>
    private ColorPickerCmykView BackColorPicker = null;

    // 注文時に最後に入力した情報
    public string OrderLastEmail = "";
    public string OrderLastCompany = "";
    /// <summary>
    /// The last order details start empty.
    /// </summary>
    public string OrderLastName = "";

    // フレームデザイン変更関係
    private bool FrameDesignChangeProcessing = false;
    private Cursor SaveCursorBeforeFrameDesignChange = null;
    private C1.WPF.Toolbar.C1ToolbarToggleButton FrameDesignSelectedBtn = null;
    private ApplyRanges FrameDesignRemoveRange = ApplyRanges.One;
    /// <summary>
    /// Frame design change state. The canvas frame offset for 100 is 40.0.
    /// </summary>
    private double CANVAS_FRAME_OFF_FOR_100 = 40.0;

    private string strTempPdfFileName = "";
    /// <summary>
    /// Both upload and PDF strings start empty.
    /// </summary>
    public string strUploadIdFor32BitOS = "";

    // グリッドの表示色
    private string strGridColor = "100,70,0,18";
    /// <summary>
    /// Ten grid colour strings in the same C,M,Y,K form as FontColorCmykStr. The first entry equals
    /// the strGridColor default.
    /// </summary>
    private string[] strGridColors = new string[] { "100,70,0,18", "1,51,0,0", "37,0,93,0", "38,29,0,0", "8,33,90,3", "0,58,21,0", "88,44,25,3", "0,95,20,0", "25,0,66,0", "0,36,40,0" };

    // 1ページあたりテキスト枠を見開き2ページ分の場合パターン
    public bool PrintSpreadTwoPage = false;
    // 印刷用の見開き緒元情報
    public PageData PageInfo4Print = null;

    /// <summary>
    /// The text area whose cursor position is to be set, starting null.
    /// </summary>
    private TextArea SetCursorPosTA = null;

    // 一定時間教科書画面に戻らないと以後の登録ができない（飛んだ分が保存可能になってしまう）
    DispatcherTimer dispatcherTimerSCP = null;

    // ブック保存用のページサムネイル
    private List<Image> ListPageThumbForBookSave = new List<Image>();

    /// <summary>
    /// Maps font names to System.Drawing FontFamily objects, which are separate from the WPF font
    /// types used elsewhere.
    /// </summary>
    public Dictionary<string, System.Drawing.FontFamily> dicFontName2Family = new Dictionary<string, System.Drawing.FontFamily>();

    #region フォントリストから、image系のエラーを起して使えないフォントを除外
    /// <summary>
    /// Fonts that cannot be used, keyed by name, with a string value for each.
    /// </summary>
    Dictionary<string, string> dicCantUseFontNames = new Dictionary<string, string>();

    List<string> FontNameRemoveListJ = new List<string>();
    List<string> FontNameRemoveListE = new List<string>();
    /// <summary>
    /// Real item counts for the two font combo boxes, kept apart for Japanese and Latin.
    /// </summary>
    int ComboBoxFNRealCount = 0;
    int ComboBoxFNRealCountE = 0;
    /// <summary>
    /// Starts false until duplicate font entries have been removed once.
    /// </summary>
    bool DeleteDupFontDicAlready = false;
    /// <summary>
    /// A plain list of font names that cannot be used, next to the dictionary above.
    /// </summary>
    List<string> listCantUseFont = new List<string>();

    #endregion

    #region 実際に適用できる書体から、書体名とフォントフィアル名の対応データの取得と、警告ダイアログに対するフォント情報をアサインする関数

    // 実際に適用できる書体から、書体名とフォントフィアル名の対応データの取得と、警告ダイアログに対するフォント情報をアサインする関数
    Microsoft.Win32.RegistryKey regKeyFonts = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
       "Software\\Microsoft\\Windows NT\\CurrentVersion\\Fonts", false);

    //実際に適用できる書体（コンボBOXリストに追加すべき書体　ローカルファイルを優先して書体名を取得した剤
    public Dictionary<string, string> dicFontFileNmToFontName = new Dictionary<string, string>();

    //重複して持っていた書体が存在していたときの警告リスト
    List<string> listDuplicateFontNames = new List<string>();
    /// <summary>
    /// Duplicate fonts are recorded both by family name and by file name.
    /// </summary>
    List<string> listDuplicateFontFileNames = new List<string>();

    #endregion

    #region 段落情報取得構造化

    /// <summary>
    /// 段落モードの全般的な適用ポリシー
    /// </summary>
    public ApplyRanges ApplyRange = ApplyRanges.One;

    #endregion

    // プリセットして登録した属性情報
    public List<List<TextArea.Attr>> TextAttrPresets = new List<List<TextArea.Attr>>();
    /// <summary>
    /// The preset group header label starts null.
    /// </summary>
    private String PresetGroupHeaderLabel = null;

    // 選択している書体名を保持しておく
    int LastFontNameCBIndex = 0;
    /// <summary>
    /// Last selected font combo indexes, both starting at 0.
    /// </summary>
    int LastFontNameCBIndexE = 0;

    /// <summary>
    /// Timer for font size selection, created when needed.
    /// </summary>
    DispatcherTimer dispatcherTimerSFS = null;

    private double minimumFontSize = 3.0;
    /// <summary>
    /// The minimum font size is 3.0. The previous size index starts at -1, meaning no earlier
    /// selection.
    /// </summary>
    private int PrevFontSizeSelectIndex = -1;

    /// <summary>
    /// The debug text window starts null.
    /// </summary>
    DebugTextArea debugWin = null;

    // マウス追従プレビュー用の画像ドラッグ
    private bool IsSpuitMode = false;
    Popup SpuitBackToPopup = null;
    DragAdorner[] dragAdorners = null;
    List<ImageDragItem> dragImages = new List<ImageDragItem>();
    /// <summary>
    /// Eyedropper and drag state: the mode starts off, and dragAdorners and the popup start null.
    /// </summary>
    private ApplyRanges MonochromeRange = ApplyRanges.One;

    #region マウスの位置を示すポインターダイアログの関係

    // マウスの位置を示すポインターダイアログの関係
    public Point GaugeCurPos = new Point(0, 0);
    private double CropAreaOffMMx = 15;
    private double CropAreaOffMMy = 15;
    /// <summary>
    /// Gauge state: the crop area offsets are 15 in each axis and the gauge offset is (18, 18).
    /// </summary>
    private Point GaugeOffset = new Point(18, 18);
    private System.Windows.Controls.Image image4HorzGauge4MousePos = null;
    private System.Windows.Controls.Image image4VertGauge4MousePos = null;
    private Storyboard storyGaugeH = null;
    private Storyboard storyGaugeV = null;
    Grid XYCoordGrid = null;
    /// <summary>
    /// Coordinate display grid and label, created when needed.
    /// </summary>
    Label XYCoordLabel1 = null;

    #endregion

    // カーソルを戻すリスト用変数
    private Cursor prevCursor4GuideLineH = null;
    private ToolbarBD.CustomCursors prevCustomCursor4GLH = ToolbarBD.CustomCursors.None;
    /// <summary>
    /// Horizontal guide cursor save slots and the guide line under the mouse.
    /// </summary>
    private MShape EnteredGuideLine = null;
    private string CONTEXT_MENU_FONT = "メイリオ";
    System.Windows.Controls.ContextMenu GuideLineMenu = null;
    private Popup PageTitleApplyPopup = null;
    /// <summary>
    /// Guide menu, page title popup and coordinate window references.
    /// </summary>
    private XYCoordWin xyCoordWin = null;

    /// マウスが入っている領域を保持しておくフラグ
    private bool MouseIsInCanvasAreaH = false;

    /// <summary>
    /// Guide position popup, starting null.
    /// </summary>
    private Popup GuidePosPopup = null;

    /// マウスが入っている領域を保持しておくフラグ
    private bool MouseIsInCanvasAreaV = false;

    // カーソルを戻すリスト用変数
    private Cursor prevCursor4GuideLineV = null;
    /// <summary>
    /// The vertical counterparts of the horizontal guide cursor save slots.
    /// </summary>
    private ToolbarBD.CustomCursors prevCustomCursor4GLV = ToolbarBD.CustomCursors.None;

    /// <summary>
    /// Starts false. It is raised while a line width change is in progress.
    /// </summary>
    private bool LineWidthProcessing = false;
    // コンボボックス及びスピンナの再呼び出し阻止フラグ
    ColorPickerCmykView StrokeColorPicker = null;
    private char StrokeCmykColorType = 'T';
    /// <summary>
    /// Stroke colour picker state: type 'T' and index 270.
    /// </summary>
    private int StrokeSelectedCmykIndex = 270;

    ColorPickerCmykView FillColorPicker = null;
    private char FillCmykColorType = 'T';
    /// <summary>
    /// The fill picker starts with the same type and index as the stroke picker.
    /// </summary>
    private int FillSelectedCmykIndex = 270;
    private ToolbarBD.ApplyRanges LineColorRangeForAfterExe = ToolbarBD.ApplyRanges.One;
    /// <summary>
    /// Line colour range and value to apply after an action.
    /// </summary>
    private String LineColorForAfterExe = "";

    /// <summary>
    /// Apply range for the image line setting, starting at One.
    /// </summary>
    private ToolbarBD.ApplyRanges ImageRangeForLS = ToolbarBD.ApplyRanges.One;

    // イラストのみやイラスト画像合わせてという全般的なポリシーに関する設定
    private ToolbarBD.ApplyRanges LineTypeRangeForAfterExe = ToolbarBD.ApplyRanges.One;

    /// <summary>
    /// Starts false. It is raised while a corner radius change is in progress.
    /// </summary>
    private bool CornerRadiusProcessing = false;

    /// <summary>
    /// ユーザが保持している各パラメータの最後に使用したものを保持しておくプロパティ
    /// </summary>
    public int ParaFontIndexJ = 0;
    public int ParaFontIndexE = 0;
    public int ParaTextDir = 0;
    public int ParaLineSp = 100;
    public int ParaMojitume = 0;
    /// <summary>
    /// Default paragraph values: font indexes 0, direction 0, line spacing 100, character
    /// tightening 0 and size 10.5.
    /// </summary>
    public double ParaFontSize = 10.5;

    /// <summary>
    /// The template file name starts null.
    /// </summary>
    private string TemplateFileName = null;

    #region 保存時と制御用プロパティ

    public string strBookFileName = null;
    /// <summary>
    /// The book file name starts null, while the original book name starts as an empty string.
    /// </summary>
    public string strOriginalBookName = "";

    #endregion

    /// <summary>
    /// The page view tooltip is saved as a plain object.
    /// </summary>
    private object PageView1_ToolTip_Save = null;

    DispatcherTimer dispatcherTimerTLT = null;
    DispatcherTimer dispatcherTimerTLT2 = null;
    /// <summary>
    /// Three template-list timers alongside dispatcherTimerTLT3 above.
    /// </summary>
    DispatcherTimer dispatcherTimerTLT4 = null;

    /// <summary>
    /// The touch template flag starts false.
    /// </summary>
    bool TouchTemplateFlag = false;

    #region 印刷処理の管理変数＆パラメータ

    // 印刷処理の管理変数＆パラメータ
    private PrintDialog pDialog = null;
    private string ErrorFontName = "";
    private int OutToPdfImageCount = 0;
    private int OutToPdfImageTotal = 0;
    private string strUploadIdNum = "";
    private double saveScrollViewPageH = 0.0;
    private double saveLeftDocWidth = 0.0;
    private double saveRightDocWidth = 0.0;
    private DispatcherTimer dispatcherTimerTET = null;
    /// <summary>
    /// Print state: both page widths, the scroll height and the counters start at zero, and the
    /// backup flag starts false.
    /// </summary>
    private bool AlreadyBackup = false;

    /// <summary>
    /// Public wait window for backup, starting null.
    /// </summary>
    public WaitAlertWin waitWinForBackup = null;

    #endregion

    /// <summary>
    /// コンストラクタ
    /// Constructor
    /// </summary>
    public ToolbarBD() {

      // Every step sits in one try. If a step throws, the catch reports it and the constructor
      // returns with the later steps skipped.
      try {
        // 32ビットOSか判断（プロセスのらベルを見ないとOnMemory版でなんちゃってモードにならない）
        if (IntPtr.Size == 4) Is32BitOs = true;

        // app is read for its PrintModeFor32BitOs flag, which decides below whether the XAML
        // visual tree is built at all.
        App app = App.Current as App;

        // アプリケーションデータフォルダ
        AppDataDir = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The subfolder name is added with a backslash. The static copy lets static code reach the
        // same folder.
        AppDataDir += "\\Bookuma";
        AppDataDirStatic = AppDataDir;//static利用

        //フォルダがなかったら作る
        if (!Directory.Exists(AppDataDir)) Directory.CreateDirectory(AppDataDir);

        // Both base folders are built from AppDataDir, so this has to run after the folder path is
        // set.
        IllustBaseDir = AppDataDir + "\\Illust";//このフォルダに共通のイラストファイルがある前提
        TemplateBaseDir = AppDataDir + "\\Template";

        // フォルダがなかったら作る
        if (!Directory.Exists(IllustBaseDir)) Directory.CreateDirectory(IllustBaseDir);
        // The folders are created before the theme and illustration lists are read from
        // AppDataDir.
        if (!Directory.Exists(TemplateBaseDir)) Directory.CreateDirectory(TemplateBaseDir);

        // イラストリストを最初にロードすると、IllustInitializeByChg4Categorylb（ファイルを全部見に行く）が軽量になる
        LoadThemeInfo(AppDataDir + "\\ThemeList.xml");
        // The theme list is read before the illustration list, and both are read from XML files in
        // the application data folder.
        LoadIllustList(AppDataDir + "\\IllustList.xml");

        // 起動時ファイル指定リストからのテンプレートフラグ取り出し
        TemplateEditMode = App.TemplateEditMode;
        // These App flags replace the field defaults, so the field initializers' values for them
        // do not last.
        ForManager = App.ForManager;
        UseEPS = App.UseEPS;

        // typesetting クラスを生成、グローバル変数に格納する
        typeSetting = new TypeSetting(AppDataDir + "\\");
        // The TypeSetting instance and myToolbarBD both point back to this control, so typesetting
        // code can call into it.
        typeSetting.toolbarBD = this;
        myToolbarBD = this;

        //メイン画面を追加
        if (!app.PrintModeFor32BitOs) InitializeComponent(); // コンポーネント初期化

        // Named XAML elements such as PresetSelectList only exist after InitializeComponent, so
        // they are used only under the same flag.
        if (!app.PrintModeFor32BitOs) {
          // Hooks the preset list's selection event to its handler.
          PresetSelectList.SelectionChanged += new EventHandler(PresetSelectList_SelectionChanged);

          // 各ボタンによるイベント呼び出し用ダミーハンドラの追加
          foreach (var key in Resources.Keys) {
            // Resources that are not C1ToolbarCommand give null from the as cast and are skipped.
            C1ToolbarCommand cmd = Resources[key] as C1ToolbarCommand;//key==fandlerName
            if (cmd != null) {
              // cmd is declared inside the loop, so each lambda keeps its own command. Every
              // command routes to Execute with its LabelTitle and always reports that it can
              // execute. RegisterClassCommandBinding binds at the class level, so the binding
              // applies to the ToolbarBD type, not just this instance.
              CommandManager.RegisterClassCommandBinding(this.GetType(),
                new CommandBinding(cmd, (s, e) => Execute(cmd.LabelTitle), (s, e) => e.CanExecute = true));
            }
          }
        }

        // The caret line starts collapsed and is only touched when the visual tree exists.
        if (!app.PrintModeFor32BitOs) CaretLine.Visibility = Visibility.Collapsed;

        DoubleLineWidths.Add(new List<int>() { 50, 32, 18 });
        DoubleLineWidths.Add(new List<int>() { 18, 32, 50 });
        DoubleLineWidths.Add(new List<int>() { 34, 32, 34 });
        // Each of the four width triples adds up to 100: 50+32+18, 18+32+50, 34+32+34 and
        // 16+68+16.
        DoubleLineWidths.Add(new List<int>() { 16, 68, 16 });

        // 本体情報その３(最初に呼んだ方がいいと思われる）
        LoadEnvSettings();

        // アプリケーションで使われる動作用設定値
        // アプリケーション設定値は他の本来設定値より最初にロードしておく
        LoadActSettings();
        // actSettings is used right after LoadActSettings, so the load has to set it first. A
        // FormattedText cache keyed by object is created only when TextDispTuning is on.
        if (actSettings.TextDispTuning) dicHashToFText = new Dictionary<object, FormattedText>();
        // double.Parse throws if the setting string is not a number for the current culture, and
        // the catch then skips the rest of setup.
        GuideLineThickness = double.Parse(actSettings.GuideLineThickness);

        // Copied after the settings loads, so TypeSetting gets whatever value AutoHalfNumHinV
        // holds at this point.
        typeSetting.AutoHorzInVertHalfNumeric = this.AutoHalfNumHinV;

        //UnDo管理情報初期化
        UnDoMgr.toolbarBD = this;
        // Both undo managers get the same back-reference to this control.
        UnDoMgrT.toolbarBD = this;

        // ブック全ページのMDBX書き込み文字リスト ページテキスト単位クラスにツールバーBDへの参照を渡す
        PageDatas.toolbarBD = this;

        // 色モード処理の初期化（プリンタ用データ変換）
        InitColorProfile();

        // Sets every entry to false. The array length follows ImageRect.GrayColors.
        for (int i = 0; i < UsedGrayFlags4Image.Length; i++) UsedGrayFlags4Image[i] = false;

        // CMYK　色データの準備
        InitializeCmyk2RgbData();

        //--------------------------------------------------
        //+++++++++++++++++++　フォルダ操作　++++++++++++++++++
        //--------------------------------------------------
        //ドキュメントフォルダ取得 Settingからは削除(管理者権限で動かした時にユーザーフォルダを取得してしまうため）
        strDocFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Bookuma_Backup");

        // フォルダがなかったら作る
        if (!Directory.Exists(strDocFolder)) Directory.CreateDirectory(strDocFolder);

      } catch (Exception e) {
        // The exception is handed on together with the constructor's name as the context label.
        DispExceptionMessage(e, null, "ToolbarBD(Constructor)", "", true);
      }
    }

  }

}

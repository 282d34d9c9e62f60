/*
 * Holds the fields, shared state and Win32 interop declarations for the partial class ToolbarBD,
 * and runs no logic beyond field initializers. Pointer positions, zoom and scroll snapshots, snap
 * results, drag sources and ribbon controls live as instance fields so that any member of the
 * class can read what another stored. The nested LOGFONT and TEXTMETRIC layouts pair with the
 * gdi32 imports for native font handling. The user32 and gdi32 device-context imports support
 * screen copying with BitBlt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using C1.WPF.Theming.ExpressionLight;
using C1.WPF.Theming.Office2010;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD
    {
        //作図ツール
        public DRAW_MODE PrevDrawMode = DRAW_MODE.MODE_NONE;
        /// <summary>
        /// Each point starts at (0,0) until it is assigned.
        /// </summary>
        private Point currentPoint = new Point();
        private Point startPoint = new Point();
        private Point moveStart = new Point();

        #region 設定について
        public TypeSetting typeSetting;
        public string AppDataDir = "";
        public static string AppDataDirStatic;
        public bool DispAttentionAreaSv;
        /// <summary>
        /// Cache of WPF FormattedText keyed by an arbitrary object; it is null until assigned, so
        /// lookups must follow its creation.
        /// </summary>
        public Dictionary<object, System.Windows.Media.FormattedText> dicHashToFText;
        public string strDocFolder = "";
        public IntPtr IccProfileTrandform;
        #endregion

        #region 追加
        /// <summary>
        /// Declared as a class, so the marshaler passes it by reference, as CreateFontIndirect
        /// expects a pointer. With CharSet.Auto, strings are Unicode on current Windows and the W
        /// entry point is used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class LOGFONT
        {
            public int lfHeight;
            public int lfWidth;
            public int lfEscapement;
            public int lfOrientation;
            public int lfWeight;
            public byte lfItalic;
            public byte lfUnderline;
            public byte lfStrikeOut;
            public byte lfCharSet;
            public byte lfOutPrecision;
            public byte lfClipPrecision;
            public byte lfQuality;
            public byte lfPitchAndFamily;
            /// <summary>
            /// The face name is marshaled inline as a fixed 32-character buffer, matching the
            /// native LOGFONT layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] lfFaceName;
        }
        /// <summary>
        /// Returns a GDI font handle that must eventually be freed with DeleteObject, or the GDI
        /// handle leaks.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "CreateFontIndirect", CharSet = CharSet.Auto)]
        static extern IntPtr CreateFontIndirect([In] LOGFONT lplf);
        [DllImport("gdi32", EntryPoint = "DeleteObject")]
        static extern int DeleteObject(IntPtr o);

        /// <summary>
        /// Char fields are marshaled as 2-byte UTF-16 units under CharSet.Unicode, matching the
        /// wide TEXTMETRIC layout used by the Unicode GetTextMetrics import below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TEXTMETRIC
        {
            public int tmHeight;
            public int tmAscent;
            public int tmDescent;
            public int tmInternalLeading;
            public int tmExternalLeading;
            public int tmAveCharWidth;
            public int tmMaxCharWidth;
            public int tmWeight;
            public int tmOverhang;
            public int tmDigitizedAspectX;
            public int tmDigitizedAspectY;
            public char tmFirstChar;
            public char tmLastChar;
            public char tmDefaultChar;
            public char tmBreakChar;
            public byte tmItalic;
            public byte tmUnderlined;
            public byte tmStruckOut;
            public byte tmPitchAndFamily;
            public byte tmCharSet;
        }

        /// <summary>
        /// Fills the metrics of the font currently selected into hdc, so SelectObject must run
        /// first.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetTextMetrics", CharSet = CharSet.Unicode)]
        static extern bool GetTextMetrics(IntPtr hdc, out TEXTMETRIC lptm);

        /// <summary>
        /// Returns the object previously selected into the DC; the GDI rule is to reselect it
        /// before deleting a font that is still selected.
        /// </summary>
        [DllImport("gdi32", EntryPoint = "SelectObject")]
        static extern IntPtr SelectObject(IntPtr hdc, IntPtr hObj);
        #endregion

        #region 修正

        #region リボン表示
        /// <summary>
        /// リボンに表示するイラストやテンプレートの要素
        /// </summary>
        Grid IllustSettingGrid = new Grid() { Width = 195, Height = 110, Visibility = Visibility.Hidden };
        Button IllustSettingButton = new Button() { Width = 40 };
        /// <summary>
        /// Starts at -1, which lies outside every array index.
        /// </summary>
        int IllustSettingIndex = -1;
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public FrameworkElement[] ReadyMadeItems1;
        public FrameworkElement[] ReadyMadeItems2;
        public FrameworkElement[] ReadyMadeItems1R;
        private TextData[] RMItextDatas1;
        private TextData[] RMItextDatas2;
        private TextData[] RMItextDatas1R;
        private Button TempInsertButton = new Button { Width = 410, Height = 140 };
        /// <summary>
        /// The grid is half the width of TempInsertButton (205 vs 410) at the same 140 height, and
        /// starts hidden.
        /// </summary>
        private Grid TempInsertGrid = new Grid { Width = 205, Height = 140, Visibility = Visibility.Hidden };
        #endregion

        #region スナップ関連
        public enum SnapTypes { None, SnapToVert, SnapToHorz, SnapToBoth, BaseLine }; //スナップが行われた方向

        /// <summary>
        /// Starts at None, meaning no snap direction has been recorded.
        /// </summary>
        private SnapTypes SnapType = SnapTypes.None;

        private Point SnapPos = new Point();
        #endregion

        //DoubleClickで生成した雛形アイテムのサイズと位置を拡大に合わせて調整する
        private double ZoomRatioByBeforeZoom = 1.0;
        private double SVoffsetXByBeforeZoom = 0;
        private double SVoffsetYByBeforeZoom = 0;
        private double SVoffsetXByTextSelected = 0;
        private double SVoffsetYByTextSelected = 0;
        /// <summary>
        /// Starts at 0, unlike ZoomRatioByBeforeZoom, which starts at the neutral ratio 1.0.
        /// </summary>
        private double ZoomRatioByTextSelected = 0;

        private double ToBeScrollPosX;
        private double ToBeScrollPosY;

        private Point CaretInnerPos;

        private UndoTextUpdate UndoTextWork;

        private object saveGroupBoxGrid;

        #region テキスト編集
        private double SetFontSizeAfterTimeout;
        #endregion


        private Point ItemPosOnLeftButtonDown;//アイテムマウスダウン時
        private Point ImageMoveOriginPos;//画像パンのオリジン
        #region ツールボックス
        private Point HandleDownPos;//アイテムマウスダウン時

        /// <summary>
        /// Initial dock width in device-independent units.
        /// </summary>
        private double LeftDockWidth = 110;
        #endregion

        List<string> ThemeCategoryList;

        #region 端書き
        ListBoxItem dragItem;
        Point dragStartPos;
        DragAdorner dragGhost;
        #endregion

        #region 目盛り
        private Point GaugeOffset2 = new Point(0, 0);
        private GaugeLabel GaugeLabelH1;
        private GaugeLabel GaugeLabelH2;
        private GaugeLabel GaugeLabelV;
        #endregion

        #region キャレット
        private Label XYCoordLabel2;//変形後の座標表示
        #endregion


        #region 自動採番
        /// <summary>
        /// 自動採番
        /// </summary>
        private CheckBox AutoNumberingChk;
        /// <summary>
        /// 自動採番と行番号の適用単位
        /// </summary>
        private ComboBox NumbleApplyRange;
        #endregion
        #region 行数注釈
        private Label GuideLabel;
        private Point GuideBasePos;
        /// <summary>
        /// Defaults to false, so the guide is unlocked until set.
        /// </summary>
        private bool GuideLineMoveLock;
        #endregion
        #endregion

        #region "制作物アップロード関連Properties"
        /// <summary>
        /// Upload settings default to empty strings until assigned.
        /// </summary>
        public string UploadURI = "";
        public string UploadUserName = "";
        public string UploadPasswd = "";
        public bool SaveTemplateThumb = false;
        private Cursor orgCursor4WaitImageList;
        #endregion

        #region 予約
        /// <summary>
        /// Created hidden at 195×110, with ImageSettingIndex starting at -1 like its illustration
        /// counterpart.
        /// </summary>
        private Grid ImageSettingGrid = new Grid() { Width = 195, Height = 110, Visibility = Visibility.Hidden };
        private Button ImageSettingButton = new Button() { Width = 40 };
        private int ImageSettingIndex = -1;
        #endregion

        #region 予約
        private ToolTip ReferPhotoLoad3_TooltipSave;
        #endregion

        #region ツール

        /// <summary>
        /// Static, so one reference is shared by every ToolbarBD instance in the process, and each
        /// assignment replaces it.
        /// </summary>
        private static ToolbarBD myToolbarBD;//当ウィンドウへのハンドル

        #region ビジュアルを便利化
        private ColorPickerCmykView BackColorPickerView;
        private ColorPickerCmykView BackIllustView;
        #endregion

        #region ドラッグ＆ドロップ処理

        private Button DragItemBtn;
        private Point DragStartPosBtn;
        #endregion

        #region 背景色選択ビュー関連API
        private Point BackPopupBasePos;
        private Point BIPopupStartPos;
        private Point BIPopupOrgOffset;

        /// <summary>
        /// API
        /// </summary>
        private const int SRCCOPY = 13369376; /* (DWORD) dest = source */

        /// <summary>
        /// API
        /// </summary>
        private const int CAPTUREBLT = 1073741824;


        /// <summary>
        /// Takes screen coordinates in physical pixels, not WPF device-independent units.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SetCursorPos")]
        static extern private bool SetCursorPos(int X, int Y);

        /// <summary>
        /// Queues the message and returns without waiting for the target window to process it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "PostMessage")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The DC covers the whole window, including the non-client area; it must be released with
        /// ReleaseDC.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowDC")]
        private static extern IntPtr GetWindowDC(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Fills lpRect with the window bounds in screen coordinates and returns nonzero on
        /// success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern int GetWindowRect(IntPtr hwnd, ref RECT lpRect);

        /// <summary>
        /// The DC covers only the client area, or the whole screen when hwnd is IntPtr.Zero; it
        /// must be released with ReleaseDC.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        /// <summary>
        /// Copies an nWidth×nHeight block from (xSrc, ySrc) in hSrcDC to (x, y) in hDestDC, using
        /// dwRop to combine pixels.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        private static extern int BitBlt(IntPtr hDestDC, int
            x, int y, int nWidth, int nHeight, IntPtr hSrcDC,
           int xSrc, int ySrc, int dwRop);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern IntPtr ReleaseDC(IntPtr hwnd, IntPtr hdc);
        #endregion

        #endregion

        #region TOOL
        private System.Windows.Media.Animation.Storyboard SpuitStory;
        #endregion

        public int PrintPageIndex = 0;//印刷範囲の選択

        #region リボン
        /// <summary>
        /// C1 theme instances kept as fields so each one can be created once and reused.
        /// </summary>
        private C1ThemeExpressionLight theme4Menu;
        private C1ThemeOffice2010Blue theme4Btn;
        #endregion

        #region TempEdit
        /// <summary>
        /// These are GDI+ System.Drawing font families, a type distinct from the WPF FontFamily
        /// used elsewhere in the class.
        /// </summary>
        private System.Drawing.FontFamily[] ifcFamilies;
        #endregion
    }
}

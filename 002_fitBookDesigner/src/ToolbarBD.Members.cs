/*
 * Holds the definitions and helpers shared across the toolbar control. It declares nested enums
 * whose ordinals are stored in files or undo data, name prefixes for canvas items, layout
 * constants, static state and small utilities. The lookup by name scans the given canvas's direct
 * children first and, on request, each group box one level deep, and it reports where the match
 * sits. The CMYK conversion checks a static cache before parsing and adds to that cache only when
 * an ICC profile does the conversion. Handler errors go through one message routine, which can
 * also forward the stack trace to a server.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        #region 入れ子の型
        /// <summary>属性の適用範囲（Undoデータには0/1/2で保存される）</summary>
        public enum ApplyRanges { One = 0, ForSpreadPages = 1, ForAllPages = 2 }

        /// <summary>範囲適用する属性の種類</summary>
        public enum ApplyAttributes { StrokeColor, Stroke, StrokeType, StrokeThickness, EffectImage, CornerRadius, ItemColor }

        /// <summary>白紙ページのサムネイル操作</summary>
        public enum BlankPageOperation { ADD, INSERT, REPLACE }

        /// <summary>キャンバスの編集対象</summary>
        public enum CANVAS_EDIT_TYPE { BOOK, TEMPLATE }

        /// <summary>キャンバスの編集開始方法</summary>
        public enum CANVAS_EDIT_MODE { OPEN, NEW }

        /// <summary>用紙サイズ（序数はファイルに保存される。PaperSizeXs/PaperSizeYs/PaperLabelsの順）</summary>
        public enum PAPER_TYPES { A4 = 0, B5 = 1, A6 = 2 }

        /// <summary>
        /// 一行の割付方法。値は揃えコード（TEXTATTR_JUSTIFY）と同じ
        /// 0:揃えなし(行頭) 1:行末寄せ 2:中央 3:均等(最終行は行頭) 4:両端揃え
        /// </summary>
        public enum JustifyOneLine { UNADJUSTED = 0, LAST_RIGHT = 1, LAST_CENTER = 2, LAST_LEFT = 3, JUSTIFIED = 4 }

        /// <summary>段落の揃えコード（ParaJustifyListの値）</summary>
        public enum ParaJustify { Middle = 2, Justify = 4 }

        /// <summary>案内ポップアップの表示位置（displayToolTipWithLinkのnum）</summary>
        public static class WindowPane
        {
            public const int ToolbarPane = 2;       // BookEditBtnに合わせて表示
        }

        /// <summary>画像読込み時の表示画質</summary>
        public enum ImageSizeAdjust { HIGH }
        #endregion

        #region アイテム名のプレフィックス
        public const string GUIDE_LINE_PREFIX = "GUIDE_";
        public const string GUIDE_LINE_USR_PREFIX = "UGUIDE_";
        public const string PGUIDE_LINE_PREFIX = "PGUIDE_";
        public const string PGUIDE_LINE_USR_PREFIX = "PUGUIDE_";
        /// <summary>
        /// New items are named as prefix plus a counter, as the polygon tool does with
        /// PATH_NAME_PREFIX. For example "PATH_" + 7 gives "PATH_7". Name lookups, handle chips and
        /// unlock menus all find items by these full names.
        /// </summary>
        public const string LINE_NAME_PREFIX = "LINE_";
        public const string RECT_NAME_PREFIX = "RECT_";
        public const string CIRCLE_NAME_PREFIX = "CIRCLE_";
        public const string PATH_NAME_PREFIX = "PATH_";
        public const string IMAGE_NAME_PREFIX = "IMAGE_";
        public const string ILLUST_NAME_PREFIX = "ILLUST_";
        public const string TEXT_NAME_PREFIX = "TEXT_";
        public const string BACK_ILLUST_NAME_PREFIX = "BACK_ILLUST_";
        public const string PAGE_THUMB_PREFIX = "PAGE_THUMB_";
        public const string PARAGRAPH_NAME = "PARAGRAPH_";
        public const string ATTENTION_LINE_PREFIX = "ATTENTION_LINE";
        public const string FRAME_DESIGN_PREFIX = "FRAME_DESIGN_";
        public const string FD_AROUND = "AROUND_";
        public const string FD_TOP = "TOP_";
        public const string FD_BOTTOM = "BOTTOM_";
        public const string FD_KOGUCHI = "KOGUCHI_";
        // 背景イラスト（EPS取込み）のPath名
        public const string BACKILLUST_PATH1 = "BACKILLUST_PATH1";
        public const string BACKILLUST_PATH2 = "BACKILLUST_PATH2";
        #endregion

        #region 定数・フィールド
        // 枠デザインの線幅・角丸[mm]
        public double FrameDesignWidthMM = 10.0;
        public double FrameDesignR = 5.0;
        // トンボの線長[mm]
        public const double TOMBO_WIDTH = 10.0;

        // コピーデータ内のアイテムの区切り
        public const string COPY_DATA_SEPARATOR = "\r\n<<<COPY_DATA_SEPARATOR>>>\r\n";
        // 挿絵リストファイルの暗号キー（BackIllustMakeと同じ値）
        public const string ILLUST_PASSWORD = "ILLUST_PASSWORD_PLACEHOLDER";

        // 画像リストアイテムの余白
        public const double IMAGE_LISTBOX_ITEM_WIDTH_ADDER = 10.0;
        public const double IMAGE_LISTBOX_ITEM_HEIGHT_ADDER = 10.0;

        // CMYK用ICCプロファイル（AppDataDir\ICC\ 内）
        public static string DefaultIccFile = "JapanColor2001Coated.icc";

        // テンプレートフォルダ名（用紙サイズ順、ページ属性順）
        public string[] PaperLabels = { "A4", "B5", "A6" };
        /// <summary>
        /// Indexed by PAPER_TYPES ordinal, so PAPER_TYPES.B5 (1) selects "B5". When a size is
        /// added, the enum and these arrays must stay aligned.
        /// </summary>
        public string[] PageAttrLabels = { "共通", "表紙", "中紙" };

        // プリセットのツールチップ用の揃えラベル（揃えコード順）
        public static string[] HorzJustifyLabels = { "左揃え", "右揃え", "中央揃え", "均等割付(最終行左揃え)", "両端揃え" };
        /// <summary>
        /// Indexed by justify code, so JustifyOneLine.JUSTIFIED (4) maps to "両端揃え". The vertical
        /// list has only three entries, indexes 0 to 2.
        /// </summary>
        public static string[] VertJustifyLabels = { "上揃え", "中央揃え", "下揃え" };

        // テーマカラー（CMYK文字列→RGB）
        public static Dictionary<string, byte[]> dicCmyk2Rgb = new Dictionary<string, byte[]>();

        // PDF出力中
        public static bool DuringPrintToPDF = false;

        // サーバから受け取った新バージョン文字列、メッセージ送信先
        public static string strNewVer = "";
        public static string MessageURI = "";
        #endregion

        #region 共通処理
        /// <summary>
        /// 例外を表示する。SendToServerの場合はサーバにも通知する（起動時・フォント読込み時）
        /// </summary>
        public static void DispExceptionMessage(Exception ex, object e = null, string funcName = "", string info = "", bool SendToServer = false)
        {
            // The first line is funcName plus info, with info added only when it is non-empty. For
            // example "Grouping_Click" with "(グループ化)" gives "Grouping_Click (グループ化)" and then the
            // exception message on the next line.
            string msg = string.Format("{0}{1}\n{2}", funcName, (info != null && info != "") ? " " + info : "", ex.Message);
            // The server copy also carries the stack trace, while the dialog shows only msg.
            if (SendToServer) SendMessageToServer(string.Format("Error: {0}\n{1}\n", msg, ex.StackTrace));
            MessageBox2.ShowOK(msg, "エラー", "確認(_O)", MessageBoxImage.Error);
        }

        /// <summary>
        /// CanvasAreaXから名前でアイテムを探す
        /// </summary>
        public object GetObjectFromCanvasByName(string name)
        {
            int index = -1;
            // The index result is discarded. Because InGroup is false, only the top-level children
            // of CanvasAreaX are searched.
            return GetObjectFromCanvasByName(name, false, ref index, CanvasAreaX);
        }

        /// <summary>
        /// CanvasAreaXから名前でアイテムを探し、index に Children 内の位置を返す
        /// InGroupの場合、グループBOX内のアイテムも探す（indexはグループBOX内の位置）
        /// </summary>
        public object GetObjectFromCanvasByName(string name, bool InGroup, ref int index)
        {
            return GetObjectFromCanvasByName(name, InGroup, ref index, CanvasAreaX);
        }

        public object GetObjectFromCanvasByName(string name, bool InGroup, ref int index, Canvas canvas)
        {
            // With no canvas, the method returns null and leaves index untouched.
            if (canvas == null) return null;
            // Direct children are scanned before any group box, so an item on the canvas wins over
            // a same-named item inside a box.
            for (int i = 0; i < canvas.Children.Count; i++)
            {
                FrameworkElement fe = canvas.Children[i] as FrameworkElement;
                if (fe != null && fe.Name == name)
                {
                    index = i;
                    return fe;
                }
            }
            if (InGroup)
            {
                // Each group box is searched only one level deep, and the canvas just scanned is
                // skipped. On a hit, index is the position inside that box, not on the canvas.
                foreach (Canvas group in GroupBoxList)
                {
                    if (group == canvas) continue;
                    object obj = GetObjectFromCanvasByName(name, false, ref index, group);
                    if (obj != null) return obj;
                }
            }
            // On a miss, index is reset to -1 whatever value it held before.
            index = -1;
            return null;
        }

        /// <summary>
        /// CMYK文字列（"C,M,Y,K"、各0～100%）を表示色に変換する。テーマカラーはその RGB を使う
        /// </summary>
        public static Color CmykStringToColor(string cmyk)
        {
            // An empty string gives transparent and "#" strings use WPF's color parser. A string
            // already in the dictionary, such as a theme color or an earlier ICC result, skips
            // parsing entirely.
            if (cmyk == null || cmyk == "") return Colors.Transparent;
            if (cmyk.StartsWith("#")) return StringToColor(cmyk);
            byte[] rgb;
            if (dicCmyk2Rgb.TryGetValue(cmyk, out rgb)) return Color.FromRgb(rgb[0], rgb[1], rgb[2]);
            string[] v = cmyk.Split(',');
            // Each part is a percentage scaled to 0..1. A string with fewer than four
            // comma-separated parts throws on the array index, and a non-number throws in Parse.
            float c = float.Parse(v[0]) / 100, m = float.Parse(v[1]) / 100, y = float.Parse(v[2]) / 100, k = float.Parse(v[3]) / 100;
            // ICCプロファイルがあればそれで変換し、なければ単純計算
            string iccFile = AppDataDirStatic + "\\ICC\\" + DefaultIccFile;
            if (AppDataDirStatic != null && System.IO.File.Exists(iccFile))
            {
                Color clr = Color.FromValues(new float[] { c, m, y, k }, new Uri(iccFile));
                // Only ICC results are cached, so the simple formula below is recomputed on every
                // call.
                dicCmyk2Rgb[cmyk] = new byte[] { clr.R, clr.G, clr.B };   // プロファイルの読込みは重いので、変換済みの色は次から辞書で引く
                return Color.FromRgb(clr.R, clr.G, clr.B);
            }
            // For "0,0,0,50", c, m and y are 0 and k is 0.5, so each channel is 255 × 0.5 = 127.5.
            // Math.Round rounds that to even, 128, giving grey (128,128,128). For "20,0,0,0", R =
            // 255 × 0.8 = 204 and G = B = 255.
            return Color.FromRgb((byte)Math.Round(255 * (1 - c) * (1 - k)), (byte)Math.Round(255 * (1 - m) * (1 - k)), (byte)Math.Round(255 * (1 - y) * (1 - k)));
        }

        /// <summary>色文字列（"#AARRGGBB"など）を色に変換する</summary>
        public static Color StringToColor(string str)
        {
            // An unparsable string throws; the cast unboxes the object that ColorConverter
            // returns.
            return (Color)ColorConverter.ConvertFromString(str);
        }

        /// <summary>色を文字列（"#AARRGGBB"）にする（StringToColorの逆）</summary>
        public static string ColorToString(Color color)
        {
            // For sRGB colors, Color.ToString gives "#AARRGGBB", which StringToColor parses back
            // to the same color.
            return color.ToString();
        }

        /// <summary>このコントロールを含むWindow</summary>
        public Window GetMyParentWindow()
        {
            // Returns null while the control is not hosted in a window.
            return Window.GetWindow(this);
        }

        /// <summary>大きな画像の読込み前などにメモリを回収する</summary>
        public void ExecGarbageCollect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The second Collect reclaims objects whose finalizers ran during the wait.
            GC.Collect();
        }
        #endregion
    }
}

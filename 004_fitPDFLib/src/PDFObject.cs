/*
 * Writes vector shapes into a page's content stream. PDFObject is the base of every page item and
 * its output appends raw operators; PDFShape adds stroke style, opacity and dash handling. PDFBox
 * and PDFEllipse each emit state, colors, a path and a paint operator, using coordinates as given,
 * so any transform must be set up around their output.
 */
using System;
using System.IO;
using System.Text;

namespace fit.PDFLib
{
    /// <summary>
    /// ページに追加する描画オブジェクトの基底クラス
    /// </summary>
    public abstract class PDFObject
    {
        public GlobalVariables global = null;

        // 描画命令をページのコンテンツストリームに書き込む
        public abstract void output(MemoryStream ms);

        // 1バイト文字だけの文字列をストリームに書き込む
        internal static void WriteString(MemoryStream ms, string s)
        {
            byte[] buf = new byte[s.Length];
            Utility.convertUnicode2ByteArray(s, ref buf);
            ms.Write(buf, 0, buf.Length);
        }
    }

    /// <summary>
    /// 線の属性
    /// </summary>
    public class PDFStroke
    {
        public int Type = 0;            // 線種 0:実線 1～4:破線 5:点線 6～:二重線
        public double LineWidth = 0;    // 線幅
        public int StartArrow = 0;      // 始点矢印
        public int EndArrow = 0;        // 終点矢印
        public string LineColor = "0,0,0,100";  // 線の色 "C,M,Y,K"
    }

    /// <summary>
    /// 図形（線・四角・円）の基底クラス
    /// </summary>
    public abstract class PDFShape : PDFObject
    {
        public PDFStroke Stroke = new PDFStroke();
        /// <summary>
        /// Set by SetOpacity; only when true does output select an /EGS state and the page add the
        /// shape to ExtGSObjs.
        /// </summary>
        public bool TouchOpacity = false;   // 不透明度が指定されたか
        public double Opacity = 1.0;

        public void SetOpacity(double opacity)
        {
            Opacity = opacity;
            TouchOpacity = true;
        }

        // 線種1～4の破線パターン（線幅に対する倍率、画面の破線と同じ）
        private static readonly double[][] DashPatterns = {
            new double[] { 3, 5 },
            new double[] { 2, 2 },
            new double[] { 6, 2, 2, 2 },
            new double[] { 6, 2, 1, 2, 1, 2 },
        };

        public int[] GetDashArray()
        {
            // Types 0, 5, 6 and above, and negatives give an empty array, which means a solid
            // line.
            if (Stroke.Type < 1 || Stroke.Type > DashPatterns.Length) return new int[0];
            double[] pattern = DashPatterns[Stroke.Type - 1];
            int[] ret = new int[pattern.Length];
            // Scaled by line width and rounded with a floor of 1: type 3 at width 1.5 gives 9 3 3
            // 3, and type 1 at width 0.1 gives 0.3 and 0.5, both rounding to 0, so 1 1.
            for (int i = 0; i < pattern.Length; i++) ret[i] = Math.Max(1, (int)Math.Round(pattern[i] * Stroke.LineWidth));
            return ret;
        }

        // 不透明度と線種の指定
        protected string GetStateString()
        {
            StringBuilder sb = new StringBuilder();
            // The number comes from the count before this shape is added, so the first shape with
            // opacity gets /EGS1; the page appends the shape only after output, keeping name and
            // list position in step.
            if (TouchOpacity) sb.Append("/EGS" + (global.ExtGSObjs.Count + 1) + " gs\r\n");
            sb.Append("[");
            int[] dash = GetDashArray();
            for (int i = 0; i < dash.Length; i++) sb.Append((i > 0 ? " " : "") + dash[i]);
            // An empty array still writes "[] 0 d", resetting any earlier dash to solid; type 3 at
            // width 1.5 writes "[9 3 3 3] 0 d".
            sb.Append("] 0 d\r\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// 四角（角丸）の描画クラス
    /// </summary>
    public class PDFBox : PDFShape
    {
        public double X, Y, Width, Height;
        public int FillType;        // 0:塗りなし 1:塗りつぶし
        public string FillColor;
        public double CornerR;      // 角丸半径

        /// <param name="lineType">線種（-1:線なし）</param>
        public PDFBox(double x, double y, double w, double h, int lineType, double lineWidth, string lineColor, int fillType, string fillColor, double cornerR)
        {
            X = x; Y = y; Width = w; Height = h;
            Stroke.Type = lineType;
            Stroke.LineWidth = lineWidth;
            Stroke.LineColor = lineColor;
            FillType = fillType;
            FillColor = fillColor;
            CornerR = cornerR;
        }

        public override void output(MemoryStream ms)
        {
            // Type -1 means no outline; any type from 0 up strokes, with its dash taken from
            // GetDashArray.
            bool isStroke = Stroke.Type >= 0;
            bool isFill = FillType != 0 && !string.IsNullOrEmpty(FillColor);
            // Writes nothing at all, not even state, when there is neither outline nor fill.
            if (!isStroke && !isFill) return;
            StringBuilder sb = new StringBuilder(GetStateString());
            if (CornerR <= 0)
            {
                // Square corners: DrawRectangle gets both flags and an empty fill color when not
                // filling.
                sb.Append(Utility.DrawRectangle(X, Y, Width, Height, Stroke.LineColor, Stroke.LineWidth, isStroke, isFill ? FillColor : "", global));
            }
            else
            {
                // Round corners: the fill color is set here, and the path helpers get only the
                // stroke color.
                if (isFill) sb.Append(Utility.ColorStringToPDFColorString(FillColor, true, global));
                // Empty when there is no outline. For the clamp below, width 20, height 50, radius
                // 15 fails on width and draws with radii 10 and 15.
                string color = isStroke ? Stroke.LineColor : "";
                // 半径が辺の半分を超える場合は辺の半分に抑える
                if (Width < CornerR * 2 || Height < CornerR * 2)
                    sb.Append(Utility.DrawRoundRectangle2(X, Y, Width, Height, color, Stroke.LineWidth, true,
                        Math.Min(CornerR, Width / 2), Math.Min(CornerR, Height / 2), global));
                else
                    sb.Append(Utility.DrawRoundRectangle(X, Y, Width, Height, color, Stroke.LineWidth, true, CornerR, global));
                // Closes the path and paints: B fills and strokes, S only strokes, f only fills.
                sb.Append(isStroke ? (isFill ? "h B\r\n" : "h S\r\n") : "h f\r\n");
            }
            WriteString(ms, sb.ToString());
        }
    }

    /// <summary>
    /// 円・楕円の描画クラス
    /// </summary>
    public class PDFEllipse : PDFShape
    {
        public double CX, CY, RX, RY;
        public int FillType;        // 0:塗りなし 1:塗りつぶし
        public string FillColor;

        /// <param name="lineType">線種（-1:線なし）</param>
        public PDFEllipse(double cx, double cy, double rx, double ry, int lineType, double lineWidth, string lineColor, int fillType, string fillColor)
        {
            CX = cx; CY = cy; RX = rx; RY = ry;
            Stroke.Type = lineType;
            Stroke.LineWidth = lineWidth;
            Stroke.LineColor = lineColor;
            FillType = fillType;
            FillColor = fillColor;
        }

        public override void output(MemoryStream ms)
        {
            bool isStroke = Stroke.Type >= 0;
            bool isFill = FillType != 0 && !string.IsNullOrEmpty(FillColor);
            if (!isStroke && !isFill) return;
            StringBuilder sb = new StringBuilder(GetStateString());
            if (isStroke)
            {
                // The ellipse sets its own line width, with two decimals such as "0.75 w", and its
                // stroke color.
                sb.Append(Stroke.LineWidth.ToString("F2") + " w\r\n");
                sb.Append(Utility.ColorStringToPDFColorString(Stroke.LineColor, global));
            }
            if (isFill) sb.Append(Utility.ColorStringToPDFColorString(FillColor, true, global));
            // DrawEllipse builds only the path; painting follows, as in PDFBox.
            sb.Append(Utility.DrawEllipse(CX, CY, RX, RY));
            sb.Append(isStroke ? (isFill ? "h B\r\n" : "h S\r\n") : "h f\r\n");
            WriteString(ms, sb.ToString());
        }
    }
}

/*
 * Writes the closing part of a PDF file and provides static helpers that turn CMYK percent strings
 * and geometry into content-stream operator text. ResourceObj hands out sequential object numbers
 * through getObjNum and records each object's byte position through add. out2Stream then writes
 * the catalog through outputRoot, one cross-reference entry per recorded object in list order, and
 * a trailer that points at the catalog, the info object and the xref offset. Because the output
 * ends with %%EOF, every object has to be written and recorded before out2Stream is called. The
 * Utility drawing methods return operator strings for callers to append, with colours formatted
 * according to global.ColorMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace fit.PDFLib
{
    // PDFファイルの構造を保持するクラス
    public class ResourceObj
    {
        /// <summary>
        /// Shared writer state: binWriter, catalogObj, infoObj, pagesObj, usePDFX and the ICC
        /// settings are all read or set through it.
        /// </summary>
        private GlobalVariables global;
        /// <summary>
        /// Holds one entry per add call, in call order; out2Stream turns it directly into the xref
        /// table.
        /// </summary>
        private List<ResObj> resourceList = new List<ResObj>();

        /// <summary>
        /// Holds page object numbers in the order addPageObj2List receives them.
        /// </summary>
        public List<int> pageObjList = new List<int>();

        /// <summary>
        /// Holds the object numbers issued so far; getObjNum derives each new number from its
        /// Count.
        /// </summary>
        private List<int> objNumList = new List<int>();

        public ResourceObj(GlobalVariables _global)
        {
            global = _global;
        }

        // Resource管理テーブルにリソースの情報を追加する
        //      オブジェクト番号でなく、ファイルサイズではなくメモリの位置情報に注意
        // リソースの種類、リソース・オブジェクトの番号、リソース・オブジェクトのバイナリデータの位置、リソース・オブジェクトのサイズ
        public void add(int pos, TypeEnum type, int size)
        {
            // A position of -1 means "here": the current length of the shared writer's stream is
            // used.
            if (pos == -1) pos = (int)global.binWriter.BaseStream.Length;
            ResObj res = new ResObj();
            res.type = type;
            res.pos = pos;
            res.size = size;
            // A PDF reader takes the i-th entry as the offset of object i+1, so add calls must
            // follow the order in which getObjNum issued numbers.
            resourceList.Add(res);
        }

        // Resource管理テーブルの出力 -> 記憶領域への格納
        public void out2Stream(BinaryWriter ms)
        {
            // ---------------
            // ルートをただちに出力（ルートは文書の先頭にも最後にも作成する可能性がある）
            outputRoot();

            // The stream length taken before "xref" is written becomes the startxref value in the
            // trailer.
            long writePosArray = ms.BaseStream.Length;

            // One scratch buffer is reused for the header, each entry and the trailer; only the
            // written length of each is emitted.
            byte[] bStr = new byte[256];

            // オブジェクト項目
            string resTop = string.Format("xref\r\n0 {0}\r\n0000000000 65535 f\r\n", resourceList.Count + 1);

            // The header opens a single subsection that starts at object 0, followed by the fixed
            // free entry for object 0. With 5 recorded objects, the count reads "0 6".
            Utility.convertUnicode2ByteArray(resTop, ref bStr);
            ms.Write(bStr, 0, resTop.Length);

            for (int i = 0; i < resourceList.Count; i++)
            {
                resourceList[i].toByteArray(ref bStr);
                // Each entry is written as 20 bytes, the fixed cross-reference entry width in PDF.
                ms.Write(bStr, 0, 20);
            }

            // トレイラ項目
            string strTrailer = "trailer\r\n<<\r\n/Root {0} 0 R\r\n/Info {1} 0 R\r\n/Size {2}\r\n>>\r\nstartxref\r\n{3}\r\n%%EOF";
            // /Size counts the free object 0 as well, so it matches the count in the xref header.
            string resTrailer = string.Format(strTrailer,
                global.catalogObj, global.infoObj, resourceList.Count + 1, writePosArray);

            Utility.convertUnicode2ByteArray(resTrailer, ref bStr);

            ms.Write(bStr, 0, resTrailer.Length);
        }

        // ルート出力
        private void outputRoot()
        {
            // The position is captured before the catalog is written, so its xref entry points at
            // the "N 0 obj" line.
            int writePosition = (int)global.binWriter.BaseStream.Length;
            // The catalog takes the next free number, which makes it the highest-numbered object
            // and the last xref entry.
            global.catalogObj = getObjNum();
            add(writePosition, TypeEnum.RESTYPE_ROOT, 0);

            string strCatalog = "";
            // In PDF/X mode an OutputIntents array is spliced into the catalog dictionary;
            // otherwise the catalog holds only /Type and /Pages.
            if (global.usePDFX)
                strCatalog = GetICCinfo();

            string resCatalog = string.Format("{0} 0 obj\r\n<< /Type /Catalog\r\n/Pages {1} 0 R{2}\r\n>>\r\nendobj\r\n",
                    global.catalogObj, global.pagesObj, strCatalog);

            // The buffer is sized to the exact string length because each character becomes one
            // byte.
            byte[] bStr = new byte[resCatalog.Length];

            Utility.convertUnicode2ByteArray(resCatalog, ref bStr);

            global.binWriter.Write(bStr, 0, resCatalog.Length);
        }

        private string GetICCinfo()
        {
            // Refers to the ICC profile as indirect object IccObj. IccProfile and IccReference are
            // inserted as-is inside PDF literal-string parentheses.
            string strCatalog = string.Format(" /OutputIntents [ <</DestOutputProfile {0} 0 R /Info({1})/OutputConditionIdentifier({2}) /RegistryName(http://www.color.org) /S /GTS_PDFX /Type /OutputIntent >> ]",
                global.IccObj, global.IccProfile, global.IccReference);

            return strCatalog;
        }

        // Resource管理テーブルにオブジェクト番号を付与する
        public int getObjNum()
        {
            // Numbers run 1, 2, 3 and so on: the first call stores and returns 1, the next returns
            // 2.
            objNumList.Add(objNumList.Count + 1);
            return objNumList.Count;
        }

        public void addPageObj2List(int objNum)
        {
            pageObjList.Add(objNum);
        }

    }

    /// <summary>
    /// Stateless helpers, except for the static RGB cache shared by all calls.
    /// </summary>
    public class Utility
    {
        // バッファに文字列を変換する　2byte文字列には無効
        public static void convertUnicode2ByteArray(string unicode, ref byte[] array)
        {
            // The array must hold at least unicode.Length bytes. Each char keeps only its low 8
            // bits, so 'A' (0x41) becomes 0x41.
            for (int i = 0; i < unicode.Length; i++)
            {
                array[i] = (byte)unicode[i];
            }
        }

        public static UInt16 convertBE2LE_UInt16(UInt16 value)
        {
            // Swaps the two bytes: 0x1234 becomes 0x3412.
            return (UInt16)(((value & 0xff) << 8) | ((value & 0xff00) >> 8));
        }

        public static UInt32 convert4ByteToInt32(byte[] bBuffer, int offset)
        {
            // Reads four bytes as big-endian: {0x00,0x01,0x02,0x03} gives 0x00010203.
            return (UInt32)bBuffer[offset] << 24 |
                (UInt32)bBuffer[offset + 1] << 16 |
                (UInt32)bBuffer[offset + 2] << 8 |
                (UInt32)bBuffer[offset + 3];
        }


        public static int[] CMYKtoRGB(double cyan, double magenta, double yellow, double black)
        {
            // Inputs are percentages from 0 to 100 and are scaled to the range 0 to 1.
            cyan = cyan / 100;
            magenta = magenta / 100;
            yellow = yellow / 100;
            black = black / 100;

            int[] rColor = new int[3];
            // Each channel is (1 - min(1, c*(1-k)+k)) * 255, truncated. For C=0 and K=50 this
            // gives 0.5, so the result is 127. For C=100 and K=0, red is 0.
            rColor[0] = (int)((1 - Math.Min(1, cyan * (1 - black) + black)) * 255);
            rColor[1] = (int)((1 - Math.Min(1, magenta * (1 - black) + black)) * 255);
            rColor[2] = (int)((1 - Math.Min(1, yellow * (1 - black) + black)) * 255);

            return rColor;
        }

        public static string ColorStringToPDFColorString(string Color, GlobalVariables global)
        {
            return ColorStringToPDFColorString(Color, false, global);
        }

        public static string ColorStringToPDFColorString(string Color, bool Fill, GlobalVariables global)
        {
            return ColorStringToPDFColorString(Color, Fill, global, false);
        }
        public static string ColorStringToPDFColorString(string sColor, bool Fill, GlobalVariables global, bool NoOutCmd)
        {
            string retColor;
            string strColor = sColor;
            // sColor is expected as "C,M,Y,K" percentages, and at least four fields are indexed.
            string[] temp = strColor.Split(',');

            // CMYK mode passes the values through unchanged, scaled to the range 0 to 1. Fill
            // picks "k" for non-stroking and "K" for stroking.
            if (global.ColorMode == GlobalVariables.ColorModes.CMYK)
            {
                double C = double.Parse(temp[0]);
                double M = double.Parse(temp[1]);
                double Y = double.Parse(temp[2]);
                double K = double.Parse(temp[3]);
                // NoOutCmd drops the operator and line break, leaving only the four operands. It
                // has no effect in the RGB branch below.
                if (NoOutCmd == true)
                    retColor = string.Format("{0} {1} {2} {3}", ColorCmykToStr(C), ColorCmykToStr(M), ColorCmykToStr(Y), ColorCmykToStr(K));
                else
                    retColor = string.Format("{0} {1} {2} {3} {4}\r\n", ColorCmykToStr(C), ColorCmykToStr(M), ColorCmykToStr(Y), ColorCmykToStr(K), Fill ? "k" : "K");
            }
            else
            {
                // Other colour modes convert to RGB. A result is looked up in a static cache keyed
                // by the exact input string before any network request is made.
                try
                {
                    // CMYKの色を変換して処理
                    // HTTPプロトコルを使用する
                    byte[] bcolor = new byte[3];

                    // すでに処理済みのColorは辞書から持ってくる
                    if (dicCmyk2Rgb.ContainsKey(sColor))
                        bcolor = dicCmyk2Rgb[sColor];
                    else
                    {
                        // Sends an HTTP GET to a remote conversion service with the escaped CMYK
                        // string as its query.
                        System.Net.HttpWebRequest webreq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://color-convert.example/wp/cmyk2rgb/index.php?cmyk=" + Uri.EscapeDataString(sColor));
                        webreq.Method = "GET";

                        //サーバーからの応答を受信するためのHttpWebResponseを取得
                        string htmlcode;
                        using (System.Net.HttpWebResponse webres = (System.Net.HttpWebResponse)webreq.GetResponse())
                        using (System.IO.Stream st = webres.GetResponseStream())
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(st))
                            //HTMLを文字列で取得
                            htmlcode = sr.ReadToEnd();
                        // The reply is split on commas, and fields 4, 5 and 6 are taken as red,
                        // green and blue in the range 0 to 255.
                        var rgb = htmlcode.Split(',');
                        bcolor[0] = (byte)int.Parse(rgb[4]);
                        bcolor[1] = (byte)int.Parse(rgb[5]);
                        bcolor[2] = (byte)int.Parse(rgb[6]);
                        // Only successful conversions are cached; a failed request is retried on
                        // the next call with the same string.
                        dicCmyk2Rgb.Add(sColor, bcolor);
                    }
                    retColor = string.Format("{0} {1} {2} {3}\r\n", Color256To1(bcolor[0]), Color256To1(bcolor[1]), Color256To1(bcolor[2]), Fill ? "rg" : "RG");
                }
                catch (Exception)
                {
                    // Any exception, whether from the network, parsing or indexing, falls back to
                    // the local CMYKtoRGB formula.
                    double C = double.Parse(temp[0]);
                    double M = double.Parse(temp[1]);
                    double Y = double.Parse(temp[2]);
                    double K = double.Parse(temp[3]);
                    int[] rColor = CMYKtoRGB(C, M, Y, K);
                    retColor = string.Format("{0} {1} {2} {3}\r\n", Color256To1(rColor[0]), Color256To1(rColor[1]), Color256To1(rColor[2]), Fill ? "rg" : "RG");
                }
            }

            return retColor;
        }

        #region Dictionary<string, byte[]> dicCmyk2Rgb = new Dictionary<string, byte[]>();
        /// <summary>
        /// Dictionary<string, byte[]> dicCmyk2Rgb = new Dictionary<string, byte[]>();
        /// </summary>
        private static Dictionary<string, byte[]> dicCmyk2Rgb = new Dictionary<string, byte[]>();
        #endregion

        /// <summary>
        /// Maps a 0–65535 channel to 0–1. Exact ends return "0" and "1". 32768 gives 0.500, which
        /// GetNumStr trims to "0.5".
        /// </summary>
        public static string Color65535To1(double Color)
        {
            if (Color == 0) return "0";
            if (Color == 65535) return "1";
            Color = Color / 65535;
            return GetNumStr(Color, "F3");
        }
        /// <summary>
        /// 50 gives "0.500", trimmed to "0.5". 25 gives "0.250", trimmed to "0.25".
        /// </summary>
        public static string ColorCmykToStr(double Color)
        {
            if (Color == 0) return "0";
            if (Color == 100) return "1";
            Color = Color / 100;
            return GetNumStr(Color, "F3");
        }
        /// <summary>
        /// Only 255 maps exactly to 1; other values are divided by 256, so 128 gives 0.5.
        /// </summary>
        public static double Color256To1(double Color)
        {
            if (Color == 0) return 0;
            if (Color == 255) return 1;
            return Color / 256;
        }

        /// <summary>
        /// Sets the line width and stroking colour, then strokes a single segment from (X1,Y1) to
        /// (X2,Y2).
        /// </summary>
        public static string DrawLine(double X1, double Y1, double X2, double Y2, string Color, double LineWidth, GlobalVariables global)
        {
            return string.Format("{0} w\r\n{1}{2} {3} m {4} {5} l S\r\n", LineWidth.ToString("F2"), ColorStringToPDFColorString(Color, global),
                X1.ToString("F2"), Y1.ToString("F2"), X2.ToString("F2"), Y2.ToString("F2"));
        }

        /// <summary>
        /// With IsStroke and no fill colour the rectangle is only stroked ("S"). With a fill colour
        /// it is filled and stroked ("B"). Without IsStroke it is only filled with FillColor ("f").
        /// </summary>
        public static string DrawRectangle(double X, double Y, double Width, double Height, string Color, double LineWidth, bool IsStroke, string FillColor, GlobalVariables global)
        {
            if (IsStroke)
                if (FillColor == "")
                    return string.Format("{0} w\r\n{1}{2} {3} {4} {5} re S\r\n{6}", LineWidth.ToString("F2"), ColorStringToPDFColorString(Color, global),
                        X.ToString("F2"), Y.ToString("F2"), Width.ToString("F2"), Height.ToString("F2"), FillColor == "" ? "" : ColorStringToPDFColorString(FillColor, global));
                else
                    return string.Format("{0} w\r\n{1}{2}{3} {4} {5} {6} re B\r\n", LineWidth.ToString("F2"), ColorStringToPDFColorString(Color, global),
                        ColorStringToPDFColorString(FillColor, true, global), X.ToString("F2"), Y.ToString("F2"), Width.ToString("F2"), Height.ToString("F2"));
            else
                return string.Format("{0}{1} {2} {3} {4} re f\r\n", ColorStringToPDFColorString(FillColor, true, global),
                    X.ToString("F2"), Y.ToString("F2"), Width.ToString("F2"), Height.ToString("F2"));
        }

        /// <summary>
        /// Color and FillColor must already be PDF operand text such as "0 0 0 1"; they are
        /// inserted directly before K and k.
        /// </summary>
        public static string DrawRectangleCMYK(double X, double Y, double Width, double Height, string Color, bool IsStroke, string FillColor)
        {
            if (IsStroke)
                if (FillColor == "")
                    return string.Format("{0} K {1} {2} {3} {4} re S\r\n", Color,
                        X.ToString("F2"), Y.ToString("F2"), Width.ToString("F2"), Height.ToString("F2"));
                else
                    return string.Format("{0} K {1} k {2} {3} {4} {5} re B\r\n", Color, FillColor,
                        X.ToString("F2"), Y.ToString("F2"), Width.ToString("F2"), Height.ToString("F2"));
            else
                return string.Format("{0} k {1} {2} {3} {4} re f\r\n", FillColor,
                    X.ToString("F2"), Y.ToString("F2"), Width.ToString("F2"), Height.ToString("F2"));
        }


        // 円・楕円の描画関数
        // 0.55228475は、円弧をベジェ曲線で描くときの制御点長さです
        private static double BezierToArcNum = 0.55228475;

        /// <summary>
        /// Traces a rounded-rectangle path counter-clockwise from (X, Y+Radius) through the four
        /// corners. No close or painting operator is added, so the caller appends one.
        /// </summary>
        public static string DrawRoundRectangle(double X, double Y, double Width, double Height, string Color, double LineWidth, bool IsStroke, double Radius, GlobalVariables global)
        {
            // Corner control points sit div from the arc ends along the tangents. For Radius 10,
            // div is about 5.52.
            double div = Radius * BezierToArcNum;
            StringBuilder sb = new StringBuilder();

            double x = X + Radius;
            double y = Y + Radius;

            // A non-empty Color prefixes the line width and a colour; IsStroke selects the
            // stroking operator and otherwise the fill operator.
            if (Color != "")
                sb.Append(string.Format("{0} w {1}", LineWidth.ToString("F2"), ColorStringToPDFColorString(Color, IsStroke ? false : true, global)));

            sb.Append(GetMoveToString(x - Radius, y));
            string s;
            sb.Append(s = GetCurveToString(x - Radius, y - div, x - div, y - Radius, x, y - Radius));
            // This is only a debugging hook: it writes an empty debug line when a coordinate
            // formatted as NaN, and it leaves the path unchanged.
            if (s.Contains("NaN"))
                System.Diagnostics.Debug.WriteLine("");

            // Bottom edge, then the bottom-right corner to (X+Width, Y+Radius), the right edge,
            // the top corners and the left edge, in that order.
            sb.Append(GetLineToString(X + Width - Radius, Y));

            x = X + Width - Radius;
            y = Y + Radius;
            sb.Append(s = GetCurveToString(x + div, y - Radius, x + Radius, y - div, x + Radius, y));

            sb.Append(GetLineToString(X + Width, Y + Height - Radius));
            y = Y + Height - Radius;
            sb.Append(GetCurveToString(x + Radius, y + div, x + div, y + Radius, x, y + Radius));

            sb.Append(GetLineToString(X + Radius, Y + Height));
            x = X + Radius;
            sb.Append(GetCurveToString(x - div, y + Radius, x - Radius, y + div, x - Radius, y));

            sb.Append(GetLineToString(X, Y + Radius));

            return sb.ToString();
        }

        /// <summary>
        /// Works like DrawRoundRectangle, but with separate horizontal and vertical corner radii.
        /// div offsets control points along x and div2 along y.
        /// </summary>
        public static string DrawRoundRectangle2(double X, double Y, double Width, double Height, string Color, double LineWidth, 
            bool IsStroke, double RadiusX, double RadiusY, GlobalVariables global)
        {
            double div = RadiusX * BezierToArcNum;
            double div2 = RadiusY * BezierToArcNum;

            StringBuilder sb = new StringBuilder();

            double x = X + RadiusX;
            double y = Y + RadiusY;

            if (Color != "")
                sb.Append(string.Format("{0} w {1}", LineWidth.ToString("F2"), ColorStringToPDFColorString(Color, IsStroke ? false : true, global)));

            string calc;
            sb.Append(calc=GetMoveToString(x - RadiusX, y));
            if (calc.Contains("NaN"))
                System.Diagnostics.Debug.WriteLine("");
            sb.Append(calc = GetCurveToString(x - RadiusX, y - div2, x - div, y - RadiusY, x, y - RadiusY));
            if (calc.Contains("NaN"))
                System.Diagnostics.Debug.WriteLine("");

            sb.Append(GetLineToString(X + Width - RadiusX, Y));

            x = X + Width - RadiusX;
            y = Y + RadiusY;
            sb.Append(GetCurveToString(x + div, y - RadiusY, x + RadiusX, y - div2, x + RadiusX, y));

            sb.Append(GetLineToString(X + Width, Y + Height - RadiusY));
            y = Y + Height - RadiusY;
            sb.Append(GetCurveToString(x + RadiusX, y + div2, x + div, y + RadiusY, x, y + RadiusY));

            sb.Append(GetLineToString(X + RadiusX, Y + Height));
            x = X + RadiusX;
            sb.Append(GetCurveToString(x - div, y + RadiusY, x - RadiusX, y + div2, x - RadiusX, y));

            sb.Append(GetLineToString(X, Y + RadiusY));

            return sb.ToString();
        }

        /// <summary>
        /// Builds a closed-looking ellipse of four cubic curves centred on (X,Y), running from the
        /// left point to the top, right, bottom and back to the left. No painting operator is
        /// added.
        /// </summary>
        public static string DrawEllipse(double X, double Y, double RadiusX, double RadiusY)
        {
            // For RadiusX 10, the control offset is 5.51784.
            const double cut2 = 0.551784;

            double div = RadiusX * cut2;
            double div2 = RadiusY * cut2;

            string calc;
            StringBuilder sb = new StringBuilder();
            sb.Append(calc = GetMoveToString(X - RadiusX, Y));
            if (calc.Contains("NaN"))
                System.Diagnostics.Debug.WriteLine("");
            sb.Append(calc = GetCurveToString(X - RadiusX, Y + div2, X - div, Y + RadiusY, X, Y + RadiusY));
            if (calc.Contains("NaN"))
                System.Diagnostics.Debug.WriteLine("");

            sb.Append(GetCurveToString(X + div, Y + RadiusY, X + RadiusX, Y + div2, X + RadiusX, Y));
            sb.Append(GetCurveToString(X + RadiusX, Y - div2, X + div, Y - RadiusY, X, Y - RadiusY));

            sb.Append(GetCurveToString(X - div, Y - RadiusY, X - RadiusX, Y - div2, X - RadiusX, Y));
            return sb.ToString();
        }

        /// <summary>
        /// Coordinates are written with two decimals.
        /// </summary>
        public static string GetMoveToString(double X, double Y)
        {
            return string.Format("{0} {1} m\r\n", X.ToString("F2"), Y.ToString("F2"));
        }

        public static string GetLineToString(double X, double Y)
        {
            return string.Format("{0} {1} l\r\n", X.ToString("F2"), Y.ToString("F2"));
        }

        /// <summary>
        /// With "v" the current point acts as the first control point, so only the second control
        /// point and the end point are passed.
        /// </summary>
        public static string GetCubicToString(double X2, double Y2, double X3, double Y3)
        {
            return string.Format("{0} {1} {2} {3} v\r\n", X2.ToString("F3"), Y2.ToString("F3"), X3.ToString("F3"), Y3.ToString("F3"));
        }

        /// <summary>
        /// Curve coordinates are written with three decimals.
        /// </summary>
        public static string GetCurveToString(double X1, double Y1, double X2, double Y2, double X3, double Y3)
        {
            return string.Format("{0} {1} {2} {3} {4} {5} c\r\n", X1.ToString("F3"), Y1.ToString("F3"), X2.ToString("F3"), Y2.ToString("F3"), X3.ToString("F3"), Y3.ToString("F3"));
        }

        /// <summary>
        /// Trims trailing zeros from fixed-point text, and the first matching rule wins. With "F3":
        /// "1.000" becomes "1", "0.500" becomes "0.5", "0.250" becomes "0.25", and "0.125" is
        /// unchanged.
        /// </summary>
        public static string GetNumStr(double Value, string Cnt)
        {
            string ret = Value.ToString(Cnt);
            if (ret.Length > 4 && ret.Substring(ret.Length - 4) == ".000") ret = ret.Substring(0, ret.Length - 4);
            else if (ret.Length > 3 && ret.Substring(ret.Length - 3) == ".00") ret = ret.Substring(0, ret.Length - 3);
            else if (ret.Length > 2 && ret.Substring(ret.Length - 2) == ".0") ret = ret.Substring(0, ret.Length - 2);
            else if (ret.Length > 2 && ret.Substring(ret.Length - 2) == "00") ret = ret.Substring(0, ret.Length - 2);
            else if (ret.Length > 2 && ret.Substring(ret.Length - 1) == "0") ret = ret.Substring(0, ret.Length - 1);
            return ret;
        }

    }

    // リソースの種類列挙型
    public enum TypeEnum
    {
        /// <summary>
        /// add stores these values in each entry; outputRoot records the catalog as RESTYPE_ROOT.
        /// </summary>
        RESTYPE_TOP = 1,
        RESTYPE_PAGE = 2,
        RESTYPE_ROOT = 3,
        RESTYPE_CREATION = 4,
        RESTYPE_CATALOG = 5,
        RESTYPE_RESOURCE = 6,
        RESTYPE_FONT = 7,
        RESTYPE_FONT_DES = 8,
        RESTYPE_FONT_DESC = 9,// Font Descriptor
        RESTYPE_STREAM = 10,
        RESTYPE_PAGES = 11,
        RESTYPE_XOBJECT = 12,

    };

}

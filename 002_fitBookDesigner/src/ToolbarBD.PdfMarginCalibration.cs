/*
 * Imports an EPS file as a background illustration path on the active canvas, builds a
 * date-derived password for the emergency-data menu, and measures where a font's glyph sits inside
 * its box in a PDF so that a centring percentage can be stored per font. The measurement starts
 * from a dispatcher timer tick. MakePdfAndCalcMinMax rewrites the first text of page 0, prints a
 * PDF, opens it in an external viewer, captures the foreground window and scans its pixels. The
 * tick handler then turns the returned pixel gaps into a percentage and saves it to an XML list.
 * The DEBUG define keeps the Debug.WriteLine calls, used for the pixel log, compiled in.
 */
#define DEBUG
using C1.WPF;
using fit.PDFLib;
using Ionic.Zip;
using MyOpenDialogLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using System.Text;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// ファイル(&5)/EPSデータをとりいたすメニュー選択イベント
        /// </summary>
        ///
        private void Menu_ImportEPS_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "EPSデータを読み込みます";
            dlg.Filter = "EPSファイル (.eps)|*.eps";
            if (dlg.ShowDialog() != true) return;         //キャンセルしたら戻る

            if (!File.Exists(dlg.FileName)) return;        //無効なファイル指定

            //レイヤーはあらかじめ決まっているので、そこに存在するものを置き換える。
            string csName = "";
            // The canvas name picks which of the two fixed background layer names the new path
            // will use; any canvas not named CanvasArea1 uses the second name.
            if (CanvasAreaX.Name == "CanvasArea1") csName = ToolbarBD.BACKILLUST_PATH1;
            else csName = ToolbarBD.BACKILLUST_PATH2;
            object delobj = GetObjectFromCanvasByName(csName);
            // Only a Path under that name is removed, and the removal happens before the file is
            // parsed. A file with no translate line therefore still leaves this layer without an
            // illustration.
            if (delobj != null && delobj.GetType() == typeof(Path)) CanvasAreaX.Children.Remove((UIElement)delobj);

            try
            {
                //EPSを取り込む
                String line = "";
                List<String> lines = new List<string>();

                // Lines are decoded as Shift_JIS, and the whole file is held in a list so later
                // steps can look ahead by index.
                using (System.IO.StreamReader sr = new System.IO.StreamReader(dlg.FileName, System.Text.Encoding.GetEncoding("Shift_JIS")))
                {
                    while ((line = sr.ReadLine()) != null) lines.Add(line);
                }

                //測定する系の処理はやめ、PDFはすべてA4横固定として描く

                double mmToPt = 595.2755905511812, pageH = 841.8897637795276;
                // Stays -1 unless a line is found with more than three tokens, scale as its third
                // token and translate as its last; without such a line nothing is imported.
                int moveLine = -1;

                // ページの判別と、横移動量の計算
                for (int i = 0; i < lines.Count; i++)
                {
                    string[] tmpStr = lines[i].Split(' ');
                    // Drawing commands are parsed only from this line onward, so anything earlier
                    // in the file is ignored.
                    if (tmpStr != null && tmpStr.Length > 3 && tmpStr[tmpStr.Length - 1] == "translate" && tmpStr[2] == "scale")
                    {
                        moveLine = i;
                        break;
                    }
                    else
                    if (tmpStr != null && tmpStr.Length == 5 && tmpStr[0] == "%%CropBox:")
                    {
                        mmToPt = double.Parse(tmpStr[3]);   //幅だけ取る なぜか高さが不定
                    }
                }
                // A plain return inside the try skips the catch block, so no message is shown for
                // a file without the translate line.
                if (moveLine == -1) return;

                Path pa = new Path();
                // Uid carries the colour as four comma-separated CMYK fractions. This default is
                // replaced by any cmyk line met while parsing and is converted to whole
                // percentages after the loop.
                pa.Uid = "0,0,0,1";
                PathGeometry pg = new PathGeometry();
                pa.Data = pg;
                pg.Figures = new PathFigureCollection();
                // Set by the first lw line. Segments added before it are created unstroked, and
                // segments added after it are stroked.
                bool isLineWidth = false;
                // Every parsed coordinate goes through pointToScreen and then has 140 subtracted
                // from x and 17.5 added to y.
                double xMv = 140, yMv = -17.5;  //a3→a4
                // Each pass builds one PathFigure. The inner scan moves idxL to a close token, and
                // the clip and skip steps below may move it again, so the loop variable is also
                // advanced from inside the body.
                for (int idxL = moveLine; idxL < lines.Count; idxL++)
                {
                    PathFigure pf = new PathFigure();
                    int pointCnt = 0;
                    for (int idxP = idxL; idxP < lines.Count; idxP++)
                    {
                        // grestore, or a line starting with %ADO, stops this scan without moving
                        // idxL.
                        if (lines[idxP] == "grestore" || lines[idxP].StartsWith("%ADO"))
                        {
                            //終了
                            break;
                        }
                        else if (lines[idxP] == "cp" || lines[idxP] == "f" || (lines[idxP] == "}exec" && lines[idxP + 1] == "f") || lines[idxP] == "@")
                        {
                            // Close tokens end a figure only after a moveto has been counted;
                            // before that they are passed over.
                            if (pointCnt > 0)
                            {
                                // idxL now points at the close token, so the outer loop's
                                // increment resumes on the line after it.
                                idxL = idxP;

                                pf.IsClosed = true;                            // Figureを完了させる
                                break;
                            }
                        }
                        else
                        {
                            string[] tmpStr = lines[idxP].Split(' ');
                            // A five-token line ending in cmyk sets the colour. Because one Path
                            // holds every figure, the last colour read applies to the whole
                            // illustration.
                            if (tmpStr != null && tmpStr.Length == 5 && tmpStr[4] == "cmyk")
                            {
                                //パスの色指定にパーセント記号が含まれる場合という話もあるため、それは後で潰す。
                                pa.Uid = tmpStr[0] + "," + tmpStr[1] + "," + tmpStr[2] + "," + tmpStr[3];
                            }
                            else
                            if (tmpStr != null && tmpStr.Length == 2 && tmpStr[1] == "lw")
                            {
                                isLineWidth = true;
                                // The thickness comes from the last lw line read and is shared by
                                // every figure in the path.
                                pa.StrokeThickness = double.Parse(tmpStr[0]);
                            }
                            else
                            if (tmpStr != null && tmpStr.Length == 7 && tmpStr[6] == "cv")
                            {
                                // A cv line carries three x y pairs: two control points and the
                                // end point. All three are mapped the same way as moveto and
                                // lineto points.
                                pf.Segments.Add((PathSegment)new BezierSegment(new Point(pointToScreen(double.Parse(tmpStr[0])) - xMv, pointToScreen(double.Parse(tmpStr[1])) - yMv), new Point(pointToScreen(double.Parse(tmpStr[2])) - xMv, pointToScreen(double.Parse(tmpStr[3])) - yMv), new Point(pointToScreen(double.Parse(tmpStr[4])) - xMv, pointToScreen(double.Parse(tmpStr[5])) - yMv), isLineWidth)); // Figureに４つ目のバーテックスを追加
                            }
                            //その他の座標は基本2になる場合
                            if (tmpStr != null && tmpStr.Length == 3)
                            {
                                if (tmpStr[2] == "mo")           // moveto
                                {
                                    // A second moveto inside the same figure stores the current
                                    // figure as open and starts a new one, so one scan can yield
                                    // several figures.
                                    if (pointCnt > 0)
                                    {
                                        pf.IsClosed = false;
                                        pg.Figures.Add(pf);                    // Figureを保存する
                                        pf = new PathFigure();
                                    }
                                    // A leading brace on the x value is stripped so the number
                                    // parses.
                                    if (tmpStr[0][0] == '{') tmpStr[0] = tmpStr[0].Substring(1);
                                    pf.StartPoint = new Point(pointToScreen(double.Parse(tmpStr[0])) - xMv, pointToScreen(double.Parse(tmpStr[1])) - yMv);        // 最初のバーテックス
                                    // pointCnt counts movetos and is not reset within this scan;
                                    // any value above zero lets the next close token end the
                                    // figure.
                                    pointCnt++;
                                }
                                else if (tmpStr[2] == "li")      // lineto
                                    pf.Segments.Add((PathSegment)new LineSegment(new Point(pointToScreen(double.Parse(tmpStr[0])) - xMv, pointToScreen(double.Parse(tmpStr[1])) - yMv), isLineWidth)); // Figureに２番目のバーテックスを追加
                            }
                        }
                    }
                    //水平線なのにパスがなくなるケース　これをとりのぞく
                    if (lines[idxL + 1] == "clp" || lines[idxL + 2] == "clp") { idxL = idxL + 1; continue; }
                    else if (lines[idxL + 1] == "false sop" && lines[idxL + 2] == "gsave") { idxL = idxL + 1; continue; }

                    //pathが見つからないケースを救う
                    if (pf.Segments.Count > 0)
                    {
                        // A figure that has a start point but no segments is dropped here. When a
                        // clip (clp) or a false sop plus gsave pair follows, the figure was
                        // already skipped above and never reaches this line.
                        pg.Figures.Add(pf);                        //Figureを保存する
                    }

                    //取り込んではいけないデータをとりのぞく
                    if (lines[idxL + 1] == "false sop" || lines[idxL + 1].StartsWith("/O") || lines[idxL].StartsWith("%ADO") || lines[idxL + 1].StartsWith("%ADO"))
                    {
                        // The lines that follow are not taken as drawing data. The scan below
                        // keeps any cmyk colour it meets, then either stops the whole import at a
                        // %ADO line or resumes at the next moveto.
                        bool end = false;
                        for (int i = idxL; i < lines.Count; i++)
                        {
                            //余分な色の指定が入ってくるのでここで取得
                            if (lines[i].EndsWith("cmyk"))
                            {
                                string[] tmpStr = lines[i].Split(' ');
                                if (tmpStr != null && tmpStr.Length == 5 && tmpStr[4] == "cmyk") pa.Uid = tmpStr[0] + "," + tmpStr[1] + "," + tmpStr[2] + "," + tmpStr[3];
                            }
                            if (lines[i].StartsWith("%ADO"))
                            {
                                // end makes the outer loop break as well, so nothing after a %ADO
                                // line is imported.
                                end = true;
                                break;
                            }
                            string[] tmpStr1 = lines[i].Split(' ');
                            if (tmpStr1.Length == 3 && tmpStr1[2] == "mo")
                            {
                                // Set one line before the moveto because the outer loop's
                                // increment runs next, which makes the moveto the start of the
                                // next figure.
                                idxL = i - 1;
                                break;
                            }
                        }
                        if (end) break;
                    }
                }

                //色のパーセント記号がおかしかったら直す
                Brush bsh = System.Windows.Media.Brushes.Transparent;
                // Uid holds four fractions here, and each is scaled to a whole percent. For
                // example .25 becomes 0.25 and then 25, and the default 1 becomes 100.
                string[] col = pa.Uid.Split(',');
                for (int idxU = 0; idxU < 4; idxU++)
                {
                    // A value written without a leading zero gets one before it is parsed.
                    if (col[idxU][0] == '.') col[idxU] = "0" + col[idxU];
                    col[idxU] = (double.Parse(col[idxU]) * 100).ToString("F0");
                }
                pa.Uid = col[0] + "," + col[1] + "," + col[2] + "," + col[3];
                // The percentage string goes to CmykStringToColor, and the resulting brush serves
                // as both fill and stroke.
                bsh = (pa.Fill = new SolidColorBrush(CmykStringToColor(pa.Uid)));

                //パスの取り込み
                pa.StrokeLineJoin = PenLineJoin.Miter;
                pa.Stroke = bsh;
                Panel.SetZIndex(pa, LAYER_BACK_ILLUSTP);
                AddMouseEventHandler4ShapeItem(pa);
                // Naming the path with csName is what lets the next import find and remove it.
                pa.Name = csName;
                CanvasAreaX.Children.Add(pa);
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "Menu_ImportEPS_Click", ""); }
        }
        #region "非常時用データ作成のメニュー表示"
        // ライセンスキーを生成する
        string getLicenseKey(string serialNum)
        {
            // The key is built only from the current date, so the same serial gives the same
            // result all day and a different result on the next day.
            System.DateTime baseDay = System.DateTime.Now;
            int limitMm = baseDay.Year + 1;
            // The eight-digit date written twice makes 16 ASCII characters, so UTF-8 encoding
            // gives a 16-byte, 128-bit key.
            string strKey = baseDay.ToString("yyyyMMdd") + baseDay.ToString("yyyyMMdd");
            // Sixteen characters give the 16-byte IV that a 128-bit block requires.
            string strIV = "1234567890123456";

            byte[] key_array = System.Text.Encoding.UTF8.GetBytes(strKey);
            byte[] iv_array = System.Text.Encoding.UTF8.GetBytes(strIV);

            string enStr = null;

            //暗号化するインタンスを作成
            RijndaelManaged rjndl = new RijndaelManaged();
            //RijndaelManagedオブジェクトの作成
            rjndl.BlockSize = 128;
            rjndl.Key = key_array;
            rjndl.IV = iv_array;
            rjndl.Mode = System.Security.Cryptography.CipherMode.CBC;
            // Zero padding fills the last block with zero bytes and adds no block when the data is
            // already a multiple of 16. A 16-character ASCII serial therefore encrypts to exactly
            // 16 bytes, which is 24 Base64 characters.
            rjndl.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            try
            {
                //first encryption
                MemoryStream ms = new MemoryStream();
                // Disposing the writer and the crypto stream flushes the final block into ms.
                // ToArray is called after both using blocks, and it still works on a closed
                // MemoryStream.
                using (CryptoStream cryptStream = new CryptoStream(ms, rjndl.CreateEncryptor(key_array, iv_array), CryptoStreamMode.Write))
                {
                    using (StreamWriter sWriter = new StreamWriter(cryptStream))
                    {
                        //データを書き込む
                        sWriter.Write(serialNum);
                    }
                }
                byte[] byteCrypt = ms.ToArray();
                enStr = Convert.ToBase64String(byteCrypt);
                ms.Close();
            }
            catch (System.Exception exEn)
            {
                // On any failure the message goes to the console, enStr stays null and null is
                // returned.
                System.Console.WriteLine("An error occurred: {0}", exEn.Message);
            }
            finally
            {
                //End
                rjndl.Clear();
            }
            return enStr;
        }

        //----------------------------------------------------------------------
        // PDFと仕様書などを含むzipファイルを作る
        //----------------------------------------------------------------------
        public bool MakeUploadPDFandETCfor32BitOS(ref string ZipFileName, string strEMail, string strUserName, string strCompany)
        {
            System.DateTime dt = System.DateTime.Now;
            // The name is the current time written as the year, a two-digit month, day, hour,
            // minute and second, and a three-digit millisecond. Calls made at least a millisecond
            // apart therefore get different names.
            string PdfFileName = string.Format("{0}{1:00}{2:00}{3:00}{4:00}{5:00}{6:000}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
            string path = string.Format(@"{0}\{1}.PDF", AppDataDir, PdfFileName);
            string strErrMsg = "", strMsgTitle = "";
            bool ret = PrintToPDF(false, path, PaperTop, PaperOuter, PaperCenter, PaperBottom, true, true, 0.05, GlobalVariables.CenterTombo.NORMAL, true,
                false, "", "", "", false, actSettings.PDFXVersion, true, true, false);  //PDF作成
            //zipファイルを作るのは断念

            if (ret)
            {
                try { File.Delete(path); }
                catch (System.Exception) { };

                return false;
            }
            // On this path ZipFileName receives the PDF's path, not an archive.
            ZipFileName = path;
            return true;
        }
        #endregion

        #region PDFの補正値を調べる

        private void PdfMarginMakeTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped and cleared first, so any later tick finds it null and the
            // measurement runs once.
            if (dispatcherTimerPM != null)
            {
                dispatcherTimerPM.Stop();
                dispatcherTimerPM = null;
                App thisApp = Application.Current as App;

                int fontHeight = 0, fontWidth = 0, minY = 0, maxY = 0;
                // Returns the box size and the first and last inked pixel offsets inside it. The
                // offsets are rows for most text and columns for half-width vertical text.
                MakePdfAndCalcMinMax(thisApp.FontIsHankaku, thisApp.FontIsVert, ref minY, ref maxY, ref fontWidth, ref fontHeight);
                // PointPos is one percent of the box side in pixels, so dividing a pixel
                // difference by it gives a percentage. Half-width vertical text is measured across
                // its width.
                double PointPos = fontHeight / 100.0;
                if (thisApp.FontIsHankaku && thisApp.FontIsVert) PointPos = fontWidth / 100.0;
                System.Diagnostics.Process[] p;

                if (!thisApp.FontCheckMode)
                {
                    bool bAdd = false;
                    PdfAdjustInfo pdfAdjInfo = null;
                    // Entries are keyed by font name followed by 1 for half-width or 0 for
                    // full-width.
                    if (dicName2PdfAdjInfo.ContainsKey(App.FontName + (thisApp.FontIsHankaku ? "1" : "0")))
                    {
                        pdfAdjInfo = dicName2PdfAdjInfo[App.FontName + (thisApp.FontIsHankaku ? "1" : "0")];
                        bAdd = true;
                    }
                    else
                    {
                        pdfAdjInfo = new PdfAdjustInfo();
                        pdfAdjInfo.FontName = App.FontName;
                        pdfAdjInfo.IsHankaku = thisApp.FontIsHankaku;
                    }
                    // Vertical text stores its value in AdjustPercentageT and horizontal text in
                    // AdjustPercentageY; the other field keeps whatever it held.
                    if (thisApp.FontIsVert)
                    {
                        // minY is the gap before the glyph, and size minus maxY is the gap after
                        // it; their difference in percent shows how far the glyph sits off centre.
                        // For a 40-pixel box with minY 4 and maxY 33 this gives (4 - 7) / 0.4 =
                        // -7.5.
                        double percentage = 0;
                        if (thisApp.FontIsHankaku)
                            percentage = ((minY) - ((fontWidth) - maxY)) / PointPos;
                        else
                            percentage = ((minY) - ((fontHeight) - maxY)) / PointPos;
                        // A new entry stores half of the measured percentage, and an existing
                        // entry adds half of it to its stored value, so each run contributes half
                        // of what it measures.
                        if (bAdd)
                            pdfAdjInfo.AdjustPercentageT += percentage / 2;
                        else
                        {
                            pdfAdjInfo.AdjustPercentageT = percentage;
                            pdfAdjInfo.AdjustPercentageT /= 2;
                        }
                    }
                    else
                    {
                        double percentage = ((minY) - ((fontHeight) - maxY)) / PointPos;
                        if (bAdd)
                            pdfAdjInfo.AdjustPercentageY += percentage / 2;
                        else
                        {
                            pdfAdjInfo.AdjustPercentageY = percentage;
                            pdfAdjInfo.AdjustPercentageY /= 2;
                        }
                    }
                    // The list is what gets written to disk. The matching entry, by font name and
                    // width, is replaced in place, or the entry is appended when the dictionary
                    // has no key for it.
                    if (dicName2PdfAdjInfo.ContainsKey(App.FontName + (pdfAdjInfo.IsHankaku ? "1" : "0")))
                    {
                        for (int i = 0; i < listPdfAdjInfo.Count; i++)
                            if (listPdfAdjInfo[i].FontName == App.FontName &&
                                    listPdfAdjInfo[i].IsHankaku == pdfAdjInfo.IsHankaku)
                            {
                                listPdfAdjInfo[i] = pdfAdjInfo;
                                break;
                            }
                    }
                    else
                        listPdfAdjInfo.Add(pdfAdjInfo);
                    System.Xml.Serialization.XmlSerializer serializer =
                          new System.Xml.Serialization.XmlSerializer(typeof(List<PdfAdjustInfo>));
                    // The whole list is rewritten with a UTF-8 byte-order mark, replacing the
                    // previous file contents.
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(
                          PdfAdjFileName, false, new System.Text.UTF8Encoding(true));
                    serializer.Serialize(sw, listPdfAdjInfo);
                    sw.Close();
                }
                //最後に自身を落とす
                p = System.Diagnostics.Process.GetProcessesByName("BookEditor");
                if (p == null || p.Length == 0) p = System.Diagnostics.Process.GetProcessesByName("BookEditor.vshost");
                foreach (System.Diagnostics.Process pr in p)
                    pr.Kill();
            }
        }

        /// <summary>
        /// Turns the first text of page 0 into one test glyph in the current font, prints it to a
        /// temporary PDF, shows it in an external viewer, captures the foreground window and scans
        /// the pixels. Through ref it returns the box size and, in minY and maxY, the first and
        /// last pixel offsets that hold ink. minY is negative when the ink starts outside the box.
        /// </summary>
        private void MakePdfAndCalcMinMax(bool IsHankaku, bool IsVertical, ref int minY, ref int maxY, ref int fontWidth, ref int fontHeight)
        {
            //テキスト入れ替えてみますか
            PageData data = PageDatas.GetPageData(0);
            App thisApp = Application.Current as App;
            List<TextArea.Attr> attrList = new List<TextArea.Attr>();
            attrList = (List<TextArea.Attr>)TextArea.StringToAttrList(data.TextDefAttrList[0], attrList);
            // Half-width mode sets the Latin font and drops the same-as-Japanese flag unless
            // SameJapanFont is set. Every other case sets the Japanese font and makes the Latin
            // text follow it.
            if (IsHankaku && !thisApp.SameJapanFont)
            {
                TextArea.RemoveSpecificAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, attrList);
                TextArea.SetAttributePrimitive(attrList, TextArea.TEXTATTR.TEXTATTR_FONT_E, App.FontName);
            }
            else
            {
                TextArea.SetAttributePrimitive(attrList, TextArea.TEXTATTR.TEXTATTR_FONT_J, App.FontName);
                TextArea.SetAttributePrimitive(attrList, TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
            }
            TextArea.SetAttributePrimitive(attrList, TextArea.TEXTATTR.TEXTATTR_DIR, IsVertical);
            // A full-width kana is measured in full-width mode, and X in half-width mode.
            data.TextDataList[0] = (!IsHankaku ? "あ" : "X");
            data.TextDefAttrList[0] = TextArea.AttrListToString(attrList);

            // Only fontSize[0], the smallest value, is passed to PrintToPDF below.
            double[] fontSize = { 0.05, 0.07, 0.09, 0.1, 0.15, 0.2, 0.3 };
            System.Xml.Serialization.XmlSerializer serializer1 = new System.Xml.Serialization.XmlSerializer(typeof(List<IccInfo>));
            System.IO.StreamReader sr1 = new System.IO.StreamReader(AppDataDir + @"\ICC\IccSettings.xml", new System.Text.UTF8Encoding(true));
            // The first ICC entry supplies the profile name, file and reference name, and an empty
            // list makes IccList[0] throw.
            List<IccInfo> IccList = (List<IccInfo>)serializer1.Deserialize(sr1);
            sr1.Close();
            string IccProfileName0 = IccList[0].ProfileName;
            string IccFileName0 = IccList[0].FileName;
            string IccRefrernceName0 = IccList[0].ReferenceName;
            IccFileName0 = string.Format(@"{0}\ICC\{1}", AppDataDir, IccList[0].FileName);
            // GetTempFileName creates an empty .tmp file and only the returned name is changed to
            // .pdf, which is why both files are deleted after the scan.
            string tempPdfFile = System.IO.Path.GetTempFileName().Replace(".tmp", ".pdf");
            PrintToPDF(false, tempPdfFile, PaperTop, PaperOuter, PaperCenter, PaperBottom,
                false, false, fontSize[0], GlobalVariables.CenterTombo.SIMPLE,
                false, false, IccProfileName0, IccFileName0, IccRefrernceName0, false, actSettings.PDFXVersion, false, false, false);
            System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo();
            p.FileName = actSettings.AcroRd32Path + @"\AcroRd32.exe";
            // The zoom setting decides how large the glyph appears on screen, and with it every
            // pixel count below.
            p.Arguments = "/s /o /A \"zoom=" + actSettings.AdobeReaderZoom.ToString() + "\" \"" + tempPdfFile + "\"";
            strTempPdfFileName = tempPdfFile;
            System.Diagnostics.Process.Start(p);
            // The fixed ten-second wait blocks the calling thread so the viewer can open and
            // render. The capture then takes whatever window is in the foreground.
            Thread.Sleep(TimeSpan.FromSeconds(10));
            IntPtr desktophWnd = GetForegroundWindow();
            IntPtr desktopDc = GetWindowDC(desktophWnd);
            RECT lpRect = new RECT();
            GetWindowRect(desktophWnd, ref lpRect);
            // The bitmap has the window rectangle's size, and BitBlt copies from the window DC's
            // origin, so all coordinates below are relative to that window.
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(lpRect.right - lpRect.left, lpRect.bottom - lpRect.top);
            System.Drawing.Graphics CapGraph = System.Drawing.Graphics.FromImage(bmp);

            IntPtr hdcSrc = CapGraph.GetHdc();
            BitBlt(hdcSrc, 0, 0, bmp.Width, bmp.Height, desktopDc, 0, 0, SRCCOPY);
            CapGraph.ReleaseHdc(hdcSrc);
            CapGraph.Dispose();
            ReleaseDC(desktophWnd, desktopDc);

            int centerX = bmp.Width / 2, centerY = bmp.Height / 2;    //中心から外周まで走査してWaterMarkの色を探す



            // All four edges stay 0 if no red pixel is found, and the later loops then work on a
            // zero-sized box.
            int left = 0, top = 0, right = 0, bottom = 0;

            fontWidth = fontHeight = 0;

            bool isFoundUpperText = false;      //上に文字があるように認識するフラグ
            bool isIncorrectSpace = false;      //上もしくは左のテキスト発見に際して、存在ないスペースが存在することを示すフラグ
            // Set when a black pixel appears in the red pixel's column between the box top and the
            // first white pixel below it. For half-width vertical text it selects the outward
            // count to the left of the box.
            bool isExistBkStrWd = false;
            // Half-width vertical text, or FontScanIsRight, locates the box from its right edge;
            // otherwise it is located from its left edge. Both branches scan rows upward from the
            // centre and stop at the first nearly red pixel.
            if ((thisApp.FontIsVert && thisApp.FontIsHankaku) || thisApp.FontScanIsRight)
            {
                for (int i = centerY; i > 0; i--)
                {
                    // Columns stop 100 pixels short of the capture's right edge.
                    for (int j = centerX; j < bmp.Width - 100; j++)
                    {
                        var color = bmp.GetPixel(j, i);
                        if (IsNearlyRedColor(color))
                        {
                            // The first red pixel found scanning right from the centre is taken as
                            // the box's right edge.
                            right = j;
                            // Walking up while the pixels stay red finds the top edge as the row
                            // below the first non-red pixel. The walk stops above row 10.
                            for (int y = i - 1; y > 10; y--)
                            {
                                var color2 = bmp.GetPixel(j, y);
                                if (!IsNearlyRedColor(color2))
                                {
                                    //ここが上マージン
                                    top = y + 1;
                                    // Below the top, the first pure white pixel (all channels 255)
                                    // ends the box. fontHeight excludes both edge rows, so top 100
                                    // and bottom 139 give 38.
                                    for (int yy = y + 1; yy < bmp.Height; yy++)
                                    {
                                        color2 = bmp.GetPixel(j, yy);
                                        if (IsNearlyBlackColor(color2))
                                            isExistBkStrWd = true;
                                        if (color2.R == 255 && color2.G == 255 && color2.B == 255)
                                        {
                                            //ここが下マージン
                                            bottom = yy - 1;
                                            fontHeight = bottom - top - 1;
                                            break;
                                        }

                                    }
                                    // Along the top row, the first pure white pixel to the left
                                    // gives the left edge. The scan stops at column 100, and left
                                    // stays 0 if no white is found.
                                    for (int xx = j - 1; xx > 100; xx--)
                                    {
                                        color2 = bmp.GetPixel(xx, top);
                                        if (color2.R == 255 && color2.G == 255 && color2.B == 255)
                                        {
                                            //ここが左マージン
                                            left = xx + 1;
                                            fontWidth = right - left - 1;
                                            break;
                                        }
                                    }
                                    // Black in the row just above the top, within the box width,
                                    // means the glyph rises past the box. isFoundUpperText then
                                    // sends horizontal text to the outward count.
                                    for (int xx = left + 1; xx <= right; xx++)
                                    {
                                        color2 = bmp.GetPixel(xx, top - 1);
                                        if (IsNearlyBlackColor(color2))
                                        {
                                            isFoundUpperText = true;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                            // This flag only ends the row loop after the first red hit, and it is
                            // reset before the gaps are measured.
                            isIncorrectSpace = true;
                            break;
                        }
                    }
                    if (isIncorrectSpace)
                    {
                        break;
                    }
                }
            }
            else
            {
                for (int i = centerY; i > 0; i--)
                {
                    // Mirror of the branch above. Scanning left from the centre, the first red
                    // pixel is the left edge, and the right edge is found along the top row.
                    for (int j = centerX; j > 100; j--)
                    {
                        var color = bmp.GetPixel(j, i);
                        if (IsNearlyRedColor(color))
                        {
                            left = j;
                            for (int y = i - 1; y > 10; y--)
                            {
                                var color2 = bmp.GetPixel(j, y);
                                if (!IsNearlyRedColor(color2))
                                {
                                    top = y + 1;
                                    //ここが上マージン
                                    for (int yy = y + 1; yy < bmp.Height; yy++)
                                    {
                                        color2 = bmp.GetPixel(j, yy);
                                        if (IsNearlyBlackColor(color2))
                                            isExistBkStrWd = true;
                                        if (color2.R == 255 && color2.G == 255 && color2.B == 255)
                                        {
                                            //ここが下マージン
                                            bottom = yy - 1;
                                            fontHeight = bottom - top - 1;
                                            break;
                                        }

                                    }
                                    for (int xx = j + 1; xx < bmp.Width; xx++)
                                    {
                                        color2 = bmp.GetPixel(xx, top);
                                        if (color2.R == 255 && color2.G == 255 && color2.B == 255)
                                        {
                                            //ここが右マージン
                                            right = xx - 1;
                                            fontWidth = right - left - 1;
                                            break;
                                        }

                                    }
                                    for (int xx = j + 1; xx <= right; xx++)
                                    {
                                        color2 = bmp.GetPixel(xx, top - 1);
                                        if (IsNearlyBlackColor(color2))
                                        {
                                            isFoundUpperText = true;
                                            break;
                                        }

                                    }

                                    break;
                                }
                            }
                            isIncorrectSpace = true;
                            break;
                        }
                    }

                    if (isIncorrectSpace)
                    {
                        break;
                    }
                }
            }

            //念のためログを取ってみる
            for (int A = top; A <= bottom; A++)
            {
                string log = "";
                for (int i = left; i <= right; i++)
                {
                    var color2 = bmp.GetPixel(i, A);
                    if (IsNearlyBlackColor(color2)) log += "B";
                    else if (IsNearlyRedColor(color2)) log += "R";
                    else log += " ";
                }
                // Each box row is printed as B for black, R for red and a space otherwise, which
                // makes the box and glyph visible in the debug output.
                System.Diagnostics.Debug.WriteLine(log);
            }

            isIncorrectSpace = false;
            // Half-width vertical text has its gaps measured across columns from left to right;
            // all other text has them measured down rows.
            if (IsHankaku & IsVertical)
            {
                //縦書き・半角
                if (isExistBkStrWd)
                {
                    // When ink touches the box edge, minY counts columns to the left of the box,
                    // starting at left-1, until one has no black between top and bottom. It stops
                    // once fewer than 10 pixels remain to the capture edge. The count is then
                    // negated, so three inked columns outside the box give -4.
                    minY = 1;
                    while (true)
                    {
                        isIncorrectSpace = false;
                        if (left - minY < 10) break;                // ほんとは絶対やっちゃだめだけど黙認
                        for (int i = top + 1; i < bottom; i++)
                        {
                            var color2 = bmp.GetPixel(left - minY, i);
                            if (IsNearlyBlackColor(color2))
                            {
                                isIncorrectSpace = true;
                                break;
                            }
                        }
                        if (!isIncorrectSpace) break;
                        minY += 1;
                    }
                    minY = minY * -1;
                }
                else
                {
                    // When there is no ink at the edge, minY counts blank columns from left+1
                    // inward until the first column with black, capped at fontWidth, which makes
                    // it the leading gap in pixels.
                    minY = 0;
                    while (minY < fontWidth)
                    {
                        for (int i = top + 1; i < bottom; i++)
                        {
                            var color2 = bmp.GetPixel(minY + left + 1, i);
                            if (IsNearlyBlackColor(color2))
                            {
                                isIncorrectSpace = true;
                                break;
                            }
                        }
                        if (isIncorrectSpace)
                            break;
                        minY++;
                    }
                }
                isIncorrectSpace = false;
                // maxY walks back from fontWidth-1 to the last column with black and ends at -1 if
                // there is none. fontWidth - maxY is the trailing gap used in the percentage.
                maxY = fontWidth - 1;
                while (!(maxY < 0))
                {
                    for (int i = top + 1; i < bottom; i++)
                    {
                        var color2 = bmp.GetPixel(maxY + left + 1, i);
                        if (IsNearlyBlackColor(color2))
                        {
                            isIncorrectSpace = true;
                            break;
                        }
                    }
                    if (isIncorrectSpace)
                        break;
                    maxY--;
                }
            }
            else//横書き
            {

                if (isFoundUpperText)
                {
                    // Same outward count as for vertical text, but over rows above the top edge,
                    // checking columns between left and right.
                    minY = 1;
                    while (true)
                    {
                        isIncorrectSpace = false;
                        if (top - minY < 10) break;                // ほんとは絶対やっちゃだめだけど黙認
                        for (int i = left + 1; i < right; i++)
                        {
                            var color2 = bmp.GetPixel(i, top - minY);
                            if (IsNearlyBlackColor(color2))
                            {
                                isIncorrectSpace = true;
                                break;
                            }
                        }
                        if (!isIncorrectSpace) break;
                        minY += 1;
                    }
                    minY = minY * -1;
                }
                else
                {
                    // Counts blank rows below the top edge until the first row with black, capped
                    // at fontHeight.
                    minY = 0;
                    while (minY < fontHeight)
                    {
                        for (int i = left + 1; i < right; i++)
                        {
                            var color2 = bmp.GetPixel(i, minY + top + 1);
                            if (IsNearlyBlackColor(color2))
                            {
                                isIncorrectSpace = true;
                                break;
                            }
                        }
                        if (isIncorrectSpace)
                            break;
                        minY += 1;
                    }
                }
                isIncorrectSpace = false;
                // The last inked row offset, counted back from fontHeight-1; it ends at -1 if no
                // row has black.
                maxY = fontHeight - 1;
                while (!(maxY < 0))
                {
                    for (int i = left + 1; i < right; i++)
                    {
                        var color2 = bmp.GetPixel(i, maxY + top + 1);
                        if (IsNearlyBlackColor(color2))
                        {
                            isIncorrectSpace = true;
                            break;
                        }
                    }
                    if (isIncorrectSpace)
                        break;
                    maxY--;
                }
            }

            // Every process under the viewer's process name is asked to close its main window and
            // is given up to five seconds to exit.
            System.Diagnostics.Process[] acroProcs = System.Diagnostics.Process.GetProcessesByName("AcroRd32");
            foreach (System.Diagnostics.Process pr in acroProcs)
            {
                pr.CloseMainWindow();
                pr.WaitForExit(5 * 1000);
            }
            // Both the .pdf and the .tmp created by GetTempFileName are removed.
            System.IO.File.Delete(strTempPdfFileName);
            System.IO.File.Delete(strTempPdfFileName.Replace(".pdf", ".tmp"));

            if (thisApp.FontCheckMode)
            {
                // The image covers the box including both edge rows and columns, since fontWidth +
                // 2 equals right - left + 1.
                WriteableBitmap wbmp = new WriteableBitmap(fontWidth + 2, fontHeight + 2, 96, 96, PixelFormats.Pbgra32, null);
                uint[] colors = new uint[wbmp.PixelWidth * wbmp.PixelHeight];
                wbmp.CopyPixels(colors, wbmp.BackBufferStride, 0);
                wbmp.Lock();
                for (int i = (top), I = 0; i <= bottom; i++, I += wbmp.PixelWidth)
                {
                    for (int j = (left), J = 0; j <= right; j++, J++)
                    {
                        var c = bmp.GetPixel(j, i);
                        colors[I + J] = (0xff000000) | ((uint)(c.R) << 16) | ((uint)(c.G) << 8) | (c.B);
                    }
                }

                wbmp.WritePixels(new System.Windows.Int32Rect(0, 0, wbmp.PixelWidth, wbmp.PixelHeight), colors, wbmp.BackBufferStride, 0);
                wbmp.Unlock();
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wbmp));
                MemoryStream ms = new MemoryStream();
                encoder.Save(ms);

                double PointPos = fontHeight / 100.0;
                if (thisApp.FontIsHankaku && thisApp.FontIsVert) PointPos = fontWidth / 100.0;
                double percentage = 0;
                // The same percentage as the tick handler computes; here it is used only in the
                // file name, with one decimal.
                if (thisApp.FontIsVert && thisApp.FontIsHankaku)
                    percentage = ((minY) - ((fontWidth) - maxY)) / PointPos;
                else
                    percentage = ((minY) - ((fontHeight) - maxY)) / PointPos;
                ms.Seek(0, System.IO.SeekOrigin.Begin);              // 先頭に移動
                // The PNG is written to the current directory, named by font, then H or Z for
                // half- or full-width, then V or H for direction. A percentage of -7.5 ends the
                // name with (-7.5).png.
                string pngFileName = string.Format("{0}_{1}_{2}_({3}).png",
                        App.FontName, thisApp.FontIsHankaku ? "H" : "Z", thisApp.FontIsVert ? "V" : "H",
                        percentage.ToString("F1"));
                FileStream fst = new FileStream(pngFileName, System.IO.FileMode.Create);
                byte[] buf = new byte[ms.Length];         // バイト配列を作る
                ms.Read(buf, 0, (int)ms.Length);          // バイト配列に読み込む
                fst.Write(buf, 0, buf.Length);            // バイト配列をファイルに書き込む
                fst.Close();
            }
        }
        /// <summary>
        /// Nearly red means red above 200 with green and blue below 50; the scans treat such pixels
        /// as the box around the glyph.
        /// </summary>
        private bool IsNearlyRedColor(System.Drawing.Color color)
        {
            return (color.R > 200 && color.G < 50 && color.B < 50);
        }
        /// <summary>
        /// Nearly black means every channel is below 50 and is counted as ink. Grey edge pixels at
        /// 50 or above are not counted.
        /// </summary>
        private bool IsNearlyBlackColor(System.Drawing.Color color)
        {
            return (color.R < 50 && color.G < 50 && color.B < 50);
        }

        #endregion
        #region 非常用データ作成用メニュー
        /// <summary>
        /// 「非常用データ作成」に関するメニュー選択イベント
        /// </summary>
        private void Menu_OrderDataMake_Click(object sender, SourcedEventArgs e)
        {
            // The notice appears every time, before the password prompt; the text typed at the
            // prompt comes back through passStr.
            MessageBox2.ShowOK("本機能は、「注文」の「データアップロード」に失敗したユーザー向けの非常用機能です。" + Environment.NewLine +
                "通常、本サービスで印刷・製本を注文するには、「ファイル」の「注文」を選択して、手順に従い「データアップロード」を行います。" + Environment.NewLine +
                "「データアップロード」完了後に届く、自動返信メール記載のURLから、印刷冊数等の注文ができます。" + Environment.NewLine + Environment.NewLine +
                "上記は、通常の注文手順ですが、ユーザーの通信環境等によっては、「データアップロード」に失敗するケースがあります。その場合、まずは「ヘルプ」の「データアップロード（LanteRaホームページ）」記載の対策をお試しください。それでもデータアップロードができなかった場合、本機能をご利用いただけます。"
                + Environment.NewLine + "本機能を利用して、作成したデータを、ホンラボに送付することによって、印刷・製本のご注文が可能になります。" + Environment.NewLine + Environment.NewLine +
                "本機能の使用には、パスワードが必要です。" + Environment.NewLine +
                "「メニューバー」の「ヘルプ」の「パスワード発行のお問い合わせ」から、「パスワードの発行」について、お問い合わせください。" + Environment.NewLine +
                "弊社からパスワード並びに、作成したデータの入稿方法等についてお伝えします。印刷・製本のご注文方法、お支払方法等については、通常のご注文時と同一です。" + Environment.NewLine + Environment.NewLine +
                "なお、原則として、印刷・製本のご注文をすることを前提に、本機能はご利用願います。" + Environment.NewLine +
                "また、利用規約により、本機能を利用して生成したPDFデータは、ホンラボ以外の印刷業者等に委託して、印刷を行うことはできません。恐れ入りますがご了承願います。",
                "パスワード発行による「データアップロードと印刷のご注文」について", "確認(_O)", MessageBoxImage.Warning, 900);


            string passStr = "";
            var messageBoxResult =
                MessageBox2.ShowOKCancel("パスワードを入力して下さい → ", "非常時用データ作成", "確認(_O)",
                        "キャンセル(_C)", MessageBoxImage.Question, true, ref passStr);
            if (messageBoxResult != MessageBoxResult.OK)
                return;

            // IsOkToOrderStepTwo runs after the prompt and before the password check, and a false
            // result ends the handler with no message shown here.
            if (!IsOkToOrderStepTwo()) return;
            // The expected password is the current-date encryption of a fixed serial, so a typed
            // password matches only on the calendar day, by this machine's clock, for which it was
            // made.
            string tempPassStr = getLicenseKey("LanteraSince2015");


            if (tempPassStr != passStr)
            {
                MessageBox2.ShowOK("パスワード入力に誤りがあります。作成できません。", "非常時用データ作成失敗", "確認(_O)", MessageBoxImage.Hand);
                return;
            }

            ChangeSingleViewForPrint();         //印刷用の見開き表示に変更する

            Microsoft.Win32.SaveFileDialog fullsizeDialog = new Microsoft.Win32.SaveFileDialog();
            fullsizeDialog.Filter = "非常時用データファイル (.zip)|*.zip";
            if (fullsizeDialog.ShowDialog() != true)
                return;

            // string.Copy gives a separate string to pass by ref, and on success the message shows
            // the value left in it.
            string outzipname = string.Copy(fullsizeDialog.FileName);
            if (MakeUploadPDF(ref outzipname))
                MessageBox2.ShowOK(string.Format("({0})に非常時用データを作成しました", outzipname), "非常時用データ作成", "確認(_O)", MessageBoxImage.Asterisk);
        }
        #endregion
    }
}

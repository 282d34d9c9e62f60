/*
 * Turns a designer canvas into PDF drawing objects and packages finished output for upload.
 * MakeUploadPDF renders the document through PrintToPDF and wraps the result in a
 * password-protected ZIP, and UploadOrderFile sends a file to the configured upload address with
 * stored credentials. SortItemData and ItemCompare put canvas children into drawing order, and
 * SetTextLinkIndexForSort numbers chains of linked text frames. Each Output method converts one
 * kind of canvas item (line, box, ellipse, character grid, page number) into PDFLib objects
 * appended to a PDFPage. AddDataProtectionText appends an extra vertical text item to an already
 * sorted item array.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using fit.PDFLib;
using Ionic.Zip;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using WinForm = System.Windows.Forms;
using IO = System.IO;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// PDF入稿データPDFのZIP化
        /// </summary>
        /// <param name="ZipFileName">空文字:作業folderに保存、xxxname.ZIP:指定中に保存</param>
        /// <returns>true 正常終了、false 処理中にエラー発生</returns>
        public bool MakeUploadPDF(ref string ZipFileName)
        {
            // ICCファイル情報読込
            XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<IccInfo>));
            // The ICC profile list is deserialized from the application data folder; only its
            // first entry is used below, so the settings file must hold at least one profile.
            StreamReader sr = new StreamReader(AppDataDir + "\\ICC\\IccSettings.xml", new System.Text.UTF8Encoding(true));
            List<IccInfo> iccList = (List<IccInfo>)serializer.Deserialize(sr);
            sr.Close();

            // 入稿PDFのファイル名生成
            DateTime dt = DateTime.Now;
            // The base name is the current local time as year followed by zero-padded month, day,
            // hour, minute and second, so two calls within the same second produce the same file
            // name.
            string baseName = String.Format("{0}{1:00}{2:00}{3:00}{4:00}{5:00}",
                               dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            string pdfFileName = String.Format("{0}\\{1}.PDF", AppDataDir, baseName);

            // PDFを作成
            bool Err = PrintToPDF(false, pdfFileName, PaperTop, PaperOuter, PaperCenter, PaperBottom,
                true, true, 0.05, GlobalVariables.CenterTombo.TOMBO_CUT, true,
                true, iccList[0].ProfileName, AppDataDir + "\\ICC\\" + iccList[0].FileName, iccList[0].ReferenceName, false, actSettings.PDFXVersion, true, true, false);

            // PrintToPDF reports an error by returning true, so true here means the PDF could not
            // be produced.
            if (Err == true)
            {
                // Any partial PDF is removed; the delete is wrapped because the file may never
                // have been created.
                try
                {
                    // PDFの作成失敗して、終了は、PDF削除。
                    IO.File.Delete(pdfFileName);
                }
                catch (Exception)
                {
                    // PDFファイル無しで、削除しようとして、No処理。
                }
                return false; // エラー終了
            }

            // Records whether the caller asked for the default name before ZipFileName is
            // overwritten below, because the later path adjustment depends on it.
            bool nullFileName = (ZipFileName == "");
            // ZIP作成処理
            string curDir = System.IO.Directory.GetCurrentDirectory();
            // Switching into the data folder lets AddFile use the bare file name, so the archive
            // entry carries no folder path and a relative ZipFileName is resolved against this
            // folder.
            System.IO.Directory.SetCurrentDirectory(AppDataDir);
            using (ZipFile zip = new ZipFile())
            {
                // A threshold of -1 turns off DotNetZip's parallel deflate, so entries are
                // compressed on a single thread.
                zip.ParallelDeflateThreshold = -1;
                // The password must be set before AddFile so that the added entry is encrypted
                // with it.
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                zip.AddFile(baseName + ".PDF");
                // With an empty name the archive is saved as the base name plus ".ZIP" in the data
                // folder, and the assignment inside the call hands that name back through the ref
                // parameter.
                if (ZipFileName == "")
                    zip.Save(ZipFileName = baseName + ".ZIP");
                else
                    zip.Save(ZipFileName);
            }
            // The PDF exists only as input to the archive, so it is deleted once the ZIP has been
            // saved.
            IO.File.Delete(baseName + ".PDF");

            if (nullFileName)
            {
                //作業Dir.に戻る
                System.IO.Directory.SetCurrentDirectory(curDir);
                // The default name was relative to the data folder, so it is made into a full path
                // before being returned to the caller.
                ZipFileName = AppDataDir + "\\" + ZipFileName;
            }
            return true;
        }

        /// <summary>
        /// 注文データ(OrderWindow のzip、/Print /ForOrder のPDF)を UploadURI に upName でアップロードし、
        /// deleteFile なら成否によらず消して、結果を知らせる
        /// </summary>
        /// <returns>true アップロード完了、false 失敗</returns>
        public bool UploadOrderFile(string fileName, string upName, bool deleteFile)
        {
            // Both network and URI errors are caught together and reported to the user as a single
            // upload failure.
            try
            {
                // WebClient is disposed at the end of the using block, after the single UploadFile
                // call.
                using (WebClient client = new WebClient())
                {
                    client.Credentials = new NetworkCredential(UploadUserName, UploadPasswd);
                    // upName is resolved relative to UploadURI with standard URI rules, so if
                    // UploadURI does not end in a slash its last path segment is replaced by
                    // upName rather than extended.
                    client.UploadFile(new Uri(new Uri(UploadURI), upName), fileName);
                }
            }
            catch (Exception ex)
            {
                // The exception text is appended on a new line so the user sees the cause of the
                // failure.
                MessageBox2.ShowOK("データのアップロードに失敗しました。" + Environment.NewLine + ex.Message, "注文", "確認(_O)", MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // The finally block runs on both the failure and the success path, so the local
                // file is removed before either message box is shown.
                if (deleteFile) IO.File.Delete(fileName);
            }
            // The success message is shown only when UploadFile returned without throwing.
            MessageBox2.ShowOK("データのアップロードが完了しました。" + Environment.NewLine +
                "届いたメールに記載のURLから、印刷のご注文手続きをお願いいたします。", "注文", "確認(_O)", MessageBoxImage.Information);
            return true;
        }

        /// <summary>
        /// リンク文字列のインデックス設定関数
        /// </summary>
        /// <param name="SortListTx">文字情報</param>
        /// <param name="text">文字列情報</param>
        /// <param name="index">文字情報index</param>
        /// <param name="TextIndex">Index番号</param>
        void SetTextLinkIndexForSort(List<ItemSortData> SortListTx, TextArea text, int index, ref int TextIndex)
        {
            // The starting entry takes the current number and the counter advances; a TextIndex of
            // 0 marks an entry as not yet numbered, so numbering must start above 0 or the start
            // entry could be matched again.
            SortListTx[index].TextIndex = TextIndex++;
            // Each pass searches for the one unnumbered frame whose Name equals the current
            // frame's LinkName. For a chain A→B→C with TextIndex starting at 5, A gets 5, B 6, C
            // 7, and TextIndex leaves at 8.
            for (; ; )
            {
                bool flg = true;
                for (int i = 0; i < SortListTx.Count; i++)
                {
                    // Frames already numbered are skipped, which also prevents a circular link
                    // from being followed forever.
                    if (SortListTx[i].TextIndex != 0)
                        continue;
                    TextArea t = SortListTx[i].data as TextArea;
                    //リンク先のテキストが見つかったかの判断
                    if (text.LinkName == t.Name)
                    {
                        SortListTx[i].TextIndex = TextIndex++;
                        text = t;
                        flg = false;
                        break;
                    }
                }
                //リンクの終了が確定した時
                if ((flg == true) || (text.LinkName == ""))
                    break;
            }
        }

        /// <summary>
        /// Item情報の表示Level＆Index順の並べ替え
        /// </summary>
        /// <param name="canvas">Canvasオブジェクト</param>
        ItemSortData[] SortItemData(Canvas canvas)
        {
            // Each wrapper keeps the child's position in the canvas and its ZIndex, the two keys
            // ItemCompare uses.
            List<ItemSortData> list = new List<ItemSortData>();
            //Itemオブジェクト情報をListにコピー
            for (int i = 0; i < canvas.Children.Count; i++)
            {
                ItemSortData item = new ItemSortData();
                item.data = canvas.Children[i] as FrameworkElement;
                item.OriginalIdx = i;
                // Panel.GetZIndex returns 0 for children that never had a ZIndex set, so they sort
                // together by their canvas position.
                item.LayerNum = Panel.GetZIndex(canvas.Children[i]);
                list.Add(item);
            }
            ItemSortData[] items = list.ToArray();
            // Array.Sort does not keep the order of equal elements, so ItemCompare falls back on
            // OriginalIdx to keep same-layer items in canvas order. For example, a ZIndex 0 child
            // at index 2 sorts before a ZIndex 1 child at index 0.
            Array.Sort(items, ItemCompare);
            // 表示Level＆Index順の並べ替え
            return items;
        }

        /// <summary>
        /// Item並び順比較関数
        /// </summary>
        /// <param name="a">ItemSortData</param>
        /// <param name="b">比較対象のItemSortData</param>
        public static int ItemCompare(ItemSortData a, ItemSortData b)
        {
            // A negative result puts a before b: lower layers come first, and within a layer lower
            // original indexes come first.
            if (a.LayerNum != b.LayerNum)
                return (a.LayerNum - b.LayerNum);
            else
                return (a.OriginalIdx - b.OriginalIdx);
        }

        /// <summary>
        /// 直線をPDFに出力する
        /// </summary>
        /// <param name="page">ページオブジェクト</param>
        /// <param name="shape">直線情報</param>
        void OutputLine(PDFPage page, MShape shape)
        {
            // The line keeps the shape's own end points, stroke type, thickness, arrowheads and
            // color unchanged.
            PDFLine line = new PDFLine(shape.X1, shape.Y1, shape.X2, shape.Y2,
                shape.SType,
                shape.StrokeThickness, shape.StartArrow, shape.EndArrow, shape.StrokeColor);
            page.append(line);
        }

        /// <summary>
        /// 四角をPDFに出力する
        /// </summary>
        /// <param name="page">ページオブジェクト</param>
        /// <param name="shape">四角の情報</param>
        void OutputBox(PDFPage page, MShape shape)
        {
            // The box stays null only when both Stroke and Fill are null, and that case returns
            // before the box is used.
            PDFBox box = null;
            int fillType = 0;
            Color fillColor = Colors.Transparent;
            // Three cases are handled: stroke only, stroke and fill, and fill only; a shape with
            // neither produces no output.
            if (shape.Stroke != null)
            {
                if (shape.Fill == null)
                    box = new PDFBox(Canvas.GetLeft(shape), Canvas.GetTop(shape), shape.Width, shape.Height,
                                shape.SType,
                                shape.StrokeThickness, shape.StrokeColor, 0, "", shape.RadiusX);
                else
                {
                    // The fill type is converted from the WPF brush, but the box is given the
                    // shape's FillColor string as its fill color.
                    GetWpfFillTypeToPdfFillInfo(shape, out fillType, out fillColor);
                    box = new PDFBox(Canvas.GetLeft(shape), Canvas.GetTop(shape), shape.Width, shape.Height,
                                shape.SType,
                                shape.StrokeThickness, shape.StrokeColor, fillType, shape.FillColor, shape.RadiusX);
                }
            }
            else
            {
                if (shape.Fill == null)
                    return; //Strok == null && Fill == null : 出力なし
                GetWpfFillTypeToPdfFillInfo(shape, out fillType, out fillColor);
                Debug.WriteLine("<outputBox> Fill=[" + shape.Fill + "], FillColor=[" + fillColor + "], Fill(Class)=[" + shape.Fill.GetType() + "]");
                // A stroke type of -1 is passed when the shape has no stroke, so only the fill is
                // drawn.
                box = new PDFBox(Canvas.GetLeft(shape), Canvas.GetTop(shape), shape.Width, shape.Height, -1,
                                shape.StrokeThickness, shape.StrokeColor, fillType, shape.FillColor, shape.RadiusX);
            }
            // Transparent is a percentage of transparency turned into opacity, so Transparent 30
            // gives 0.7; 0 leaves the library default.
            if (shape.Transparent != 0)
                box.SetOpacity((100 - shape.Transparent) / 100.0d);
            page.append(box);
        }

        /// <summary>
        /// 円をPDFに出力する
        /// </summary>
        /// <param name="page">ページオブジェクト</param>
        /// <param name="shape">円の情報</param>
        void OutputEllipse(PDFPage page, MShape shape)
        {
            int fillType = 0;
            Color fillColor = Colors.Transparent;
            double px, py;
            // The PDF ellipse is defined by its center and radii, so the bounding box is
            // converted: left 10 and width 40 give a center x of 30 and an x radius of 20.
            px = Canvas.GetLeft(shape) + (shape.Width) / 2;
            py = Canvas.GetTop(shape) + (shape.Height) / 2;
            // Canvas.GetLeft and GetTop return NaN for a shape without a position, and such a
            // shape is skipped.
            if (double.IsNaN(px) || double.IsNaN(py))
                return;
            PDFEllipse circle = null;
            if (shape.Stroke != null)
            {
                if (shape.Fill == null)
                    circle = new PDFEllipse(px, py, (shape.Width / 2), (shape.Height / 2),
                                    shape.SType, shape.StrokeThickness, shape.StrokeColor, 0, "");
                else
                {
                    // As in OutputBox, the fill type comes from the WPF brush while the fill color
                    // passed is the shape's FillColor string.
                    GetWpfFillTypeToPdfFillInfo(shape, out fillType, out fillColor);
                    circle = new PDFEllipse(px, py, (shape.Width / 2), (shape.Height / 2),
                                    shape.SType, shape.StrokeThickness, shape.StrokeColor, fillType, shape.FillColor);
                }
            }
            else
            {
                if (shape.Fill == null)
                    return; //Strok == null && Fill == null : 出力なし
                GetWpfFillTypeToPdfFillInfo(shape, out fillType, out fillColor);
                Debug.WriteLine("<outputEllipse> Fill=[" + shape.Fill + "], FillColor=[" + fillColor + "], Fill(Class)=[" + shape.Fill.GetType() + "]");
                // A stroke type of -1 marks a fill-only ellipse.
                circle = new PDFEllipse(px, py, (shape.Width / 2), (shape.Height / 2), -1, shape.StrokeThickness, shape.StrokeColor, fillType, shape.FillColor);
            }
            // Opacity follows the same percentage rule as boxes: Transparent 25 gives 0.75.
            if (shape.Transparent != 0)
                circle.SetOpacity((100 - shape.Transparent) / 100.0d);
            page.append(circle);
        }

        /// <summary>
        /// グリッド文字原稿用紙単体用
        /// </summary>
        /// <param name="text">TextAreaオブジェクト（通常、仕上り罫枠を出力するための物）</param>
        /// <param name="page">出力するPDFPageオブジェクト</param>
        /// <param name="textAdjX">文字オブジェクト毎に移動量（通常、指定なし＝0）</param>
        void OutputTextGrid(TextArea text, PDFPage page, double textAdjX)
        {
            // The row or column pitch is the cell size scaled by the line spacing percentage;
            // pitch 20 and spacing 150 give pitg 30.
            double dLineSpace = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, text.DefAttr);
            double dFontSize = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, text.DefAttr); //2013.03.26 ポイントサイズ取得
            // The cell size is the font size in points converted to screen units, so each square
            // holds one character.
            double pitch = pointToScreen(dFontSize); //2013.03.26 ポイントサイズで、ピッチ設定
            double tsume = 0;
            double pitg = pitch * dLineSpace / 100;
            // count and num both start at zero; num counts cells in the current row or column and
            // is reset at each wrap, while count keeps growing across rows.
            int count = 0;  //一行の文字数
            int lines = 0;  //行数
            int num = 0;   // テキスト枠の行毎の文字数
            
            double sx = Canvas.GetLeft(text) + textAdjX, sy = Canvas.GetTop(text);

            double x = sx, y = sy;

            double dlineWidth = 0.3d;  //15Pixel = 0.75pt = 0.3mm
            // Inner guide boxes are drawn at one sixth of the outer line width, 0.05 here.
            double dlineWidthInner = dlineWidth / 6;

            // Auto kerning, read only when present, is in thousandths of the pitch and widens the
            // advance: tsume 100 makes each step 1.1 pitches.
            if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, text.DefAttr) != null)
                tsume = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, text.DefAttr);
            PDFBox pbox = null;
            PDFLine pline = null;
            //横書きの場合の処理
            if (text.Dir == false)
            {
                // Each pass draws one cell and advances; the loop ends only through the break
                // taken when another row no longer fits in the frame's height.
                for ( ; ; )
                {
                    // num is incremented before the test, so every tenth cell of a row (10, 20, …)
                    // is drawn as a filled marker instead of an outlined square.
                    if ((++num % 10) != 0)
                    {   //文字サイズ分の枠線描画
                        pbox = new PDFBox(x, y, pitch, pitch,0, dlineWidth, strGridColor, 0, strGridColor, 0);
                        //一字分の枠線を十分割＋内枠の中心線
                        if (actSettings.UseDetailTextFrame && (dFontSize >= 19.0))
                        {
                            //pitchを10等分したものの半分がオフセット量になる
                            double dSplitLen        = pitch / 10;
                            // Nine nested guide boxes are drawn inside the cell, each inset by
                            // half a tenth of the pitch per step. With pitch 40 the first is inset
                            // 2 and 36 wide, the last inset 18 and 4 wide, so all stay centered.
                            double dSplitLenHalf    = dSplitLen / 2.0;
                            double dpos, dwid       = pitch - dSplitLen;
                            for (int j = 1; j < 10; j++)
                            {
                                // Each box is appended before the next is built, and the last
                                // inner box is appended by the shared append after the branch;
                                // strGridColors is indexed 1 to 9 here.
                                page.append(pbox);
                                dpos = dSplitLenHalf * j;
                                //半分の線幅をとって、四角の位置合わせを行っているが0.1mmしか線幅ないとほぼ消える
                                pbox = new PDFBox(x + dpos, y + dpos, dwid, dwid, 0, dlineWidthInner, strGridColors[j], 0, strGridColors[j], 0);
                                dwid -= dSplitLen;
                            }
                        }
                    }
                    else
                    {   //枠の中心線
                        // Stroke type -1 with fill type 1 draws a solid square with no outline.
                        pbox = new PDFBox(x, y, pitch, pitch, -1, 0, strGridColor, 1, strGridColor, 0);
                    }
                    page.append(pbox);
                    count++;
                    // The advance includes the kerning spacing, so the wrap test uses the real
                    // position of the next cell.
                    x += pitch + pitch * tsume / 1000;
                    //サイズが行からはみ出る場合途中で折り返し
                    if (x - sx + pitch > text.Width)
                    {
                        // On the first wrap the row's cell count is written as a label just right
                        // of the first row.
                        if (lines == 0)
                        {
                            string wText = String.Format("{0}文字", num);
                            OutputTextGridLabel(page, x + 2, y + (pitch - 5) / 2, wText, strGridColor);
                        }
                        if (lines == 0)
                            count = num;
                        lines++;            //行数加算
                        num = 0;
                        // Rows are stepped by pitg, not pitch, so the line spacing setting leaves
                        // gaps between rows.
                        y += pitg;  //垂直方向offset値加算
                        //最終行ではないのでペケ印の右線を出力
                        if (y - sy + pitg <= text.Height)
                        {
                            // The horizontal line runs from the left edge to the end of the row
                            // just finished and is drawn only if another row fits below it.
                            pline = new PDFLine(sx, y, x, y, 0, dlineWidth, 0, 0, strGridColor);
                            page.append(pline);
                        }
                        //次に出力出来なくなるか
                        if (y - sy + pitch > text.Height)
                        {
                            string wText = String.Format("{0}文字", count);
                            // The labels are placed relative to the last completed row, which is
                            // one pitg above the current y.
                            OutputTextGridLabel(page, x + 2, y - pitg + (pitch - 5) / 2, wText, strGridColor);
                            wText = String.Format("{0}行", lines);
                            OutputTextGridLabel(page, x - pitch, this.Height + 2, wText, strGridColor);
                                
                            break;
                        }
                        // x returns to the left edge only when the grid continues on another row.
                        x = sx;
                    }
                }
            }
            //縦書きの場合の処理
            else
            {
                // Vertical text starts in the rightmost column and moves left, so x begins one
                // pitch inside the frame's right edge.
                x = sx + text.Width - pitch;
                // px mirrors x and is what decides whether another column still fits on the left.
                double px = x;
                for ( ; ; )
                {
                    // The same tenth-cell marker rule applies down each column.
                    if ((++num % 10) != 0)
                    {   //文字サイズ分の枠線描画
                        pbox = new PDFBox(x, y, pitch, pitch, 0, dlineWidth, strGridColor, 0, strGridColor, 0);
                        if (actSettings.UseDetailTextFrame && (dFontSize >= 19.0))
                        {
                            //10等分したものの半分がオフセット量になる
                            double dSplitLen        = pitch / 10;
                            double dSplitLenHalf    = dSplitLen / 2.0;
                            double dpos, dwid       = pitch - dSplitLen;
                            // The nested guide boxes are built exactly as in the horizontal
                            // branch, using the column's current position.
                            for (int j = 1; j < 10; j++)
                            {
                                page.append(pbox);
                                dpos = dSplitLenHalf * j;
                                //半分の線幅をとって、四角の位置合わせを行っているが0.1mmしか線幅ないとほぼ消える
                                pbox = new PDFBox(x + dpos, y + dpos, dwid, dwid, 0, dlineWidthInner, strGridColors[j], 0, strGridColors[j], 0);
                                dwid -= dSplitLen;
                            }
                        }
                    }
                    else
                    {   //枠の中心線
                        pbox = new PDFBox(x, y, pitch, pitch, -1, 0, strGridColor, 1, strGridColor, 0);
                    }
                    page.append(pbox);
                    count++;
                    // Cells advance downward by the pitch plus the kerning spacing.
                    y += pitch + pitch * tsume / 1000;
                    //サイズが行からはみ出る場合途中で折り返し
                    if (y - sy + pitch > text.Height)
                    {
                        // The first column's cell count is labelled under that column, centered
                        // horizontally by the (pitch - 5) / 2 offset for the 5-point label.
                        if (lines == 0)
                        {
                            string wText = String.Format("{0}文字", num);
                            OutputTextGridLabel(page, x + (pitch - 5) / 2, y + 2, wText, strGridColor);
                            count = num;
                        }
                        lines++;            //行数加算
                        num = 0;
                        // Columns are stepped left by pitg so the line spacing leaves gaps between
                        // columns.
                        x -= pitg;  //水平方向offset値加算
                        px -= pitg;
                        //最終行ではないのでペケ印の上線を出力
                        if (px >= sx)
                        {
                            pline = new PDFLine(x, sy, x, y, 0, dlineWidth, 0, 0, strGridColor);
                            page.append(pline);
                            y = sy;
                        }
                        //次に出力出来なくなるか
                        else
                        {
                            // When no further column fits, the character and column counts are
                            // labelled and the loop ends.
                            string wText = String.Format("{0}文字", count);
                            OutputTextGridLabel(page, x + 2, y + pitg, wText, strGridColor);
                            wText = String.Format("{0}行", lines);
                            OutputTextGridLabel(page, x + 2, y - pitch, wText, strGridColor);
                                
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// グリッド文字原稿紙:ラベル文字列
        /// </summary>
        /// <param name="page">出力するPDFPageオブジェクト</param>
        /// <param name="xPos">描画開始座標：X</param>
        /// <param name="yPos">描画開始座標：Y</param>
        /// <param name="strText">表示する文字列</param>
        /// <param name="strColor">表示時の文字色(0,0,0,100)など</param>
        void OutputTextGridLabel(PDFPage page, double xPos, double yPos, string strText, string strColor)
        {
            List<PDFTextAttr> mstrFmt;
            List<PDFTextAttr> list;
            PDFText pt;
            double fntSize;
            //文字属性の設定
            mstrFmt = new List<PDFTextAttr>();
            // The label format is fixed: plain 5-point MS Gothic for both Japanese and Latin text,
            // with only the color supplied by the caller.
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Bold, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Italic, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Underline, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Outline, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontSize, fntSize = 5.0));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontName_J, "ＭＳ ゴシック"));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontName_E, "ＭＳ ゴシック"));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.RubySize, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Dir, true));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Color, strColor));
            // The PDFText is built from that format list, and an empty attribute list is prepared
            // for appended text.
            pt = new PDFText(mstrFmt);
            list = new List<PDFTextAttr>();
        }

        /// <summary>
        /// 捨てノンブルの追加処理
        /// </summary>
        /// <param name="page">使用PDFPageオブジェクト</param>
        /// <param name="PageIndex">ページIndex</param>
        /// <param name="pageData">ページ情報</param>
        /// <param name="pdf">PDFLibraryオブジェクト</param>
        void OutputWasteNumble(PDFPage page, int PageIndex, PageData pageData, PDFLibrary pdf)
        {
            List<PDFTextAttr> mstrFmt;
            List<PDFTextAttr> list;
            // The same 12-point value sets both the font size and the step between characters.
            double charSpace = 12;
            mstrFmt = new List<PDFTextAttr>();
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Bold, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Italic, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Underline, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Outline, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontSize, charSpace));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontName_J, "ＭＳ ゴシック"));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontName_E, "ＭＳ ゴシック"));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.RubySize, false));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Dir, true));
            mstrFmt.Add(new PDFTextAttr(PDFTextAttr.Attribute.Color, "0,0,0,100"));
            PDFText pt = new PDFText(mstrFmt);
            // An empty list is passed with each appended character, so every character uses the
            // base format.
            list = new List<PDFTextAttr>();
            //余白の値はmm値でもらうことにする。
            double x = mmToDot(pdf.@global.UseTombo ? (13) : (3)),
                       y = mmToDot(pdf.@global.UseTombo ? (13) : (3));

            FormattedText ft;
            string wText = GetDisplayPageLabel(PageIndex + 1);
            // FormattedText is used only to measure the label's width in screen units for
            // placement.
            ft = new FormattedText(wText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("ＭＳ ゴシック"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    pointToScreen(charSpace),  //2013.03.26 16.05.05
                    Brushes.Black);
            // The label is placed a quarter of the leftover page width in from the margin, and 8
            // mm above the bottom of the paper height.
            x = (mmToDot(PaperSizeX) - ft.Width) / 4 + x;
            y = mmToDot(PaperSizeY - 8);
            // Characters are placed one by one so each gets its own position; Latin characters
            // advance half the character size and all others the full size.
            for (int i = 0; i < wText.Length; i++)
            {
                pt.Append(wText[i].ToString(), x, y, list);
                if (typeSetting.IsLatin(wText[i]))
                    x += pointToScreen(charSpace) / 2;
                else
                    x += pointToScreen(charSpace);
            }
            // For a two-page spread a second label is placed on the right-hand page, offset by one
            // paper width, at the same height.
            if (pageData.SpreadTwoPage)
            {
                wText = GetDisplayPageLabel(PageIndex + 1);
                ft = new FormattedText(wText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(new FontFamily("ＭＳ ゴシック"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                        pointToScreen(charSpace),  //2013.03.26 16.05.05
                        Brushes.Black);
                // On the right-hand page the label is placed half the leftover width in from that
                // page's margin.
                x = (mmToDot(PaperSizeX) - ft.Width) / 2 + mmToDot(pdf.@global.UseTombo ? (13) : (3)) + mmToDot(PaperSizeX);
                for (int i = 0; i < wText.Length; i++)
                {
                    pt.Append(wText[i].ToString(), x, y, list);
                    if (typeSetting.IsLatin(wText[i]))
                        x += pointToScreen(charSpace) / 2;
                    else
                        x += pointToScreen(charSpace);
                }
            }
            // Both labels are gathered in a single PDFText and appended to the page once.
            page.append(pt);
        }

        /// <summary>
        /// データプロテクト文字列追加
        /// </summary>
        /// <param name="itemDatas">追加先のItem情報</param>
        /// <param name="IsLeft">true:左側に表示, false:右側に表示</param>
        void AddDataProtectionText(ref ItemSortData[] itemDatas, bool IsLeft)
        {
            // The array is copied into a list because arrays cannot grow; the new item is appended
            // after the sorted items.
            List<ItemSortData> listItems = itemDatas.ToList();
            TextArea dtp = new TextArea();
            //デフォルトの属性設定
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, false);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, false);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, false);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, false);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, "メイリオ");
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, "メイリオ");
            // The two sides get different color strings, and justification 1 for the left side and
            // 0 for the right.
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, IsLeft ? "0,0,0,0" : "0,0,0,40");
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_DIR, true);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, 7.0);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BASELINE, 0.0);          //ベースライン
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, 100);   //行送り
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, IsLeft ? 1 : 0); //0:Left, 1:right, 2:center
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, 0);        //上下ｾﾝﾀｰ"□"
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, 0.0);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, 0.0);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING, 0);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL, 0.0);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, 0.0);
            dtp.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
            // The frame is one 7-point character wide and 267 mm tall, so the text runs as one
            // vertical column.
            dtp.Width = pointToScreen(7.0);
            dtp.Height = mmToDot(267.0);
            dtp.myParent = this;                 //ﾒｲﾝﾌｫｰﾑｵﾌﾞｼﾞｪｸﾄ
            dtp.Focusable = false;
            dtp.focusReady = false;       //ﾌｫｰｶｽ準備完了フラグ(通常、座標登録するまで描画しない）
            dtp.keyInFinish = true;       //Model入力
            // The left copy ends at 7 mm from the page edge because its width is subtracted; the
            // right copy starts at 203 mm.
            if (IsLeft)
                Canvas.SetLeft(dtp, mmToDot(7.0) - pointToScreen(7.0));
            else
                Canvas.SetLeft(dtp, mmToDot(203.0));
            Canvas.SetTop(dtp, mmToDot(15.0));
            dtp.Text = "*DATA PROTECT［注文時、本表示は除去］　※64bit-OS-PCの場合、画像は注文時と同画質の300dpiですが、32bit-OS-PCの場合、画像は低画質の100dpiで表示されています（注文時は、高画質印刷）";
            // The text list is built from Text before layout, and ForPrint is set first so
            // DoLayoutVert lays the column out for printing.
            dtp.setTextList();
            dtp.ForPrint = true;
            dtp.DoLayoutVert(); //Layout実施
            // The wrapper gets no OriginalIdx or LayerNum, and because it is added after sorting
            // it comes last in the item order.
            ItemSortData its = new ItemSortData();
            its.data = dtp;
            listItems.Add(its);
            // The ref parameter is replaced with a new array that holds the original items plus
            // the added text.
            itemDatas = listItems.ToArray();
        }
    }
}

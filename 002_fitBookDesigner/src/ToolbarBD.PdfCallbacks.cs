/*
 * Builds PDF output pieces and handles several toolbar commands for the designer. The PDF part
 * works out underline start and end points from a TextArea's per-character lists (posList,
 * cursorPosList, widthList, LineIndexList and the flag lists, all indexed by character). It also
 * adds or replaces text attributes, reports write and image progress to pDialog while pumping
 * events with DoEvents, and loads image files into a PDFImage buffer. The rest leaves zoom-range
 * mode, opens help targets, posts an encoded message to a server, clears photo thumbnails, starts
 * the diagnostic zip build and switches the whole UI into template edit mode. Shared state
 * includes pDialog, the OutToPdfImageCount/OutToPdfImageTotal counters, drawMode/PrevDrawMode and
 * Is32BitOs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xml.Schema;
using C1.WPF;
using C1.WPF.Docking;
using Ionic.Zip;
using Microsoft.Win32;
using fit.PDFLib;
using WaterTrans.TypeLoader;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        #region 224 コールバック関数
        //PDF作成中の処理
        //不正フォント警告サイン
        private void CallbackGetErrorFontName(string errorFontName)
        {
            // Each call overwrites the stored name, so after a run only the last font name the PDF
            // library reported is kept.
            ErrorFontName = errorFontName;
        }
        #endregion

        #region 225 [PDF出力] アンダーラインの座標値を求める
        //アンダーラインの始点を求める
        private void PdfUnderlineSetStPos(ref int underLineSt, int index, ref Point underLinePos, TextArea text)
        {
            // underLineSt records the character index where the underlined run begins;
            // underLinePos starts as the glyph position and is then adjusted for the layout
            // direction below.
            underLineSt = index;
            underLinePos = text.posList[index];
            // changeLine is true when the character is the first one on its line: either index 0
            // (which short-circuits, so index-1 is never read) or its line index is greater than
            // the previous character's.
            bool changeLine = false;
            if (index == 0) changeLine = true;
            else if (text.LineIndexList[index] > text.LineIndexList[index - 1]) changeLine = true;
            //始点の座標位置補正
            if (text.Dir)       //縦組みのとき
            {
                // In vertical text a non-alphabet character starts the underline at its glyph X
                // but at the cursor Y; alphabet characters take the cursor position as is.
                if (!text.listAlphabet[index])
                {
                    underLinePos = new Point(text.posList[index].X, text.cursorPosList[index].Y);
                    if (changeLine && underLinePos.Y < text.cursorPosList[index].Y)
                        underLinePos = new Point(text.posList[index].X, text.cursorPosList[index].Y);
                    // When the previous character on the same line is alphabet text that is
                    // neither auto-rotated (AutoHtoV off) nor forced to 270 degrees, the start Y
                    // moves to just past it. It uses half its em size if it is a space, otherwise
                    // its width. Example: previous Y=100, width 12 gives Y=112; a space with em 10
                    // gives Y=105. TextList entries must be non-empty because [0] is read.
                    if (index > 0 && text.listAlphabet[index - 1] && !text.AutoHtoV && !text.listForceR270[index - 1]
                        && text.LineIndexList[index] == text.LineIndexList[index - 1])
                    {
                        double aOffset = text.TextList[index - 1][0] == ' ' ? text.listFontSizeEm[index - 1] / 2 : text.widthList[index - 1];
                        underLinePos = new Point(underLinePos.X, text.posList[index - 1].Y + aOffset);
                    }
                }
                else
                    underLinePos = text.cursorPosList[index];
            }
            else                //横組のとき(文字幅補正)
            {
                // Horizontal text starts at the cursor position; on the first character of a line
                // whose glyph X lies left of the cursor X, X stays at the cursor but Y is taken
                // from the glyph.
                underLinePos = text.cursorPosList[index];
                if (changeLine && text.posList[index].X < text.cursorPosList[index].X)
                    underLinePos = new Point(text.cursorPosList[index].X, text.posList[index].Y);
            }
        }
        //アンダーラインの終点を求める
        private void PdfUnderlineSetExPos(TextArea text, int index, ref Point underLinePosEx, Point underLinePos, bool VertHankaku, double maxFontSize)
        {
            // lastLineFlag is only set in vertical text when the next character is a carriage
            // return; it stops the column-wrap correction at the end of this method from
            // overriding the end point.
            bool lastLineFlag = false;
            if (!text.Dir)   //横組みのとき
            {
                // Horizontal: if the next character is a carriage return or sits on another line,
                // the end is the glyph's right edge minus the bracket shift, at the start Y.
                // Example: X=200, width 10, shift 3 gives 207. Otherwise the cursor position is
                // used.
                if ((index + 1 < text.TextList.Count && text.TextList[index + 1][0] == '\r'))
                    underLinePosEx = new Point(text.posList[index].X + text.widthList[index] - text.listBracketShiftEx[index], underLinePos.Y);
                else if (index + 1 < text.TextList.Count && !(text.LineIndexList[index] == text.LineIndexList[index + 1]))//折り返し折り返し位置のとき
                    underLinePosEx = new Point(text.posList[index].X + text.widthList[index] - text.listBracketShiftEx[index], underLinePos.Y); //文字幅補正のため，瞬間的に右側に出っ張る
                else
                    underLinePosEx = text.cursorPosList[index];
            }
            else            //縦組のとき
            {
                // Vertical end of paragraph or wrap point: X is kept from the start point. Y is
                // the glyph Y minus the bracket shift for non-alphabet characters, or the glyph Y
                // plus its width minus the shift for alphabet characters.
                if ((index + 1 < text.TextList.Count && text.TextList[index + 1][0] == '\r') ||
                   (index + 1 < text.TextList.Count && !(text.LineIndexList[index] == text.LineIndexList[index + 1]))) //折り返し折り返し位置のとき
                {
                    if (index + 1 < text.TextList.Count && text.TextList[index + 1][0] == '\r')
                        lastLineFlag = true;
                    if (!text.listAlphabet[index])
                        underLinePosEx = new Point(underLinePos.X, text.posList[index].Y - text.listBracketShiftEx[index]);
                    else
                        underLinePosEx = new Point(underLinePos.X, text.posList[index].Y + text.widthList[index] - text.listBracketShiftEx[index]);
                }
                else
                {
                    // Inside a vertical line these branches read index-1, so the character must
                    // not be the first. Half-width vertical text ends one maxFontSize left of the
                    // previous glyph at that glyph's far edge; auto-rotated alphabet ends one em
                    // below the glyph, and the remaining cases end at the cursor position.
                    if (VertHankaku)
                        underLinePosEx = new Point(text.posList[index - 1].X - maxFontSize, text.posList[index - 1].Y + text.widthList[index - 1]);
                    else if (text.listAlphabet[index] && text.AutoHtoV && !text.listForceR270[index])
                        underLinePosEx = new Point(text.posList[index - 1].X - maxFontSize, text.posList[index].Y + text.listFontSizeEm[index]);
                    else if (!text.listAlphabet[index] || text.listHorzInVert[index])
                        underLinePosEx = text.cursorPosList[index];
                    else
                        underLinePosEx = text.cursorPosList[index];
                }
            }
            // Final correction, also reading index-1. In horizontal text a previous X greater than
            // the current X means the current character began a new line, so the underline ends at
            // the previous glyph's right edge. Example: previous X=500, width 10, current X=20
            // gives end X=510.
            if (!text.Dir && text.posList[index - 1].X > text.posList[index].X)   //改行された時だけ
                underLinePosEx = new Point(text.posList[index - 1].X + text.widthList[index - 1], underLinePos.Y);
            else if (text.Dir && text.posList[index - 1].Y > text.posList[index].Y
                && !lastLineFlag)                   //改行された時だけ
            {
                if (!text.listAlphabet[index - 1])
                    underLinePosEx = new Point(underLinePos.X, text.posList[index - 1].Y - text.listBracketShiftEx[index - 1]);
                else
                    underLinePosEx = new Point(underLinePos.X, text.posList[index - 1].Y + text.widthList[index - 1] - text.listBracketShiftEx[index - 1]);
            }
        }
        #endregion

        #region 226 [PDF出力] テキスト属性
        //存在確認
        private void ReplaceOrAddPdfTextAttr(ref List<PDFTextAttr> Attrs, PDFTextAttr.Attribute type, object value)
        {
            // Works as an upsert: only the first attribute of the given type has its value
            // replaced; if none matches, a new attribute is appended, so the list gains at most
            // one entry per call.
            bool findFlag = false;
            for (int j = 0; j < Attrs.Count; j++)
            {
                if (Attrs[j].Attr == type)
                {
                    Attrs[j].Value = value;
                    findFlag = true;
                    break;
                }
            }
            if (!findFlag)
                Attrs.Add(new PDFTextAttr(type, value));
        }
        #endregion

        #region 227 [PDF出力] コールバック処理
        //ファイルの書込みFunction Execution "OnCallbackFileWriteEvent"
        private void pdf_CallbackFileWriteEvent(long writeEndByteCnt, long TotalByteCnt)
        {
            // The bar maximum is set only on the call that reports zero bytes written, so the
            // library must report the start of the write before later progress.
            if (writeEndByteCnt == 0)
                pDialog.ProgressWriteFile.Maximum = TotalByteCnt;
            
            pDialog.ProgressWriteFile.Value = writeEndByteCnt;
            // The percentage uses double division. Example: 512 of 2048 bytes shows "25.0%". With
            // a total of 0 the division gives NaN text rather than an exception.
            pDialog.TextWriteFile.Text = string.Format("{0}%", ((double)(writeEndByteCnt * 100.0 / TotalByteCnt)).ToString("F1"));
            // Pumping the dispatcher during the synchronous write lets the dialog repaint and its
            // stop button set ToBeStop.
            DoEvents();
        }
        //ファイル出力途中中止通知イベント
        private bool pdf_ToBeOutputIsStopEvent()
        {
            // The PDF library polls this; returning the dialog's ToBeStop flag lets the user abort
            // the output part way.
            return pDialog.ToBeStop;
        }
        //イメージの読み込みFunction
        private void pdf_CallbackImageReadEvent(int StartIs1)
        {
            // The bar shows the count plus one before the counter is incremented, so the first
            // image reads as 1 of the total. Example: the third image of 12 shows "25.0%".
            pDialog.ProgressImageRead.Value = OutToPdfImageCount + 1;
            pDialog.TextImageRead.Text = string.Format("{0}%", ((double)((OutToPdfImageCount + 1) * 100.0 / OutToPdfImageTotal)).ToString("F1"));
            DoEvents();
            OutToPdfImageCount++;
        }
        #endregion

        #region 228 [PDF出力] 画像ファイルの読み込み
        //画像ファイルの読み込み
        public bool GetImageFromFileForPDF(string strFileName, int Monochrome, int Rotation, PDFImage pdfImage)
        {
            // The extension test is case-insensitive because the name is upper-cased before
            // comparing with ".PNGX".
            BitmapImage RefBitmapImage = null;
            //イメージ読み込み
            if (strFileName.ToUpper().EndsWith(".PNGX"))
            {
                // On a 32-bit OS illustration files are skipped yet reported as success, leaving
                // pdfImage untouched.
                if (Is32BitOs) return true;
                RefBitmapImage = LoadIllustFileToBitmap(strFileName, true, null, true);
                // An illustration is recolored only when a colour string is set on the PDFImage;
                // an empty string leaves it as loaded.
                if (pdfImage.ChangeColor4Illust != "")
                    RefBitmapImage = ChangeColorForImage(RefBitmapImage, pdfImage.ChangeColor4Illust, Colors.Transparent);
            }
            else
            {
                RefBitmapImage = LoadImageFromFile(null, true, true, strFileName, Monochrome, Rotation);
                // On a 32-bit OS only the bitmap reference is stored and no byte buffer is filled;
                // this returns true even when loading gave null.
                if (Is32BitOs)        // Set only unit info (without buffer)
                {
                    pdfImage.source = RefBitmapImage;
                    return true;
                }
            }
            // Past this point a null bitmap means failure, and the caller gets false with no
            // buffer set.
            if (RefBitmapImage == null) return false;
            // Monochrome images are re-encoded as JPEG with default encoder settings, so the
            // buffer holds JPEG bytes rather than the file's original bytes.
            if (Monochrome != 0)
            {
                JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();
                jpegBitmapEncoder.Frames.Add(BitmapFrame.Create(RefBitmapImage));
                MemoryStream stream = new MemoryStream();
                jpegBitmapEncoder.Save(stream);
                stream.Seek(0, SeekOrigin.Begin);
                pdfImage.Buffer = new byte[stream.Length];
                stream.Read(pdfImage.Buffer, 0, (int)stream.Length);
            }
            else
            {
                // Otherwise the bytes are copied from the bitmap's StreamSource. This needs the
                // loader to have built the image from a MemoryStream; any other source makes the
                // cast fail. The stream is rewound first because loading may leave its position at
                // the end.
                MemoryStream memStream = (MemoryStream)RefBitmapImage.StreamSource;
                pdfImage.Buffer = new byte[memStream.Length];
                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                memStream.Read(pdfImage.Buffer, 0, (int)memStream.Length);
            }
            pdfImage.source = RefBitmapImage;
            // The pixel size of the decoded bitmap is recorded as the image's original size.
            pdfImage.OriginalW = RefBitmapImage.PixelWidth;
            pdfImage.OriginalH = RefBitmapImage.PixelHeight;
            return true;
        }
        #endregion

        #region 229 倍率設定
        //20180629 DrawRectRange BringIntoViewをrequestを無効化
        private void CanvasArea_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled stops WPF from scrolling the canvas to bring a child
            // element into view.
            e.Handled = true;
        }

        //20180626 selectModeに戻る処理
        private void CancelZoomRangeSelectMode()
        {
            // Only acts while in zoom-range mode, so calling it in any other mode does nothing.
            if (drawMode == DRAW_MODE.SET_ZOOM_RANGE)
            {
                // Hides the rubber-band rectangle of whichever of the three canvases is active;
                // any other canvas keeps its rectangle.
                if (CanvasAreaX == CanvasArea1)
                    RubberRect.Visibility = Visibility.Collapsed;
                else if (CanvasAreaX == CanvasArea2)
                    RubberRect2.Visibility = Visibility.Collapsed;
                else if (CanvasAreaX == CanvasArea1R)
                    RubberRect1R.Visibility = Visibility.Collapsed;
                // Restores the mode that was active before zooming; if that was also zoom-range,
                // it falls back to no drawing mode.
                drawMode = PrevDrawMode == DRAW_MODE.SET_ZOOM_RANGE ? DRAW_MODE.DRAW_NONE : PrevDrawMode;
                CanvasAreaX.Cursor = prevCursor;
                // Returning to no drawing mode re-enters selection and checks the select tool that
                // matches the current editing context.
                if (drawMode == DRAW_MODE.DRAW_NONE)
                {
                    ChangeViaSelectionMode(true);
                    if (TemplateEditMode)
                        Toolbar_SelMode2.IsChecked = true;
                    else if (UseCustomTemplate)
                        Toolbar_TE_SelMode.IsChecked = true;
                }
                // Unchecks the zoom toggle so its state matches the mode that was just left.
                if (ZoomButton2.IsChecked == true)
                    ZoomButton2.IsChecked = false;
            }
        }

        //倍率設定
        //20180626 selectModeに戻る→cancel処理に記入
        private void ZoomButton2_Click(object sender, RoutedEventArgs e)
        {
            // The toggle's new state decides the action: checked enters zoom-range selection,
            // unchecked leaves it.
            if (ZoomButton2.IsChecked == true)
                Menu_Zoom_Click(null, null);
            else
                CancelZoomRangeSelectMode();
        }
        //ヘルプ表示
        private void Menu_DataCreateRemark_Click(object sender, SourcedEventArgs e)
        {
            // Process.Start with a string opens the document or URI through the shell's default
            // handler.
            Process.Start(DataCreateRemark);
        }
        private void Menu_UploadHelp_Click(object sender, SourcedEventArgs e)
        {
            Process.Start(UploadHelpURI);
        }
        private void Menu_Contact_Click(object sender, SourcedEventArgs e)
        {
            Process.Start(MailSendURI);
        }
        #endregion

        #region 230 bookumaの起動回数とアクセスサーバーのレスポンスで起動時の警告
        //サーバ証明書の検証
        private static bool OnRemoteCertificateValidationCallback(object sender,
                            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                            System.Security.Cryptography.X509Certificates.X509Chain chain,
                            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server certificate only when certificate validation reported no policy
            // errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        //サーバにメール送信
        public static void SendMessageToServer(string str)
        {
            try
            {
                // This callback and the protocol setting below are process-wide
                // ServicePointManager settings, so they also apply to later HTTPS requests
                // anywhere in the process.
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(OnRemoteCertificateValidationCallback);
                WebClient webClient = new WebClient();
                Uri uri = new Uri(MessageURI);
                webClient.Credentials = new NetworkCredential("YOUR_USER_NAME", "YOUR_PASSWORD");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var postData = new System.Collections.Specialized.NameValueCollection();

                // The message is UTF-8 encoded, Base64 encoded, then URL-encoded and posted as
                // field "msg". Example: "A" becomes "QQ==", then "QQ%3d%3d".
                byte[] bytestr = Encoding.UTF8.GetBytes(str);
                var base64encodedstr = Convert.ToBase64String(bytestr);
                var utf8String = System.Web.HttpUtility.UrlEncode(base64encodedstr);

                postData.Add("msg", utf8String);
                // UploadValues sends the fields as a form POST and blocks until the reply arrives;
                // the reply bytes are decoded as UTF-8 into the static strNewVer.
                var result = webClient.UploadValues(uri, postData);
                webClient.Dispose();
                strNewVer = Encoding.UTF8.GetString(result);
            }
            catch (Exception e)
            {
                // ネットワークに接続されていない場合もあるので、何もしない
            }
        }
        #endregion

        #region 231 [印刷] 写真貼付削除
        public void ClearPhotoLB_Click(object sender, RoutedEventArgs e)
        {
            string msgStr = "取り込んだ画像の「サムネイル（縮小画像）」を全て削除します。" + Environment.NewLine
                            + "なお、サムネイルを削除しても、作業画面ページ内の「配置済み画像」が削除されることはなく、その後の「画像編集・印刷・注文」等に影響はありません。" + Environment.NewLine
                            + "「削除する」を押すと、取り込んだ画像を全削除し、削除画面を閉じます。";
            MessageBoxResult bResult = MessageBox2.ShowYesNo(msgStr, "画像削除の確認", "削除する(_Y)", "削除しない(_N)", MessageBoxImage.Question, false);
            // Nothing is removed unless the user picks the delete button.
            if (bResult != MessageBoxResult.Yes) return;
            // File.Delete does not throw when the file is absent, so clearing works even if no
            // list was ever saved.
            File.Delete(AppDataDir + "\\PhotoList.xml");
            // Clears the in-memory photo list, the name-to-info map and the thumbnail list box;
            // images already placed on pages are kept.
            PhotoFileList.Clear();
            dicPhotoName2Info.Clear();
            ImageListBox.Items.Clear();
        }
#endregion

        #region 232 ブックデータ診断用データ作成
        private void Menu_BookUp_Click(object sender, SourcedEventArgs e)
        {
            MessageBoxResult bResult;

            bResult = MessageBox2.ShowOKCancel("本機能は、bookumaの「印刷」（「注文」時の印刷用PDFデータ作成含む）にて障害が発生した際に利用します。" +
                                        "「データ作成」ボタンを押すと、ホンラボに送信可能な「障害原因究明用のブックデータ」zipファイルが作成できます。" +
                                        "ただし、本機能を使用する前に、必ずLanteRaホームページの「お問い合わせ」から、障害の詳細状況をお知らせください。" +
                                        "本機能使用が必要と判断した場合、利用方法詳細についてお知らせします。",
                                        "ブックデータ診断",
                                        "確認(_O)", "キャンセル(_C)", MessageBoxImage.Question, 800);
            // The zip is built only after the user confirms the explanation dialog.
            if (bResult != MessageBoxResult.OK) return;

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "ブックデータ・ファイル (.zip)|*.zip";
            sfd.Title = "ブックデータを保存するファイル名を指定してください";
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no choice.
            if (sfd.ShowDialog() != true) return;

            //サーバに上げるファイルのため、IDを取得しない
            OrderWindow orderWin = new OrderWindow();
            // An empty upload name together with the chosen path tells the order window to write
            // the zip locally; WaitAlertWin in ZIP_MAKE mode runs the build and blocks here until
            // it closes.
            orderWin.strUploadFileName = "";
            orderWin.strUploadZipFile = sfd.FileName;
            orderWin.myParent = this;
            WaitAlertWin waitAlert = new WaitAlertWin();
            waitAlert.toolbarBD = this;
            waitAlert.order = orderWin;
            waitAlert.TypeOfProcess = WaitAlertWin.ProcessType.ZIP_MAKE;
            waitAlert.ShowDialog();
            return;
        }
        #endregion

        #region 233 テンプレート編集
        //テンプレート編集モード起動
        public void TemplateEdit_Click(object sender, RoutedEventArgs e)
        {
            // Template editing is refused on a 32-bit OS and nothing is changed.
            if (Is32BitOs)
            {
                MessageBox2.ShowOK(
                    "32bit-OSパソコンでは、メモリ制約があるため本機能はご利用できません。64-bit-OSパソコンでお試し願います",
                    "テンプレ編集不可",
                    "確認(_O)",
                    MessageBoxImage.Exclamation);
                return;
            }
            // In the two-page spread view the handler switches to single-page view and stops, so
            // the user must pick the page and press the button again.
            if (PageView2.IsChecked == true)
            {
                PageView1.IsChecked = true;
                PageView1_Click(null, null);
                MessageBoxResult bResult = MessageBox2.ShowOK(
                    "テンプレ編集は「単ページ表示」で行う必要があるため、" + Environment.NewLine +
                    "「単ページビュー」へ自動変更を行いました。" + Environment.NewLine +
                    "編集予定のページが選択されているか事前確認してから、" + Environment.NewLine +
                    "再度「テンプレ編集」ボタンを押してください。" + Environment.NewLine + Environment.NewLine +
                    "※「見開きページビュー」から「単ページビュー」に切り替えると、" + Environment.NewLine +
                    "右綴じは「見開きの右ページ」、左綴じは「見開きの左ページ」が表示されます。",
                    "単ページビューへの切り替え",
                    "閉じる(_O)",
                    MessageBoxImage.Asterisk,
                    800);
                return;
            }
            // Starting through the shortcut skips the warning dialog entirely.
            if (!isShortcutPattern)
            {
                if (!NextNevertDispTempEditWarning)
                {
                    MessageBoxResult bResult;
                    // A local copy is passed by ref and written back only after the checkbox was
                    // ticked, so closing with it unticked keeps the warning enabled.
                    bool NextNevertDispTempEditWarning1 = NextNevertDispTempEditWarning;
                    bResult = MessageBox2.ShowOK(
                        "現在ページのテンプレート編集モードに移行します。よろしいですか？" + Environment.NewLine +
                        Environment.NewLine,
                            "テンプレート編集の注意事項",
                            "閉じる(_O)",
                            MessageBoxImage.Question,
                            true,
                            ref NextNevertDispTempEditWarning1,
                            false,
                            "「よくあるデータ作成ミス」を確認済み",
                            800,
                            true,
                            "https://www.lantera.example/howto/howto-202/",
                            "よくあるデータ作成ミス" + Environment.NewLine,
                            "https://www.lantera.example/howto_cat/howto_01/",
                            "テンプレート編集の基本操作" + Environment.NewLine);
                    if (bResult != MessageBoxResult.OK)
                        return;
                    // With the checkbox unticked, the user is told to read the page and tick it,
                    // and edit mode is not entered; once ticked, later calls skip the dialog.
                    if (NextNevertDispTempEditWarning1 == false)
                    {
                        MessageBox2.ShowOK("前画面の「よくあるデータ作成ミス」をブラウザで開き、" + Environment.NewLine +
                          "内容を確認して、チェックボックスにチェックをつけてから、" + Environment.NewLine +
                          "「閉じる」ボタンを押してください。",
                            "「よくあるデータ作成ミス」の確認",
                            "閉じる(_O)",
                            MessageBoxImage.Exclamation,
                            800);
                        return;
                    }
                    NextNevertDispTempEditWarning = NextNevertDispTempEditWarning1;
                }
            }
            UseCustomTemplate = true;
            // Collects one thumbnail per page by walking panel grid, row stack, page stack, inner
            // grid, image. A spread page adds a null slot and skips a page index, so list
            // positions match page indexes. Example: single, spread, single gives [img0, img1,
            // null, img3].
            ListPageThumbForBookSave = new List<Image>();
            // ページパネルを加える
            int pageIndex = 0;
            for (int i = 0; i < PagePanel.Children.Count; i++)
            {
                Grid g = (Grid)PagePanel.Children[i];
                StackPanel thumbRow = (StackPanel)g.Children[0];
                for (int j = 0; j < thumbRow.Children.Count; j++)
                {
                    StackPanel pageStack = (StackPanel)thumbRow.Children[j];
                    ListPageThumbForBookSave.Add((Image)((Grid)pageStack.Children[0]).Children[0]);
                    if (PageDatas.GetPageData(pageIndex).SpreadTwoPage)              //2ページ分のとき 
                    {
                        ListPageThumbForBookSave.Add(null);
                        pageIndex++;
                    }
                    pageIndex++;
                }
            }

            // The shared line-type and arrow combobox references are repointed to the template
            // edit versions so later style code works on the edit toolbar.
            CImageLineTypeCombo = TE_LineTypeCombo;     //テンプレートの線種コンボボックスにリンク(MainWindow.xaml.csで関数定義)
            CImageLineTypeCombo.IsEnabled = true;
            resetSelectedItem();
            ToolbarTab_BookEdit.Visibility = Visibility.Collapsed;

            //画像、テキスト、直線、四角、円の処理を消して、TE用にスイッチ
            Toolbar_ImageArea.Visibility = Toolbar_IllustArea.Visibility = Toolbar_TextArea.Visibility
            = Toolbar_AddLine2.Visibility = Toolbar_AddBox2.Visibility = Toolbar_AddCircle2.Visibility
            = Toolbar_SelMode2.Visibility = System.Windows.Visibility.Collapsed;

            CArrowStartCombo = TE_ArrowStartCombo;
            CArrowEndCombo = TE_ArrowEndCombo;

            NewBook.Visibility = Menu_BookOpen.Visibility = Menu_Print.Visibility = Menu_Order.Visibility = Visibility.Collapsed;
            Toolbar_TE_SelMode.Visibility = Toolbar_TE_TextArea.Visibility = Toolbar_TE_ImageArea.Visibility
                = Toolbar_TE_Line.Visibility = Toolbar_TE_BoxFill.Visibility = Toolbar_TE_BoxStroke.Visibility
                = Toolbar_TE_CircleFill.Visibility = Toolbar_TE_CircleStroke.Visibility = Visibility.Visible;

            MarginSetSepa.Visibility = Menu_ParaSet2.Visibility = Visibility.Visible;

            Menu_NewGuide2.Visibility = Visibility.Visible;

            TextDirStrip.Margin = new Thickness(0, -50, 0, 0);
            SetGridUnit.Visibility = Visibility.Visible;

            // The page strip height is saved before it is collapsed. Row 0 becomes a 10-star row
            // and row 1 is removed, which needs GridCanvas to have at least two rows.
            saveScrollViewPageH = ScrollViewPage.Height;
            ScrollViewPage.Visibility = Visibility.Collapsed;
            ScrollViewPage.Height = 0;
            DocToPageSplitter.Visibility = Visibility.Collapsed;
            RowDefinition gridRow1 = new RowDefinition();
            gridRow1.Height = new GridLength(10, GridUnitType.Star);
            GridCanvas.RowDefinitions[0] = gridRow1;
            GridCanvas.RowDefinitions.RemoveAt(1);
            docs.Visibility = Visibility.Collapsed;
            TabTemplateForTemplateEdit.IsSelected = true;
            ToolbarTab_Attribute.Visibility = Visibility.Collapsed;
            ToolbarTab_BookEdit.Visibility = Visibility.Collapsed;
            PageView2.Visibility = Visibility.Collapsed;
            docs2.CanUserDock = true;
            docs2.DockMode = DockMode.Docked;
            int ySystemParameters = (int)SystemParameters.WorkArea.Height;
            int xSystemParameters = (int)SystemParameters.WorkArea.Width;
            // The previous dock widths are saved, then the right dock fills the work area and the
            // left dock is reduced to zero width.
            saveLeftDocWidth = docs.DockWidth;
            saveRightDocWidth = docs2.DockWidth;
            docs2.DockWidth = xSystemParameters;
            docs2.DockHeight = ySystemParameters;
            docs.DockWidth = 0;

            ToolbarGroup_StrokeStyleT.Visibility = Visibility.Collapsed;
            ToolbarGroup_TE_justify.Visibility = Visibility.Collapsed;
            LeftShiftPage.Visibility = RightShiftPage.Visibility = Visibility.Collapsed;
            AddOrRemoveItemMouseEvent(false);
            BookEditBtn.Visibility = Visibility.Visible;
            TempEditBtn.Visibility = Visibility.Collapsed;
            ToggleThumbnailBtn.Visibility = Visibility.Collapsed;
            Menu_Temp_GG2.Visibility = Visibility.Visible;
            ToolbarGroup_PresetDetail.Visibility = TextJustifyHorz.Visibility = ToolbarGroup_TextStyle4.Visibility 
                = ToolbarGroup_TextStyle6.Visibility = FontColorPanel.Visibility = FontDecorationPanel.Visibility
                = TextJustifyVert.Visibility = ToolbarGroup_TextStyle2.Visibility
                = TextBaselinePanel.Visibility = TextJustifyVert.Visibility = AutoTextZoom.Visibility = Visibility.Collapsed;
            TextGridDispAll.Visibility = Visibility.Visible;

            // User guide shapes, identified by their name prefixes, are made visible for editing.
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                if (CanvasAreaX.Children[i].GetType() == typeof(MShape) && (((MShape)CanvasAreaX.Children[i]).Name.StartsWith(GUIDE_LINE_USR_PREFIX)
                        || ((MShape)CanvasAreaX.Children[i]).Name.StartsWith(PGUIDE_LINE_USR_PREFIX)))
                    (CanvasAreaX.Children[i]).Visibility = Visibility.Visible;

            // Margins stored in millimetres are converted to dots before the margin rectangle is
            // drawn.
            double marginTopPx = mmToDot(MarginTop);
            double marginCenter = mmToDot(MarginCenter);
            double marginOuter = mmToDot(MarginOuter);
            double marginBottomPx = mmToDot(MarginBottom);
            SetMarginRect(marginTopPx, marginOuter, marginCenter, marginBottomPx);

            // 2018/07/23 ガイドスナップ
            DispAttentionAreaSv = DispAttentionArea;     //ガイド表示状態をSave
            AttentionDispCHK.IsChecked = true;
            AttentionDispCHK_Click(null, null);

            // Uses the template-edit snap distance, turns the ruler on and enables snapping to
            // guides and the grid.
            GuideSnapDist = GuideSnapDist2;
            RulerOn_Click(null, null);
            DoGuideToSnap = true;
            SetGridUnit.IsChecked = true;

            // The handler is called directly because setting IsChecked in code does not raise
            // Click.
            Toolbar_TE_SelMode.IsChecked = true;
            Toolbar_TE_SelectMode_Click(Toolbar_TE_SelMode, null);

            // Posts the current page's template name to the server synchronously on the UI thread;
            // any network failure is ignored inside that method.
            SendMessageToServer(String.Format("MSG: テンプレ編集 [File={0}]が選択されました\n", PageDatas.GetPageData(CurrentPageIdx).TemplateName));

            // A 300 ms dispatcher timer starts ticking TempEditViewChangeTimer_Tick while edit
            // mode runs.
            dispatcherTimerTET = new DispatcherTimer(DispatcherPriority.Normal);
            dispatcherTimerTET.Interval = new TimeSpan(0, 0, 0, 0, 300);
            dispatcherTimerTET.Tick += new EventHandler(TempEditViewChangeTimer_Tick);
            dispatcherTimerTET.Start();
            // The locked-object list is emptied before edit mode is flagged on.
            dicLockedObjectList.Clear();
            isEditMode = true;
            // The shortcut hint is shown only when edit mode was started by the button, not by the
            // shortcut.
            if (!isShortcutPattern)
            {
                displayToolTipWithLink(null, "Ctrl+Eでショートカットが可能です。",
                              null, "案内",
                              ToolbarBD.WindowPane.ToolbarPane);
            }
            SetupFontComboForTemplateEdit();
            ToolbarTab_TextAttribute.Visibility = Visibility.Collapsed;
            DockForTemplateEdit.DockMode = DockMode.Docked;
            docs.DockMode = DockMode.Hidden;
        }

        /// <summary>
        /// The edit-mode font combos are filled only once, with cloned items because a WPF element
        /// can have only one parent. The main combo's selection is copied only on that first fill.
        /// </summary>
        private void SetupFontComboForTemplateEdit()
        {
            if (FontName_TemplateEdit.Items.Count == 0)
            {
                foreach (object item in FontName.Items)
                {
                    FontName_TemplateEdit.Items.Add(CloneComboBoxItem(item));
                }
                FontName_TemplateEdit.SelectedIndex = FontName.SelectedIndex;
            }
            if (FontNameE_TemplateEdit.Items.Count == 0)
            {
                foreach (object item in FontNameE.Items)
                {
                    FontNameE_TemplateEdit.Items.Add(CloneComboBoxItem(item));
                }
                FontNameE_TemplateEdit.SelectedIndex = FontNameE.SelectedIndex;
            }
        }
        #endregion
    }
}

/*
 * Drives the editor's startup once the canvas area has loaded, together with the timed follow-up
 * work. CanvasArea_Loaded sizes the main window and picks a start path from App flags: template
 * editing, opening a given book, PDF margin preview, batch typesetting, or the template wizard.
 * Follow-up steps are deferred to one-second DispatcherTimers, and the one-shot tick handlers stop
 * and null their own timer field so their work runs once. Batch typesetting reads a command text
 * file and fills position-ordered text and image items page by page. Text that overflows spills
 * onto the same-numbered item of following pages, after which the book is saved and the editor's
 * processes are ended. ToBeCloseWizard restores the editing layout and starts the save-warning
 * timer and the image-button reminder timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Shell;
using System.Windows.Interop;
using System.Security.Cryptography;
using C1.WPF;
using System.Web;
using Ionic.Zip;
using WaterTrans.TypeLoader;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Runs once the canvas area is loaded, and anything that must wait for this handler to
        /// return is put in a timer tick. IsCanvasAreaLoaded is set true only at the end, or
        /// earlier on the direct-open path. Any exception is reported to the server with the
        /// bitness flag and then shown to the user.
        /// </summary>
        private void CanvasArea_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                FontPosInfoInitialize();

                // メインウィンドウのサイズをスクリーンサイズに合わせる
                Application.Current.MainWindow.SizeToContent = SizeToContent.Manual;

                // In template edit mode the window fills the work area with a 5-pixel border on
                // every side. Page margins start at DEFAULT_MARGIN, converted from millimetres to
                // dots, and the base-settings dialog opens one second later through
                // TemplateNew_Tick.
                if (App.TemplateEditMode)
                {
                    // テンプレート編集モードのため、EPS取込メニューを非表示にする)
                    if (UseEPS == false) Menu_ImportEPS.Visibility = System.Windows.Visibility.Hidden;

                    // メインウィンドウ位置とサイズを調整する
                    int dispXMax = (int)System.Windows.SystemParameters.WorkArea.Height;
                    // dispXMax holds the work-area height and dispYMax holds its width. For
                    // example, a 1920x1040 work area gives a 1910x1030 window placed 5 pixels in
                    // from its top-left corner.
                    int dispYMax = (int)System.Windows.SystemParameters.WorkArea.Width;

                    Application.Current.MainWindow.Width = dispYMax - 10;
                    Application.Current.MainWindow.Height = dispXMax - 10;
                    Application.Current.MainWindow.Top = SystemParameters.WorkArea.Top + 5;
                    Application.Current.MainWindow.Left = SystemParameters.WorkArea.Left + 5;

                    double DefaultMargin = mmToDot(DEFAULT_MARGIN);
                    SetMarginRect(DefaultMargin, DefaultMargin, DefaultMargin, DefaultMargin);

                    // 16:00 DispatcherTimer をセットする
                    dispatcherTimerC = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                    dispatcherTimerC.Interval = new TimeSpan(0, 0, 1);
                    dispatcherTimerC.Tick += new EventHandler(TemplateNew_Tick);
                    dispatcherTimerC.Start();

                    // Work areas wider than 1600 pixels get the wider ribbon image, and
                    // ToBeCloseWizard applies the same rule.
                    if (dispYMax > 1600) RibonImage.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/textpage_RIBON_filebar_designB.png", UriKind.RelativeOrAbsolute));
                }

                // The splash screen is closed here in both modes, before any dialog or wizard can
                // appear.
                App app = Application.Current as App;
                app.Splash.Close(TimeSpan.MinValue);

                // Outside template edit mode the first matching start path wins, in this order: a
                // given book file (unless batch typesetting is on), PDF margin preview, batch
                // typesetting, and otherwise the template wizard.
                if (App.TemplateEditMode == false)
                {
                    // カスタムテンプレートモードか？
                    UseCustomTemplate = app.UseCustomTemplate;

                    // 4-10 テンプレート区分ならテキスト数表示ボタンを表示する
                    if (UseCustomTemplate) DispTextNum.Visibility = Visibility.Visible;

                    // 3-45 EPS取込がOKの場合 2015.4.2
                    if (UseEPS)
                    {
                        Menu_ImportEPS2.Visibility = Visibility.Visible;
                        Sepa_ImportEPS2.Visibility = Visibility.Visible;
                    }

                    // 横組み・縦組みサムネールのエリアは隠しておく
                    CanvasAreaH.Visibility = Visibility.Hidden;
                    CanvasAreaV.Visibility = Visibility.Hidden;
                    RulerOff.IsChecked = true;     // 定規は隠して始まるので「定規非表示」を選んでおく

                    // 3-0 2015.3.5 論理サイズ・切り抜きサイズ・印刷サイズ廃止予定
                    TemplatePaperAttrPanel.Visibility = Visibility.Hidden;

                    // アイテム属性エリアの色指定制御用ハンドラ追加
                    FontColor.popup.Opened += FontColorPopup_Opened;
                    ImageLineColor.popup.Opened += ImageLineColorPopup_Opened;
                    FrameFillColor.popup.Opened += FrameFillColorPopup_Opened;
                    BookItemColor.popup.Opened += BookItemColorPopup_Opened;

                    // A non-empty BookFileName without batch typesetting opens that book directly
                    // and skips the wizard. In all three load paths NewBookInitialize runs before
                    // the read and ClearTouchFlag runs right after it.
                    if (App.BookFileName != "" && !app.AutoTypesetting)
                    {
                        // ドキュメントの起動ファイルが指定され、自動組版処理で無い場合
                        // テンプレートウィザードをスキップする - ファイル指定されているので
                        IsCanvasAreaLoaded = true;
                        NewBookInitialize();
                        // When CheckImageLink returns true for the book, every process found under
                        // the editor's process name is ended. The debug-host name is tried when no
                        // process is found under the normal name.
                        if (CheckImageLink(App.BookFileName))
                        {
                            Process[] ps = Process.GetProcessesByName("BookEditor");
                            if (ps == null || ps.Length == 0) ps = Process.GetProcessesByName("BookEditor.vshost"); // for debug
                            foreach (Process p in ps) p.Kill();
                        }
                        BookData bookData = fileMgr.ReadBookData(App.BookFileName, true);
                        PageDatas.ClearTouchFlag();
                        SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.OPEN, App.BookFileName);
                        strBookFileName = App.BookFileName;
                        ToBeCloseWizard();
                        UpdateTemplateCategoryCB(false);
                        // A normal start shows DispOrderWarning. A restart in 32-bit mode instead
                        // returns to page App.CurPageIdxFor32 through a modal WaitAlertWin page
                        // change. ChangeToPageIndex and ChangePageGrid are set first, the same
                        // pair that ChangePageAndGetTextList4AutoTypesetting sets before
                        // ChangePageExecute.
                        if (App.ReStartFor32 == false)
                        {
                            DispOrderWarning();
                        }
                        else
                        {
                            ChangeToPageIndex = App.CurPageIdxFor32;
                            ChangePageGrid = PageDatas.GetThumbnailGrid(App.CurPageIdxFor32);
                            WaitAlertWin awin = new WaitAlertWin();
                            awin.TypeOfProcess = WaitAlertWin.ProcessType.CHANGE_PAGE;
                            awin.toolbarBD = this;
                            awin.ShowDialog();
                        }
                    }
                    else if (App.PdfMarginCreateMode)
                    {
                        // 3-44 PDF止め位置確認用プレビュー台紙作成モードの場合
                        NewBookInitialize();
                        // PDF margin preview always loads the fixed PdfMargin_Default.xbml under
                        // AppDataDir, while the canvas title and strBookFileName still come from
                        // App.BookFileName. PdfMarginMakeTimer_Tick continues the work one second
                        // later.
                        fileMgr.ReadBookData(AppDataDir + @"\BookData\PdfMargin_Default.xbml", true);
                        PageDatas.ClearTouchFlag();
                        SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.OPEN, App.BookFileName);
                        strBookFileName = App.BookFileName;
                        ToBeCloseWizard();

                        // 16:00 DispatcherTimer をセットする
                        dispatcherTimerPM = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                        dispatcherTimerPM.Interval = new TimeSpan(0, 0, 1);
                        dispatcherTimerPM.Tick += new EventHandler(PdfMarginMakeTimer_Tick);
                        dispatcherTimerPM.Start();
                    }
                    else if (app.AutoTypesetting)  // 3-47 2015.2.26 BookEditor -auto C:\work\test.xbml C:\work\test.txt
                    {
                        // Batch typesetting loads the target book now and leaves text placement to
                        // AutoTypesettingTimer_Tick, which saves the book and ends the processes
                        // when it is done.
                        NewBookInitialize();
                        fileMgr.ReadBookData(App.BookFileName, true);
                        PageDatas.ClearTouchFlag();
                        SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.OPEN, App.BookFileName);
                        strBookFileName = App.BookFileName;
                        ToBeCloseWizard();

                        // 16:00 DispatcherTimer をセットする
                        dispatcherTimerAT = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                        dispatcherTimerAT.Interval = new TimeSpan(0, 0, 1);
                        dispatcherTimerAT.Tick += new EventHandler(AutoTypesettingTimer_Tick);
                        dispatcherTimerAT.Start();
                    }
                    else
                    {
                        // テンプレートウィザードを起動する（タイマーから一度だけ WizardKickTimer_Tick）
                        dispatcherTimerC = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                        dispatcherTimerC.Interval = new TimeSpan(0, 0, 1);
                        dispatcherTimerC.Tick += new EventHandler(WizardKickTimer_Tick);
                        dispatcherTimerC.Start();
                    }
                }

                // 18:00 2019.4.21 サーバに利用者情報を通達する
                StringBuilder strUser = new StringBuilder();
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. The 32-bit case also
                // sets Is32BitOs, which the catch block reports.
                if (System.IntPtr.Size == 4)
                {
                    strUser.Append("OS = 32-bit\n");
                    Is32BitOs = true;
                }
                else strUser.Append("OS = 64-bit\n");

                OperatingSystem os = System.Environment.OSVersion;
                bool IsWin7 = false;
                // Windows version 6.1 is reported as Win7, and every other version, older ones
                // included, as Win8 or later.
                if (os.Version.Major == 6 && os.Version.Minor == 1) IsWin7 = true;
                strUser.Append("Windows-OS = ");
                strUser.Append(IsWin7 ? "Win7" : "Win8 or Later");

                // The assembly version is both sent in the first message and compared against
                // strNewVer below.
                Assembly myAssembly = Assembly.GetExecutingAssembly();
                Version myVersion = myAssembly.GetName().Version;
                strUser.Append(string.Format("\n... Bookuma editor version={0}", myVersion));
                SendMessageToServer("起動しました。\n" + strUser.ToString() + "\n");

                // The second message carries this process's working set and virtual memory size,
                // both in bytes; strUser is cleared and reused for it.
                Process h = Process.GetCurrentProcess();
                strUser.Clear();
                strUser.Append(string.Format("物理メモリ使用量: {0}\n", h.WorkingSet64));
                strUser.Append(string.Format("仮想メモリ使用量: {0}\n", h.VirtualMemorySize64));
                SendMessageToServer(strUser.ToString());

                // サーバの応答（strNewVer）が今のバージョンと違えば、新しいバージョンを通知する
                if (strNewVer != "" && strNewVer != myVersion.ToString())
                {
                    dispatcherTimerNV = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                    dispatcherTimerNV.Interval = new TimeSpan(0, 0, 1);
                    dispatcherTimerNV.Tick += new EventHandler(NewVerIsExistTimer_Tick);
                    dispatcherTimerNV.Start();
                }
                
                IsCanvasAreaLoaded = true; // 以後のイベント処理を実装
            }
            catch (Exception ex)
            {
                // The catch block reports Is32BitOs as it stood when the failure happened, then
                // shows the exception through DispExceptionMessage.
                SendMessageToServer(string.Format("Error: Is32BitOs[{0}]\n", Is32BitOs));
                DispExceptionMessage(ex, null, "CanvasArea_Loaded", "", true);
            }
        }

        /// <summary>
        /// The field is cleared before the message box opens, so a second queued tick fails the
        /// null check and does not show the notice again.
        /// </summary>
        private void NewVerIsExistTimer_Tick(object sender, EventArgs e)
        {
            if (dispatcherTimerNV != null)
            {
                dispatcherTimerNV.Stop();
                dispatcherTimerNV = null;
                MessageBox2.ShowOK(string.Format("新しいバージョン({0})がサーバにあります。", strNewVer), "最新バージョン通知", "確認(_O)", MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Switches the canvas to PageIndex and returns its text and paragraph items sorted top to
        /// bottom, then left to right. Through listImages it also returns the page's image items in
        /// the same order. ChangeToPageIndex and ChangePageGrid must be set before
        /// ChangePageExecute runs. The typesetting file's '#N' and '*N=' lines count these list
        /// positions from one.
        /// </summary>
        List<TextArea> ChangePageAndGetTextList4AutoTypesetting(int PageIndex, out List<ImageRect> listImages)
        {
            ChangeToPageIndex = PageIndex;
            ChangePageGrid = PageDatas.GetThumbnailGrid(ChangeToPageIndex);
            ChangePageExecute();

            List<TextArea> listText = new List<TextArea>();
            listImages = new List<ImageRect>();
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
            {
                // Only TextAreas named with TEXT_NAME_PREFIX or PARAGRAPH_NAME count as blocks,
                // and only ImageRects of type Image count as images. Items of other kinds are left
                // out of both numberings.
                if (CanvasAreaX.Children[i].GetType() == typeof(TextArea) && (((TextArea)CanvasAreaX.Children[i]).Name.StartsWith(TEXT_NAME_PREFIX) || ((TextArea)CanvasAreaX.Children[i]).Name.StartsWith(PARAGRAPH_NAME)))
                    listText.Add((TextArea)CanvasAreaX.Children[i]);
                else if (CanvasAreaX.Children[i].GetType() == typeof(ImageRect) && ((ImageRect)CanvasAreaX.Children[i]).ImageType == ImageRect.ImageTypes.Image)
                    listImages.Add((ImageRect)CanvasAreaX.Children[i]);
            }
            if (listText.Count > 1)
            {
                // Sorting goes through an array because TextAreaCompareXY is a Comparison
                // delegate. Lists of zero or one item are returned in the order they were
                // collected.
                TextArea[] listArray = listText.ToArray();
                Array.Sort(listArray, TextAreaCompareXY);
                listText = listArray.OfType<TextArea>().ToList();
            }
            if (listImages != null && listImages.Count > 1)
            {
                ImageRect[] listArray = listImages.ToArray();
                Array.Sort(listArray, ImageRectCompareXY);
                listImages = listArray.OfType<ImageRect>().ToList();
            }
            return listText;
        }

        /// <summary>
        /// アプリの起動引数で指定された自動組版タイマーです。ファイルに記録された順に組版処理を行います。
        /// </summary>
        private void AutoTypesettingTimer_Tick(object sender, EventArgs e)
        {
            // Runs once, because the timer is stopped and nulled before any work. The command file
            // App.TextFileName is read whole, one entry per line, and the entries are then
            // processed in order.
            if (dispatcherTimerAT != null)
            {
                dispatcherTimerAT.Stop(); dispatcherTimerAT = null;

                App app = Application.Current as App;
                List<string> listStr = new List<string>();

                // テキストファイルを読み込む
                using (StreamReader reader = new StreamReader(App.TextFileName))
                {
                    while (reader.EndOfStream == false) listStr.Add(reader.ReadLine());
                }

                // テキストを挿入するブロックを決定して、改行毎に改行コードを挿入して入れていく
                // 見出し記述に当たったら、見出しテキスト属性のストラクチャに記録しながら入れていく
                // ブロックに入りきらなくなったら、入りきった部分までをブロックに入れて、次のブロックに分割して入るか調べ続ける
                // 全部オーバーフローしたら次組版対象ブロックを追加する

                List<TextArea> listText = null;
                List<ImageRect> listImages = null;
                int TextBlockIdx = 0;
                int BlockPageIdx = 0;   // 最後の "Np" 行で選んだページ
                // localFrameIndex counts the text lines added since the last '#N', so a '\r'
                // separator goes before every line except the first.
                int localFrameIndex = 0;
                StringBuilder strWork = new StringBuilder();
                // Holds heading positions in strWork; it is created on the first heading of a
                // block and reset by each '#N'.
                Dictionary<int, HeadingTextAttr> dicNumToHeading = null;
                // Lines longer than one character are checked in this order. A line ending in 'p'
                // switches page, so '3p' selects page index 2. '#N' selects the Nth sorted text
                // block with an empty buffer, so '#2' gives index 1. '*N=path' loads a file into
                // the Nth image, and '/End' writes the buffer into the block. Every other line,
                // one-character lines included, is text appended to the buffer.
                for (int i = 0; i < listStr.Count; i++)
                {
                    string data = listStr[i];
                    if (data.Length > 1 && data[data.Length - 1] == 'p')
                    {
                        // BlockPageIdx remembers the page picked here so the loop can return to it
                        // after overflow has moved the canvas onward. listImages is replaced with
                        // this page's images.
                        listText = ChangePageAndGetTextList4AutoTypesetting(BlockPageIdx = int.Parse(data.Substring(0, data.Length - 1)) - 1, out listImages);
                    }
                    else if (data.Length > 1 && data[0] == '#')
                    {
                        // Selecting a block discards any buffered text that was not closed with
                        // '/End'.
                        TextBlockIdx = int.Parse(data.Substring(1)) - 1;
                        localFrameIndex = 0;
                        strWork = new StringBuilder();
                        dicNumToHeading = null;
                    }
                    else
                    {
                        if (data.Length > 1 && data[0] == '*' && data.Contains('='))
                        {
                            int iKey = data.IndexOf('=');
                            // For '*3=photo.jpg', iKey is 2 and iLocal becomes 2, so the file name
                            // after '=' is loaded at maximum size into the third image.
                            int iLocal = int.Parse(data.Substring(1, iKey - 1)) - 1;
                            // When the image number is beyond the page's images, or no page has
                            // been selected yet, the line is not consumed and falls through to the
                            // text handling below.
                            if (listImages != null && listImages.Count > iLocal && listImages.Count > 0)
                            {
                                listImages[iLocal].FileName = data.Substring(iKey + 1);
                                listImages[iLocal].DrawMode = ImageRect.DrawModes.MaxSize;
                                LoadImageFromFile(listImages[iLocal]);
                                continue;
                            }
                        }
                        if (data == "/End")
                        {
                            // '/End' replaces the block's whole text with the buffer, rebuilds its
                            // character list and forces a new layout before heading attributes are
                            // applied.
                            listText[TextBlockIdx].Text = strWork.ToString();
                            listText[TextBlockIdx].setTextList();
                            listText[TextBlockIdx].InvalidateLayout = true; listText[TextBlockIdx].InvalidateVisual();
                            // 1文字でもオーバーフっていると、見出し情報が全て入って居ない問題を解消
                            if (dicNumToHeading != null) AppendTextAttr4HeadingAttr(dicNumToHeading, listText[TextBlockIdx], 0);
                            WaitForDrawingFinish();
                            // The overflow is only checked once drawing has finished, because
                            // OverflowArea and OverflowIndex are computed during layout.
                            // オーバーフローで後のページに移ったら、ブロックのページに戻る（次の "#N" が外れた枠に入らないように）
                            if (CheckOverflowText4AutoTypesetting(listText[TextBlockIdx], strWork, TextBlockIdx, 0, dicNumToHeading))
                                listText = ChangePageAndGetTextList4AutoTypesetting(BlockPageIdx, out listImages);
                        }
                        else
                        {
                            // A '\r' separates this line from the previous one in the block. A
                            // heading adds its own extra blank lines inside IsHeadingTextLine,
                            // after this separator.
                            if (localFrameIndex > 0) strWork.Append('\r');
                            // A recognised heading writes its decorated form into strWork itself,
                            // so the raw line is appended only when no heading matched.
                            HeadingTextAttr heading = IsHeadingTextLine(data, strWork, ref dicNumToHeading, listText[TextBlockIdx]);
                            if (heading == null) strWork.Append(data);
                            localFrameIndex++;
                        }
                    }
                }
                // After the last command the remaining drawing is awaited and page thumbnails are
                // rebuilt. The book is then written back to strBookFileName, and every process
                // under the editor's process name is ended, with the debug-host name as fallback.
                WaitDrawFinishAndRemakePageThumb();

                fileMgr.WriteBookData(strBookFileName);

                Process[] ps = Process.GetProcessesByName("BookEditor");
                if (ps == null || ps.Length == 0) ps = Process.GetProcessesByName("BookEditor.vshost"); // for debug
                foreach (Process p in ps) p.Kill();
            }
        }

        /// <summary>
        /// 組版処理中にアイテムからオーバーフローが発生していたなら、次ページのアイテムに続きのテキストを
        /// 次組版ブロックを生成して入れます。再帰処理を最後まで続けます。
        /// </summary>
        bool CheckOverflowText4AutoTypesetting(TextArea text, StringBuilder strWork, int textIndex, int TotalTextOff, Dictionary<int, HeadingTextAttr> dicNumToHeading)
        {
            // Returns false when the current page is the last one, or when the next page uses a
            // different template, so overflow only spills between pages of the same template.
            // Otherwise it follows LinkName from the block to the last linked TextArea on the
            // canvas and checks OverflowArea on that item.
            TextArea workText = text;
            if (ChangeToPageIndex + 1 >= PageDatas.PageDataList.Count) return false;
            if (PageDatas.GetPageData(CurrentPageIdx).TemplateName != PageDatas.GetPageData(CurrentPageIdx + 1).TemplateName) return false;

            while (true)
            {
                // An empty LinkName ends the chain, and so does a name that does not resolve to a
                // TextArea.
                if (workText.LinkName == "") break;
                object obj = GetObjectFromCanvasByName(workText.LinkName);
                if (obj != null && obj.GetType() == typeof(TextArea)) workText = (TextArea)obj;
                else break;
            }
            if (workText.OverflowArea == true)
            {
                // オーバーフロー部分を抽出して、次ページのアイテムを取得して、組版処理を実行する
                int off;
                // off is the cut position in the head block's text. It is OverflowIndex alone for
                // an unlinked item, otherwise LinkTextStringIndex plus OverflowIndex; for example
                // 120 + 35 = 155, so characters from 155 onward move to the next page.
                if (workText.LinkTextStringIndex == -1) off = workText.OverflowIndex;
                else off = workText.LinkTextStringIndex + workText.OverflowIndex;

                // The remainder is cut from text, the block passed in, not from the last linked
                // item.
                StringBuilder strSub = new StringBuilder();
                strSub.Append(text.Text, off, text.Text.Length - off);

                // 次ページに移動して、リンクされていない組版アイテムを取得する
                List<ImageRect> NotUsedList;
                // The remainder goes into the block with the same sorted index on the next page.
                // That block's AttrList is emptied before heading attributes are applied again.
                List<TextArea> listText = ChangePageAndGetTextList4AutoTypesetting(CurrentPageIdx + 1, out NotUsedList);
                listText[textIndex].Text = strSub.ToString();
                listText[textIndex].setTextList();
                listText[textIndex].InvalidateLayout = true; listText[textIndex].InvalidateVisual();
                listText[textIndex].AttrList.Clear();

                // TotalTextOff adds up the cuts so that heading keys, which are positions in the
                // original buffer, map onto this block. A heading keyed at 200 after a
                // 155-character cut lands at index 45.
                TotalTextOff += off;
                if (dicNumToHeading != null) AppendTextAttr4HeadingAttr(dicNumToHeading, listText[textIndex], TotalTextOff);
                WaitForDrawingFinish(); // 見出し属性を入れてから待つ（/End と同じ。オーバーフロー判定に大きい見出しを反映する）
                // Recursion continues page by page until a block no longer overflows, the pages
                // run out or the template changes. Returning true tells the caller that the canvas
                // has left the block's page.
                CheckOverflowText4AutoTypesetting(listText[textIndex], strSub, textIndex, TotalTextOff, dicNumToHeading);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// 組版処理中に、見出し情報を再配置後の属性情報に反映する - テキスト属性[リスト]への情報登録
        /// </summary>
        void AppendTextAttr4HeadingAttr(Dictionary<int, HeadingTextAttr> dicNumToHeading, TextArea text, int StartPos)
        {
            // Each key is the buffer position where a heading's text begins, and StartPos is how
            // much of the buffer comes before this block's text, so key - StartPos is the local
            // index. A symbol heading's mark sits one character earlier and gets the symbol color
            // and size. The heading text then gets TextColor and TextFontSize up to the next '\r'
            // or the end of the text. A key that maps below index 0 is skipped, because the loop
            // stops on its first check.
            foreach (KeyValuePair<int, HeadingTextAttr> dic in dicNumToHeading)
            {
                HeadingTextAttr attr = dic.Value;
                int TextS;
                if (attr.Symbol == HeadingTextAttr.HeadSymbols.SYMBOL)
                {
                    // For example, key 40 with StartPos 0 puts the symbol at 39, and the heading
                    // runs from 40 to the next line break.
                    TextS = dic.Key - StartPos - 1;
                    if (TextS >= 0 && text.Text.Length > TextS && text.TextList[TextS][0] != '\r') {
                        text.SetAttribute(TextArea.TEXTATTR.TEXTATTR_COLOR, attr.SymbolColor, TextS);
                        text.SetAttribute(TextArea.TEXTATTR.TEXTATTR_SIZE, attr.SymbolFontSz, TextS);
                    }
                }
                for (int i = dic.Key; ; i++)
                {
                    TextS = i - StartPos;
                    if (TextS >= 0 && text.Text.Length > TextS) {
                        if (text.TextList[TextS][0] == '\r') break;
                        text.SetAttribute(TextArea.TEXTATTR.TEXTATTR_COLOR, attr.TextColor, TextS);
                        text.SetAttribute(TextArea.TEXTATTR.TEXTATTR_SIZE, attr.TextFontSize, TextS);
                    }
                    else
                        break;
                }
            }
        }

        /// <summary>
        /// 組版処理中に見出し記述である行を検知して、その情報を保持しておく - テキスト属性[リスト]への情報登録
        /// </summary>
        HeadingTextAttr IsHeadingTextLine(string strLine, StringBuilder strWork, ref Dictionary<int, HeadingTextAttr> dicNumToHeading, TextArea text)
        {
            // Lines of fewer than two characters are never headings.
            if (strLine.Length < 2) return null;

            HeadingTextAttr ret = null;
            // listHeaderInfo is tried in order, and the first ReferMark that prefixes the line
            // wins.
            for (int i = 0; i < listHeaderInfo.Count; i++)
            {
                if (strLine.StartsWith(listHeaderInfo[i].ReferMark))
                {
                    ret = listHeaderInfo[i];
                    // (LineCount - 1) / 2 blank lines go before and after the heading, so
                    // LineCount 3 adds one on each side and LineCount 1 or 2 adds none.
                    strWork.Append('\r', (ret.LineCount - 1) / 2);
                    // IndentCharC ideographic spaces indent the heading, and a symbol heading then
                    // adds SymbolChar.
                    strWork.Append('\u3000', ret.IndentCharC);
                    if (dicNumToHeading == null) dicNumToHeading = new Dictionary<int, HeadingTextAttr>();
                    if (ret.Symbol == HeadingTextAttr.HeadSymbols.SYMBOL) strWork.Append(ret.SymbolChar);
                    // The key is recorded after the indent and symbol, so it marks where the
                    // heading text itself starts; AppendTextAttr4HeadingAttr finds the symbol at
                    // key - 1.
                    dicNumToHeading.Add(strWork.Length, ret);
                    // The heading mark itself is dropped, and only the text after it goes into the
                    // buffer.
                    strWork.Append(strLine.Substring(ret.ReferMark.Length));
                    strWork.Append('\r', (ret.LineCount - 1) / 2);
                    break;
                }
            }

            // A null return tells the caller to append the line unchanged.
            return ret;
        }

        /// <summary>
        /// Canvasのアイテムを座標順（上から下／左から右）に並び替えます。List.Sort()用比較メソッド
        /// </summary>
        public static int TextAreaCompareXY(TextArea a, TextArea b)
        {
            // Orders by top first, then by left, after truncating both to int. Tops of 50 and 120
            // give -70, so a comes first; equal tops fall back to the left edges.
            if (Canvas.GetTop(a) != Canvas.GetTop(b)) return (int)Canvas.GetTop(a) - (int)Canvas.GetTop(b);
            else return (int)Canvas.GetLeft(a) - (int)Canvas.GetLeft(b);
        }

        /// <summary>
        /// Gives images the same ordering as TextAreaCompareXY; this is the numbering that '*N='
        /// lines refer to.
        /// </summary>
        public static int ImageRectCompareXY(ImageRect a, ImageRect b)
        {
            if (Canvas.GetTop(a) != Canvas.GetTop(b)) return (int)Canvas.GetTop(a) - (int)Canvas.GetTop(b);
            else return (int)Canvas.GetLeft(a) - (int)Canvas.GetLeft(b);
        }

        /// <summary>
        /// テキストアイテムにシーケンス番号を付けて表示する - 3-20 表示指定の場合は、テキスト配置後の順番で直ちに表示することにした
        /// </summary>
        private void DispTextNum_Click(object sender, RoutedEventArgs e)
        {
            // ページ内のテキスト・段落テキストアイテムをリストに抽出
            List<TextArea> listText = new List<TextArea>();
            // Uses the same filter and ordering as ChangePageAndGetTextList4AutoTypesetting, so
            // the number shown on each block equals its '#N' in a typesetting file for this page.
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                if (CanvasAreaX.Children[i].GetType() == typeof(TextArea) && (((TextArea)CanvasAreaX.Children[i]).Name.StartsWith(TEXT_NAME_PREFIX) || ((TextArea)CanvasAreaX.Children[i]).Name.StartsWith(PARAGRAPH_NAME))) listText.Add((TextArea)CanvasAreaX.Children[i]);

            // A page with no text blocks leaves nothing to number.
            if (listText.Count < 1) return;
            TextArea[] listArray = listText.ToArray();
            Array.Sort(listArray, TextAreaCompareXY);
            listText = listArray.OfType<TextArea>().ToList();

            // ListのインデックスをSortedNumに代入して、DispTextNumフラグをtrueにする
            for (int i = 0; i < listText.Count; i++)
            {
                // Unchecking the button turns the display off, but every block is still renumbered
                // from 1.
                listText[i].DispTextNum = (DispTextNum.IsChecked == true);
                listText[i].TextSortedNum = i + 1;
                listText[i].InvalidateVisual();
            }
        }

        /// <summary>
        /// The four popup handlers, subscribed in CanvasArea_Loaded, each rebuild their picker's
        /// custom color panel every time the popup opens.
        /// </summary>
        private void BookItemColorPopup_Opened(object sender, EventArgs e)
        {
            BookItemColor.RebuildCustomColorPanel();
        }

        private void FrameFillColorPopup_Opened(object sender, EventArgs e)
        {
            FrameFillColor.RebuildCustomColorPanel();
        }

        private void ImageLineColorPopup_Opened(object sender, EventArgs e)
        {
            ImageLineColor.RebuildCustomColorPanel();
        }

        private void FontColorPopup_Opened(object sender, EventArgs e)
        {
            FontColor.RebuildCustomColorPanel();
        }

        // 16:00 DispatcherTimerイベント処理関数（自動的に停止）
        private void TemplateNew_Tick(object sender, EventArgs e)
        {
            // The null check and the nulling make the base-settings dialog open only once, one
            // second after loading in template edit mode. Menu_BaseSettings_Click is called with a
            // null sender and null arguments.
            try
            {
                if (dispatcherTimerC != null)
                {
                    dispatcherTimerC.Stop();
                    dispatcherTimerC = null;
                    Menu_BaseSettings_Click(null, null);
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TemplateNew_Tick", "");
            }
        }

        /// <summary>テンプレート編集モード中は内部処理から、それ以外の場合はタイマーから一度だけ実行されます。</summary>
        private void WizardKickTimer_Tick(object sender, EventArgs e)
        {
            // Stops and clears dispatcherTimerC before showing the wizard, so later ticks do
            // nothing. CanvasArea_Loaded starts this field either for template editing or for the
            // wizard, never for both.
            if (dispatcherTimerC != null)
            {
                dispatcherTimerC.Stop();
                dispatcherTimerC = null;
                ExecWizardWindow();
            }
        }

        /// <summary>テンプレートウィザードを表示します。</summary>
        private void ExecWizardWindow()
        {
            // Swaps the editing controls for the wizard layout: the dock, main toolbar and menu
            // are hidden, ToolbarSt is shown across the window width, and the background becomes a
            // solid color.
            dockControl.Visibility = Visibility.Hidden; // 3-30 ウィザード時に非表示
            Toolbar1.Visibility = Visibility.Hidden; // 3-36 ウィザード時はツールページ用に切替える
            ToolbarSt.Visibility = Visibility.Visible;
            Menu1.Visibility = Visibility.Hidden; // 3-44
            ToolbarSt.Width = Application.Current.MainWindow.Width;
            LayoutRoot.Background = new SolidColorBrush(Color.FromRgb(238, 230, 221));

            // 初回表示（後ページを閉じただけの状態での新規ページ作成も含む）テンプレートウィークウィンドウはここで起動
            BookWizardWin bw = new BookWizardWin();
            // bookWizard stays set while the wizard is open. SelectThemeFromWizard and
            // SetOpositeDir read its ThemeName when no theme is given, and ToBeCloseWizard clears
            // it.
            bookWizard = bw; // アスペクト取得の指標

            // DPI対応 改善後 2018.8.18 Wizardウィンドウの親を自身に設定して、アラート出力時の座標位置取得を可能とする
            bw.toolbarBD = this;
            bw.Owner = GetMyParentWindow();

            // パネルの表示位置をパネルサイズの実測値から計算して指定する
            int dispXMax = (int)System.Windows.SystemParameters.WorkArea.Height;
            int dispYMax = (int)System.Windows.SystemParameters.WorkArea.Width;

            // Both windows are centered in the work area, with the wizard 50 pixels lower. A
            // 1920x1040 area and an 800x600 wizard give the wizard Left 560 and Top 270, and a
            // 900x740 main window at Left 510, Top 150.
            bw.Left = (dispYMax - bw.Width)/2;
            bw.Top = (dispXMax - bw.Height)/2 + 50;

            Application.Current.MainWindow.Width = bw.Width + 100;
            Application.Current.MainWindow.Height = bw.Height + 140; // メニューの高さも

            Application.Current.MainWindow.Left = (dispYMax - Application.Current.MainWindow.Width)/2;
            Application.Current.MainWindow.Top= (dispXMax - Application.Current.MainWindow.Height)/2;

            // Page navigation buttons are hidden, and Show returns at once because the wizard is
            // not modal.
            GoPrevButton.Visibility = GoNextButton.Visibility = System.Windows.Visibility.Hidden;
            bw.Show();
        }

        /// <summary>
        /// 指定テーマ（未指定時はウィザードで選ばれたテーマ）の綴じ方向に従って、ページの配置方向を設定します。
        /// </summary>
        public void SetOpositeDir(string SpecificTheme)
        {
            // A null argument takes the theme from bookWizard, which must then be set. Any other
            // value uses BookThemeName, not the argument's own text.
            string theme = SpecificTheme == null ? bookWizard.ThemeName : BookThemeName;
            // SelectThemeFromWizard と同じく、短いテーマ名は綴じ方向付きの名前にも当てる
            string themeR = theme;
            // Three short theme names are also matched against their full names with a binding
            // suffix, as in SelectThemeFromWizard.
            if (theme == "カタログ") themeR = "カタログ（左綴じ）";
            else if (theme == "パンフレット") themeR = "パンフレット（右綴じ）";
            else if (theme == "社内報") themeR = "社内報（右綴じ）";
            for (int i = 0; i < ThemeList.Count; i++)
            {
                // The first match sets PageThumbOpositeDir from IsRightBinding; with no match it
                // is left unchanged.
                if (ThemeList[i].ThemeName == theme || ThemeList[i].ThemeName == themeR)
                {
                    PageThumbOpositeDir = ThemeList[i].IsRightBinding;
                    return;
                }
            }
        }

        /// <summary>
        /// テンプレートウィザードで選ばれたテーマに従って必要な設定
        /// </summary>
        public void SelectThemeFromWizard()
        {
            // Uses the wizard's theme, so bookWizard must not be null.
            SelectThemeFromWizard(null);
        }

        /// <summary>
        /// テンプレートウィザードで選ばれたテーマに従って必要な設定
        /// </summary>
        public void SelectThemeFromWizard(string SpecificTheme)
        {
            // Applies the matched theme's page limits, binding direction and category list,
            // rebuilds the template category combo box, sets the canvas title and sets the page
            // panel direction. With no matching theme only the font, title and direction steps
            // run, using the previous PageThumbOpositeDir.
            TemplateCategoryCB.FontFamily = new FontFamily("ＭＳ ゴシック");

            string theme = SpecificTheme == null ? bookWizard.ThemeName : BookThemeName;
            string themeR = theme; // 32bit Win7対応
            if (theme == "カタログ") themeR = "カタログ（左綴じ）";
            else if (theme == "パンフレット") themeR = "パンフレット（右綴じ）";
            else if (theme == "社内報") themeR = "社内報（右綴じ）";

            for (int i = 0; i < ThemeList.Count; i++)
            {
                if (ThemeList[i].ThemeName == theme || ThemeList[i].ThemeName == themeR)
                {
                    LimitMaxPage = ThemeList[i].MaxPageNum;
                    LimitMinPage = ThemeList[i].MinPageNum;
                    PageThumbOpositeDir = ThemeList[i].IsRightBinding;
                    theme = ThemeList[i].ThemeName;
                    ThemeCategoryList = ThemeList[i].CategoryList;
                    {
                        // The combo box starts with an all-categories entry at index 0. Each theme
                        // category then adds at most one entry, the first CategoryOrderList name
                        // that starts with it, and that name is also appended to RealCategoryList.
                        TemplateCategoryCB.Items.Clear();
                        ComboBoxItem cbi = new ComboBoxItem();
                        cbi.Content = "全て";
                        TemplateCategoryCB.Items.Add(cbi);
                        TemplateCategoryCB.SelectedIndex = 0;
                        string[] splitCategory = null;
                        for (int ii = 0; ii < ThemeCategoryList.Count; ii++)
                        {
                            for (int jj = 0; jj < CategoryOrderList.Count; jj++)
                                if (CategoryOrderList[jj].Name.StartsWith(ThemeCategoryList[ii])) {
                                    cbi = new ComboBoxItem();
                                    RealCategoryList.Add(CategoryOrderList[jj].Name);
                                    string name = CategoryOrderList[jj].Name;
                                    // Names are split on the ASCII hyphen, or on the ‐ character
                                    // when the ASCII hyphen does not split them. An entry that
                                    // shares its first part with the previous split entry shows
                                    // that part as the same number of full-width spaces, then a
                                    // space and the second part. For example, after 'Food-Menu',
                                    // 'Food-Drink' shows as four full-width spaces, a space and
                                    // 'Drink'.
                                    string[] splitThis = CategoryOrderList[jj].Name.Split('-');
                                    if (splitThis.Length <= 1 && CategoryOrderList[jj].Name.Split('‐').Length > 1) splitThis = CategoryOrderList[jj].Name.Split('‐');
                                    if (splitThis.Length > 1)
                                    {
                                        if (splitCategory != null) if (splitCategory[0] == splitThis[0]) name = "".PadLeft(splitThis[0].Length, '　') + " " + splitThis[1];
                                        splitCategory = splitThis;
                                    }
                                    cbi.Content = name;
                                    TemplateCategoryCB.Items.Add(cbi);
                                    break;
                                }
                        }
                    }
                    break;
                }
            }

            // The title shows the open book's file name, or the new-book state when no file name
            // is set.
            if (strBookFileName != null && strBookFileName != "")
                SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.OPEN, strBookFileName);
            else
                SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.NEW, "");

            // ページの配置順を切り替える
            if (PageThumbOpositeDir)
            {
                // Right binding lays out page thumbnails and their scroll viewer right to left.
                // Otherwise they are switched back to left to right, but only if they are
                // currently right to left.
                PagePanel.FlowDirection = System.Windows.FlowDirection.RightToLeft;
                ScrollViewPage.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }
            else
            {
                if (PagePanel.FlowDirection == System.Windows.FlowDirection.RightToLeft){
                    PagePanel.FlowDirection = System.Windows.FlowDirection.LeftToRight;
                    ScrollViewPage.FlowDirection = System.Windows.FlowDirection.LeftToRight;
                }
            }
        }

        /// <summary>テンプレートウィザードを終了に向けてオーバーウィンドウとウィザードウィンドウ、双方できることを始末する</summary>
        public void ToBeCloseWizard()
        {
            // Called directly by the book-open, PDF-margin and batch start paths in
            // CanvasArea_Loaded. It restores the editing layout that ExecWizardWindow replaced,
            // clearing FirstTimeToThemeInit first.
            FirstTimeToThemeInit = false;
            int dispXMax, dispYMax;
            // Normally the window fills the work area less 5 pixels on each side. After a 32-bit
            // restart it takes back the saved App.Win32 geometry, and dispYMax becomes that saved
            // width for the ribbon check below.
            if (App.ReStartFor32 == false)
            {
                dispXMax = (int)System.Windows.SystemParameters.WorkArea.Height;
                dispYMax = (int)System.Windows.SystemParameters.WorkArea.Width;

                Application.Current.MainWindow.Width = dispYMax - 10;
                Application.Current.MainWindow.Height = dispXMax - 10;
                Application.Current.MainWindow.Top = SystemParameters.WorkArea.Top + 5;
                Application.Current.MainWindow.Left = SystemParameters.WorkArea.Left + 5;
            }
            else
            {
                Application.Current.MainWindow.Width = App.Win32Width;
                Application.Current.MainWindow.Height = App.Win32Height;
                Application.Current.MainWindow.Top = App.Win32Top;
                Application.Current.MainWindow.Left = App.Win32Left;
                dispYMax = (int)App.Win32Width; // 3-47
            }

            // With no pages yet the wizard's theme is applied, which needs bookWizard; otherwise
            // BookThemeName is used. This call must come before bookWizard is cleared below.
            if (PageDatas.GetPageCount() == 0) SelectThemeFromWizard();
            else SelectThemeFromWizard(BookThemeName);

            LayoutRoot.Background = new SolidColorBrush(Colors.Transparent);

            Menu1.Visibility = Visibility.Visible;
            dockControl.Visibility = Visibility.Visible; // 3-30 ウィザード退避時に表示
            Toolbar1.Visibility = Visibility.Visible; // 3-36 編集時の常設ツールバー化
            ToolbarSt.Visibility = Visibility.Hidden;
            bookWizard = null;

            // Dock widths are set only on the first pass: the left dock gets LeftDockWidth and the
            // right one gets the rest of the window width.
            if (FirstTimeDocOpen)
            {
                FirstTimeDocOpen = false;
                docs.DockWidth = LeftDockWidth;
                docs2.DockWidth = Application.Current.MainWindow.Width - LeftDockWidth;
            }

            // The template list, item attribute area, zoom and template tab size are refreshed
            // after the window has been resized above.
            TemplateListBox_Initialized(TemplateListBox, null);
            ChangeItemAttrAreaVisibility();
            SetZoomRatio4JustFitToInnerScrollViewer();
            TabTemplate_SizeChanged(null, null);

            // レスポンス改善版 ブックプレビュー機能を追加
            Toolbar_AddPage2.Visibility = Visibility.Visible;

            // ２枚目からの上書きモードボタン表示をリセットする
            if (dispYMax > 1600) RibonImage.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/textpage_RIBON_filebar_designB.png", UriKind.RelativeOrAbsolute));

            // ウィザードの後始末として、ページ削除ボタン等の更新
            ControlPage3ButtonVisibility();

            // 3-34 変更チェック用タイマーを起動する
            dispatcherTimerSV = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
            // SaveWarningTimer is in seconds. Every call starts a new save-warning timer and
            // stores it in dispatcherTimerSV.
            dispatcherTimerSV.Interval = new TimeSpan(0, 0, SaveWarningTimer); // SaveWarningTimersはSECOND
            dispatcherTimerSV.Tick += new EventHandler(SaveWarningDispTimer_Tick);
            dispatcherTimerSV.Start();

            // 3-41 画像未取り込みの間、画像取り込みボタンを点滅させるタイマーを起動する
            if (dispatcherTimerIMB == null && PhotoFileList.Count == 0)
            {
                // The reminder starts only when none is running and no photos have been imported
                // yet. Both handlers run on each tick in subscription order. The first plays
                // ImageButtonStory and restarts the timer at 10 seconds; the second then restarts
                // it at 180 seconds while there are no photos, or stops the animation and drops
                // the timer once photos exist. The button therefore first blinks after 10 seconds
                // and then every 180 seconds.
                dispatcherTimerIMB = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                dispatcherTimerIMB.Interval = new TimeSpan(0, 0, 10);
                dispatcherTimerIMB.Tick += new EventHandler(ImageButtonDispTimer_Tick);
                dispatcherTimerIMB.Tick += new EventHandler(ImageButtonAlermOff_Tick);
                dispatcherTimerIMB.Start();
            }
        }

        // 3-41
        public void ImageButtonDispTimer_Tick(object sender, EventArgs e)
        {
            // Stops the timer, starts the blink animation and restarts the timer. The 10-second
            // interval set here is replaced by ImageButtonAlermOff_Tick on the same tick.
            if (dispatcherTimerIMB != null)
            {
                dispatcherTimerIMB.Stop();
                Storyboard storyboard = this.FindResource("ImageButtonStory") as Storyboard;
                storyboard.Begin();

                dispatcherTimerIMB.Interval = new TimeSpan(0, 0, 10);
                dispatcherTimerIMB.Start();
            }
        }
        public void ImageButtonAlermOff_Tick(object sender, EventArgs e)
        {
            if (dispatcherTimerIMB != null)
            {
                dispatcherTimerIMB.Stop();
                // With photos present, the animation just started by ImageButtonDispTimer_Tick is
                // stopped and the timer is dropped, which ends the reminder. Otherwise the timer
                // waits 180 seconds.
                if (PhotoFileList.Count == 0)
                {
                    dispatcherTimerIMB.Interval = new TimeSpan(0, 0, 180);
                    dispatcherTimerIMB.Start();
                }
                else
                {
                    Storyboard storyboard = this.FindResource("ImageButtonStory") as Storyboard;
                    storyboard.Stop();
                    dispatcherTimerIMB = null;
                }
            }
        }

        // 3-49
        public void SetSaveWarningTimeSpanChanged()
        {
            // SaveWarningTimeSpan is in minutes and SaveWarningTimer in seconds, so 5 becomes 300.
            // A running save-warning timer restarts at once with the new interval, counting from
            // now.
            SaveWarningTimer = SaveWarningTimeSpan * 60;

            if (dispatcherTimerSV != null)
            {
                dispatcherTimerSV.Stop();
                dispatcherTimerSV.Interval = new TimeSpan(0, 0, SaveWarningTimer);
                dispatcherTimerSV.Start();
            }
        }
    }
}

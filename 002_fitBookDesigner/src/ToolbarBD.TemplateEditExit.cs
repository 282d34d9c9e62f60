/*
 * Part of the editor's toolbar control. It drives several timed UI steps through one-shot
 * DispatcherTimers: a blinking save alert, a first-run order warning followed by the font list,
 * and delayed caret placement after zooming to a text area. It also handles select-all across a
 * chain of linked text areas, wizard navigation and shutdown, zoom slider and spinner sync, the
 * text-area drawing tool, and the template-edit save, reset, cancel and exit commands. Each
 * timer's tick handler checks that its field is non-null, then stops and nulls it, so its work
 * runs once; some handlers then start the next timer in the chain. Leaving template edit checks
 * grouped text areas against the attention area, ungroups them, writes the template and rebuilds
 * the page thumbnail panel at idle priority.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Net.Mail;
using System.IO.Compression;
using Ionic.Zip;
using WaterTrans.TypeLoader;
using System.Web;
using C1.WPF;
using System.Windows.Markup;
using C1.WPF.Toolbar;
using MyOpenDialogLibrary;
using C1.WPF.Docking;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Media.Media3D;

using System.Windows.Threading;


namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>

    public partial class ToolbarBD : UserControl
    {
        #region 保存警告表示
        /// <summary>
        /// Runs on each tick of dispatcherTimerSV and does not stop that timer. It hides the title,
        /// shows the alert label with the blinkLabel storyboard, and starts dispatcherTimerSC to
        /// turn the alert off again.
        /// </summary>
        private void SaveWarningDispTimer_Tick(Object sender, EventArgs e)
        {
            if (this.dispatcherTimerSV != null)
            {
                TitleLabel.Visibility = Visibility.Hidden;
                SaveAlertLabel.Visibility = Visibility.Visible;
                
                Storyboard sb = this.FindResource("blinkLabel") as Storyboard;
                sb.Begin();

                // A new timer is created on every tick. Its interval is SaveAlertDispTimer whole
                // seconds, so a value of 5 keeps the alert blinking for five seconds.
                dispatcherTimerSC = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal); //DispatcherPriorityを指定
                dispatcherTimerSC.Interval = new System.TimeSpan(0, 0, SaveAlertDispTimer);
                
                dispatcherTimerSC.Tick += new System.EventHandler(SaveAlertDispOffTimer_Tick);
                dispatcherTimerSC.Start();
            }
        }
        /// <summary>
        /// The null check together with stopping and nulling the field means the alert is switched
        /// off only once per timer. Stopping the storyboard before swapping the labels back leaves
        /// the title visible and the alert label hidden.
        /// </summary>
        private void SaveAlertDispOffTimer_Tick(Object sender, EventArgs e)
        {
            if (this.dispatcherTimerSC != null)
            {
                dispatcherTimerSC.Stop();
                dispatcherTimerSC = null;

                Storyboard sb = this.FindResource("blinkLabel") as Storyboard;
                sb.Stop();

                TitleLabel.Visibility = Visibility.Visible;
                SaveAlertLabel.Visibility = Visibility.Hidden;
            }
        }
        #endregion

        #region 注文画面の表示時の注意点を表示する。

        /// <summary>
        /// Only the first call starts the one-second timer, because the flag is cleared
        /// unconditionally afterwards. The timer defers the modal dialog until the caller's current
        /// dispatcher work has finished.
        /// </summary>
        public void DispOrderWarning()
        {
            if (FirstTimeToOrderWarning)
            {
                dispatcherTimerOW = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal); //DispatcherPriorityを指定
                dispatcherTimerOW.Interval = new System.TimeSpan(0, 0, 1);

                dispatcherTimerOW.Tick += new System.EventHandler(DispOrderWarningTimer_Tick);
                dispatcherTimerOW.Start();
            }
            FirstTimeToOrderWarning = false;
        }
        /// <summary>
        /// First stage of the order-warning chain. It shows the modal notice with help links,
        /// stores the user's "don't show again" choice, and then schedules the font-list display on
        /// a second one-second timer.
        /// </summary>
        private void DispOrderWarningTimer_Tick(Object sender, EventArgs e)
        {
            if (dispatcherTimerOW != null)
            {
                dispatcherTimerOW.Stop();
                dispatcherTimerOW = null;

                bool OrderWarningMemo = false;

                // Line spacing is a static setting on MessageBox2. It is enabled only around this
                // one dialog and turned back off right after it closes.
                MessageBox2.UseLineSpacing = true;
                MessageBox2.LineSpacing = 24.0f;
                MessageBox2.ShowOK(
                            "☑ データ保護のため、保存は「まめに」行ってください" + Environment.NewLine +
                            "☑ データトラブル時は、バックアップデータを利用可能" + Environment.NewLine +
                            "☑ 本ソフトで使用できるデータ形式は、jpeg・pngです" + Environment.NewLine +
                            "☑ 他ソフト作成のデザインは、jpeg・png形式にして使用する" + Environment.NewLine +
                            "☑ お手元のプリンター印刷で「校正＆印刷画質目安」を確認" + Environment.NewLine +
                            "☑ 使用できるフォントは、下記リンクを参照" + Environment.NewLine + Environment.NewLine +
                            "下記リンクでlantera.comを表示（ブラウザが開く）" + Environment.NewLine +
                            Environment.NewLine,
                            "bookumaご利用時の注意点",
                            "閉じる",
                            MessageBoxImage.Warning,
                            false, // 次回より表示しない
                            ref OrderWarningMemo,
                            false, // 「という表示されるリンク」を付けない
                                                   "以降、起動時に表示しない",
                            -1,
                            true,
                            links: new object[]
                                   {
                                       "https://lantera.com/howto/howto-224/", "バックアップデータの保存場所" + Environment.NewLine,
                                       "https://lantera.com/howto/howto-83/", "プリンターでの印刷方法" + Environment.NewLine,
                                       "https://lantera.com/howto/howto-169/", "bookumaで使用できる「フォント」一覧" + Environment.NewLine,                                                   
                                   });
                MessageBox2.UseLineSpacing = false;

                // The dialog fills OrderWarningMemo through the ref parameter with the checkbox
                // state. Copying it here makes it the setting that decides later displays.
                NextNeverDispOrderRemark = OrderWarningMemo;

                // The dispatcherTimerOW field is reused for the second stage. It was set to null
                // above, so the second-stage handler's null check passes exactly once.
                dispatcherTimerOW = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal); //DispatcherPriorityを指定
                dispatcherTimerOW.Interval = new System.TimeSpan(0, 0, 1);

                dispatcherTimerOW.Tick += new System.EventHandler(DispOrderWarningTimer_Tick2);
                dispatcherTimerOW.Start();
            }

        }
        /// <summary>
        /// Second stage of the chain. It shows the font list for the ordered book one second after
        /// the warning dialog closes.
        /// </summary>
        private void DispOrderWarningTimer_Tick2(Object sender, EventArgs e)
        {
            if (dispatcherTimerOW != null)
            {
                dispatcherTimerOW.Stop();
                dispatcherTimerOW = null;

                fileMgr.DispOrderedBookFontList();
            }
        }
        #endregion

        #region "全選択"メニュー処理

        /// <summary>
        /// Selects all text in the focused text area and in every area linked after it. An area
        /// with no link names first gets the whole TextList selected. The loop then walks from
        /// RootTextArea through NextTextArea. LinkTextStringIndex is where an area's slice starts
        /// in the root text, with -1 marking the root. Each area's selection end is the length of
        /// its own slice.
        /// </summary>
        public void AllSelectForFocusedText()
        {
            if (currentTA != null)
            {
                if (currentTA.LinkName == "" && currentTA.PastLinkName == "")
                {
                    currentTA.selectRangeBegin = 0;
                    currentTA.selectRangeEnd = currentTA.TextList.Count;
                    currentTA.SetCaretOnOff(false);
                    currentTA.InvalidateVisual();
                }
                // Becomes true once any visited area has a line ending in an automatic line feed.
                // The scan stops at the first hit in each area.
                bool UnRegDiffLineFeed = false;
                TextArea prevTA = currentTA.RootTextArea;
                TextArea nextTA = currentTA.RootTextArea;
                while (nextTA != null)
                {
                    nextTA.selectRangeBegin = 0;
                    // Worked example: the root's next area starts at 120, that area's next starts
                    // at 250, and the root text has 300 items. The root then selects 0..120, the
                    // middle area 0..130 and the last area 0..50. A non-root area without an index
                    // gets -1/-1, which means no selection.
                    if ((nextTA.LinkTextStringIndex == -1) && (nextTA.NextTextArea != null) && (nextTA.NextTextArea.LinkTextStringIndex != -1))
                        nextTA.selectRangeEnd = nextTA.NextTextArea.LinkTextStringIndex;
                    else if ((nextTA.LinkTextStringIndex != -1) && (nextTA.NextTextArea != null) && (nextTA.NextTextArea.LinkTextStringIndex != -1))
                        nextTA.selectRangeEnd = nextTA.NextTextArea.LinkTextStringIndex - nextTA.LinkTextStringIndex;
                    else if ((nextTA.NextTextArea == null) && (nextTA.LinkTextStringIndex != -1))
                        nextTA.selectRangeEnd = currentTA.RootTextArea.TextList.Count - nextTA.LinkTextStringIndex;
                    else if ((nextTA.LinkTextStringIndex == -1) && (nextTA.RootTextArea != nextTA))
                    {
                        // このパターンは、４段のリンクの４段目（最下部）としての選択とした時に、１・２・３段目に行う処理。
                        nextTA.selectRangeBegin = nextTA.selectRangeEnd = -1;
                    }
                    else
                        nextTA.selectRangeEnd = currentTA.RootTextArea.TextList.Count;
                    nextTA.AllSelectMode = true;
                    nextTA.SetCaretOnOff(false);
                    nextTA.InvalidateVisual();

                    // Indexes listLineAutoFeed by TextList positions, so the list must be at least
                    // as long as TextList.
                    for (int i = 0; i < nextTA.TextList.Count; i++)
                        if (nextTA.listLineAutoFeed[i])
                        {
                            UnRegDiffLineFeed = true;
                            break;
                        }

                    // When the chain ends but LinkName names an object on the canvas, that text
                    // area is attached as NextTextArea. This happens only if it carries a link
                    // index, so the walk continues into it.
                    if ((nextTA.NextTextArea == null) && (nextTA.LinkName != "") && (GetObjectFromCanvasByName(nextTA.LinkName) != null))
                    {
                        TextArea NextLink = (TextArea)GetObjectFromCanvasByName(nextTA.LinkName);
                        if (NextLink.LinkTextStringIndex != -1)
                            nextTA.NextTextArea = NextLink;
                    }
                    nextTA = nextTA.NextTextArea;
                    // An area whose index is -1 starts a chain of its own, not a continuation of
                    // this one, so the walk stops there.
                    if (nextTA != null)
                        if (nextTA.LinkTextStringIndex == -1) // リンクもとが-1であるから。
                            break;
                }
                // Refreshes the attribute controls from the caret position. Preset registration
                // stays disabled while the whole chain is selected.
                currentTA.SetCurrentPosAttrToScreen();
                PresetRegist.IsEnabled = false;
            }
        }
        /// <summary>
        /// Adapter for the C1 menu event signature. It forwards to the routed handler with null
        /// arguments, which that handler does not read.
        /// </summary>
        private void Menu_All_Select_Click_1(object sender, C1.WPF.SourcedEventArgs e)
        {
            Menu_All_Select_Click(null, null);
        }

        private void Menu_All_Select_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AllSelectForFocusedText();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }
        #endregion

        /// <summary>
        /// 画面が表示され、レイアウト・再描画が行われた時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void docs_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies the stored left dock width once the docking control has been laid out.
            docs.DockWidth = LeftDockWidth;
        }

        /// <summary>
        /// 前へボタンが押された
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GoPrevButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns the wizard to its first page and swaps the Next and Prev buttons.
                bookWizard.BackToTop_MouseLeftButtonDown(null, null);

                GoNextButton.Visibility = Visibility.Visible;
                GoPrevButton.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }


        }

        /// <summary>
        /// 次へボタンが押された
        /// ジャンルからページ数指定に移行するところ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GoNextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty LastSelectedTheme skips the resize entirely. The four known themes each
                // run their book-type handler by exact string match. Any other text runs no
                // handler but still resizes and centres the windows.
                if (bookWizard.LastSelectedTheme != "")
                {
                    if (bookWizard.LastSelectedTheme == "カタログ")
                        bookWizard.BookTypeIsCatalog_MouseLeftButtonDown(null, null);
                    else if (bookWizard.LastSelectedTheme == "パンフレット")
                        bookWizard.BookTypeIsPanphlet_MouseLeftButtonDown(null, null);
                    else if (bookWizard.LastSelectedTheme == "記念誌")
                        bookWizard.BookTypeIsMemorialMagazine_MouseLeftButtonDown(null, null);
                    else if (bookWizard.LastSelectedTheme == "社内報")
                        bookWizard.BookTypeIsCompany_MouseLeftButtonDown(null, null);
                    bookWizard.Width = 934;

                    // Centres the 934-wide wizard in the work area, 50 pixels below true centre.
                    // For example, a 1920-wide work area gives Left = (1920 - 934) / 2 = 493.
                    int nScreenHeight = (int)SystemParameters.WorkArea.Height;
                    int nScreenWidth = (int)SystemParameters.WorkArea.Width;
                    bookWizard.Left = (nScreenWidth - bookWizard.Width) / 2;
                    bookWizard.Top = (nScreenHeight - bookWizard.Height) / 2 + 50;

                    // The main window is made 100 wider and 140 taller than the wizard, then
                    // centred without the 50-pixel offset.
                    Application.Current.MainWindow.Width = bookWizard.Width + 100;
                    Application.Current.MainWindow.Height = bookWizard.Height + 140;
                    Application.Current.MainWindow.Left = (nScreenWidth - Application.Current.MainWindow.Width) / 2;
                    Application.Current.MainWindow.Top = (nScreenHeight - Application.Current.MainWindow.Height) / 2;
                }
                // The buttons are swapped even when no theme was chosen.
                GoNextButton.Visibility = Visibility.Hidden;
                GoPrevButton.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }
        /// <summary>
        /// Shutdown sequence whose order is kept by the existing comments. The flag is set first,
        /// and the wizard closes before the parent window. Settings, photos, colours and font data
        /// are then persisted and temporary files removed before the process is killed. An
        /// exception at any step skips every later step and is shown to the user.
        /// </summary>
        private void GoCloseButton_Click(object sender, RoutedEventArgs e)
        {
                try
                {
                    ForceTerminate = true; // こっちを先行実施
                    bookWizard.Close(); // bookWizardの方を先にやる必要がある。
                    
                    GetMyParentWindow().Close();

                    SaveCustomColorList();

                    SaveEnvSettings();
                    SavePhotoList();
                    SaveFontBearingInfo();

                    RemoveTempSaveFiles();

                    // ここで、強制的にEXEを強制終了しておく（応急処置）。
                    // 一応、バックアップの後に実行
                    ForceEndToProcessForBackup();
                }
                catch (Exception ex)
                {
                    DispExceptionMessage(ex);
                }
        }

        /// <summary>
        /// 強制
        /// </summary>
        private void ForceEndToProcessForBackup()
        {
            // The kill only runs once a backup has been made. It first looks for the process by
            // the name "BookEditor" and falls back to the ".vshost" name, which is used when
            // running under the debugger host. Of the matching processes, only this one is
            // killed.
            if (AlreadyBackup)
            {
                // ここで、強制的にEXEを強制終了しておく（応急処置）。
                Process[] p = Process.GetProcessesByName("BookEditor");
                if (p == null || p.Length == 0)
                    p = Process.GetProcessesByName("BookEditor.vshost");
                foreach (Process item in p)
                    if (item.Id == Process.GetCurrentProcess().Id)
                        item.Kill();
            }
        }

        private void ScrollViewDbg_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        private void ScrollView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Any key pressed on the canvas while a drawing tool is active cancels that tool. The
        /// event is not marked handled, so the key still continues through normal routing.
        /// </summary>
        private void CanvasArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (drawMode != DRAW_MODE.DRAW_NONE)
                {
                    CanvasAreaX.Cursor = Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                    drawMode = DRAW_MODE.DRAW_NONE;
                    this.drawToggleBtn.IsChecked = false;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        /// <summary>
        /// Walks every canvas child and adds or removes the mouse handlers that make it selectable.
        /// This covers lines, rectangles and circles (MShape or Path with the matching name
        /// prefix), image-type ImageRects with an image or illust prefix, and TextAreas with the
        /// text prefix. Children of any other type or name are left untouched.
        /// </summary>
        private void ChangeViaSelectionMode(bool ToSelectionMode)
        {
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
            {
                Type t = CanvasAreaX.Children[i].GetType();
                FrameworkElement fe = null;
                if (CanvasAreaX.Children[i] is FrameworkElement)
                    fe = (FrameworkElement)CanvasAreaX.Children[i];
                // Uses an exact GetType comparison rather than "is", so subclasses of these types
                // are not matched.
                if ((t == typeof(MShape) || t == typeof(System.Windows.Shapes.Path)) && (fe != null))
                {
                    if (fe.Name.StartsWith(LINE_NAME_PREFIX) ||
                        fe.Name.StartsWith(RECT_NAME_PREFIX) ||
                        fe.Name.StartsWith(CIRCLE_NAME_PREFIX))
                    {
                        if (ToSelectionMode)
                            AddMouseEventHandler4ShapeItem((Shape)fe);
                        else
                            RemoveMouseEventHandler4ShapeItem((Shape)fe);
                    }
                }
                else if ((t == typeof(ImageRect)) && (fe != null))
                {
                    if ((((ImageRect)fe).IllustType == ImageRect.IllustTypes.Image) &&
                        (fe.Name.StartsWith(IMAGE_NAME_PREFIX) || fe.Name.StartsWith(ILLUST_NAME_PREFIX)))
                    {
                        if (ToSelectionMode)
                            AddMouseEventHandler4ImageRect((ImageRect)fe);
                        else
                            RemoveMouseEventHandler4ImageRect((ImageRect)fe);
                    }
                }
                else if ((t == typeof(TextArea)) && (fe != null))
                {
                    if (fe.Name.StartsWith(TEXT_NAME_PREFIX))
                    {
                        if (ToSelectionMode)
                            AddMouseEventHandler4TextArea((TextArea)fe);
                        else
                            RemoveMouseEventHandler4TextArea((TextArea)fe);
                    }
                }
            }
        }

        private void Toolbar_Config_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The settings window is given a reference back to this toolbar before it is shown
                // modally.
                EnvSettingsWindow esw = new EnvSettingsWindow();
                esw.toolbarBD = this;
                esw.ShowDialog();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        private void RulerOn_Click(object sender, RoutedEventArgs e)
        {
            // Shows the horizontal and vertical ruler canvases. RulerOff_Click hides them again.
            CanvasAreaH.Visibility = Visibility.Visible;
            CanvasAreaV.Visibility = Visibility.Visible;
        }

        private void RulerOff_Click(object sender, RoutedEventArgs e)
        {
            CanvasAreaH.Visibility = Visibility.Hidden;
            CanvasAreaV.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// One-shot handler started 100 ms after a zoom-driven focus change. Turning the caret on
        /// here rather than in the mouse handler keeps the view from scrolling when focus is taken.
        /// </summary>
        private void SetCursorPosTimer_Tick(Object sender, EventArgs e)
        {
            if (dispatcherTimerSCP != null)
            {
                dispatcherTimerSCP.Stop();
                dispatcherTimerSCP = null;

                SetCursorPosTA.SetCaretOnOff(true); // ここでキーボード処理を行うためにCaretをONにする。OnMouseDown処理の中に書くだけだと、フォーカスをとった時に画面をスクロールしてしまったため、ﾀｲﾏｰを使う。

                // When currentTA.Dir is true, the area is redrawn so the caret change shows.
                if (currentTA.Dir)
                    currentTA.InvalidateVisual();
                // A pending caret position is applied only if it is at most the text length; a
                // position equal to the length puts the caret after the last item. The pending
                // value is then reset to -1. An out-of-range value is kept and not applied.
                if (ToBeChangeCursorPos != -1)
                {
                    if (SetCursorPosTA.TextList.Count >= ToBeChangeCursorPos)
                    {
                        SetCursorPosTA.currentPos = ToBeChangeCursorPos;
                        SetCursorPosTA.SetCaretPos();
                        ToBeChangeCursorPos = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Handles a zoom change. It resizes the square backing canvas, applies any pending scroll
        /// and focus change, redraws the zoom-dependent overlays, and keeps the two spinners in
        /// step.
        /// </summary>
        private void CanvasZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                double nZoomRatio;
                zoomRatio = nZoomRatio = CanvasZoom.Value;

                // The canvas side is 20000 × zoom with a floor of 10000. So 0.4 gives 8000, raised
                // to 10000, and 1.5 gives 30000.
                double width = 20000.0 * zoomRatio;
                if (width < 10000.0)
                    width = 10000.0;
                CanvasBase.Width = width;
                CanvasBase.Height = width;
                // A scroll requested together with this zoom change is applied here, once the
                // canvas has its new size.
                if (ToDoScrollPosChange)
                {
                    ScrollView.ScrollToVerticalOffset(ToBeScrollPosY);
                    ToDoScrollPosChange = false;

                    if ((currentTA != null) && (currentTA.PageTitle || currentTA.PageNumber))
                    {
                        TextArea ta = (selectedTA != null) ? selectedTA : currentTA;
                        Point p = CanvasAreaX.PointToScreen(new Point(0, 0));
                        Point p2 = CanvasAreaX.PointToScreen(new Point(ta.Width, ta.Height));
                        Point p4 = GridCanvas.PointToScreen(new Point(0, 0));

                        // Places the page-title popup 50 pixels right of the grid's screen origin.
                        // It sits 90 pixels plus the text area's on-screen height below that
                        // origin.
                        CreatePageTitleSettingPopup(new Point(p4.X + 50, p4.Y + (p2.Y - p.Y) + 90));
                    }

                    if (selectedTA != null)
                    {
                        // Centres the selected area horizontally. Example: a viewport of 1017 with
                        // a 17 scrollbar leaves 1000. A 400-wide area at zoom 1.5 is 600, so the
                        // target X is reduced by (1000 - 600) / 2 = 200.
                        double dispWidth = ScrollView.ActualWidth - SystemParameters.VerticalScrollBarWidth;
                        ToBeScrollPosX -= (dispWidth - (selectedTA.Width * zoomRatio)) / 2;
                    }
                    ScrollView.ScrollToHorizontalOffset(ToBeScrollPosX);

                    if (ToBeChangeFocusTA != null)
                    {
                        // Focus変更前と変更後を、mouseisinsideをfalseにしておくために、このことをする。
                        if (currentTA != null)
                            currentTA.mouseIsInside = false;
                        // Input on the old area is finished before currentTA is switched, so the
                        // old area's caret and edit state are closed out.
                        textInputFinish(true);
                        currentTA = ToBeChangeFocusTA;
                        currentTA.IsSelected = true;

                        ToBeChangeFocusTA.keyInFinish = false;
                        ToBeChangeFocusTA.focusReady = true;
                        ToBeChangeFocusTA.Focus();

                        // Focus移動したときの関連プロパティ更新
                        SetCursorPosTA = ToBeChangeFocusTA;
                        ToBeChangeFocusTA = null;

                        // Any caret timer still pending is cancelled first, so only one delayed
                        // caret placement runs.
                        if (dispatcherTimerSCP != null)
                        {
                            dispatcherTimerSCP.Stop();
                            dispatcherTimerSCP = null;
                        }

                        dispatcherTimerSCP = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal); //DispatcherPriorityを指定
                        dispatcherTimerSCP.Interval = new System.TimeSpan(0, 0, 0, 0, 100);
                        dispatcherTimerSCP.Tick += new System.EventHandler(SetCursorPosTimer_Tick);
                        dispatcherTimerSCP.Start();
                    }
                }


                // Selection handles, rulers and the attention-area path depend on the zoom, so
                // they are redrawn at the new scale.
                if (handleList.Count > 0)
                    ReDrawHandleChip();

                DrawMyHorzGauge();
                DrawMyVertGauge();

                if (DispAttentionArea)
                    ReMakeAttentionAreaPath();

                // The slider holds a ratio and the spinners hold percents, so 1.25 becomes 125.
                // The inequality check stops the spinner and slider handlers from re-triggering
                // each other endlessly.
                if ((CanvasZoomSpinner2 != null) && (zoomRatio != (CanvasZoomSpinner2.Value / 100)))
                {
                    CanvasZoomSpinner.Value = zoomRatio * 100.0;
                    CanvasZoomSpinner2.Value = (int)((zoomRatio * 100.0));
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }
        /// <summary>
        /// Converts the spinner's percent back to a ratio, so 150 becomes 1.5. The slider is set
        /// only when the value actually differs.
        /// </summary>
        private void CanvasZoomSpinner_ValueChanged(object sender, object e)
        {
            try
            {
                double nValue = CanvasZoomSpinner.Value / 100.0;
                if ((zoomRatio != nValue) && (CanvasZoom != null))
                    CanvasZoom.Value = nValue;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }
        /// <summary>
        /// Rebuilds all selection handles after a zoom change: it clears the current chips and adds
        /// handles for each selected item in order.
        /// </summary>
        private void ReDrawHandleChip()
        {
            if (handleList.Count == 0) return;
            resetHandleChip(true);
            for (int i = 0; i < selectedList.Count; i++)
                addHandles(selectedList[i]);
        }

        #region DrawingImageの背景色付き枠作り
        public System.Windows.Media.Drawing GetFrameDrawing()
        {
            GeometryDrawing drawing = new GeometryDrawing();
            
            return drawing;
        }
        #endregion

        #region テキスト入力エリア挿入処理

        /// <summary>
        /// The template-edit toolbar button reuses the normal text-area tool handler.
        /// </summary>
        private void Toolbar_TE_TextArea_Click(object sender, RoutedEventArgs e)
        {
            ToolbarTextArea_Click(sender, e);
        }
        /// <summary>
        /// Toggles the text-area drawing tool. When the button has just been unchecked, it returns
        /// to the selection tool that fits the current mode and stops. Otherwise it clears the
        /// selection, loads the add-text cursor, disables the arrow panels and detaches the object
        /// mouse handlers so clicks reach the canvas. It then sets the draw mode.
        /// </summary>
        private void ToolbarTextArea_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                C1ToolbarToggleButton tb = (C1ToolbarToggleButton)sender;

                // 選択状態にする
                if (tb.IsChecked == false)
                {
                    if (TemplateEditMode)
                        this.Toolbar_SelMode2.IsChecked = true;
                    else if (UseCustomTemplate)
                        this.Toolbar_TE_SelMode.IsChecked = true;

                    resetAttrArea(tb);
                    StopGaugeLabel();
                    return;
                }
                resetSelectedItem();
                drawToggleBtn = tb;
                resetAttrArea(tb);
                // Loads the cursor from an application resource. If the stream is missing, the
                // exception is caught below and shown to the user.
                Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addText.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddText;

                // The C-prefixed arrow panels are used when they exist; otherwise the plain ones
                // are used.
                if (CArrowStPanel != null)
                {
                    CArrowStPanel.IsEnabled = CArrowExPanel.IsEnabled = false;
                }
                else
                {
                    ArrowStPanel.IsEnabled = ArrowExPanel.IsEnabled = false;
                }
                drawMode = DRAW_MODE.DRAW_TEXT_AREA;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();

                // A transparent font colour is treated as unset and replaced with the stored CMYK
                // default.
                if (FontColor.SelectedColor == Colors.Transparent)
                    FontColor.SetSelectedCmyk(FontColorCmykStr);
                StartGaugeLabel();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        #endregion

        #region テンプレ編集
        /// <summary>
        /// テンプレ編集モードの保存ボタンが押された。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Toolbar_TE_Save_Click(object sender, RoutedEventArgs e)
        {
            // Writes the current page's template file first, then runs the full book save.
            PageData pd = PageDatas.GetPageData(CurrentPageIdx);
            fileMgr.WriteTemplateFile(TemplateFileName, pd);

            Menu_BookSave_Click(null, null);
        }

        /// <summary>
        /// テンプレ編集モードのリセットボタンが押された。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Toolbar_TE_Reset_Click(object sender, RoutedEventArgs e)
        {
            // Reset and Cancel both reload the page's template through the modal WaitAlertWin.
            // Reset differs only in clearing the page's TemplateTextData before the reload.
            // Declining the dialog leaves everything unchanged.
            MessageBoxResult result = MessageBox2.ShowOKCancel(
                "表示テンプレートをリセットして初期設定状態に戻します。" + Environment.NewLine +
                "テンプレ編集内容は全消去され、テキスト・画像などのデータも失われます。" + Environment.NewLine +
                "リセットをしますか？",
                "テンプレートのリセット",
                "リセットする(_O)",
                "リセットしない(_C)",
                MessageBoxImage.Question, 800);
            if (result != MessageBoxResult.OK)
                return;
    
            // 使用しているテンプレートを初期設定状態に戻します。
            ChangeTemplateName = PageDatas.GetPageData(CurrentPageIdx).TemplateName;
            PageDatas.GetPageData(CurrentPageIdx).TemplateTextData = null;
            SelectedChgTemplateLBI = null;
            WaitAlertWin w = new WaitAlertWin();
            w.toolbarBD = this;
            w.TypeOfProcess = WaitAlertWin.ProcessType.TEMPLATE_CHG;
            w.ShowDialog();
        }

        /// <summary>
        /// テンプレ編集モードの元に戻すボタンが押された。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Toolbar_TE_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Same reload as Reset, but TemplateTextData on the page is kept.
            MessageBoxResult result = MessageBox2.ShowOKCancel(
                "未保存の編集内容をキャンセルして、表示テンプレートを最新の保存状態に戻してよいですか？" ,
                 "テンプレ編集内容のキャンセル",
                 "状態を戻す(_O)",
                 "状態を戻さない(_C)",
                 MessageBoxImage.Question, 800);
            if (result != MessageBoxResult.OK)
                return;

            // 使用しているテンプレートを最新の保存状態に戻します。
            ChangeTemplateName = PageDatas.GetPageData(CurrentPageIdx).TemplateName;
            SelectedChgTemplateLBI = null;
            WaitAlertWin w = new WaitAlertWin();
            w.toolbarBD = this;
            w.TypeOfProcess = WaitAlertWin.ProcessType.TEMPLATE_CHG;
            w.ShowDialog();
        }

        /// <summary>
        /// Grid内のGridにもう１つGridが入っているという状態において、本当にないと削除できないみたいだった。
        /// ならば、Control.Clearしてからやればいいのかもしれない。
        /// </summary>
        private void ToBeIdleForReloadPagePanel()
        {
            // Clears the page panel and waits for pending drawing before the panel is rebuilt.
            PagePanel.Children.Clear();
            WaitForDrawingFinish();

            for (int i = 0, Count = 0; i < PagePanel.Children.Count; i++)
            {
                Grid g3 = (Grid)PagePanel.Children[i];
                StackPanel sp2 = (StackPanel)g3.Children[0];

                for (int j = 0; j < sp2.Children.Count; j++, Count++)
                {
                    StackPanel sp3 = (StackPanel)sp2.Children[j];
                    ((Grid)sp3.Children[0]).Children.RemoveAt(0);
                    if (PageDatas.GetPageData(Count).SpreadTwoPage)
                        Count++;
                }
            }

            // Rebuilds the thumbnails in groups of four slots, with a new unit grid each time the
            // slot count wraps to zero. A two-page spread fills two slots and skips the next page
            // index. Example: if page 1 is a spread, pages 0 and 1 use three slots and page 2 is
            // skipped. Page 3 fills the fourth slot, and page 4 starts a new grid.
            for (int i = 0, Count = 0; i < PageDatas.PageDataList.Count; i++)
            {
                if (Count == 0)
                    PageDatas.CreateUnit4Grid(); // ４個用の場所を確保してやる。

                int LastIdx = PagePanel.Children.Count - 1;
                Grid g3 = (Grid)PagePanel.Children[LastIdx];
                PageData pd = PageDatas.PageDataList[i];

                // 親がGridに変化させたために対処。
                if (ListPageThumbForBookSave[i].Parent != null)
                    if (ListPageThumbForBookSave[i].Parent.GetType() == typeof(StackPanel))
                        ((StackPanel)ListPageThumbForBookSave[i].Parent).Children.Remove(ListPageThumbForBookSave[i]);
                    else if (ListPageThumbForBookSave[i].Parent.GetType() == typeof(Grid))
                        ((Grid)ListPageThumbForBookSave[i].Parent).Children.Remove(ListPageThumbForBookSave[i]);

                // The thumbnail was detached above because a WPF element can have only one parent.
                // It could sit in a StackPanel or a Grid.
                AddCanvasPageImage(g3, i, false, 0, pd.SpreadTwoPage, false, pd.SpreadTwoPage, ListPageThumbForBookSave[i], false, true, PageDatas.PageDataList[i].SpreadTwoPage);
                Count++;
                if (PageDatas.PageDataList[i].SpreadTwoPage)
                {
                    // 見開き設定の場合には、さらにもう１つ配置するので、カウンタも増やしておく。
                    i++;
                    Count++;
                }
                if (Count >= 4)
                    Count = 0;
            }
            WaitDrawFinishAndRemakePageThumb();

            // After the thumbnails are regenerated, the current page's thumbnail is marked as the
            // selected one.
            SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), true);
        }

        /// <summary>
        /// Leaves template edit. It asks for confirmation unless the shortcut pattern is active,
        /// and checks grouped text areas against the attention area. If the user goes back, nothing
        /// else changes. Otherwise every group is ungrouped, the page template is written, and the
        /// page panel is rebuilt at idle priority.
        /// </summary>
        public void BookEditBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!isShortcutPattern)
            {
                MessageBoxResult result = MessageBox2.ShowOKCancel(
                    "テンプレ編集モードを終了して、ブック編集に戻ってよいですか？" + Environment.NewLine + Environment.NewLine +
                    "※重要なテンプレ編集を行った場合は、早目にデータ保存を行ってください。" 
                    ,
                   "ブック編集に戻る",
                   "戻る(_O)",
                   "戻らない(_C)",
                   MessageBoxImage.Question, 800);
                if (result != MessageBoxResult.OK)
                    return;
            }

            //文字切れリスクを避けるために、グループ化を解除してから、文字切れリスクの確認の上、グループ化を解除する。
            CancelProcessByCanvasSpaceClick(CanvasAreaX, null);

            List<List<Point>> joinedInnerPoints = new List<List<Point>>();
            int AttentionAreaMemo = 0;
            // j counts upward while i counts down, so the restore loop below must pair j with i in
            // the same way.
            for (int i = GroupBoxList.Count - 1, j = 0; i >= 0; i--, j++) // Canvas階層の一番下にあるオブジェクトから出力する。
            {
                joinedInnerPoints.Add(new List<Point>());
                double BaseRectX = Canvas.GetLeft(GroupBoxList[i]);
                double BaseRectY = Canvas.GetTop(GroupBoxList[i]);
                for (int k = 0; k < GroupInnerObjects[i].Count; k++)
                {
                    // ・保存前にグループ化されていた場合は、解除して座標をxmlへの保存と同じようにする。

                    // ・矩形の絶対位置（キャンバス内）がわからないと、要素の絶対位置がわからない。しかし、矩形のRotate値だけを展開した状態にするわけにはいかない。
                    //   子要素（位置ゼロに対する論理位置）がもともと持っていた「Left」「Top」を退避して再展開してやる。
                    // ・子要素自体の「Left」「Top」を出力してやる。
                    // ・解除された場合には、回転用矩形の座標を利用するけど、それを退避する必要はない。元々、回転用矩形と保存対象物との相対座標がわからないと回転後のサイズは計算できないから。
                    // ・要素を展開して取り扱う以上は、座標の管理を続けないといけないので、以下ではそれを行っている。正規のリンク管理とは別。

                    joinedInnerPoints[j].Add(new Point(Canvas.GetLeft(GroupInnerObjects[i][k]), Canvas.GetTop(GroupInnerObjects[i][k])));
                    // An inner object's canvas position is its group box position plus the offset
                    // of the group child at k + 1. For example, a box at (100, 200) with that
                    // child at (30, 40) places the object at (130, 240).
                    Canvas.SetLeft(GroupInnerObjects[i][k], Canvas.GetLeft(GroupBoxList[i].Children[k + 1]) + BaseRectX);
                    Canvas.SetTop(GroupInnerObjects[i][k], Canvas.GetTop(GroupBoxList[i].Children[k + 1]) + BaseRectY);

                    // 文字切れ注意領域のチェック
                    if (GroupInnerObjects[i][k] is TextArea)
                    {
                        int Dum = 0;
                        // The area counts once if either call reports an intersection. The index
                        // passed by ref is ignored.
                        if (IsIntersectAttentionArea((TextArea)GroupInnerObjects[i][k], true, ref Dum) || IsIntersectAttentionArea((TextArea)GroupInnerObjects[i][k], false, ref Dum))
                            AttentionAreaMemo++;
                    }
                }
            }
            // Puts every inner object back at its saved coordinates, so the check has no lasting
            // effect on the layout.
            for (int i = GroupBoxList.Count - 1, j = 0; i >= 0; i--, j++)
            {
                for (int k = 0; k < GroupInnerObjects[i].Count; k++)
                {
                    Canvas.SetLeft(GroupInnerObjects[i][k], joinedInnerPoints[j][k].X);
                    Canvas.SetTop(GroupInnerObjects[i][k], joinedInnerPoints[j][k].Y);
                }
            }

            // 注意領域に掛かっているテキストボックスがある
            if (AttentionAreaMemo > 0)
            {
                bool OrderWarningMemo = false;

                // Custom cancel text applies only to this dialog and is cleared right after it
                // closes.
                MessageBox2.cancelButtonText = "ブック編集";
                MessageBoxResult result = MessageBox2.ShowOKCancel(
                    "製本時に文字切れリスクがある「注意領域（ページ外周の斜線部）」の上にテキストボックスが配置されています。「テンプレ編集」にて、テキストボックスを「ページ内側方向」に移動して、本警告が表示されない状態にしてから注文は行ってください（いますぐの変更を推奨）。詳細は下記リンクへ" + Environment.NewLine +
                    Environment.NewLine 
                    ,
                  "文字切れリスクの警告",
                  "テンプレ編集へ戻る",
                  MessageBoxImage.Warning,
                  false, // 次回より表示しない
                  ref OrderWarningMemo,
                  false, // 「という表示されるリンク」を付けない
                                         "",
                                        700,    // フィールドの幅　
                                         true, // リンクを利用する
                                         links: new object[]
                                       {
                                           "https://lantera.com/howto/howto-242/", "文字切れ回避方法について"                                                      
                                       });
                MessageBox2.cancelButtonText = null;
                // OK means going back to template edit, and Escape also aborts the exit. Only the
                // explicit cancel button continues to book edit.
                if ((result == MessageBoxResult.OK) || (MessageBox2.CancelByEscapeKey))
                    return; // 何もせずに、戻ってしまう。
            }


            // Each group is passed to UnGrouping_Click through a MenuItem named "_" plus its
            // index. Groups are processed from the highest index down.
            for (int i = GroupBoxList.Count - 1; i >= 0; i--)
            {
                MenuItem MI = new MenuItem();
                MI.Name = "_" + i.ToString();
                UnGrouping_Click(MI, null);
            }

            PageData pd = PageDatas.GetPageData(CurrentPageIdx);
            fileMgr.WriteTemplateFile(TemplateFileName, pd);

            // Queued at ApplicationIdle, so the panel rebuild runs after the remaining statements
            // and pending layout work. The lines below run before it.
            this.Dispatcher.BeginInvoke((Action)ToBeIdleForReloadPagePanel, DispatcherPriority.ApplicationIdle);

            // ボタン状態再構築
            SetButtonStateForTemplateEditEnd();
            WaitDrawFinishAndRemakePageThumb();
            PagePanel.InvalidateVisual();
            ControlPage3ButtonVisibility();

            ChangeItemAttrAreaVisibility();
            // The edit-mode flag is cleared last, after the buttons and attribute area have been
            // switched back.
            isEditMode = false;
        }

        #endregion





    }
}

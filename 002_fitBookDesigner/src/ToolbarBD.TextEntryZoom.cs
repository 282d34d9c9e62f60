using C1.WPF.Toolbar;
using System;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Threading;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Prepares a newly placed image by enabling drop, giving it a numbered name and putting it
        /// on the LAYER_BACK_ILLUST2 z-layer.
        /// </summary>
        public void SetImageRectInitial(ImageRect image, double X, double Y)
        {
            image.AllowDrop = true;
            // The counter is pre-incremented before the name is built, so each call yields a new
            // suffix as long as imageMaxNum is not reset; with the counter at 3 the name ends in
            // "4" and the counter is left at 4.
            image.Name = IMAGE_NAME_PREFIX + (++imageMaxNum).ToString();
            Panel.SetZIndex(image, LAYER_BACK_ILLUST2);
        }

        /// <summary>
        /// Only reacts while drawMode is DRAW_TEXT_INPUT, which TextInputModeStart sets; typing
        /// into an area then makes it currentTA and disables the vertical justify control.
        /// </summary>
        private void TextArea_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (drawMode != DRAW_MODE.DRAW_TEXT_INPUT)
                return;
            currentTA = (TextArea)sender;
            this.TextJustifyVert.IsEnabled = false;
        }

        private void TextArea_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TextArea_MouseEnter");
            }
        }

        //--以下から拡大率に絡む標準からの追加分--

        private void AreaZoomCalcAndExec()
        {
            // Picks the rubber-band rectangle for the active canvas area: RubberRect2 for
            // CanvasArea2, RubberRect1R for CanvasArea1R, and RubberRect for any other area.
            Rectangle rect = RubberRect;
            if (CanvasAreaX == CanvasArea2)
                rect = RubberRect2;
            else if (CanvasAreaX == CanvasArea1R)
                rect = RubberRect1R;

            double svWidth = ScrollView.ActualWidth;
            double svHeight = ScrollView.ActualHeight;
            // The rectangle is sized in canvas units, so it is scaled by the current zoomRatio to
            // get its on-screen size before it is compared with the viewport.
            double rectWidth = rect.Width * zoomRatio;
            double rectHeight = rect.Height * zoomRatio;
            // Each rate is the factor by which the zoom could grow for that dimension to fill the
            // viewport; an 800x600 viewport and a 200x100 scaled rectangle give 4 and 6. A zero
            // width or height gives an infinite double rate.
            double rectRate4Width = svWidth / rectWidth;
            double rectRate4Height = svHeight / rectHeight;

            // The pre-zoom value and offsets are saved before CanvasZoom.Value changes, so
            // Menu_ZoomOutBack_Click can return to exactly this view.
            ZoomRatioByBeforeZoom = CanvasZoom.Value;
            SVoffsetXByBeforeZoom = ScrollView.HorizontalOffset;
            SVoffsetYByBeforeZoom = ScrollView.VerticalOffset;

            // Using the smaller rate keeps the whole rectangle visible; in the 4 and 6 example the
            // zoom is multiplied by 4, so 1.0 becomes 4.0.
            if (rectRate4Width < rectRate4Height)
                CanvasZoom.Value *= rectRate4Width;
            else
                CanvasZoom.Value *= rectRate4Height;
            // Flags a pending scroll whose target is the rectangle's left and top plus the canvas
            // area's offset, minus one, scaled by zoomRatio.
            ToDoScrollPosChange = true;

            ToBeScrollPosX = (Canvas.GetLeft(rect) + Canvas.GetLeft(CanvasAreaX) - 1) * zoomRatio;//全く同様のコードが2カ所 処理変更時合わせて。
            ToBeScrollPosY = (Canvas.GetTop(rect) + Canvas.GetTop(CanvasAreaX) - 1) * zoomRatio;

            // CanvasZoom_ValueChanged is invoked directly with null sender and arguments, so it
            // must cope with both; the area-zoom flag is set only after the zoom has been applied.
            CanvasZoom_ValueChanged(null, null);
            ZoomCanvasByAreaZoom = true;
        }

        /// <summary>
        /// Restores the zoom and scroll offsets saved by AreaZoomCalcAndExec and does nothing
        /// unless ZoomCanvasByAreaZoom is set. The flag is not cleared here, so repeated clicks
        /// restore the same saved view again.
        /// </summary>
        private void Menu_ZoomOutBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ZoomCanvasByAreaZoom)
                    return;

                // The zoom value is restored before scrolling, and CanvasZoom_ValueChanged runs
                // last so it sees the restored zoom.
                CanvasZoom.Value = ZoomRatioByBeforeZoom;
                ScrollView.ScrollToVerticalOffset(SVoffsetYByBeforeZoom);
                ScrollView.ScrollToHorizontalOffset(SVoffsetXByBeforeZoom);
                CanvasZoom_ValueChanged(null, null);


            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_ZoomOutBack_Click");
            }

        }

        /// <summary>
        /// Fits the whole canvas frame into the scroll viewer. Scroll bar sizes are subtracted from
        /// the viewport, and CANVAS_FRAME_OFF_FOR_100 is added to the frame size so the margin
        /// around the frame also fits. No previous view is saved, so neither zoom-back path returns
        /// from this fit.
        /// </summary>
        public void SetZoomRatio4JustFitToInnerScrollViewer()//InnerScrollViewerでなく直近の親のScrollViewerで
        {
            double svWidth = ScrollView.ActualWidth - SystemParameters.VerticalScrollBarWidth;
            double svHeight = ScrollView.ActualHeight - SystemParameters.HorizontalScrollBarHeight;
            double canvasWidth = (CanvasFrame.Width + CANVAS_FRAME_OFF_FOR_100) * zoomRatio;
            double canvasHeight = (CanvasFrame.Height + CANVAS_FRAME_OFF_FOR_100)  * zoomRatio;
            // A 1000x700 usable viewport against a 2000x1000 scaled frame gives 0.5 and 0.7; the
            // smaller, 0.5, halves the zoom so the frame fits both ways.
            double canvasRate4Width = svWidth / canvasWidth;
            double canvasRate4Height = svHeight / canvasHeight;

            if (canvasRate4Width < canvasRate4Height)
                CanvasZoom.Value *= canvasRate4Width;
            else
                CanvasZoom.Value *= canvasRate4Height;
            ToDoScrollPosChange = true;
            // The scroll target is the frame's top-left moved back by the same offset and scaled
            // by zoomRatio, so the margin shows at the top-left.
            ToBeScrollPosX = (Canvas.GetLeft(CanvasFrame) - CANVAS_FRAME_OFF_FOR_100) * zoomRatio;
            ToBeScrollPosY = (Canvas.GetTop(CanvasFrame) - CANVAS_FRAME_OFF_FOR_100) * zoomRatio;

            CanvasZoom_ValueChanged(null, null);
        }

        //テキストの再入力を促す機能付きの機能変更
        public void ChangeZoomRate4TextBox()
        {
            // Zooms onto the selected text area when input begins; it is called from
            // TextArea_MouseDown and TextInputModeStart. Nothing happens in template edit mode or
            // without a selected area, and with AutoZoomTextBox off a page-number or page-title
            // area opens the page title popup instead of zooming.
            if (TemplateEditMode)
                return;
            if (selectedTA == null)
                return;
            // Past the guard above, selectedTA is non-null, so ta is selectedTA here.
            TextArea ta = (selectedTA != null) ? selectedTA : currentTA;
            if (!AutoZoomTextBox)  //旧機能の呼び出し部分
            {
                if (ta != null && (ta.PageNumber || ta.PageTitle))
                    CreatePageTitleSettingPopup(new Point(0, 0)); //全くの0,0の場合にだけ画面中央にポップアップを表示する。
            }
            else
            {
                // Page-number and page-title areas skip both early exits below, so they are zoomed
                // even when already larger than the viewport or when the zoom would shrink.
                Boolean isNumTextArea = false;
                if (ta != null && (ta.PageNumber || ta.PageTitle)) //isNumTextAreaを切替えたら操作性変わるからちゃんと選択しなおせる方式でいいやね
                    isNumTextArea = true;                      //ズームアウト実行した際に、呼び出されたズーム位置関係で再入力機能そぐわないので。


                double crzoomRatio = zoomRatio;
                double svWidth = ScrollView.ActualWidth - SystemParameters.VerticalScrollBarWidth;
                double svHeight = ScrollView.ActualHeight - SystemParameters.HorizontalScrollBarHeight;
                double textWidth = selectedTA.Width * zoomRatio;
                double textHeight = selectedTA.Height * zoomRatio;

                // An ordinary area already larger than the usable viewport is left alone, since
                // fitting it would shrink the view.
                if ((svWidth < textWidth || svHeight < textHeight) && !isNumTextArea)
                    return;

                // The 0.95 factor leaves a 5% margin; a 1000 px usable width and a 200 px scaled
                // text width give 1000/200*0.95 = 4.75.
                double textRate4Width = svWidth / textWidth * 0.95;
                double textRate4Height = svHeight / textHeight * 0.95;

                // A rate below 1 would zoom out, which ordinary areas skip.
                if ((textRate4Width < 1 || textRate4Height < 1) && !isNumTextArea)
                    return;

                // The pre-zoom view is saved only on the first text zoom; while
                // ZoomCanvasByTextSelected stays true, later text zooms keep it, so
                // BackToOriginalZoomSettings returns to the view from before any text zoom.
                if (!ZoomCanvasByTextSelected)
                {
                    ZoomRatioByTextSelected = CanvasZoom.Value;
                    SVoffsetXByTextSelected = ScrollView.HorizontalOffset;
                    SVoffsetYByTextSelected = ScrollView.VerticalOffset;
                }
                if (textRate4Width < textRate4Height)
                    CanvasZoom.Value *= textRate4Width;
                else
                    CanvasZoom.Value *= textRate4Height;
                ToDoScrollPosChange = true;
                // Same pending scroll target as the area zoom, based on the text area's position
                // inside the active canvas area.
                ToBeScrollPosX = (Canvas.GetLeft(selectedTA) + Canvas.GetLeft(CanvasAreaX) - 1) * zoomRatio;
                ToBeScrollPosY = (Canvas.GetTop(selectedTA) + Canvas.GetTop(CanvasAreaX) - 1) * zoomRatio;

                CanvasZoom_ValueChanged(null, null);
                ZoomCanvasByTextSelected = true;
            }
        }

        /// <summary>
        /// Moves text input to another area and places the caret at CursorPos. With AutoTextZoom
        /// unchecked or indeterminate it ends input on the current area, focuses the new one,
        /// stores the area and position in SetCursorPosTA and ToBeChangeCursorPos, and starts a 100
        /// ms timer handled by SetCursorPosTimer_Tick. With AutoTextZoom checked it zooms onto the
        /// area and leaves the focus change recorded in ToBeChangeFocusTA and ToBeChangeCursorPos.
        /// </summary>
        public void ChangeTextFocusAndViewAdjustment(TextArea text, int CursorPos, TextArea CurrentText)
        {
            //テキストの再入力を促す機能付きの機能変更
            if (AutoTextZoom.IsChecked != true)
            {
                // The old area's mouseIsInside is cleared before textInputFinish(true) ends its
                // input and currentTA is replaced.
                if (currentTA != null)
                {
                    currentTA.mouseIsInside = false;
                }
                textInputFinish(true);
                currentTA = text;
                currentTA.IsSelected = true;
                currentTA.keyInFinish = false;
                currentTA.focusReady = true;
                currentTA.Focus();
                this.TextJustifyVert.IsEnabled = false; //ズーム処理機能変更に伴い追加
                SetCursorPosTA = currentTA;
                ToBeChangeCursorPos = CursorPos;
                // Any pending timer is stopped and dropped first, so after rapid switches only the
                // newest timer runs, with the latest cursor position.
                if (dispatcherTimerSCP != null)
                {
                    dispatcherTimerSCP.Stop();
                    dispatcherTimerSCP = null;
                }
                dispatcherTimerSCP = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Normal);
                dispatcherTimerSCP.Interval = new TimeSpan(0, 0, 0, 0, 100);
                dispatcherTimerSCP.Tick += new EventHandler(SetCursorPosTimer_Tick);
                dispatcherTimerSCP.Start();
            }
            else
            {
                ToBeChangeFocusTA = text;
                ToBeChangeCursorPos = CursorPos;
                // The pre-zoom value is overwritten on every call here, and the zoom is set
                // outright rather than multiplied: viewport size over unscaled text size, times
                // 0.9. An 800x600 viewport and a 100x200 area give 7.2 and 2.7, so the zoom
                // becomes 2.7.
                ZoomRatioByTextSelected = CanvasZoom.Value;
                double svWidth = ScrollView.ActualWidth;
                double svHeight = ScrollView.ActualHeight;
                double width = svWidth / text.Width * 0.9;
                double height = svHeight / text.Height * 0.9;
                if (width < height)
                    CanvasZoom.Value = width;
                else
                    CanvasZoom.Value = height;
                ToDoScrollPosChange = true;
                ToBeScrollPosX = (Canvas.GetLeft(text) + Canvas.GetLeft(CanvasAreaX) - 1) * zoomRatio;
                ToBeScrollPosY = (Canvas.GetTop(text) + Canvas.GetTop(CanvasAreaX) - 1) * zoomRatio;
                CanvasZoom_ValueChanged(null, null);
                ZoomCanvasByTextSelected = true;
            }
        }

        /// <summary>
        /// Undoes the text zoom: closes an open page title popup, then, if a text zoom is active,
        /// clears ZoomCanvasByTextSelected and restores the zoom and offsets saved on the first
        /// text zoom.
        /// </summary>
        private void BackToOriginalZoomSettings()
        {
            if (PageTitleApplyPopup != null && PageTitleApplyPopup.IsOpen)
            {
                PageTitleApplyPopup.IsOpen = false;
                PageTitleApplyPopup = null;
            }

            // With ZoomCanvasByTextSelectedTA set and no selected or current area, that flag is
            // turned into ZoomCanvasByTextSelected so the restore below runs.
            if (ZoomCanvasByTextSelectedTA && selectedTA == null && currentTA == null)
            {
                ZoomCanvasByTextSelected = true;
                ZoomCanvasByTextSelectedTA = false;
            }

            if (!ZoomCanvasByTextSelected)
                return;

            ZoomCanvasByTextSelected = false;
            
            CanvasZoom.Value = ZoomRatioByTextSelected;
            ScrollView.ScrollToVerticalOffset(SVoffsetYByTextSelected);
            ScrollView.ScrollToHorizontalOffset(SVoffsetXByTextSelected);
            CanvasZoom_ValueChanged(null, null);

            // TextZoomIsEnd stays false until the dispatcher reaches ApplicationIdle priority,
            // after work queued at higher priorities such as layout and rendering;
            // ToBeIdleForTextZoomEnd then sets it true.
            TextZoomIsEnd = false;
            this.Dispatcher.BeginInvoke(new Action(ToBeIdleForTextZoomEnd), DispatcherPriority.ApplicationIdle);

        }

        /// <summary>
        /// Dispatcher callback queued by BackToOriginalZoomSettings; marks the zoom-back as
        /// settled.
        /// </summary>
        private void ToBeIdleForTextZoomEnd()
        {
            TextZoomIsEnd = true;
        }

        //--以上から拡大率に絡む標準からの追加分--

        private void TextArea_MouseDown(object sender, MouseEventArgs e)
        {
            // Left-click handler for text areas, tested in this order: right clicks are ignored,
            // spuit mode swallows the click, hidden areas are ignored, grouped items select their
            // group, shift-click may extend a multi-selection, a first click selects an area, a
            // click on the selected area starts input, and a click elsewhere switches the
            // selection. Marking the event handled up front keeps ordinary handlers on parent
            // elements from also processing it.
            try
            {
                if (e.RightButton == MouseButtonState.Pressed) return;
                e.Handled = true;
                if (IsSpuitMode)
                {
                    e.Handled = true;
                    return;
                }
                if (((FrameworkElement)sender).Visibility == Visibility.Hidden)
                    return;
                // The clicked item's parent canvas goes to CheckAndSwitchCanvasArea before any
                // selection state is touched.
                CheckAndSwitchCanvasArea((Canvas)((FrameworkElement)sender).Parent, e);

                // -1 means the item is not grouped; any other value indexes groupList.
                int idx = GetGroupInfoIndex(sender);
                if (idx != -1)  //グループ化されたオブジェクトが選択された
                {
                    // A previously selected group loses its outline and any individual selection
                    // and handles are cleared, so only the clicked group is outlined in red.
                    if (selectedGroup != null)
                    {
                        ClearSelectionInGroupingItems();
                        if (selectedGroup.selectRect != null)
                            selectedGroup.selectRect.Stroke = new SolidColorBrush(Colors.Transparent);
                        selectedGroup = null;
                    }
                    if (selectedList.Count > 0)
                    {
                        selectedList.Clear();
                        resetHandleChip();
                    }
                    selectedGroup = groupList[idx];
                    if (selectedGroup.selectRect != null)
                        selectedGroup.selectRect.Stroke = Brushes.Red;
                    selectedGroup.selectRect.Visibility = Visibility.Visible;
                    e.Handled = true;
                    return;
                }
                // A click on an ungrouped item drops any group selection.
                if (selectedGroup != null)
                {
                    ClearSelectionInGroupingItems();
                    if (selectedGroup.selectRect != null)
                        selectedGroup.selectRect.Stroke = new SolidColorBrush(Colors.Transparent);
                    selectedGroup = null;
                }

                // Switching from another current area finishes its input with both zoom flags
                // cleared; afterwards ZoomCanvasByTextSelectedTA takes the saved
                // ZoomCanvasByTextSelected value, or stays true if it was true before, while
                // ZoomCanvasByTextSelected itself stays false.
                if (currentTA != null && currentTA != (TextArea)sender)
                {
                    bool ZoomCanvasByTextSelectedBK = ZoomCanvasByTextSelected;
                    bool ZoomCanvasByTextSelectedTABK = ZoomCanvasByTextSelectedTA;
                    ZoomCanvasByTextSelected = false;
                    ZoomCanvasByTextSelectedTA = false;

                    textInputFinish();

                    ZoomCanvasByTextSelectedTA = ZoomCanvasByTextSelectedBK;
                    if (ZoomCanvasByTextSelectedTABK)
                        ZoomCanvasByTextSelectedTA = ZoomCanvasByTextSelectedTABK;
                }
                //	2016/5/18 追加　shift+clickによる複数選択-----------------------
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    // Shift-click with nothing selected falls through to the normal
                    // single-selection path, and with a text area selected to the text-area
                    // multiple selection further down (which offers the link buttons).
                    if (selectedList.Count < 1 || selectedTA != null)
                    {
                        ;
                    }
                    else
                    {
                        // Shift-click on a non-text selection: an item already in the list,
                        // matched by Name, changes nothing; otherwise it is appended and gets
                        // handles. In both cases the canvas enable state is refreshed when
                        // ViewSpreadTwoPage is on and SpreadTwoPage is off.
                        e.Handled = true;
                        FrameworkElement cSender = (FrameworkElement)sender;
                        Boolean ret = false;
                        for (int i = 0; i < selectedList.Count; i++)
                        {
                            if (((FrameworkElement)selectedList[i]).Name == cSender.Name)
                            {
                                ret = true;
                            }
                        }
                        if (ret)
                        {
                            if(!SpreadTwoPage && ViewSpreadTwoPage)
                                SetCanvasEnableState(true);
                            return;
                        }
                        selectedList.Add(sender);
                        addHandles(sender);
                        if (!SpreadTwoPage && ViewSpreadTwoPage)
                            SetCanvasEnableState(true);
                        return;
                    }
                }
                if (selectedTA == null && currentTA == null)// テキスト枠が選択されていない状態でテキスト枠をクリック
                {
                    // With a custom template, page-number and page-title areas cannot be selected
                    // by clicking.
                    if (UseCustomTemplate && (((TextArea)sender).PageNumber || ((TextArea)sender).PageTitle))
                        return;
                    if (selectedList.Count > 1)  //	2016/5/9 1オブジェクトのみが選択されている場合は、以下の動作を行わない。
                    {
                        // If the clicked area is already part of the multi-selection, it becomes
                        // the primary item of its type and captures the mouse, leaving the other
                        // selected items in place.
                        for (int i = 0; i < selectedList.Count; i++)
                        {
                            if (selectedList[i] == sender)
                            {
                                if (e != null) e.Handled = true;
                                if (sender is ImageRect)
                                    selectedImage = (System.Windows.Controls.Image)sender;
                                else if (sender is MShape)
                                    selectedShape = (MShape)sender;
                                else if (sender is TextArea)
                                    selectedTA = (TextArea)sender;
                                ((FrameworkElement)sender).CaptureMouse();
                                ChangeItemAttrAreaVisibility();
                                return;
                            }
                        }
                    }

                    // Otherwise any earlier selection is reset and this area becomes the only
                    // selected text area.
                    if (selectedList.Count > 0 || selectedShape != null || selectedImage != null)
                        resetSelectedItem();
                    selectedTA = (TextArea)sender;
                    SetCaretForceOff();
                    selectedTA.SetTextLinkInfo(null);

                    // Page-number and page-title areas disable line-wrap setting and hide the
                    // horizontal-in-vertical option.
                    if (selectedTA.PageNumber || selectedTA.PageTitle)
                    {
                        LineWrapSetting.IsEnabled = false;
                        HorzInVert.Visibility = Visibility.Collapsed;
                    }
                    else
                        HorzInVert.Visibility = Visibility.Visible;

                    if (!TemplateEditMode)
                    {
                        selectedTA.IsSelected = true;
                        selectedTA.InvalidateVisual();  //TextAreaが選択されたらイベント呼んで枠ハンドル機能が壊れるのでイベント呼ばない。 2016/9/24
                    }
                    replaceSelectedList(selectedTA);
                    ChangeItemAttrAreaVisibility();

                    if (TemplateEditMode || UseCustomTemplate) //テンプレート編集時はイベントハンドラの追加を行う。行わないと、リサイズや移動による選択枠が表示されなくなる。 2016/9/18
                        addHandles(selectedTA);

                    selectedTA.MouseMove += new MouseEventHandler(TextArea_MouseMove);
                    // The mouse is captured only in the template modes, where handles were added
                    // above.
                    if (TemplateEditMode || UseCustomTemplate)
                        selectedTA.CaptureMouse();
                    SetTextAreaAttributesToScreen();

                    ItemPosOnLeftButtonDown = e.GetPosition((FrameworkElement)sender);

                    if (!TemplateEditMode)
                    {
                        // Focus is given with ForceFocus true; TextInputModeStart sets it false
                        // when typing actually begins.
                        selectedTA.ForceFocus = true;
                        selectedTA.Focus();
                        SetPresetTextButtonsEnableState();
                    }

                    return;
                }

                // In template modes a repeated click on the selected area does nothing, leaving
                // move and resize to its handles.
                if (currentTA == null && selectedTA == sender)
                {
                    if (TemplateEditMode || UseCustomTemplate)
                        return;
                }

                // Clicking the current input area after it lost keyboard focus only refocuses it.
                if (currentTA == sender && !currentTA.IsFocused)
                {
                    currentTA.Focus();
                    e.Handled = true;
                    return;
                }

                if (currentTA == null && selectedTA != null) // 枠は選択されているが、テキストをまだ入力していない状態でテキスト枠やオブジェクトをクリック
                {
                    //2016/5/9 1オブジェクトのみが選択されている場合は、以下の動作を行わない。
                    if (selectedList.Count > 1)
                    {
                        // Same primary-item switch as for the first selection, but without
                        // refreshing the attribute area.
                        for (int i = 0; i < selectedList.Count; i++)
                        {
                            if (selectedList[i] == sender)
                            {
                                if (e != null) e.Handled = true;
                                if (sender is ImageRect)
                                    selectedImage = (System.Windows.Controls.Image)sender;
                                else if (sender is MShape)
                                    selectedShape = (MShape)sender;
                                else if (sender is TextArea)
                                    selectedTA = (TextArea)sender;
                                ((FrameworkElement)sender).CaptureMouse();
                                return;
                            }
                        }
                    }

                    // A second click promotes the selected area to currentTA, clears selectedTA
                    // and lets ChangeZoomRate4TextBox zoom onto it; execution then falls through
                    // to TextInputModeStart at the end, which finds currentTA set and starts
                    // input.
                    if (selectedTA == sender)
                    {
                        if (!TemplateEditMode && !UseCustomTemplate)
                        {
                            currentTA = selectedTA;
                            ChangeZoomRate4TextBox();
                            selectedTA = null;
                            this.TextJustifyVert.IsEnabled = false;
                            SetPresetTextButtonsEnableState();

                        }
                        else//同じテキストエリアをクリックしても、テキスト入力にはならず、テキストエリアの移動・サイズ変更を行えるようにする。 2016/9/18
                            return;
                    }
                    else
                    {
                        //2016/5/18 modified 複数オブジェクトの選択処理----------------------
                        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                        {
                            // Shift-click on another object adds it to the selection. When every
                            // selected item is a TextArea, the link button is offered if the first
                            // item's LinkName is empty and the unlink button otherwise.
                            selectedList.Add(sender);
                            addHandles(sender);
                            ChangeItemAttrAreaVisibility();

                            bool best = true;
                            for (int i = 0; i < selectedList.Count; i++)
                            {
                                if (selectedList[i].GetType() != typeof(TextArea))
                                    best = false;
                            }
                            if (best)
                            {
                                if (((TextArea)selectedList[0]).LinkName == "")
                                {
                                    Toolbar_TextAreaLink.Visibility = Visibility.Visible;
                                    Toolbar_TextAreaLink.IsEnabled = true;
                                }
                                if (((TextArea)selectedList[0]).LinkName != "")
                                {
                                    Toolbar_TextAreaUnlink.Visibility = Visibility.Visible;
                                    Toolbar_TextAreaUnlink.IsEnabled = true;
                                }
                            }

                            return;
                        }
                        //------------------------------------------------------------

                        bool ZoomCanvasByTextSelectedBK = ZoomCanvasByTextSelected;
                        // The text zoom flag is captured before resetSelectedItem runs; when it
                        // was set, WaitForDrawingFinish runs before the new area is marked
                        // selected.
                        resetSelectedItem();
                        selectedTA = (TextArea)sender;
                        SetCaretForceOff();
                        selectedTA.SetTextLinkInfo(null); // イメージ取得
                        SetPresetTextButtonsEnableState();
                        if (selectedTA.PageNumber || selectedTA.PageTitle)
                        {
                            LineWrapSetting.IsEnabled = false;
                            HorzInVert.Visibility = Visibility.Collapsed;
                        }
                        else
                            HorzInVert.Visibility = Visibility.Visible;
                        SetTextAreaAttributesToScreen();
                        ChangeItemAttrAreaVisibility();

                        if (ZoomCanvasByTextSelectedBK)
                        {
                            WaitForDrawingFinish();
                        }

                        if (!TemplateEditMode && !UseCustomTemplate)  //テンプレートエディットモードでTextArea選択時にフォーカス当てると、通常編集時と同じにテキストボックスの入力文字列が表示されてしまう。 2016/9/18
                                                                      //ズーム表示が正しく実施される不具合、再度確認要（2016/9/24) ※結局原因不明、Lsitへの追加時もイベント発生させずズーム処理した。2016/9/28
                        {
                            selectedTA.IsSelected = true;
                            selectedTA.InvalidateVisual();
                        }
                        replaceSelectedList(selectedTA);

                        ItemPosOnLeftButtonDown = e.GetPosition((FrameworkElement)sender);

                        addHandles(sender);
                        DrawMyHorzGauge();
                        DrawMyVertGauge();
                        return;
                    }
                }

                // Reached when the click is on the current area or after the promotion above;
                // input mode starts and the gauges are redrawn.
                TextInputModeStart();

                DrawMyHorzGauge();
                DrawMyVertGauge();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TextArea_MouseDown");
            }
        }

        /// <summary>
        /// A selected area that is not yet current is promoted first, which may trigger the text
        /// zoom; then the current area is prepared for typing, drawMode becomes DRAW_TEXT_INPUT,
        /// which TextArea_TextInput requires, and it gets focus with ForceFocus off. With neither
        /// area set, nothing changes.
        /// </summary>
        public void TextInputModeStart()
        {
            if (selectedTA != null && currentTA == null) //選択したテキストにカーソルを合わせた状態で更に入力可能なモード「DRAW_MODE.DRAW_TEXT_INPUT」に遷移させる。
            {
                currentTA = selectedTA;
                ChangeZoomRate4TextBox();
                this.TextJustifyVert.IsEnabled = false;
            }

            if (currentTA != null)
            {
                currentTA.focusReady = true;
                currentTA.keyInFinish = false;
                drawMode = DRAW_MODE.DRAW_TEXT_INPUT;
                currentTA.ForceFocus = false;
                currentTA.Focus();
            }
        }

        /// <summary>
        /// Linear search returning the first index whose entry equals name by ordinal,
        /// case-sensitive comparison, or -1 when absent or when the list is empty.
        /// </summary>
        public int GetFontListIndexFromNameE(String name)
        {
            int idx = -1;
            for (int i = 0; i < fontNameListE.Count; i++)
            {
                if (fontNameListE[i] == name)
                {
                    idx = i;
                    break;
                }
            }
            return idx;
        }

        /// <summary>
        /// Same search over fontNameList.
        /// </summary>
        public int GetFontListIndexFromNameJ(String name)
        {
            int idx = -1;
            for (int i = 0; i < fontNameList.Count; i++)
            {
                if (fontNameList[i] == name)
                {
                    idx = i;
                    break;
                }
            }
            return idx;
        }

        /// <summary>
        /// Tries four fallback font names in order and returns the index of the first one found in
        /// fontNameList; if none is present it returns 1, never -1.
        /// </summary>
        public int GetSurrogateFontNameJ()
        {
            int idx = -1;
            if ((idx = GetFontListIndexFromNameJ("ＭＳ ゴシック")) == -1)
                if ((idx = GetFontListIndexFromNameJ("ＭＳ Ｐゴシック")) == -1)
                    if ((idx = GetFontListIndexFromNameJ("ＭＳ 明朝")) == -1)
                        if ((idx = GetFontListIndexFromNameJ("ＭＳ Ｐ明朝")) == -1)
                            idx = 1;
            return idx;
        }

        /// <summary>
        /// Selects the size entry equal to fontSize in both the normal and template-edit combo
        /// boxes, using the same index, so their items must line up. Entries that are not
        /// ComboBoxItem are skipped, and Double.Parse reads each entry in the current culture.
        /// </summary>
        internal void SetFontSizeToScreen(double fontSize)
        {
            bool finded = false;
            for (int i = 0; i < FontSizeCB.Items.Count; i++)
            {
                if (FontSizeCB.Items.GetItemAt(i).GetType() != typeof(ComboBoxItem))
                    continue;
                ComboBoxItem item = (ComboBoxItem)FontSizeCB.Items.GetItemAt(i);
                double fs = Double.Parse(item.Content.ToString());
                // Matching uses exact double equality, so 10.49 does not match a 10.5 entry.
                if (fs == fontSize)
                {
                    FontSizeCB.SelectedIndex = i;
                    FontSizeCB_TemplateEdit.SelectedIndex = i;
                    finded = true;
                    break;
                }
            }
            if (!finded)
            {
                // When no entry matches, the size is written with one decimal in the current
                // culture: 12 becomes "12.0" and 10.49 is shown as "10.5".
                FontSizeCB.Text = fontSize.ToString("F1");
                FontSizeCB_TemplateEdit.Text = fontSize.ToString("F1");
            }
        }
    }
}

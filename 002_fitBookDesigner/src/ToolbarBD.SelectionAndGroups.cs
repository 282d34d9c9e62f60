/*
 * Handles selection, handle chips, ending text input, mouse and key routing on the canvases,
 * grouping, item locking and the menu for overlapped items. Canvas MouseDown tests drawMode and
 * position in a fixed order (eyedropper, zoom range, polygon, drawing tools, text area, group
 * frame, empty space), and only the first match acts. Item left-clicks choose between whole-group,
 * Shift-added, kept multi-selection and fresh single selection. Selection state is shared through
 * selectedList, the single-item fields, selectedGroup, handleList, drawMode, currentTA and
 * currentPath. Handle chips are named "Handle"+kind+"_"+itemName, so a chip resolves back to its
 * item. Groups exist in two forms: GroupInfo entries with a dashed frame, and group-box canvases
 * whose parallel lists are kept in step by index.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace fit.BookDesigner
{
    /// <summary>
    /// 選択・ハンドル・グループ・ロック・マウス処理
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        #region 選択とハンドル
        /// <summary>
        /// 選択中のアイテム（図形・画像・イラスト・テキスト・グループ）を全て解除し、ハンドルも消す
        /// </summary>
        public void resetSelectedItem()
        {
            // Chips are removed first so none outlives the selection. Then each selected item
            // clears its flag and repaints. Plain Path entries have no IsSelected and are simply
            // dropped from the list.
            if (handleList.Count > 0) resetHandleChip();
            for (int i = 0; i < selectedList.Count; i++)
            {
                if (selectedList[i] is MShape) { ((MShape)selectedList[i]).IsSelected = false; ((MShape)selectedList[i]).InvalidateVisual(); }
                else if (selectedList[i] is ImageRect) { ((ImageRect)selectedList[i]).IsSelected = false; ((ImageRect)selectedList[i]).InvalidateVisual(); }
                else if (selectedList[i] is TextArea) { ((TextArea)selectedList[i]).IsSelected = false; ((TextArea)selectedList[i]).InvalidateVisual(); }
            }
            selectedList.Clear();
            // The single-item fields are cleared separately because they can refer to items that
            // are not in selectedList.
            if (selectedImage != null && selectedImage is ImageRect) { ((ImageRect)selectedImage).IsSelected = false; selectedImage.InvalidateVisual(); }
            if (selectedIllust != null) { selectedIllust.IsSelected = false; selectedIllust.InvalidateVisual(); }
            // The text area being typed into (currentTA) keeps its highlight. textInputFinish is
            // what ends it.
            if (selectedTA != null && selectedTA != currentTA) { selectedTA.IsSelected = false; selectedTA.InvalidateVisual(); }
            if (selectedGroup != null)
            {
                // The group's frame turns transparent but stays on the canvas. Its transparent
                // fill keeps it hit-testable, so clicking inside it can reselect the group.
                ClearSelectionInGroupingItems();
                if (selectedGroup.selectRect != null) selectedGroup.selectRect.Stroke = new SolidColorBrush(Colors.Transparent);
                selectedGroup = null;
            }
            selectedShape = null;
            selectedImage = null;
            selectedIllust = null;
            selectedTA = null;
            selectedHandle = null;
            //リンク関連
            Toolbar_TextAreaLink.IsEnabled = false;
            Toolbar_TextAreaUnlink.IsEnabled = false;
            LineWrapSetting.IsEnabled = true;
            ChangeItemAttrAreaVisibility();
        }

        /// <summary>
        /// ハンドルチップを全てキャンバスから取り除く
        /// ForRedraw: 直後に描き直す場合（選択は残したまま、チップだけ消す）
        /// </summary>
        public void resetHandleChip(bool ForRedraw = false)
        {
            for (int i = 0; i < handleList.Count; i++)
            {
                // Each chip is removed from whatever panel holds it, which can be the canvas or a
                // group box.
                FrameworkElement chip = handleList[i] as FrameworkElement;
                if (chip != null && chip.Parent is Panel) ((Panel)chip.Parent).Children.Remove(chip);
            }
            handleList.Clear();
            // With ForRedraw the handle being dragged stays referenced, so chips can be rebuilt in
            // the middle of an operation without ending it.
            if (!ForRedraw) selectedHandle = null;
        }

        /// <summary>
        /// ハンドルチップの名前（"Handle"+種類+"_"+アイテム名）からアイテムを得る
        /// </summary>
        private object GetItemObjectFromHandleChip(Path chip)
        {
            if (chip == null) return null;
            // Only the text before the first '_' is the kind, so item names may contain
            // underscores. For example "HandleLeftTop_RECT_3" gives "RECT_3".
            int ps = chip.Name.IndexOf('_');
            string itemName = chip.Name.Substring(ps + 1);
            int index = -1;
            Canvas canvas = chip.Parent as Canvas;
            // The chip's own canvas, which may be a group box, is searched first. If the chip is
            // not on CanvasAreaX and nothing is found, the search is retried there.
            object obj = GetObjectFromCanvasByName(itemName, true, ref index, canvas ?? CanvasAreaX);
            if (obj == null && canvas != CanvasAreaX) obj = GetObjectFromCanvasByName(itemName, true, ref index, CanvasAreaX);
            return obj;
        }

        /// <summary>
        /// 移動・変形後に、そのハンドルが属するアイテムのハンドルを作り直す
        /// </summary>
        public void ReCreateHandleChips(UIElement chip)
        {
            // The item is resolved before the chips are removed, because removal clears
            // chip.Parent, which the lookup uses.
            object item = GetItemObjectFromHandleChip(chip as Path);
            resetHandleChip(true);
            if (item != null) addHandles(item);
        }

        /// <summary>
        /// 角丸を変更するCornerハンドル（円形、マゼンタ枠）
        /// </summary>
        private void addHandleCorner(object selectedObj, double x, double y, string strSufix)
        {
            // The cast throws for anything but an MShape. A corner at (100,50) with radii 5 and 5
            // puts the chip at (105,55).
            MShape shape = (MShape)selectedObj;
            // 角丸半径の位置（左上角から半径分内側）に置く
            addHandle(selectedObj, x + shape.RadiusX, y + shape.RadiusY, strSufix, true, Colors.Yellow);
        }

        /// <summary>
        /// 枠内の画像を動かすMvImageハンドル（枠の中央に置く円形ハンドル）
        /// </summary>
        private void addHandleMvImage(object selectedObj, double x, double y, string strSufix)
        {
            ImageRect image = (ImageRect)selectedObj;
            // An empty frame gets no image-move chip.
            if (image.Source == null) return;
            // A 200×100 frame at (10,20) gets its chip at (110,70).
            addHandle(selectedObj, x + image.Width / 2, y + image.Height / 2, strSufix, true, Colors.Cyan);
        }

        private void Handle_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Path handle = (Path)sender;
                // ハンドルの種類に合ったカーソルにする
                string kind = handle.Name.Substring(0, Math.Max(0, handle.Name.IndexOf('_')));
                // A name without '_' gives an empty kind through Math.Max and falls to the Hand
                // cursor. "HandleLeftTop_RECT_3" yields "HandleLeftTop", which gets SizeNWSE.
                if (kind.EndsWith("LeftTop") || kind.EndsWith("RightBottom")) handle.Cursor = Cursors.SizeNWSE;
                else if (kind.EndsWith("RightTop") || kind.EndsWith("LeftBottom")) handle.Cursor = Cursors.SizeNESW;
                else if (kind.Contains("UpDown")) handle.Cursor = Cursors.SizeNS;
                else if (kind.Contains("LeftRight")) handle.Cursor = Cursors.SizeWE;
                else if (kind.Contains("MvImage")) handle.Cursor = Cursors.SizeAll;
                else handle.Cursor = Cursors.Hand;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "Handle_MouseEnter", "");
            }
        }

        /// <summary>
        /// ハンドルの操作開始。以後の移動はキャンバスのMouseMove（moveHandlePos）で行う
        /// </summary>
        private void Handle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the left button starts an operation; the right button goes to
                // Handle_MouseRDown.
                if (e.ChangedButton != MouseButton.Left) return;
                selectedHandle = (Path)sender;
                // The press position is stored in the chip's own coordinates.
                HandleDownPos = e.GetPosition(selectedHandle);
                // HandleOpSetup marks a press that has not finished yet. Handle_MouseLeave uses it
                // to drop an operation when the button is no longer down.
                HandleOpSetup = true;
                drawMode = DRAW_MODE.DRAW_HANDLE_OP;
                // キャンバスのMouseDown（選択解除・ラバーバンド）を走らせない
                e.Handled = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "Handle_MouseDown", "");
            }
        }

        private void Handle_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // 速く動かしてもハンドルから外れないよう、操作中はマウスをキャプチャする
                Path handle = (Path)sender;
                // Capture is taken once, only for the chip being operated, and only while the left
                // button is held in handle mode.
                if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_HANDLE_OP && handle == selectedHandle && !handle.IsMouseCaptured)
                    handle.CaptureMouse();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "Handle_MouseMove", "");
            }
        }

        private void Handle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // 操作の終了処理はキャンバスのMouseUp（CanvasArea_MouseUp）で行う
                Path handle = (Path)sender;
                // Handled is not set here, so MouseUp still bubbles to the canvas, which finishes
                // the operation.
                if (handle.IsMouseCaptured) handle.ReleaseMouseCapture();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "Handle_MouseUp", "");
            }
        }

        private void Handle_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // ボタンを離した状態でハンドルから出たら、途中で終わった操作を解除する
                if (e.LeftButton != MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_HANDLE_OP && HandleOpSetup)
                {
                    // Clearing all three fields means a later canvas MouseMove does not continue a
                    // stale handle drag.
                    drawMode = DRAW_MODE.DRAW_NONE;
                    HandleOpSetup = false;
                    selectedHandle = null;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "Handle_MouseLeave", "");
            }
        }

        /// <summary>
        /// CanvasArea_KeyDown returns at once while a text area is in input, so keys on a chip are
        /// ignored then.
        /// </summary>
        private void Handle_KeyDown(object sender, KeyEventArgs e)
        {
            // ハンドルにフォーカスがある時のキーはキャンバスと同じに扱う
            CanvasArea_KeyDown(sender, e);
        }

        /// <summary>
        /// ハンドルの右クリックは、そのアイテムの右クリックとして扱う
        /// </summary>
        private void Handle_MouseRDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The item found through the chip's name is passed as the sender. The event is
                // marked handled even when no item is found, so the canvas right-click does not
                // clear the selection.
                object item = GetItemObjectFromHandleChip((Path)sender);
                if (item != null) ItemArea_MouseRDown(item, e);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "Handle_MouseRDown", "");
            }
        }
        #endregion

        #region テキスト入力
        /// <summary>
        /// 入力中のテキストエリアの入力を終了する
        /// ForChangeFocus: 別のテキストエリアへ入力を移す時（ズームは元に戻さない）
        /// </summary>
        public void textInputFinish(bool ForChangeFocus = false)
        {
            if (currentTA != null)
            {
                // keyInFinish stops win_TextInput from giving focus back to this text area.
                currentTA.keyInFinish = true;
                currentTA.mouseIsInside = false;
                currentTA.SetCaretOnOff(false);
                currentTA.InvalidateVisual();
                currentTA = null;
            }
            SetCaretForceOff();
            // Only text-input mode is reset; an active drawing tool stays selected.
            if (drawMode == DRAW_MODE.DRAW_TEXT_INPUT) drawMode = DRAW_MODE.DRAW_NONE;
            // When focus moves to another text area, zoom and canvas focus are left alone so the
            // new input continues at the current view.
            if (!ForChangeFocus)
            {
                BackToOriginalZoomSettings();
                CanvasAreaX.Focus();
            }
        }

        /// <summary>
        /// 全てのキャンバスのキャレットを消す
        /// </summary>
        public void SetCaretForceOff()
        {
            CaretLine.Visibility = Visibility.Collapsed;
            CaretLine2.Visibility = Visibility.Collapsed;
            CaretLine1R.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// キャンバス上の文字以外（フォント名など）にマウスが来た時、入力中テキストのマウス内判定を外す
        /// </summary>
        private void AttrAreaTxt_MouseEnter(object sender, MouseEventArgs e)
        {
            // Only the inside flag is cleared; input stays active.
            if (currentTA != null && currentTA.mouseIsInside) currentTA.mouseIsInside = false;
        }
        #endregion

        #region アイテムのマウスイベント登録
        /// <summary>
        /// Every Add method here has a Remove counterpart with the same handler list. Removing with
        /// an equal delegate detaches the earlier one.
        /// </summary>
        public void AddMouseEventHandler4TextArea(TextArea text)
        {
            // No left-down or move handlers are attached to text areas. Their left clicks reach
            // the canvas MouseDown, which routes them through IsInTextArea.
            text.DragOver += new DragEventHandler(TextArea_DragOver);
            text.Drop += new DragEventHandler(TextArea_Drop);
            text.MouseUp += new MouseButtonEventHandler(ItemArea_MouseUp);
            text.MouseRightButtonDown += new MouseButtonEventHandler(ItemArea_MouseRDown);
            text.TextInput += new TextCompositionEventHandler(TextArea_TextInput);
        }

        public void AddMouseEventHandler4ImageRect(ImageRect image)
        {
            image.MouseLeftButtonDown += new MouseButtonEventHandler(ItemArea_MouseLeftDown);
            image.MouseRightButtonDown += new MouseButtonEventHandler(ItemArea_MouseRDown);
            image.MouseMove += new MouseEventHandler(ItemArea_MouseMove);
            image.MouseLeave += new MouseEventHandler(ItemArea_MouseLeave);
            image.DragOver += new DragEventHandler(ImageArea_DragOver);
            image.Drop += new DragEventHandler(ImageArea_Drop);
            image.MouseUp += new MouseButtonEventHandler(ItemArea_MouseUp);
        }

        /// <summary>
        /// This matches the image registration except for the drag and drop handlers.
        /// </summary>
        public void AddMouseEventHandler4IllustBox(ImageRect image)
        {
            image.MouseLeftButtonDown += new MouseButtonEventHandler(ItemArea_MouseLeftDown);
            image.MouseRightButtonDown += new MouseButtonEventHandler(ItemArea_MouseRDown);
            image.MouseMove += new MouseEventHandler(ItemArea_MouseMove);
            image.MouseLeave += new MouseEventHandler(ItemArea_MouseLeave);
            image.DragOver += new DragEventHandler(IllustBox_DragOver);
            image.Drop += new DragEventHandler(IllustBox_Drop);
            image.MouseUp += new MouseButtonEventHandler(ItemArea_MouseUp);
        }

        public void RemoveMouseEventHandler4TextArea(TextArea text)
        {
            text.DragOver -= new DragEventHandler(TextArea_DragOver);
            text.Drop -= new DragEventHandler(TextArea_Drop);
            text.MouseUp -= new MouseButtonEventHandler(ItemArea_MouseUp);
            text.MouseRightButtonDown -= new MouseButtonEventHandler(ItemArea_MouseRDown);
            text.TextInput -= new TextCompositionEventHandler(TextArea_TextInput);
        }

        public void RemoveMouseEventHandler4ImageRect(ImageRect image)
        {
            image.MouseLeftButtonDown -= new MouseButtonEventHandler(ItemArea_MouseLeftDown);
            image.MouseRightButtonDown -= new MouseButtonEventHandler(ItemArea_MouseRDown);
            image.MouseMove -= new MouseEventHandler(ItemArea_MouseMove);
            image.MouseLeave -= new MouseEventHandler(ItemArea_MouseLeave);
            image.DragOver -= new DragEventHandler(ImageArea_DragOver);
            image.Drop -= new DragEventHandler(ImageArea_Drop);
            // Both image and illustration drop handlers are removed, so this works for items
            // registered by either Add method. Removing a delegate that was never attached does
            // nothing.
            image.DragOver -= new DragEventHandler(IllustBox_DragOver);
            image.Drop -= new DragEventHandler(IllustBox_Drop);
            image.MouseUp -= new MouseButtonEventHandler(ItemArea_MouseUp);
        }

        /// <summary>
        /// Both right-click handlers are removed, the normal one and the layout-template one.
        /// </summary>
        public void RemoveMouseEventHandler4ShapeItem(Shape shape)
        {
            shape.MouseLeftButtonDown -= new MouseButtonEventHandler(ItemArea_MouseLeftDown);
            shape.MouseRightButtonDown -= new MouseButtonEventHandler(ItemArea_MouseRDown);
            shape.MouseMove -= new MouseEventHandler(ItemArea_MouseMove);
            shape.MouseLeave -= new MouseEventHandler(ItemArea_MouseLeave);
            shape.MouseEnter -= new MouseEventHandler(ItemArea_MouseEnter);
            shape.MouseUp -= new MouseButtonEventHandler(ItemArea_MouseUp);
            shape.MouseRightButtonDown -= new MouseButtonEventHandler(ItemArea_MouseRDown4C);
        }
        #endregion

        #region アイテムのマウス操作
        /// <summary>
        /// アイテム（図形・画像・イラスト）の左クリック：選択して移動の準備をする
        /// </summary>
        private void ItemArea_MouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // In eyedropper mode the canvas MouseDown picks the color, so items ignore the
                // press.
                if (IsSpuitMode || CantCanvasEventProcess) return;
                FrameworkElement fe = (FrameworkElement)sender;
                // Hidden or disabled items, such as locked ones, do not react; UnlockItem sets
                // IsEnabled back to true.
                if (fe.Visibility != Visibility.Visible || !fe.IsEnabled) return;
                // 描画ツール使用中はキャンバス側で処理する
                if (drawMode != DRAW_MODE.DRAW_NONE && drawMode != DRAW_MODE.DRAW_TEXT_INPUT) return;
                // In spread view, a click on the other page switches pages first, which can change
                // CanvasAreaX.
                CheckAndSwitchCanvasArea((Canvas)fe.Parent, e);

                // Group membership takes precedence over everything else. A click on any member
                // selects the whole group and records the press offset inside the frame for
                // moving.
                int idx = GetGroupInfoIndex(sender);
                if (idx != -1)  //グループ化されたオブジェクトが選択された
                {
                    resetSelectedItem();
                    SetAndApearSelectedGroup(groupList[idx]);
                    moveStart = e.GetPosition(CanvasAreaX);
                    ItemPosOnLeftButtonDown = e.GetPosition(selectedGroup.selectRect);
                    moveAvailable = false;
                    e.Handled = true;
                    return;
                }
                // Text input ends only after the group check.
                if (currentTA != null) textInputFinish();

                // Shift+クリックで複数選択に追加
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && selectedList.Count >= 1)
                {
                    // Shift adds to the selection only when something is already selected, and an
                    // item already present is not added twice. Only the new item gets handles; the
                    // existing chips stay.
                    if (!selectedList.Contains(sender))
                    {
                        selectedList.Add(sender);
                        addHandles(sender);
                    }
                    e.Handled = true;
                    return;
                }

                // 複数選択中のアイテムなら、選択を保ったまま移動の準備をする
                if (!(selectedList.Count > 1 && selectedList.Contains(sender)))
                {
                    // The previous selection is cleared only when something is actually selected.
                    if (selectedList.Count > 0 || selectedShape != null || selectedImage != null || selectedIllust != null || selectedTA != null)
                        resetSelectedItem();
                    // An exact type test is used, so other senders return without handles, capture
                    // or focus.
                    Type t = sender.GetType();
                    if (t == typeof(MShape) || t == typeof(Path))
                    {
                        // The assignment sets selectedShape and also passes it to
                        // replaceSelectedList.
                        replaceSelectedList(selectedShape = (Shape)sender);
                        if (selectedShape is MShape) { ((MShape)selectedShape).IsSelected = true; selectedShape.InvalidateVisual(); }
                        // Shape attributes are copied to the attribute area only in the two
                        // template modes.
                        if (TemplateEditMode || UseCustomTemplate) ChangeAttribute2AttrAreaByShape(selectedShape);     // 線・塗り・矢印・角丸を属性エリアへ（編集するテンプレートのモードだけ）
                    }
                    else if (t == typeof(ImageRect) && ((ImageRect)sender).ImageType == ImageRect.ImageTypes.Image)
                    {
                        // Photo-type ImageRects become selectedImage; every other ImageRect type
                        // is treated as an illustration below.
                        replaceSelectedList(selectedImage = (Image)sender);
                        ((ImageRect)selectedImage).IsSelected = true;
                        SetImageAttrToScreen((ImageRect)selectedImage);
                        selectedImage.InvalidateVisual();
                    }
                    else if (t == typeof(ImageRect))
                    {
                        replaceSelectedList(selectedIllust = (ImageRect)sender);
                        SetIllustSelectionState();
                        selectedIllust.IsSelected = true;
                        SetImageAttrToScreen(selectedIllust);
                        selectedIllust.InvalidateVisual();
                    }
                    else return;
                    addHandles(sender);
                    ChangeItemAttrAreaVisibility();
                }
                else
                {
                    // When the item is already part of a multi-selection, it only becomes the
                    // reference item for the move, and the whole selection is kept.
                    if (sender is ImageRect) selectedImage = (Image)sender;
                    else if (sender is Shape) selectedShape = (Shape)sender;
                }

                // The press offset within the item and the canvas start point are recorded, and
                // moveAvailable is reset for every press.
                ItemPosOnLeftButtonDown = e.GetPosition(fe);
                startPoint = e.GetPosition(CanvasAreaX);
                moveAvailable = false;
                // ブック編集では、枠内の画像を動かす準備（MOVE_IMAGE_PRE）
                ImageRect ir = sender as ImageRect;
                // This applies only in book editing with an image loaded. It records the image's
                // current offset so that dragging can shift the image inside its frame.
                if (!TemplateEditMode && !UseCustomTemplate && ir != null && ir.Source != null)
                {
                    ImageMoveOriginPos = GetImageMoveOffset(ir);
                    drawMode = DRAW_MODE.MOVE_IMAGE_PRE;
                }
                // MouseUp（キャプチャ解除）を登録しているアイテムだけキャプチャする
                if (TemplateEditMode || UseCustomTemplate || fe is ImageRect) fe.CaptureMouse();
                // Focusing the canvas lets Delete, Escape and the arrow keys reach
                // CanvasArea_KeyDown.
                CanvasAreaX.Focus();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "ItemArea_MouseLeftDown", "");
            }
        }

        /// <summary>
        /// 画像の今の表示位置を、ImageRect.Move(offset, true) のoffset（枠中央からのずれ）で返す
        /// </summary>
        private Point GetImageMoveOffset(ImageRect ir)
        {
            // The original position and flag are saved because the probing Move calls below
            // overwrite them, and both are restored before returning.
            bool setMovePos = ir.SetMovePos;
            Point movePos = ir.MovePos;
            // Move with true leaves the centered position in MovePos.
            ir.Move(new Point(0, 0), true);
            Point center = ir.MovePos;
            Point current = movePos;
            // Without an explicit position, Move with false computes the default position;
            // otherwise the saved MovePos is already current. For example, center (50,30) and
            // current (60,25) return (10,-5).
            if (!setMovePos)
            {
                ir.Move(new Point(0, 0), false);
                current = ir.MovePos;
            }
            ir.MovePos = movePos;
            ir.SetMovePos = setMovePos;
            return new Point(current.X - center.X, current.Y - center.Y);
        }

        /// <summary>
        /// レイアウト（カスタムテンプレート）の図形の右クリック：図形（またはグループ）を選んでメニューを出す
        /// </summary>
        private void ItemArea_MouseRDown4C(object sender, MouseEventArgs e)
        {
            try
            {
                if (IsSpuitMode) return;
                // Group membership is looked up before resetSelectedItem runs.
                int idx = GetGroupInfoIndex(sender);
                resetSelectedItem();
                if (idx != -1) SetAndApearSelectedGroup(groupList[idx]);
                else
                {
                    replaceSelectedList(selectedShape = (Shape)sender);
                    addHandles(sender);
                    ChangeItemAttrAreaVisibility();
                }

                // A new menu is built on every right-click.
                ContextMenu cm = new ContextMenu();
                MenuItem mi = new MenuItem(); mi.Header = "コピー(_C)"; mi.Height = 24.0; mi.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
                mi.Name = "Context_Copy";
                mi.Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Resources/copy16.png")) };
                mi.Click += new RoutedEventHandler(Copy_Click);
                cm.Items.Add(mi);
                MenuItem mi2 = new MenuItem(); mi2.Header = "削除(_D)"; mi2.Height = 24.0; mi2.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
                mi2.Name = "Context_Del";
                mi2.Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Resources/delete16.png")) };
                mi2.Click += new RoutedEventHandler(Delete_Click);
                cm.Items.Add(mi2);
                // Storing the menu lets a click on empty canvas close it in
                // CancelProcessByCanvasSpaceClick.
                ItemRButtonMenu = cm;
                cm.Closed += new RoutedEventHandler(ItemRButtonMenu_Closed);
                cm.IsOpen = true;
                e.Handled = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "ItemArea_MouseRDown4C", "");
            }
        }

        /// <summary>
        /// マウス位置がアイテムの範囲内か
        /// </summary>
        private bool MousePosIsInItem(object item, MouseEventArgs e)
        {
            FrameworkElement fe = item as FrameworkElement;
            // An item without a parent is never hit. The bounds and the pointer are compared in
            // the parent's coordinates, so items inside a group box work too.
            if (fe == null || fe.Parent == null) return false;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            GetMinMaxXYforItem(item, ref minX, ref minY, ref maxX, ref maxY);
            Point p = e.GetPosition((UIElement)fe.Parent);
            return minX <= p.X && p.X <= maxX && minY <= p.Y && p.Y <= maxY;
        }

        /// <summary>
        /// マウス位置にあるアイテムの一番上のレイヤー（Zインデックス）。無ければ -1
        /// </summary>
        private int GetLayerOnMousePos(Point p)
        {
            // Only visible top-level children of CanvasAreaX of four kinds are considered. Lines
            // use their endpoint bounding box, and the result is the highest ZIndex under p, or -1
            // when none is there.
            int layer = -1;
            foreach (UIElement child in CanvasAreaX.Children)
            {
                if (!(child is MShape || child is ImageRect || child is TextArea || child is Path)) continue;
                // Handle chips are Paths too, so they have to be excluded here.
                if (child.Visibility != Visibility.Visible || handleList.Contains(child)) continue;
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                GetMinMaxXYforItem(child, ref minX, ref minY, ref maxX, ref maxY);
                if (minX <= p.X && p.X <= maxX && minY <= p.Y && p.Y <= maxY)
                    layer = Math.Max(layer, Panel.GetZIndex(child));
            }
            return layer;
        }
        #endregion

        #region キャンバスのマウス・キー操作
        /// <summary>
        /// キャンバスの左ボタン押下
        /// </summary>
        private void CanvasArea_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (CantCanvasEventProcess) return;
                Canvas canvas = (Canvas)sender;
                CheckAndSwitchCanvasArea(canvas, e);
                // The position is taken in the clicked canvas's coordinates, so each spread page
                // uses its own origin.
                Point np = e.GetPosition(canvas);

                // スポイト中は、その位置の色を取る
                if (IsSpuitMode)
                {
                    // After picking the color, the toggle is unchecked and its click handler is
                    // called, which leaves eyedropper mode.
                    EyeDropperOnMousePos(np, canvas);
                    // 色を取ったらスポイトを終える
                    Toolbar_Spuit.IsChecked = false;
                    Toolbar_Spuit_Click(Toolbar_Spuit, null);
                    e.Handled = true;
                    return;
                }

                // ズーム範囲はMouseMoveでラバーバンドを出す（畳んだ状態から始めると、MouseMoveが始点を取り直す）
                if (drawMode == DRAW_MODE.SET_ZOOM_RANGE)
                {
                    (canvas == CanvasArea2 ? RubberRect2 : canvas == CanvasArea1R ? RubberRect1R : RubberRect).Visibility = Visibility.Collapsed;
                    // This returns without setting Handled.
                    return;
                }

                // 多角形：最初の押下でパスを作る（MouseMoveが最後の線分の終点を動かし、MouseUpが次の線分を足す）
                if (drawMode == DRAW_MODE.DRAW_PATH)
                {
                    // The point is snapped before it becomes the start point or a vertex.
                    AdjustMousePos4SnapToGuide(ref np);
                    if (currentPath == null)
                    {
                        currentPath = new Path();
                        PathFigure pf = new PathFigure { StartPoint = np };
                        // The first segment runs from the point to itself, so it has zero length
                        // until MouseMove moves its end.
                        pf.Segments.Add(new LineSegment(np, true));
                        PathGeometry pg = new PathGeometry();
                        pg.Figures.Add(pf);
                        currentPath.Data = pg;
                        string sel_stroke_color_str = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                        currentPath.Stroke = new SolidColorBrush(CmykStringToColor(sel_stroke_color_str));
                        // The line width comes from the template spinner in custom-template mode
                        // and from the image spinner otherwise, converted from mm.
                        currentPath.StrokeThickness = mmToDot(UseCustomTemplate ? TE_LineWidthSpinner.Value : CImageLineWidthSpinner.Value);
                        // The counter is incremented before use, so names start after the current
                        // maximum.
                        currentPath.Name = PATH_NAME_PREFIX + (++pathMaxNum).ToString();
                        Panel.SetZIndex(currentPath, LAYER_DESIGN_PARTS);
                        canvas.Children.Add(currentPath);
                    }
                    // The Uid timestamp is refreshed on every click, including clicks on an
                    // existing path.
                    currentPath.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    e.Handled = true;
                    return;
                }

                // 描画ツール：始点を決め、作成はMouseMoveで行う
                if (drawMode == DRAW_MODE.DRAW_LINE || drawMode == DRAW_MODE.DRAW_BOX || drawMode == DRAW_MODE.DRAW_CIRCLE ||
                    drawMode == DRAW_MODE.DRAW_TEXT_AREA || drawMode == DRAW_MODE.DRAW_IMAGE_AREA || drawMode == DRAW_MODE.DRAW_ILLUST)
                {
                    // Only the start point is set here. Capture keeps MouseMove and MouseUp coming
                    // even outside the canvas.
                    startPoint = np;
                    // テキスト枠のラバーバンドは畳んだ状態から始める（MouseMoveが出し、MouseUpが枠にして隠す）
                    if (drawMode == DRAW_MODE.DRAW_TEXT_AREA) RubberRect.Visibility = Visibility.Collapsed;
                    canvas.CaptureMouse();
                    return;
                }

                // テキストエリアの上なら、テキストエリアの処理（TextArea_MouseDown）
                if (IsInTextArea(sender, e, e, false)) return;

                // グループの上ならグループを移動する準備
                if (IsInGroupBox(sender, e))
                {
                    // The first group whose frame is under the pointer wins, in groupList order
                    // rather than by ZIndex.
                    for (int i = 0; i < groupList.Count; i++)
                    {
                        // Hit testing the frame works because AddRectGroup fills it with
                        // transparent paint.
                        if (groupList[i].selectRect == null || VisualTreeHelper.HitTest(groupList[i].selectRect, e.GetPosition(groupList[i].selectRect)) == null) continue;
                        resetSelectedItem();
                        SetAndApearSelectedGroup(groupList[i]);
                        ItemPosOnLeftButtonDown = e.GetPosition(groupList[i].selectRect);
                        moveStart = np;
                        moveAvailable = false;
                        e.Handled = true;
                        return;
                    }
                }

                // 何もない所のクリック：選択を解除し、ラバーバンド選択を始める
                CancelProcessByCanvasSpaceClick(sender, e);
                // Both points are set so that MouseMove can draw a rubber band from here. Capture
                // is taken only in custom-template mode.
                startPoint = np;
                moveStart = np;
                if (UseCustomTemplate) canvas.CaptureMouse();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "CanvasArea_MouseDown", "");
            }
        }

        /// <summary>
        /// キャンバスの右ボタン押下：選択・操作を解除する（(null, null)でも呼ばれる）
        /// </summary>
        private void CanvasArea_MouseRDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A right-click already handled on an item or chip reaches here marked Handled and
                // is ignored.
                if (e != null && e.Handled) return;
                if (IsSpuitMode) return;
                // A null sender is replaced with the current canvas.
                CancelProcessByCanvasSpaceClick(sender ?? CanvasAreaX, e);
                if (e != null) e.Handled = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "CanvasArea_MouseRDown", "");
            }
        }

        /// <summary>
        /// キャンバスの空白クリックで、実行中の操作（入力・選択・描画途中）を終了する
        /// </summary>
        private void CancelProcessByCanvasSpaceClick(object sender, MouseButtonEventArgs e)
        {
            // Steps run in order: end text input, commit a polygon in progress, close the item
            // menu, clear selection, then reset move modes.
            if (currentTA != null) textInputFinish();
            // 多角形の作成途中なら確定する
            if (currentPath != null)
            {
                // The polygon is committed to undo and given its mouse handlers, and it stays on
                // the canvas, so Escape also completes it.
                AddToUndo(currentPath, UndoManager.DataTypes.ADD);
                AddMouseEventHandler4ShapeItem(currentPath);
                currentPath = null;
            }
            if (ItemRButtonMenu != null) ItemRButtonMenu.IsOpen = false;
            resetSelectedItem();
            // Only move and handle modes are reset. Drawing tools, including DRAW_PATH, stay
            // active so the next click starts a new item.
            if (drawMode == DRAW_MODE.DRAW_MOVE_OP || drawMode == DRAW_MODE.DRAW_HANDLE_OP || drawMode == DRAW_MODE.MOVE_IMAGE_PRE ||
                drawMode == DRAW_MODE.MOVE_IMAGE || drawMode == DRAW_MODE.DRAW_IMAGE_MOVE)
                drawMode = DRAW_MODE.DRAW_NONE;
            groupMoveMode = false;
            groupMoveStarted = false;
            RubberRect.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 見開き表示で、クリックされたキャンバスが編集中でなければ、そのページに切り替える
        /// </summary>
        private void CheckAndSwitchCanvasArea(Canvas canvas, MouseEventArgs e, object option = null)
        {
            // This applies only in spread view, only to the three page canvases and only when the
            // clicked one is not current.
            if (canvas == null || canvas == CanvasAreaX || !ViewSpreadTwoPage) return;
            if (canvas != CanvasArea1 && canvas != CanvasArea2 && canvas != CanvasArea1R) return;
            // With CurrentPageIdx 5, the spread starts at (5/2)*2 = 4. CanvasArea2 gives 5 and the
            // other canvases give 4, so clicking the left page from page 5 switches to 4.
            int pageIdx = (canvas == CanvasArea2) ? (CurrentPageIdx / 2) * 2 + 1 : (CurrentPageIdx / 2) * 2;
            // Nothing happens when the target page does not exist, for example the right page of a
            // last spread with an odd page count.
            if (pageIdx == CurrentPageIdx || pageIdx >= PageDatas.GetPageCount()) return;
            // Input ends before the switch so the text area belongs to the page being left.
            if (currentTA != null) textInputFinish();
            ChangeToPageIndex = pageIdx;
            ChangePageGrid = PageDatas.GetThumbnailGrid(pageIdx);
            ChangePageExecute();
        }

        /// <summary>
        /// 見開き表示の両キャンバスの操作可否を切り替える（編集中でない側）
        /// </summary>
        private void SetCanvasEnableState(bool enable)
        {
            // The current canvas is skipped, so it stays hit-testable whatever enable is.
            foreach (Canvas canvas in new Canvas[] { CanvasArea1, CanvasArea2, CanvasArea1R })
            {
                if (canvas == CanvasAreaX) continue;
                canvas.IsHitTestVisible = enable;
            }
        }

        /// <summary>
        /// ウインドウのキー入力（テキスト入力中以外）
        /// </summary>
        private void CanvasArea_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (currentTA != null) return;      //テキスト入力中はテキストエリアで処理
                if (e.Key == Key.E && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    // Ctrl+E でテンプレ編集とブック編集を切り替える
                    isShortcutPattern = true;
                    // isShortcutPattern is true only during the call, so the handlers can tell a
                    // shortcut from a button click.
                    if (isEditMode) BookEditBtn_Click(null, null);
                    else TemplateEdit_Click(null, null);
                    isShortcutPattern = false;
                    e.Handled = true;
                }
                else if (e.Key == Key.Delete && selectedList.Count > 0)
                {
                    // A group selected through this file's paths leaves selectedList empty,
                    // because resetSelectedItem runs first, so Delete does nothing then.
                    Delete_Click(null, null);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    CancelProcessByCanvasSpaceClick(CanvasAreaX, null);
                    e.Handled = true;
                }
                else if (AllowArrowKeyToMove && (selectedList.Count > 0 || selectedGroup != null) && e.Key >= Key.Left && e.Key <= Key.Down)
                {
                    // 矢印キーで選択アイテム（グループ選択中はそのアイテムと枠）を ArrowMoveUnit mm 動かす（アンドゥはマウス移動と同じ登録）
                    double d = mmToDot(ArrowMoveUnit);
                    // Key.Left, Up, Right and Down are consecutive in WPF, so the range test
                    // covers exactly these four. Left gives dx = +d, and the frame below is moved
                    // by -dx, which is leftward.
                    double dx = e.Key == Key.Left ? d : e.Key == Key.Right ? -d : 0, dy = e.Key == Key.Up ? d : e.Key == Key.Down ? -d : 0;
                    for (int i = 0; i < selectedList.Count; i++)    // アンドゥで置き換わったアイテムは、キャンバス上の同名のものを動かす
                        selectedList[i] = GetObjectFromCanvasByName(((FrameworkElement)selectedList[i]).Name) ?? selectedList[i];
                    // With a group selected, its members move rather than selectedList.
                    List<object> items = selectedGroup != null ? selectedGroup.list : selectedList;
                    // The state is snapshotted before moving and SetCurrentDataToUndoDatas records
                    // the result afterwards, so one undo step covers the whole move.
                    AddUndoForMove();
                    foreach (object item in items)
                        MoveItemCommonSub(item, dx, dy, true);
                    if (selectedGroup != null && selectedGroup.selectRect != null)
                    {
                        Canvas.SetLeft(selectedGroup.selectRect, Canvas.GetLeft(selectedGroup.selectRect) - dx);
                        Canvas.SetTop(selectedGroup.selectRect, Canvas.GetTop(selectedGroup.selectRect) - dy);
                    }
                    // The chips are rebuilt to follow the moved items.
                    ReDrawHandleChip();
                    SetCurrentDataToUndoDatas(items.ToArray());
                    TouchTemplateFlag = true;
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "CanvasArea_KeyDown", "");
            }
        }

        /// <summary>
        /// ウインドウへの文字入力：入力中のテキストエリアがフォーカスを失っていれば戻す
        /// </summary>
        private void win_TextInput(object sender, TextCompositionEventArgs e)
        {
            // Focus is given back so typing continues in the text area whose input is not
            // finished.
            if (currentTA != null && !currentTA.keyInFinish && !currentTA.IsKeyboardFocused)
                currentTA.Focus();
        }
        #endregion

        #region グループ
        /// <summary>アイテムが属するグループ（groupList）のインデックス。無ければ -1</summary>
        private int GetGroupInfoIndex(object item)
        {
            // Invalid groups are skipped, and the first group containing the item wins.
            for (int i = 0; i < groupList.Count; i++)
                if (!groupList[i].invalid && groupList[i].list.Contains(item)) return i;
            return -1;
        }

        private bool ExistInGroupInfo(object item)
        {
            return GetGroupInfoIndex(item) != -1;
        }

        /// <summary>選択中グループのアイテムの選択表示を解除する</summary>
        private void ClearSelectionInGroupingItems()
        {
            if (selectedGroup == null) return;
            foreach (object item in selectedGroup.list)
            {
                if (item is MShape) { ((MShape)item).IsSelected = false; ((MShape)item).InvalidateVisual(); }
                else if (item is ImageRect) { ((ImageRect)item).IsSelected = false; ((ImageRect)item).InvalidateVisual(); }
                else if (item is TextArea) { ((TextArea)item).IsSelected = false; ((TextArea)item).InvalidateVisual(); }
            }
            // Chips are removed after the members are deselected.
            if (handleList.Count > 0) resetHandleChip();
        }

        /// <summary>グループの選択枠を作ってキャンバスに置く</summary>
        public Rectangle AddRectGroup(double x, double y, double w, double h, string groupName, bool visible)
        {
            Rectangle rect = new Rectangle();
            rect.Name = groupName;
            rect.Width = w;
            rect.Height = h;
            rect.Stroke = visible ? Brushes.Red : new SolidColorBrush(Colors.Transparent);
            // Dividing by zoomRatio keeps the frame about one screen pixel wide. At zoomRatio 2
            // the thickness is 0.5 and the dash pattern is 1.5/1.
            rect.StrokeThickness = 1 / zoomRatio;
            DoubleCollection dc = new DoubleCollection();
            dc.Add(3 / zoomRatio);
            dc.Add(2 / zoomRatio);
            rect.StrokeDashArray = dc;
            // 枠内のクリックを拾うため透明で塗る
            rect.Fill = new SolidColorBrush(Colors.Transparent);
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            // The frame sits on the LAYER_HANDLE_SUB layer.
            Panel.SetZIndex(rect, LAYER_HANDLE_SUB);
            CanvasAreaX.Children.Add(rect);
            return rect;
        }

        /// <summary>グループを選択状態にして選択枠を表示する</summary>
        public void SetAndApearSelectedGroup(GroupInfo group)
        {
            // The previous group is cleared only when it differs, so reselecting the same group
            // keeps its member state.
            if (selectedGroup != null && selectedGroup != group)
            {
                ClearSelectionInGroupingItems();
                if (selectedGroup.selectRect != null) selectedGroup.selectRect.Stroke = new SolidColorBrush(Colors.Transparent);
            }
            selectedGroup = group;
            if (group.selectRect != null)
            {
                group.selectRect.Stroke = Brushes.Red;
                group.selectRect.Visibility = Visibility.Visible;
            }
        }

        /// <summary>アイテムの範囲で minX..maxY を広げる</summary>
        public void GetMinMaxXYforItem(object item, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            // The method only widens the bounds passed in, so callers start them at MaxValue and
            // MinValue. Lines use their endpoints, Paths their own extents, and other elements
            // Canvas left/top plus Width and Height.
            if (item is MShape && ((MShape)item).Type == MShape.ShapeType.Line)
            {
                MShape line = (MShape)item;
                GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, line.X1, line.Y1);
                GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, line.X2, line.Y2);
            }
            else if (item is Path)
            {
                double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
                GetMinXY4Path((Path)item, ref x1, ref y1);
                GetMaxXY4Path((Path)item, ref x2, ref y2);
                GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, x1, y1);
                GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, x2, y2);
            }
            else if (item is FrameworkElement)
            {
                FrameworkElement fe = (FrameworkElement)item;
                double x = Canvas.GetLeft(fe), y = Canvas.GetTop(fe);
                GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, x, y);
                GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, x + fe.Width, y + fe.Height);
            }
        }

        /// <summary>(x, y) を含むように範囲を広げる</summary>
        public void GetMinMaxXY(ref double minX, ref double minY, ref double maxX, ref double maxY, double x, double y)
        {
            // For example, bounds (10,10)-(50,40) with point (60,5) become (10,5)-(60,40).
            if (x < minX) minX = x;
            if (y < minY) minY = y;
            if (x > maxX) maxX = x;
            if (y > maxY) maxY = y;
        }

        /// <summary>
        /// 選択中の複数アイテムをグループにする
        /// </summary>
        private void Grouping_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // At least two selected items are needed.
                if (selectedList.Count < 2) return;
                GroupInfo gInfo = new GroupInfo();
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (object item in selectedList)
                {
                    // Items already in a group are skipped. If fewer than two remain, nothing is
                    // created.
                    if (item == null || ExistInGroupInfo(item)) continue;
                    gInfo.list.Add(item);
                    GetMinMaxXYforItem(item, ref minX, ref minY, ref maxX, ref maxY);
                }
                if (gInfo.list.Count < 2) return;
                // The counter is incremented before use, so each new frame gets a fresh name.
                gInfo.strGroupName = "GROUP_" + (++groupMaxNum);
                gInfo.selectRect = AddRectGroup(minX, minY, maxX - minX, maxY - minY, gInfo.strGroupName, true);
                groupList.Add(gInfo);
                // Each member's GroupIndex is set to the new entry's position in groupList.
                foreach (object item in gInfo.list)
                    if (item is ItemExtendProperty) ((ItemExtendProperty)item).GroupIndex = groupList.Count - 1;
                // Selection is reset first, so afterwards selectedList is empty and only the group
                // is shown selected.
                resetSelectedItem();
                SetAndApearSelectedGroup(gInfo);
                TouchTemplateFlag = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "Grouping_Click", "(グループ化)");
            }
        }

        /// <summary>
        /// グループボックス（GroupBoxList）を解除し、中のアイテムをキャンバスの絶対位置に戻す
        /// sender の Name は "_" + グループボックスのインデックス
        /// </summary>
        private void UnGrouping_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The index is the number after the last '_', so "UnGroup_2" gives 2. A
                // non-numeric suffix throws inside the try and is reported.
                string name = ((FrameworkElement)sender).Name;
                int i = int.Parse(name.Substring(name.LastIndexOf('_') + 1));
                if (i < 0 || i >= GroupBoxList.Count) return;
                Canvas box = GroupBoxList[i];
                double baseX = Canvas.GetLeft(box);
                double baseY = Canvas.GetTop(box);
                // A box with no inner-object list is treated as empty.
                List<UIElement> inner = i < GroupInnerObjects.Count ? GroupInnerObjects[i] : new List<UIElement>();
                for (int k = 0; k < inner.Count; k++)
                {
                    UIElement item = inner[k];
                    double x = baseX, y = baseY;
                    // The box's first child is skipped, so inner item k takes its offset from
                    // child k+1. A box at (100,40) with a child at (10,5) puts the item at
                    // (110,45); without such a child, the item goes to the box origin.
                    if (k + 1 < box.Children.Count)
                    {
                        x += Canvas.GetLeft(box.Children[k + 1]);
                        y += Canvas.GetTop(box.Children[k + 1]);
                    }
                    if (box.Children.Contains(item)) box.Children.Remove(item);
                    Canvas.SetLeft(item, x);
                    Canvas.SetTop(item, y);
                    // The check stops an item that is already on the canvas from being added
                    // twice.
                    if (!CanvasAreaX.Children.Contains(item)) CanvasAreaX.Children.Add(item);
                }
                CanvasAreaX.Children.Remove(box);
                // The box and its parallel lists are removed at the same index so they stay
                // aligned; later boxes shift down by one.
                GroupBoxList.RemoveAt(i);
                if (i < GroupInnerObjects.Count) GroupInnerObjects.RemoveAt(i);
                if (i < GroupInnerOrgIndexes.Count) GroupInnerOrgIndexes.RemoveAt(i);
                if (selectedNewGroup == box) selectedNewGroup = null;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "UnGrouping_Click", "(グループ解除)");
            }
        }

        /// <summary>
        /// グループの移動（MouseMove から）：開始位置からのずれだけ動かす
        /// </summary>
        private void MoveGroupArea(MouseEventArgs e)
        {
            // The box is the one at moveGroupIndex, or selectedNewGroup when the index is -1.
            Canvas targetBox = moveGroupIndex != -1 ? GroupBoxList[moveGroupIndex] : selectedNewGroup;
            if (targetBox == null) return;
            Point p = e.GetPosition(CanvasAreaX);
            // The box moves by the pointer's change since the last call, and moveStart then
            // advances. From (100,50) to (104,47), the box shifts by +4 and -3.
            Canvas.SetLeft(targetBox, Canvas.GetLeft(targetBox) + p.X - moveStart.X);
            Canvas.SetTop(targetBox, Canvas.GetTop(targetBox) + p.Y - moveStart.Y);
            moveStart = p;
            targetBox.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
        }

        /// <summary>
        /// グループの移動終了
        /// </summary>
        private void GroupArea_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Canvas box = (Canvas)sender;
            if (box.IsMouseCaptured) box.ReleaseMouseCapture();
            if (box.Children.Count > 0 && box.Children[0] is Rectangle)
                ((Rectangle)box.Children[0]).StrokeThickness = 1 / zoomRatio;
            groupMoveMode = false;
            groupMoveStarted = false;
            moveGroupIndex = -1;
            // The cursor is reset only if it is one of the move cursors.
            if (CanvasAreaX.Cursor == Cursors.SizeAll || CanvasAreaX.Cursor == Cursors.ScrollAll) SetCanvasCursor(Cursors.Arrow);
            TouchTemplateFlag = true;
        }
        #endregion

        #region ロック
        /// <summary>ロック中アイテムの鍵の右クリック：ロック解除メニュー</summary>
        private void LockArea_MouseRDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image imgLock = (Image)sender;
                ContextMenu cm = new ContextMenu();
                MenuItem mi = new MenuItem(); mi.Header = "ロック解除(_U)"; mi.Height = 24.0; mi.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
                // The menu item is named lock-image name + "_UnLock", which UnlockItem parses back
                // to the item name.
                mi.Name = imgLock.Name + "_UnLock";
                mi.Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Resources/lock16.png")) };
                mi.Click += new RoutedEventHandler(UnlockItem);
                cm.Items.Add(mi);
                cm.IsOpen = true;
                e.Handled = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "LockArea_MouseRDown", "");
            }
        }

        private void LockArea_MouseEnter(object sender, MouseEventArgs e)
        {
            ((Image)sender).Opacity = 1.0;
            ((Image)sender).Cursor = Cursors.Hand;
            // Entering the icon shows it at full opacity; leaving sets it back to half.
            CurCustomCursor = CustomCursors.Unlock;
        }

        private void LockArea_MouseLeave(object sender, MouseEventArgs e)
        {
            ((Image)sender).Opacity = 0.50;
            if (CurCustomCursor == CustomCursors.Unlock) CurCustomCursor = CustomCursors.None;
        }

        /// <summary>
        /// ロック解除（LockItemProcessCommonの逆）。sender は "アイテム名_Image_UnLock" の文字列かその名前のMenuItem
        /// </summary>
        public void UnlockItem(object sender, RoutedEventArgs e)
        {
            try
            {
                // For example "RECT_3_Image_UnLock" gives "RECT_3". A name without the suffix is
                // used whole.
                string name = sender is string ? (string)sender : ((FrameworkElement)sender).Name;
                const string suffix = "_Image_UnLock";
                string itemName = name.EndsWith(suffix) ? name.Substring(0, name.Length - suffix.Length) : name;
                object target = null;
                // This is a linear search by name, and the first match wins. An unknown name
                // returns without changes.
                foreach (object item in dicLockedObjectList.Keys)
                    if (((FrameworkElement)item).Name == itemName) { target = item; break; }
                if (target == null) return;
                Image imgLock = dicLockedObjectList[target];
                // The lock icon is removed and the item is enabled again, so
                // ItemArea_MouseLeftDown accepts clicks on it.
                if (imgLock.Parent is Panel) ((Panel)imgLock.Parent).Children.Remove(imgLock);
                ((FrameworkElement)target).IsEnabled = true;
                ((FrameworkElement)target).Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                dicLockedObjectList.Remove(target);
                if (CurCustomCursor == CustomCursors.Unlock) CurCustomCursor = CustomCursors.None;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "UnlockItem", "(アイテムのロック解除)");
            }
        }
        #endregion

        #region 重なったアイテムの選択メニュー
        /// <summary>重なったアイテムのメニューから1つ選ぶ（Uid にアイテム名）</summary>
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's Uid holds the item name.
                string name = ((MenuItem)sender).Uid;
                if (SelectedObjList4C == null) return;
                foreach (object item in SelectedObjList4C)
                {
                    if (((FrameworkElement)item).Name != name) continue;
                    // The selection is reset before choosing, and only the first item with that
                    // name is selected.
                    resetSelectedItem();
                    if (item is TextArea) { replaceSelectedList(selectedTA = (TextArea)item); selectedTA.IsSelected = true; selectedTA.InvalidateVisual(); SetTextAreaAttributesToScreen(); }
                    else if (item is ImageRect && ((ImageRect)item).ImageType == ImageRect.ImageTypes.Image) { replaceSelectedList(selectedImage = (Image)item); ((ImageRect)item).IsSelected = true; SetImageAttrToScreen((ImageRect)item); }
                    else if (item is ImageRect) { replaceSelectedList(selectedIllust = (ImageRect)item); selectedIllust.IsSelected = true; SetIllustSelectionState(); }
                    else if (item is Shape) { replaceSelectedList(selectedShape = (Shape)item); if (item is MShape) ((MShape)item).IsSelected = true; }
                    ((FrameworkElement)item).InvalidateVisual();
                    addHandles(item);
                    ChangeItemAttrAreaVisibility();
                    break;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "Select_Click", "");
            }
        }

        /// <summary>メニュー項目にマウスが来たら、そのアイテムを強調表示する</summary>
        private void Select_MouseEnter(object sender, MouseEventArgs e)
        {
            if (SelectedObjList4C == null) return;
            string name = ((MenuItem)sender).Uid;
            foreach (object item in SelectedObjList4C)
            {
                // Only items with the hovered name are highlighted, and all others are turned off,
                // so one entry shows at a time.
                bool on = ((FrameworkElement)item).Name == name;
                if (item is MShape) ((MShape)item).IsSelected = on;
                else if (item is ImageRect) ((ImageRect)item).IsSelected = on;
                else if (item is TextArea) ((TextArea)item).IsSelected = on;
                ((FrameworkElement)item).InvalidateVisual();
            }
        }

        /// <summary>メニューが閉じたら強調表示を戻す</summary>
        private void SelectMenu_Closed(object sender, RoutedEventArgs e)
        {
            if (SelectedObjList4C != null)
            {
                foreach (object item in SelectedObjList4C)
                {
                    // Items that are really selected keep their highlight.
                    if (selectedList.Contains(item)) continue;
                    if (item is MShape) ((MShape)item).IsSelected = false;
                    else if (item is ImageRect) ((ImageRect)item).IsSelected = false;
                    else if (item is TextArea) ((TextArea)item).IsSelected = false;
                    ((FrameworkElement)item).InvalidateVisual();
                }
            }
            // The list is cleared so later hover events on a stale menu do nothing.
            SelectedObjList4C = null;
            MultiSelectMode = false;
        }
        #endregion
    }
}

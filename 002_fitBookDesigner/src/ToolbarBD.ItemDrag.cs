/*
 * Moves items on the design canvas with the mouse and keeps cursors, the rubber band and undo data
 * in step with the drag. ItemArea_MouseMove is the hub: it calls moveItem, which on the first move
 * past the drag threshold records undo through AddUndoForMove and SaveItemsAttributeForMove and
 * switches drawMode to DRAW_MOVE_OP, and later calls move each item using the snapshot kept at the
 * same index in SaveObjectList. Image dragging runs separately through MOVE_IMAGE_PRE, then
 * MOVE_IMAGE. ItemArea_MouseUp releases mouse capture, ends image drags and merges their undo
 * entry through SetRedoDataForImageMoveIfMatchUndoData. Shared state includes drawMode,
 * startPoint, moveStart, moveAvailable, selectedList and SaveObjectList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using C1.WPF.Toolbar;
using C1.WPF;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Steps run in a fixed order: eyedropper, rubber band, item move, stale capture release,
        /// cursor choice, then the image-drag modes; an early return at any step skips all later
        /// ones.
        /// </summary>
        private void ItemArea_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            try {
                SetGaugePos(e);
                // In eyedropper mode only the colour preview under the pointer runs, so no
                // dragging or cursor change happens.
                if (IsSpuitMode) {      //カラースポイトモードの表示
                    EyeDropperOnMousePos(e.GetPosition(CanvasAreaX), CanvasAreaX);
                    return;
                }
                // The condition tests only RubberRect's visibility, yet the rectangle resized
                // below may be RubberRect2 or RubberRect1R, chosen by the sender's canvas.
                if (e.LeftButton == MouseButtonState.Pressed &&
                    drawMode == DRAW_MODE.DRAW_NONE && UseCustomTemplate && RubberRect.Visibility == Visibility.Visible)
                //ラバーバンド表示中
                {
                    Rectangle rubberRect = RubberRect;
                    FrameworkElement sender2 = (FrameworkElement)sender;
                    if ((Canvas)sender2.Parent == CanvasArea2) rubberRect = RubberRect2;
                    else if ((Canvas)sender2.Parent == CanvasArea1R) rubberRect = RubberRect1R;

                    Point position = e.GetPosition(CanvasAreaX);
                    // Taking the min and max corners keeps width and height non-negative whatever
                    // the drag direction: start (100,50) with pointer (60,80) gives x=60, y=50,
                    // width 40, height 30.
                    double x = Math.Min(position.X, startPoint.X);
                    double y = Math.Min(position.Y, startPoint.Y);
                    double width = Math.Max(position.X, startPoint.X) - x;
                    double height = Math.Max(position.Y, startPoint.Y) - y;
                    Canvas.SetTop(rubberRect, y);
                    Canvas.SetLeft(rubberRect, x);
                    rubberRect.Width = width;
                    rubberRect.Height = height;
                }
                // The rubber band branch does not return, so the event still reaches the item move
                // and cursor steps.
                FrameworkElement element = (FrameworkElement)sender;
                Canvas canvas = null;
                canvas = (Canvas)element.Parent;
                if (canvas == null) return;

                // In template editing a move is tried whatever drawMode is; when moveItem consumes
                // the event, the cursor logic below is skipped.
                if (TemplateEditMode && moveItem(e, canvas)) return;

                if (!TemplateEditMode) {        //印刷物作成用
                    // When not editing a template, items are dragged only with a custom template
                    // and no draw mode active.
                    if (UseCustomTemplate && drawMode == DRAW_MODE.DRAW_NONE && moveItem(e, canvas)) {
                        return;
                    }
                }

                // Drops an image's mouse capture still held after the left button is no longer
                // pressed.
                if (sender.GetType() == typeof(ImageRect) && e.LeftButton != MouseButtonState.Pressed &&
                    ((ImageRect)sender).IsMouseCaptured) {
                    ((ImageRect)sender).ReleaseMouseCapture();
                }

                // The cursor is reloaded only when it changes: a disabled MShape gets the locked
                // cursor, an enabled MShape gets the design cursor once, and an image ImageRect
                // gets SizeAll.
                if (drawMode == DRAW_MODE.DRAW_NONE || drawMode == DRAW_MODE.DRAW_TEXT_INPUT) {
                    if (sender.GetType() == typeof(MShape) && !((MShape)sender).IsEnabled) {
                        Stream cur_stream = System.Windows.Application.GetResourceStream(
                            new System.Uri("pack://application:,,,/Resources/Locked.cur")).Stream;
                        canvas.Cursor = new System.Windows.Input.Cursor(cur_stream);
                        CurCustomCursor = CustomCursors.Locked;
                    }
                    else if (sender.GetType() == typeof(MShape) && CurCustomCursor != CustomCursors.DesignItem) {
                        Stream cur_stream = System.Windows.Application.GetResourceStream(
                            new System.Uri("pack://application:,,,/Resources/designparts_32.cur")).Stream;
                        canvas.Cursor = new System.Windows.Input.Cursor(cur_stream);
                        CurCustomCursor = CustomCursors.DesignItem;
                        // Marking the event handled keeps it from bubbling to the elements behind
                        // the shape.
                        if (TemplateEditMode) e.Handled = true;     //図形だけに当たり判定を限定させるため禁止
                    }
                    else if (sender.GetType() == typeof(ImageRect) && canvas.Cursor != System.Windows.Input.Cursors.SizeAll &&
                        ((ImageRect)sender).ImageType == ImageRect.ImageTypes.Image) {
                        canvas.Cursor = System.Windows.Input.Cursors.SizeAll;
                        CurCustomCursor = CustomCursors.None;
                    }
                }

                if (drawMode == DRAW_MODE.DRAW_IMAGE_MOVE) {
                    Point p2 = e.GetPosition(CanvasAreaX);
                    // The offset is origin minus pointer, not pointer minus origin: origin
                    // (200,100) with pointer (180,130) gives (20,-30).
                    double x = ImageMoveOriginPos.X - p2.X;
                    double y = ImageMoveOriginPos.Y - p2.Y;
                    if (selectedIllust != null)
                    {
                        selectedIllust.Move(new Point(x, y), true);
                        selectedIllust.InvalidateVisual();
                    }
                }

                if (drawMode == DRAW_MODE.MOVE_IMAGE_PRE &&  //クリック後描画モードに移行中
                    e.LeftButton == MouseButtonState.Pressed) {

                    if (selectedIllust != null)
                    {
                        // An illustration that is not of the Image type stays in the pre-move mode
                        // and never starts a drag.
                        if (selectedIllust.IllustType != ImageRect.IllustTypes.Image) return;
                    }
                    Point p2 = e.GetPosition(CanvasAreaX);
                    Point p1 = startPoint;
                    // Drag threshold: the distance from startPoint is scaled by zoomRatio before
                    // the comparison, so start (10,10) with pointer (13,14) gives r=5, 10 at zoom
                    // 2, and no move when MoveStartDist is 12.
                    double r = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
                    if (Math.Abs(r*zoomRatio) < actSettings.MoveStartDist) return;
                    if (selectedImage != null)
                    {
                        // Undo is recorded once, when the threshold is crossed and before any
                        // position changes.
                        AddUndoDataForUpdation(selectedImage, UndoManager.UndoReason.IMAGE_MOVE);
                    }
                    // Only the mode changes here; the image first moves on the next mouse move.
                    drawMode = ToolbarBD.DRAW_MODE.MOVE_IMAGE;
                    return;
                }
                if (drawMode == DRAW_MODE.MOVE_IMAGE &&  //アイコンドラッグ中
                    e.LeftButton == MouseButtonState.Pressed) {
                    // A manual drag overrides the fit and max-size toggles, so both are unchecked.
                    if (ImageFitSize.IsChecked == true) ImageFitSize.IsChecked = false;     //トグルスイッチ解除
                    if (ImageMaxSize.IsChecked == true) ImageMaxSize.IsChecked = false;
                    Point p2 = e.GetPosition(CanvasAreaX);
                    // dx and dy equal pointer minus startPoint and are added to
                    // ImageMoveOriginPos: origin (50,40), start (100,100) and pointer (110,95)
                    // give a new position of (60,35).
                    double dx = -(startPoint.X - p2.X);
                    double dy = -(startPoint.Y - p2.Y);
                    ImageRect iri = null;
                    // selectedImage takes precedence over selectedIllust.
                    if (selectedImage != null) iri = (ImageRect)selectedImage;
                    else if (selectedIllust != null) iri = selectedIllust;
                    if (iri == null) return;
                    // A dragged image leaves fit-to-frame or max-size mode and is drawn as is, so
                    // the new position is kept.
                    if (iri.DrawMode == ImageRect.DrawModes.FitToFrame || iri.DrawMode == ImageRect.DrawModes.MaxSize)
                        iri.DrawMode = ImageRect.DrawModes.AsIs;

                    double x = ImageMoveOriginPos.X + dx;
                    double y = ImageMoveOriginPos.Y + dy;
                    iri.Move(new Point(x,y), true);
                    iri.InvalidateVisual();
                    SetImageLocationNumToScreen(-1);
                    // Outside template editing the page data is flagged as changed.
                    if (!TemplateEditMode) PageDatas.SetTouchFlag();
                }
            } catch (Exception ex) {
                 // Exceptions are reported through the message display and not rethrown.
                 DispExceptionMessage(ex, null, "ItemArea_MouseMove", "");
            }
        }
        //画像移動やｹﾞｰｼﾞ表示/非表示を行ったときに後の編集とマッチしたら最終状態で書き直す処理を行う
        private void SetRedoDataForImageMoveIfMatchUndoData() {
            // The checks run in order, so Datas[0] is read only after an IMAGE_MOVE entry exists;
            // the entry is overwritten only when its first item is the ImageRect with the selected
            // image's Name, which makes the drag and its final state one undo step.
            if (selectedImage == null) return;
            UndoData ud = UnDoMgr.GetUndoData();
            if (ud == null || ud.Reason != UndoManager.UndoReason.IMAGE_MOVE) return;
            if (ud.Datas[0].GetType() != typeof(ImageRect)) return;
            if (selectedImage.Name != ((ImageRect)ud.Datas[0]).Name) return;
            SetCurrentDataToUndoData(selectedImage); //最終移動地点のデータをアンドゥリストに登録して1つ操作に見せる
        }

        private void ItemArea_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            try {
                // In template editing, entering a text area leaves the cursor unchanged.
                if (TemplateEditMode) return;
                if (sender != null && sender.GetType() == typeof(TextArea)) {
                    // Dir true selects the custom vertical I-beam; otherwise the standard I-beam
                    // is used.
                    if (((TextArea)sender).Dir) {
                        Stream cur_stream = System.Windows.Application.GetResourceStream(
                            new System.Uri("pack://application:,,,/Resources/IBeamVert.cur")).Stream;
                        CanvasAreaX.Cursor = new System.Windows.Input.Cursor(cur_stream);
                        CurCustomCursor = CustomCursors.IBeamVert;
                    }
                    else {
                        CanvasAreaX.Cursor = System.Windows.Input.Cursors.IBeam;
                        CurCustomCursor = CustomCursors.None;
                    }
                }
            } catch (Exception ex) {
                DispExceptionMessage(ex, null, "ItemArea_MouseEnter", "");
            }
        }

        private void ItemArea_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            try {
                // The eyedropper keeps its own cursor after the pointer leaves an item.
                if (IsSpuitMode) return;
                // The cursor is reset to the arrow only in idle or text-input mode, so a drag
                // keeps its SizeAll cursor.
                if (CanvasAreaX.Cursor != System.Windows.Input.Cursors.Arrow && 
                    (drawMode == DRAW_MODE.DRAW_NONE ||drawMode == DRAW_MODE.DRAW_TEXT_INPUT)) {
                        CanvasAreaX.Cursor = System.Windows.Input.Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                }
            } catch (Exception ex) {
                DispExceptionMessage(ex, null, "ItemArea_MouseLeave", "");
            }
        }

        private void ItemArea_MouseUp(object sender, System.Windows.Input.MouseEventArgs e) {
            try {
                ClearGuideMessage();        //ガイド表示OFF
                // During zoom range selection nothing is released here, not even mouse capture.
                if (drawMode == DRAW_MODE.SET_ZOOM_RANGE) {     //拡大/縮小枠選択
                    return;
                }
                Type type = sender.GetType();
                // MShape and Path are handled the same way: release capture, then redraw.
                if (type == typeof(MShape) || type == typeof(System.Windows.Shapes.Path)) {
                    Shape shape2 = (Shape)sender;
                    if (shape2.IsMouseCaptured)
                        shape2.ReleaseMouseCapture();
                    CanvasAreaX.InvalidateVisual();
                } else if (type == typeof(ImageRect)) {
                    ImageRect shape2 = (ImageRect)sender;
                    if (shape2.IsMouseCaptured)
                        shape2.ReleaseMouseCapture();
                    // Only a real image drag merges undo and returns to DRAW_NONE; MOVE_IMAGE_PRE
                    // is left unchanged here.
                    if (drawMode == DRAW_MODE.DRAW_IMAGE_MOVE || drawMode == DRAW_MODE.MOVE_IMAGE) {
                        SetRedoDataForImageMoveIfMatchUndoData();   //後の最終編集とマッチしている移動だったら最終状態で書き直す
                        drawMode = DRAW_MODE.DRAW_NONE;
                    }
                    CanvasAreaX.InvalidateVisual();
                } else if (type == typeof(TextArea)) {
                    TextArea textArea = (TextArea)sender;
                    if (textArea.IsMouseCaptured)
                        textArea.ReleaseMouseCapture();
                    // Detaches TextArea_MouseMove, removing one subscription per mouse-up.
                    textArea.MouseMove -= new System.Windows.Input.MouseEventHandler(this.TextArea_MouseMove);
                }
            } catch (Exception ex) {
                 DispExceptionMessage(ex, null, "ItemArea_MouseUp", "");
            } 
        }
        //アイテムの移動開始前に現在状態を記録する
        private object[] SaveItemsAttributeForMove()
        {
            // SaveObjectList is cleared and refilled in list order, because moveItem reads a
            // snapshot by the same index as the item it moves.
            object[] saveItemArray = new object[selectedList.Count];
            SaveObjectList.Clear();
            for (int i = 0; i < selectedList.Count; i++) {
                if (selectedList[i].GetType() == typeof(MShape)) {
                    SaveObjectList.Add(DeepCopy(selectedList[i]));
                } else if (selectedList[i].GetType() == typeof(System.Windows.Shapes.Path)) {
                    SaveObjectList.Add(DeepCopyPath((System.Windows.Shapes.Path)selectedList[i]));
                } else if (selectedList[i].GetType() == typeof(ImageRect)) {
                    SaveObjectList.Add(DeepCopyImage((ImageRect)selectedList[i]));
                } else if (selectedList[i].GetType() == typeof(TextArea)) {
                    ((TextArea)selectedList[i]).AttrListToString();
                    SaveObjectList.Add(DeepCopy(selectedList[i]));
                }
                // The returned array holds the live items, while SaveObjectList holds the deep
                // copies.
                saveItemArray[i] = selectedList[i];
            }
            return saveItemArray;
        }
        /// <summary>
        /// Returns true when the event was consumed by a move, including the first
        /// threshold-crossing event that only records undo; the caller then skips its cursor
        /// handling.
        /// </summary>
        private bool moveItem(System.Windows.Input.MouseEventArgs e, Canvas canvas) {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed &&
                drawMode != DRAW_MODE.DRAW_HANDLE_OP) {   //マウスが押された状態なら移動
                // A group counts as a selection only with a custom template.
                if (!(UseCustomTemplate && selectedGroup != null) &&
                    selectedShape == null && selectedImage == null && selectedTA == null 
                    && selectedIllust == null) return false;
                // While the right-click menu is open, no move starts.
                if (ItemRButtonMenu != null) return false;      //右クリックメニュー表示中
                // The threshold is measured in the selected element's coordinates from
                // ItemPosOnLeftButtonDown; moveAvailable latches once it is passed, so later
                // events skip the check.
                if (drawMode != DRAW_MODE.DRAW_MOVE_OP && moveAvailable == false) { //最初の移動
                    FrameworkElement fe = null;
                    if (selectedShape != null) fe = selectedShape;
                    else if (selectedImage != null) fe = selectedImage;
                    else if (selectedTA != null) fe = selectedTA;
                    else if (selectedIllust != null) fe = selectedIllust;
                    else if (selectedGroup != null) fe = selectedGroup.selectRect;
                    Point p2 = e.GetPosition(fe);
                    Point p1 = ItemPosOnLeftButtonDown;
                    double r = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
                    // With zoomRatio 0.5 and a distance of 8, the scaled value is 4, so nothing
                    // moves if MoveStartDist is larger.
                    if (Math.Abs(r * zoomRatio) < actSettings.MoveStartDist) return false;      //指定以下の場合は移動は行わない
                    moveAvailable = true;        //Down後移動あり
                }
                if (canvas.Cursor != System.Windows.Input.Cursors.SizeAll) {
                    canvas.Cursor = System.Windows.Input.Cursors.SizeAll;
                    CurCustomCursor = CustomCursors.None;
                }
                // Resize handles are removed while items move.
                if (handleList.Count > 0) resetHandleChip();

                // The first step enters DRAW_MOVE_OP, stores moveStart in canvas coordinates,
                // records undo and resets moveAvailable, then returns without moving anything.
                if (drawMode != DRAW_MODE.DRAW_MOVE_OP) {     //初めて移動させる場合はUndoに登録
                    drawMode = DRAW_MODE.DRAW_MOVE_OP;
                    moveStart = e.GetPosition(CanvasAreaX);
                    AddUndoForMove();
                    moveAvailable = false;

                    if (RubberRect.Visibility == Visibility.Visible)        //グループ文字アイテム作成のラバーバンド表示中
                        RubberRect.Visibility = Visibility.Collapsed;

                    return true;
                }
                if (UseCustomTemplate && selectedGroup != null) { //オリジナルテンプレートの場合は
                   //テキスト行移動した場合は行頭にして調整する
                    Point mousePos = e.GetPosition(CanvasAreaX);
                    // The distance is moveStart minus pointer, the reverse sign of the pointer
                    // offset.
                    double distanceRX = moveStart.X - mousePos.X;
                    double distanceRY = moveStart.Y - mousePos.Y;
                    double dummy1 = 0; double dummy2 = 0;
                    double MinDx = Double.MaxValue; double MinDy = Double.MaxValue;
                    for (int i = 0; i < selectedGroup.list.Count; i++) {
                        // Only TextArea members are passed, each with its snapshot at the same
                        // index, which AddUndoForMove took from this group list; a true result
                        // makes moveItem report that the event was not consumed.
                        if (selectedGroup.list[i] is TextArea &&        //TextAreaの場合は改行量で位置調整する
                            MoveItemCommonSub(selectedGroup.list[i], distanceRX, distanceRY, true,
                                e, SaveObjectList[i],
                                false, ref dummy1, ref dummy2, null, new object[] { true })) return false;
                    }
                }
                else {
                    // Each selected item moves from its saved copy at the same index.
                    for (int item = 0; item < selectedList.Count; item++)  //アイテム移動
                        MoveItemSub(selectedList[item], e, SaveObjectList[item], new object[0]);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// 移動の前に、選択アイテム（グループ選択中はそのアイテム）の現在位置をアンドゥに登録する（マウス移動・矢印キー移動）
        /// </summary>
        private void AddUndoForMove() {
            //Undoリストに現在位置を書き込む
            List<Object> selectedListTmp = selectedList;
            // selectedList is swapped for the group's list so the snapshot covers the group
            // members, then restored, and the selection rectangle is copied as saveRectGroup.
            if (selectedGroup != null) selectedList = selectedGroup.list;
            var saveItemArray = SaveItemsAttributeForMove();
            if (selectedGroup != null) {
                selectedList = selectedListTmp;
                selectedGroup.saveRectGroup = (Rectangle)DeepCopy(selectedGroup.selectRect);
            }
            int index = -1;
            object[] ArrayForUndoData = new object[saveItemArray.Length];
            for (int i = 0; i < saveItemArray.Length; i++)  //アンドゥデータ更新
                ArrayForUndoData[i] = GetObjectFromCanvasByName(((FrameworkElement)saveItemArray[i]).Name, true, ref index);
            // With a custom template the undo entry is tagged with the MOVE_ITEM reason.
            if (UseCustomTemplate)
                AddToUndo(ArrayForUndoData, UndoManager.DataTypes.UPDATE, -1, index,
                    UndoManager.UndoReason.MOVE_ITEM);   //アンドゥ登録
            else AddToUndo(ArrayForUndoData, UndoManager.DataTypes.UPDATE, -1, index);   //アンドゥ登録
        }

        /// <summary>
        /// Overload with no mouse event and no snapshot; the values returned through ref are
        /// discarded.
        /// </summary>
        private void MoveItemCommonSub(object item, double distanceX, double distanceY, bool ForJustification) {
            double dummy1 = 0; double dummy2 = 0;
            MoveItemCommonSub(item, distanceX, distanceY, ForJustification, null, null, 
                false, ref dummy1, ref dummy2, null);
        }

  }
}

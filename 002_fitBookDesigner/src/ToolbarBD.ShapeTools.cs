/*
 * Handles image drops onto illustration boxes and the toolbar toggle buttons that switch the
 * canvas between selection and line, box or circle drawing. Each drawing handler works in two
 * ways. When its button has been unchecked, it falls back to a selection button and clears drawing
 * state through resetAttrArea. When checked, it clears the current selection, records itself in
 * drawToggleBtn, unchecks competing buttons, loads a custom cursor, sets drawMode (and sometimes
 * subDrawMode), and shows or hides the arrow and corner-radius panels. The gauge animations start
 * whenever a drawing tool is turned on and stop when it is turned off. The selection handlers
 * reset drawMode to DRAW_NONE and clear drawToggleBtn.
 */
using C1.WPF.Toolbar;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace fit.BookDesigner {
    /// <summary>
    /// ツールバー
    /// </summary>
    public partial class ToolbarBD : UserControl {
        #region onDrop操作
        /// <summary>
        /// ドロップイラスト
        /// </summary>
        private void IllustBox_Drop(object sender, DragEventArgs e) {
            try {
                // A drop is ignored entirely while selectedIllust holds a value, and the event is
                // then left unhandled.
                if (selectedIllust != null) return;

                // Only an ImageDragItem payload is accepted here; a drop carrying a
                // List<ImageDragItem> passes DragOver but is not processed by this handler.
                if (e.Data.GetData(typeof(ImageDragItem)) != null) {
                    ImageDragItem item = (ImageDragItem)e.Data.GetData(typeof(ImageDragItem));
                    Image img = item.image;
                    // The sender must be an ImageRect or the cast throws; the box's image is
                    // replaced using the dragged item's file name, not its in-memory Image.
                    ReplaceIllustImage((ImageRect)sender, item.FileName);
                    e.Handled = true;
                }
            } catch (Exception er) { DispExceptionMessage(er, e, "IllustBox_Drop", ""); }
        }

        /// <summary>
        /// ドラッグ中にマウスカーソルが重なる
        /// http://codezine.jp/article/detail/575
        /// </summary>
        private void IllustBox_DragOver(object sender, DragEventArgs e) {
            // Any exception, including a failed cast, is caught and handed to DispExceptionMessage
            // with the handler name instead of leaving the event handler.
            try {
                if (e.Data.GetData(typeof(ImageDragItem)) != null) {
                    ImageDragItem item = (ImageDragItem)e.Data.GetData(typeof(ImageDragItem));
                    Image img = item.image;
                    // The dragged Image's Source must be a BitmapImage; any other ImageSource type
                    // makes this cast throw into the catch block.
                    BitmapImage bmp = (BitmapImage)img.Source;
                    // Handled is set only for a bitmap built from a stream with no UriSource; a
                    // bitmap loaded from a Uri leaves the event unhandled here.
                    if (bmp.UriSource is null && bmp.StreamSource != null) {//ローカルフォルダ以外は無効
                        e.Handled = true;
                    }
                }
                // A multi-item drag is marked handled whatever the list contains, even if it is
                // empty.
                if (e.Data.GetData(typeof(List<ImageDragItem>)) != null) {
                    List<ImageDragItem> items = (List<ImageDragItem>)e.Data.GetData(typeof(List<ImageDragItem>));
                    e.Handled = true;
                }
            } catch (Exception er) { DispExceptionMessage(er, e, "IllustBox_DragOver", ""); }
        }
        /// <summary>
        /// Path.GetExtension includes the leading dot and the check ignores case, so "photo.JPG"
        /// yields ".JPG", which matches ".jpg" and returns true, while "readme" yields "" and
        /// returns false. A null filename makes GetExtension return null, so Equals would throw;
        /// callers must pass a non-null name.
        /// </summary>
        private bool IsValidImageExtension(string filename) {
            var extension = Path.GetExtension(filename);
            var exts = new[] { ".png", ".jpg", ".jpeg", ".gif", ".emf" };
            return exts.Any(e => extension.Equals(e, StringComparison.OrdinalIgnoreCase));
        }
        #endregion

        #region Toolbar
        /// <summary>
        /// Line tool for template mode: unlike Toolbar_AddLine_Click, it forces subDrawMode to
        /// STROKE and re-enables the sixth line-type entry that the circle-stroke tool disables.
        /// </summary>
        private void Toolbar_TE_Line_Click(object sender, RoutedEventArgs e) {
            try {
                C1ToolbarToggleButton btn = (C1ToolbarToggleButton)sender;
                // Unchecked path: switch to the selection button for the current mode, clear
                // drawing state and hide the arrow panels. If neither TemplateEditMode nor
                // UseCustomTemplate is set, no selection button is checked.
                if (btn.IsChecked == false) {
                    if (TemplateEditMode) Toolbar_SelMode2.IsChecked = true;
                    else if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    // drawToggleBtn still points at this button and is now unchecked, so
                    // resetAttrArea restores the arrow cursor and sets drawMode to DRAW_NONE.
                    resetAttrArea(btn);
                    StopGaugeLabel();
                    // A null CArrowStPanel selects the normal arrow panels; otherwise the
                    // template-mode copies are used.
                    if (CArrowStPanel is null) { ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Hidden; }
                    else {//テンプレートモード
                        CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Hidden;
                    }
                    return;
                }
                // The selection is cleared before the tool is armed, so the new shape does not
                // apply to a previously selected item.
                resetSelectedItem();
                // drawToggleBtn must be assigned before resetAttrArea. Because this button is
                // checked, resetAttrArea's final block is then skipped instead of resetting
                // drawMode for an older tool.
                drawToggleBtn = btn;
                resetAttrArea(btn);
                // The cursor is read from a pack resource stream on every activation, and
                // CurCustomCursor records which custom cursor is active.
                System.IO.Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addLine.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddLine;
                drawMode = DRAW_MODE.DRAW_LINE;
                subDrawMode = SUB_DRAW_MODE.STROKE;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();
                if (CArrowStPanel is null) {
                    ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Visible;
                } else {
                    CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Visible;
                }

                // Lines have no corner radius, so that panel is hidden while line drawing is
                // active.
                CCornerRPanel.Visibility = Visibility.Hidden;
                // The combo must contain at least six entries; index 5 is re-enabled because line
                // strokes support it.
                ComboBoxItem item = (ComboBoxItem)CImageLineTypeCombo.Items[5];
                item.IsEnabled = true;
                StartGaugeLabel();
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_TE_Line_Click", ""); }
        }
        /// <summary>
        /// Same flow as Toolbar_TE_Line_Click, except subDrawMode keeps whatever value an earlier
        /// tool left, and the line-type combo is not touched.
        /// </summary>
        private void Toolbar_AddLine_Click(object sender, RoutedEventArgs e) {
            try {
                C1ToolbarToggleButton btn = (C1ToolbarToggleButton)sender;
                if (btn.IsChecked == false) {
                    if (TemplateEditMode) Toolbar_SelMode2.IsChecked = true;
                    else if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    resetAttrArea(btn);
                    StopGaugeLabel();
                    if (CArrowStPanel is null) { ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Hidden; }
                    else {//テンプレートモード
                        CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Hidden;
                    }
                    return;
                }
                resetSelectedItem();
                drawToggleBtn = btn;
                resetAttrArea(btn);
                System.IO.Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addLine.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddLine;
                drawMode = DRAW_MODE.DRAW_LINE;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();
                if (CArrowStPanel is null) {
                    ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Visible;
                } else {
                    CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Visible;
                }
                CCornerRPanel.Visibility = Visibility.Hidden;
                StartGaugeLabel();
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_AddLine_Click", ""); }
        }
        /// <summary>
        /// Both gauge labels are made visible before their storyboards begin, so the animations run
        /// on shown elements.
        /// </summary>
        private void StartGaugeLabel() {
            GaugeLabelX.Visibility = Visibility.Visible;
            storyGaugeH.Begin();
            GaugeLabelY.Visibility = Visibility.Visible;
            storyGaugeV.Begin();
        }
        /// <summary>
        /// Stops each storyboard before collapsing its label, which reverses the order used in
        /// StartGaugeLabel.
        /// </summary>
        private void StopGaugeLabel() {
            storyGaugeH.Stop();
            GaugeLabelX.Visibility = Visibility.Collapsed;
            storyGaugeV.Stop();
            GaugeLabelY.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// トグルボタンをリセットする
        /// </summary>
        private void resetAttrArea() {
            // With a null button, every "btn?.IsChecked == true" test is false, so only the final
            // block can run; it resets drawing state when drawToggleBtn is unchecked.
            resetAttrArea(null);
        }
        /// <summary>
        /// Unchecks only four buttons: AddLine, AddBox, ImageArea and TextArea. It does so only
        /// when the given button is a different button that is currently checked.
        /// </summary>
        private void resetAttrArea(C1ToolbarToggleButton btn) {
            if (btn != Toolbar_AddLine && btn?.IsChecked == true) {
                Toolbar_AddLine.IsChecked = false;
            }
            // Choosing the circle or path tool leaves AddBox's check state alone; any other
            // checked button unchecks it.
            if (btn != Toolbar_AddBox && btn != Toolbar_AddCircle && btn != Toolbar_AddPath && btn?.IsChecked == true) {
                Toolbar_AddBox.IsChecked = false;
            }
            if (btn != ToolbarImageArea && btn?.IsChecked == true) {
                ToolbarImageArea.IsChecked = false;
                // Leaving the image-area tool also ends spuit mode and restores the normal arrow
                // cursor.
                if (IsSpuitMode == true) {
                    IsSpuitMode = false;
                    this.CanvasAreaX.Cursor = Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                }
            }
            if (btn != ToolbarTextArea && btn?.IsChecked == true) {
                ToolbarTextArea.IsChecked = false;
            }
            // Runs when the remembered drawing button has been unchecked, for example after the
            // user toggles it off. It restores the arrow cursor, sets drawMode to DRAW_NONE, and
            // ends spuit mode if active. A null drawToggleBtn skips this block.
            if (drawToggleBtn?.IsChecked == false) {
                this.CanvasAreaX.Cursor = Cursors.Arrow;
                CurCustomCursor = CustomCursors.None;
                drawMode = DRAW_MODE.DRAW_NONE;
                if (IsSpuitMode == true) {
                    IsSpuitMode = false;
                    this.CanvasAreaX.Cursor = Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                }
            }
        }

        /// <summary>
        /// Box tool: arrow panels are hidden, since boxes have no arrowheads, and the corner-radius
        /// panel is shown. subDrawMode is left unchanged.
        /// </summary>
        private void Toolbar_AddBox_Click(object sender, RoutedEventArgs e) {
            try {
                C1ToolbarToggleButton btn = (C1ToolbarToggleButton)sender;
                // Unlike the line handlers, the unchecked path does not hide the arrow panels;
                // they were already hidden when this tool was armed.
                if (btn.IsChecked == false) {
                    if (TemplateEditMode) Toolbar_SelMode2.IsChecked = true;
                    else if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    resetAttrArea(btn);
                    StopGaugeLabel();
                    return;
                }
                resetSelectedItem();
                drawToggleBtn = btn;
                resetAttrArea(btn);
                System.IO.Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addBox.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddBox;
                drawMode = DRAW_MODE.DRAW_BOX;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();
                if (CArrowStPanel is null) {
                    ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Hidden;
                } else {
                    CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Hidden;
                }
                CCornerRPanel.Visibility = Visibility.Visible;
                StartGaugeLabel();
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_AddBox_Click", ""); }
        }
        //塗り潰し
        private void Toolbar_TE_BoxFill_Click(object sender, RoutedEventArgs e) {
            try {
                C1ToolbarToggleButton btn = (C1ToolbarToggleButton)sender;
                if (btn.IsChecked == false) {
                    if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    resetAttrArea(btn);
                    StopGaugeLabel();
                    return;
                }
                resetSelectedItem();
                drawToggleBtn = btn;
                resetAttrArea(btn);
                System.IO.Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addBox.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddBox;
                drawMode = DRAW_MODE.DRAW_BOX;
                subDrawMode = SUB_DRAW_MODE.FILL;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();
                if (CArrowStPanel is null) {
                    ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Hidden;
                } else {
                    CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Hidden;
                }
                CCornerRPanel.Visibility = Visibility.Visible;
                StartGaugeLabel();
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_TE_BoxFill_Click", ""); }
        }
        //枠のみ
        private void Toolbar_TE_BoxStroke_Click(object sender, RoutedEventArgs e) {
            try {
                C1ToolbarToggleButton btn = (C1ToolbarToggleButton)sender;
                if (btn.IsChecked == false) {
                    if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    resetAttrArea(btn);
                    StopGaugeLabel();
                    return;
                }
                resetSelectedItem();
                drawToggleBtn = btn;
                resetAttrArea(btn);
                System.IO.Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addBox.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddBox;
                drawMode = DRAW_MODE.DRAW_BOX;
                subDrawMode = SUB_DRAW_MODE.STROKE;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();
                if (CArrowStPanel is null) {
                    ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Hidden;
                } else {
                    CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Hidden;
                }
                CCornerRPanel.Visibility = Visibility.Visible;
                ComboBoxItem item = (ComboBoxItem)CImageLineTypeCombo.Items[5];
                item.IsEnabled = true;
                StartGaugeLabel();
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_TE_BoxStroke_Click", ""); }
        }
        //丸・塗り潰し
        private void Toolbar_TE_CircleFill_Click(object sender, RoutedEventArgs e) {
            try {
                C1ToolbarToggleButton btn = (C1ToolbarToggleButton)sender;
                if (btn.IsChecked == false) {
                    if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    resetAttrArea(btn);
                    StopGaugeLabel();
                    return;
                }
                resetSelectedItem();
                // Casts sender again; the result is the same object as btn.
                drawToggleBtn = (C1ToolbarToggleButton)sender;
                resetAttrArea(btn);
                System.IO.Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addCircle.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddCircle;
                drawMode = DRAW_MODE.DRAW_CIRCLE;
                subDrawMode = SUB_DRAW_MODE.FILL;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();
                if (CArrowStPanel is null) {
                    ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Hidden;
                } else {
                    CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Hidden;
                }
                if (CImageLineTypeCombo.SelectedIndex == 5) CImageLineTypeCombo.SelectedIndex = 0;
                StartGaugeLabel();
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_TE_CircleFill_Click", ""); }
        }
        //丸・枠線
        private void Toolbar_TE_CircleStroke_Click(object sender, RoutedEventArgs e) {
            try {
                C1ToolbarToggleButton btn = (C1ToolbarToggleButton)sender;
                if (btn.IsChecked == false) {
                    if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    resetAttrArea(btn);
                    StopGaugeLabel();
                    return;
                }
                resetSelectedItem();
                drawToggleBtn = (C1ToolbarToggleButton)sender;
                resetAttrArea(btn);
                System.IO.Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addCircle.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddCircle;
                drawMode = DRAW_MODE.DRAW_CIRCLE;
                subDrawMode = SUB_DRAW_MODE.STROKE;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();
                if (CArrowStPanel is null) {
                    ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Hidden;
                } else {
                    CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Hidden;
                }
                // The index is reset before the entry is disabled so the combo never keeps a
                // disabled item selected.
                if (CImageLineTypeCombo.SelectedIndex == 5) CImageLineTypeCombo.SelectedIndex = 0;
                ComboBoxItem item = (ComboBoxItem)CImageLineTypeCombo.Items[5];
                item.IsEnabled = false;
                StartGaugeLabel();
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_TE_CircleStroke_Click", ""); }
        }
        /// <summary>
        /// Normal circle tool: like the box tool, but subDrawMode is left unchanged and the
        /// corner-radius panel is not touched. A line type at index 5 is moved back to 0 without
        /// disabling the entry.
        /// </summary>
        private void Toolbar_AddCircle_Click(object sender, RoutedEventArgs e) {
            try {
                C1ToolbarToggleButton btn = (C1ToolbarToggleButton)sender;
                if (btn.IsChecked == false) {
                    if (TemplateEditMode) Toolbar_SelMode2.IsChecked = true;
                    else if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    resetAttrArea(btn);
                    StopGaugeLabel();
                    return;
                }
                resetSelectedItem();
                drawToggleBtn = (C1ToolbarToggleButton)sender;
                resetAttrArea(btn);
                System.IO.Stream cs = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addCircle.cur")).Stream;
                CanvasAreaX.Cursor = new Cursor(cs);
                CurCustomCursor = CustomCursors.AddCircle;
                drawMode = DRAW_MODE.DRAW_CIRCLE;
                ChangeViaSelectionMode(false);
                ChangeItemAttrAreaVisibility();
                if (CArrowStPanel is null) {
                    ArrowStPanel.Visibility = ArrowExPanel.Visibility = Visibility.Hidden;
                } else {
                    CArrowStPanel.Visibility = CArrowExPanel.Visibility = Visibility.Hidden;
                }
                if (CImageLineTypeCombo.SelectedIndex == 5) CImageLineTypeCombo.SelectedIndex = 0;
                StartGaugeLabel();
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_AddCircle_Click", ""); }
        }

        /// <summary>
        /// Clears the stored paraWin reference as the window closes, so later code sees null
        /// instead of a closing window.
        /// </summary>
        private void paraWin_Closing(object sender, CancelEventArgs e) {
            paraWin = null;
        }
        #endregion

        #region テンプレート編集モード
        /// <summary>
        /// The menu item's check state sets the visibility of every element in both margin lists.
        /// Hidden keeps each element's layout space, and empty lists leave nothing to change.
        /// </summary>
        private void Menu_TempParaDisp_Click(object sender, RoutedEventArgs e) {
            try {
                MenuItem itm = (MenuItem)sender;
                for (int i = 0; i < MarginParaList.Count; i++) MarginParaList[i].Visibility = itm.IsChecked ? Visibility.Visible : Visibility.Hidden;
                for (int i = 0; i < MarginParaList2.Count; i++) MarginParaList2[i].Visibility = itm.IsChecked ? Visibility.Visible : Visibility.Hidden;
            } catch (Exception er) { DispExceptionMessage(er, null, "Menu_TempParaDisp_Click", ""); }
        }
        #endregion

        #region テンプレートモード
        /// <summary>
        /// Acts only when the click leaves Toolbar_TE_SelMode checked; a click that unchecks it
        /// changes nothing.
        /// </summary>
        private void Toolbar_TE_SelectMode_Click(object sender, RoutedEventArgs e) {
            try {
                if (Toolbar_TE_SelMode.IsChecked == true) {
                    drawMode = DRAW_MODE.DRAW_NONE;
                    ChangeViaSelectionMode(true);
                    this.CanvasAreaX.Cursor = Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                    // The selection button is not one of the four drawing buttons, so any of them
                    // that is checked gets unchecked. The previous drawing button in drawToggleBtn
                    // is then unchecked, so resetAttrArea's final block also runs and ends spuit
                    // mode.
                    resetAttrArea(Toolbar_TE_SelMode);
                    // drawToggleBtn is cleared only after resetAttrArea; clearing it first would
                    // skip the spuit-mode reset that depends on it.
                    drawToggleBtn = null;
                }
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_TE_SelectMode_Click", ""); }
        }
        #endregion

        /// <summary>
        /// Same as Toolbar_TE_SelectMode_Click but driven by Toolbar_SelMode2, the selection button
        /// the drawing handlers check when TemplateEditMode is set.
        /// </summary>
        private void Toolbar_SelectMode_Click(object sender, RoutedEventArgs e) {
            try {
                if (Toolbar_SelMode2.IsChecked == true) {
                    drawMode = DRAW_MODE.DRAW_NONE;
                    ChangeViaSelectionMode(true);
                    this.CanvasAreaX.Cursor = Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                    // Passing the checked selection button unchecks any checked drawing button. It
                    // also lets resetAttrArea's final block reset state for the previous drawing
                    // tool before drawToggleBtn is cleared below.
                    resetAttrArea(Toolbar_SelMode2);
                    drawToggleBtn = null;
                }
            } catch (Exception er) { DispExceptionMessage(er, null, "Toolbar_SelectMode_Click", ""); }
        }

    }
}

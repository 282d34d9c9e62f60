/*
 * Lets the user drag image thumbnails from list boxes onto the page canvas, rebuilds page
 * thumbnails as PNG bytes with text-frame outlines drawn over them, and handles the toolbar
 * commands that remove, fit, maximize, position, rotate and recolour the selected image frame or
 * illustration. A drag begins in listBoxItem_PreviewMouseMoveC, which fills the shared dragGhost,
 * dragAdorners and dragImages fields and then blocks in DoDragDrop. While it blocks,
 * listBoxItem_QueryContinueDrag moves those ghosts to follow the cursor. Image edits follow a
 * common order: record undo data, change the ImageRect, redraw, store the new state for undo, then
 * rebuild the thumbnail. The fit and max toggles are kept mutually exclusive and keep the
 * ImageSizeRate slider in step.
 */
using C1.WPF.Toolbar;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using WaterTrans.TypeLoader;
using System.Threading;
using Ionic.Zip;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : System.Windows.Controls.UserControl
    {
        //　リストボックスのドラッグ＆ドロップの対応----------------------------
        private void listBoxItem_PreviewMouseMoveC(object sender, MouseEventArgs e, System.Windows.Controls.ListBox ParentListBox)
        {
            // Starts a drag from a list box item only after the left button has moved far enough
            // from dragStartPos over the same item stored in dragItem, while no ghost exists yet.
            try
            {
                if (ParentListBox == this.IllustListBox && TemplateEditMode) return; //テンプレート編集モードのイラストリストボックスはドロップさせない
                ListBoxItem thisItem = sender as ListBoxItem;

                // Requiring dragItem to match the item under the mouse means a new press has to
                // record the item first; leaving a pressed item and entering another one does not
                // start a drag.
                if (e.LeftButton == MouseButtonState.Pressed && dragGhost == null && dragItem == thisItem)
                {
                    // マウスが少しでも動いた場合ドラッグ判定にしてしまうと
                    // ダブルクリックにならないので
                    // XかYが一定以上動いた場合のみドラッグ扱いとする
                    Point point_diff = e.GetPosition(thisItem);
                    // With a system drag threshold of 4 px, for example, a 3 px wobble leaves a
                    // double-click possible, while a 5 px move on either axis starts the drag.
                    if (Math.Abs(point_diff.X - dragStartPos.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(point_diff.Y - dragStartPos.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // ドラッグ操作の開始
                        AdornerLayer layer = AdornerLayer.GetAdornerLayer(this.CanvasAreaX);
                        UIElement dragScope = this.CanvasAreaX;

                        // A single selection sends one ImageDragItem as the drag data, while a
                        // multiple selection sends the whole dragImages collection, so a drop
                        // target has to accept both forms.
                        if (ParentListBox.SelectedItems.Count == 1)
                        {
                            // Each list item must be a Grid whose first child is a WrapPanel
                            // holding a Border with the Image at index 1 and a Label with the file
                            // name at index 2. Any other layout fails these casts and ends up in
                            // the catch below.
                            Grid lbItem = (Grid)ParentListBox.SelectedItems[0];
                            WrapPanel wrap = (WrapPanel)lbItem.Children[0];
                            Border bd = (Border)wrap.Children[1];
                            this.dragGhost = new DragAdorner(dragScope, bd.Child, 0.5, this.dragStartPos);
                            layer.Add(dragGhost);
                            ImageDragItem idi = new ImageDragItem();
                            idi.image = (Image)bd.Child;
                            Label fn = (Label)wrap.Children[2];
                            idi.FileName = (string)fn.Content;
                            idi.ListBoxIndex = ParentListBox.SelectedIndex;
                            // DoDragDrop does not return until the drop completes or is cancelled.
                            // In the meantime QueryContinueDrag keeps repositioning the ghost.
                            DragDrop.DoDragDrop(thisItem, idi, DragDropEffects.Move);

                            layer.Remove(this.dragGhost);
                        }
                        else
                        {
                            // A non-null dragAdorners array is what QueryContinueDrag uses to
                            // choose the multi-ghost layout. It is sized to the current selection.
                            dragAdorners = new DragAdorner[ParentListBox.SelectedItems.Count];
                            dragImages.Clear();
                            for (int i = 0; i < ParentListBox.SelectedItems.Count; i++)
                            {
                                Grid lbItem = (Grid)ParentListBox.SelectedItems[i];
                                WrapPanel wrap = (WrapPanel)lbItem.Children[0];
                                Border bd = (Border)wrap.Children[1];
                                // dragGhost is overwritten on each pass, so the array is the only
                                // place that holds every ghost.
                                this.dragGhost = new DragAdorner(dragScope, bd.Child, 0.5, this.dragStartPos);
                                layer.Add(dragGhost);
                                dragAdorners[i] = this.dragGhost;
                                ImageDragItem idi = new ImageDragItem();
                                idi.image = (Image)bd.Child;
                                Label fn = (Label)wrap.Children[2];
                                idi.FileName = (string)fn.Content;
                                // SelectedIndex gives only the first selected item, so each
                                // selected item's position is found by scanning Items for the same
                                // reference.
                                for (int j = 0; j < ParentListBox.Items.Count; j++)
                                    if (ParentListBox.Items[j] == ParentListBox.SelectedItems[i])
                                    {
                                        idi.ListBoxIndex = j;
                                        break;
                                    }
                                dragImages.Add(idi);
                            }
                            DragDrop.DoDragDrop(thisItem, dragImages, DragDropEffects.Move);

                            for (int i = 0; i < ParentListBox.SelectedItems.Count; i++) layer.Remove(this.dragAdorners[i]);
                        }
                        // Clearing both fields ends the drag state, so a later mouse move cannot
                        // start a second drag without a new press.
                        this.dragGhost = null;
                        this.dragItem = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures such as the casts above are reported through DispExceptionMessage and
                // are not rethrown.
                DispExceptionMessage(ex, null, "listBoxItem_PreviewMouseMoveC", "");
            }
        }

        /// <summary>
        /// Called repeatedly by WPF during DoDragDrop. It only moves the ghosts and never sets
        /// e.Action, so the default continue or cancel decision stands.
        /// </summary>
        private void listBoxItem_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            try
            {
                if (sender == this.IllustListBox && TemplateEditMode) return; //テンプレート編集モードのイラストリストボックスはドロップさせない
                if (dragAdorners != null)
                {
                    // Both points are in this control's coordinates, so subtracting the canvas
                    // origin gives offsets relative to CanvasAreaX, where the adorners live.
                    Point nowPt = CursorInfo.GetNowPosition(this);
                    Point orgPt = this.PointFromScreen(this.CanvasAreaX.PointToScreen(new Point(0, 0)));
                    // Ghosts are laid out in rows of floor(sqrt(count)) items, spaced at twice
                    // each image's width and height. With 5 items there are 2 per row: item 0 at
                    // (0,0), item 1 at (2w,0), item 2 at (0,2h), and so on.
                    int onelineItems = (int)Math.Sqrt(dragAdorners.Length);
                    double top = 0;
                    double left = 0;
                    int itemStar = 0;
                    for (int i=0; i < dragAdorners.Length; i++)
                    {
                        // The offsets for item i are set before stepping left or top, and the step
                        // uses item i's own size, so items of mixed sizes shift the ones that
                        // follow them.
                        dragAdorners[i].LeftOffset = nowPt.X - orgPt.X + left;
                        dragAdorners[i].TopOffset = nowPt.Y - orgPt.Y + top;
                        if (onelineItems > 0)
                        {
                            itemStar++;
                            if (itemStar < onelineItems) left += dragImages[i].image.Width * 2;
                            else
                            {
                                top += dragImages[i].image.Height * 2;
                                itemStar = 0;
                                left = 0;
                            }
                        }
                        else top += dragImages[i].image.Height;
                    }
                    // Returning here keeps the single-ghost branch below from also moving
                    // dragGhost, which still points at the last ghost in the array.
                    return;
                }
                if (this.dragGhost != null)
                {
                    Point nowPt = CursorInfo.GetNowPosition(this);
                    Point orgPt = this.PointFromScreen(this.CanvasAreaX.PointToScreen(new Point(0, 0)));
                    this.dragGhost.LeftOffset = nowPt.X - orgPt.X;
                    this.dragGhost.TopOffset = nowPt.Y - orgPt.Y;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "listBoxItem_QueryContinueDrag", "");
            }
        }

        /// <summary>
        /// Rebuilds the thumbnail for the current page from the main canvas.
        /// </summary>
        public void WaitDrawFinishAndRemakePageThumb()
        {
            WaitDrawFinishAndRemakePageThumb(CurrentPageIdx, false, false, null);
        }
        /// <summary>
        /// Produces a PNG thumbnail of the page and stores its bytes in the page's
        /// PageData.ThumbnailImage.
        /// </summary>
        public void WaitDrawFinishAndRemakePageThumb(int pageIndex, bool cantUseTimer, bool NoUpdatePageLabel, Canvas SpecificCanvas)
        {
            // The canvas has to finish rendering before it is captured, or the thumbnail would
            // miss changes that are still pending.
            WaitForDrawingFinish();
            Canvas UseCanvas = (SpecificCanvas == null) ? CanvasAreaX : SpecificCanvas;
            Image image = ReplacePageTumbnailImage(pageIndex, false, false, UseCanvas);
            // If no thumbnail image is produced, the stored PageData bytes are left unchanged.
            if (image == null) return;
            PageThumbTextBold2ImageSource(image, UseCanvas);
            PngBitmapEncoder pbe = new PngBitmapEncoder();
            // After PageThumbTextBold2ImageSource the source may be a WriteableBitmap rather than
            // a BitmapImage, so both kinds are accepted.
            if (image.Source.GetType() == typeof(BitmapImage))
                pbe.Frames.Add(BitmapFrame.Create((BitmapImage)image.Source));
            else
                pbe.Frames.Add(BitmapFrame.Create((BitmapSource)image.Source));
            // The encoded PNG is copied into an array sized to the stream length after rewinding
            // the stream.
            MemoryStream ms = new MemoryStream();
            pbe.Save(ms);
            PageData pdat = PageDatas.GetPageData(pageIndex);
            pdat.ThumbnailImage = new byte[ms.Length];
            ms.Seek(0, SeekOrigin.Begin);
            ms.Read(pdat.ThumbnailImage, 0, (int)ms.Length);
            ms.Close();
        }

        /// <summary>
        /// Draws the outline of each text or paragraph TextArea onto a white GDI+ bitmap at
        /// thumbnail scale, then copies the non-background pixels over the thumbnail. The image
        /// source is replaced only when at least one outline was drawn.
        /// </summary>
        public void PageThumbTextBold2ImageSource(Image image, Canvas canvas)
        {
            BitmapSource bitmap = (BitmapSource)image.Source;
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(bitmap.PixelWidth, bitmap.PixelHeight);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);
            // This is the canvas-to-thumbnail scale. With a canvas 1000 wide and a thumbnail 200
            // px wide it is 5, so a frame at left 250 and width 400 is drawn at x 50 with width
            // 80, and the pen width is divided by 5 as well.
            double ImageMagnify = canvas.Width / bitmap.PixelWidth;
            bool DataExist = false;
            // Filling with white gives every untouched pixel one known value, which the merge loop
            // below skips.
            g.FillRectangle(System.Drawing.Brushes.White, 0, 0, bitmap.PixelWidth, bitmap.PixelHeight);

            for (int i = 0; i < canvas.Children.Count; i++)
            {
                // This is an exact type comparison, so types derived from TextArea are not
                // outlined.
                if (canvas.Children[i].GetType() != typeof(TextArea)) continue;
                TextArea ta = (TextArea)canvas.Children[i];
                if (ta.Name.StartsWith(TEXT_NAME_PREFIX) || ta.Name.StartsWith(PARAGRAPH_NAME))
                {
                    System.Drawing.Pen MyPen = new System.Drawing.Pen(System.Drawing.Brushes.RoyalBlue, (float)(actSettings.TextLineWidth / ImageMagnify));
                    g.DrawRectangle(MyPen, (float)(Canvas.GetLeft(ta) / ImageMagnify), (float)(Canvas.GetTop(ta) / ImageMagnify),
                        (float)(ta.Width / ImageMagnify), (float)(ta.Height / ImageMagnify));
                    DataExist = true;
                }
            }

            if (DataExist)
            {
                WriteableBitmap wb1 = new WriteableBitmap((BitmapSource)image.Source);
                // Both pixel arrays hold one int per pixel, which assumes 32 bits per pixel in
                // each bitmap.
                int[] pixels1 = new int[bitmap.PixelWidth * bitmap.PixelHeight];
                wb1.CopyPixels(pixels1, wb1.BackBufferStride, 0);
                wb1.Lock();

                Image img = new Image();
                // GetHbitmap creates a GDI handle that the garbage collector does not free.
                // DeleteObject releases it after the copy.
                IntPtr hBitmap = bmp.GetHbitmap();
                BitmapSource bmpSource = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                img.Source = bmpSource;
                img.Width = bitmap.PixelWidth;
                img.Height = bitmap.PixelHeight;
                WriteableBitmap wb2 = new WriteableBitmap((BitmapSource)img.Source);
                int[] pixels2 = new int[bitmap.PixelWidth * bitmap.PixelHeight];
                wb2.CopyPixels(pixels2, wb2.BackBufferStride, 0);
                wb2.Lock();

                int onColor = 0;
                // -1 has all bits set, which is the value the white fill is taken to read as.
                // Pixels with that value are skipped, so only the outline pixels overwrite the
                // thumbnail.
                onColor = -1;
                for (int i = 0; i < pixels2.Length; i++)
                    if (pixels2[i] == onColor) continue;
                    else pixels1[i] = pixels2[i];
                wb1.WritePixels(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight), pixels1, wb1.BackBufferStride, 0);
                wb1.Unlock();

                // The thumbnail becomes the merged WriteableBitmap, which is why the caller also
                // encodes sources that are not BitmapImage.
                image.Source = wb1;
                DeleteObject(hBitmap);
            }
            bmp.Dispose();
            g.Dispose();
        }

        /// <summary>
        /// Marks each text or paragraph TextArea on the main canvas with IsForThumbnail and redraws
        /// it. The returned list should be passed to RestoreTextAreaAfterBoldFrame afterwards to
        /// undo the change.
        /// </summary>
        public List<TextArea> TextFrameToBoldFrame()
        {
            List<TextArea> textList = new List<TextArea>();
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
            {
                if (CanvasAreaX.Children[i].GetType() != typeof(TextArea)) continue;
                TextArea ta = (TextArea)CanvasAreaX.Children[i];
                if (ta.Name.StartsWith(TEXT_NAME_PREFIX) || ta.Name.StartsWith(PARAGRAPH_NAME))
                {
                    ta.IsForThumbnail = true;
                    ta.InvalidateVisual();
                    textList.Add(ta);
                }
            }
            return textList;
        }
        /// <summary>
        /// Clears IsForThumbnail on every area that TextFrameToBoldFrame marked, and redraws each
        /// one.
        /// </summary>
        public void RestoreTextAreaAfterBoldFrame(List<TextArea> textList)
        {
            for(int i=0; i < textList.Count; i++)
            {
                textList[i].IsForThumbnail = false;
                textList[i].InvalidateVisual();
            }
        }

        /// <summary>
        /// Removes the picture from the selected image frame and/or the selected illustration while
        /// keeping the frame. AddToUndo runs before the fields change and SetCurrentDataToUndoData
        /// runs after, so undo holds both states.
        /// </summary>
        private void ImageFileRemove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedImage != null)
                {
                    ImageRect image = (ImageRect)selectedImage;
                    // Nothing happens when no picture is loaded or the file name is already empty.
                    if (image.Source != null && image.FileName != "")
                    {
                        AddToUndo(image, UndoManager.DataTypes.UPDATE, -1, -1);
                        image.FileName = "";
                        image.Source = null;
                        image.Monochrome = 0;
                        image.RotateAngle = 0;
                        image.SourceIsMono = false;
                        image.DrawMode = ImageRect.DrawModes.AsIs;
                        image.InvalidateVisual();
                        ImageFileRemove.IsEnabled = false;
                        // Replacing Uid with a timestamp in ITEM_UID_DATE_FORMAT marks the item as
                        // changed.
                        image.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        SetNotChangeImageAttr();
                        ResetImageAttrByDeleteImage();
                        SetCurrentDataToUndoData(image);
                        WaitDrawFinishAndRemakePageThumb();
                        SetAllImageSelectionLB();

                        CanvasAreaX.Focus();
                        if (!TemplateEditMode) PageDatas.SetTouchFlag();
                    }
                }
                // Both branches can run when an image and an illustration are both selected. The
                // illustration branch resets fewer attributes and refreshes less of the toolbar.
                if (selectedIllust != null)
                {
                    ImageRect image = selectedIllust;
                    if (image.Source != null && image.FileName != "")
                    {
                        AddToUndo(image, UndoManager.DataTypes.UPDATE, -1, -1);
                        image.FileName = "";
                        image.Source = null;
                        image.Monochrome = 0;
                        image.RotateAngle = 0;
                        image.DrawMode = ImageRect.DrawModes.AsIs;
                        image.InvalidateVisual();
                        ImageFileRemove.IsEnabled = false;
                        image.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        ResetImageAttrByDeleteImage();
                        SetCurrentDataToUndoData(image);
                        WaitDrawFinishAndRemakePageThumb();
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "ImageFileRemove_Click", "");
            }
        }
        /// <summary>
        /// Resets the image toolbar after a removal: first entries in the monochrome and rotate
        /// combos, no location button checked, and both size toggles cleared.
        /// </summary>
        private void ResetImageAttrByDeleteImage()
        {
            Monochrome.SelectedIndex = 0;
            Rotate.SelectedIndex = 0;
            SetImageLocationNumToScreen(-1);
            ImageFitSize.IsChecked = ImageMaxSize.IsChecked = false;
        }
        /// <summary>
        /// Fit and max are mutually exclusive. Checking fit applies it and unchecks max; unchecking
        /// it goes back to AsIs only when max is also off.
        /// </summary>
        private void ImageFitSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ImageFitSize.IsChecked == true)
                {
                    ImageRect image = null;
                    if (selectedImage != null) image = (ImageRect)selectedImage;
                    // This runs after the image check, so an illustration takes precedence when
                    // both are selected.
                    if (selectedIllust != null) image = selectedIllust;
                    if (image != null && image.Source != null)
                    {
                        // A null sender means a direct call from code, which skips creating a new
                        // undo entry.
                        if(sender != null) AddUndoDataForUpdation(image);
                        if (!ExecuteImageFitSize(image, false)) return;
                        // The slider shows the drawn width as a percentage of the image width
                        // converted by Convert300dpiTo96dpi. For example, if the converted width
                        // is 960 and ImageResizeX is 480, the slider shows 50. The source's pixel
                        // width is used when RealPixelWidth is 0.
                        int useW = (image.RealPixelWidth == 0) ? ((BitmapSource)image.Source).PixelWidth : image.RealPixelWidth;
                        // IgnoreChangeImageSizeRate is true only while the slider value is being
                        // set here.
                        IgnoreChangeImageSizeRate = true;
                        ImageSizeRate.Value = image.ImageResizeX / image.Convert300dpiTo96dpi(useW) * 100.0;
                        IgnoreChangeImageSizeRate = false;
                    }
                    ImageMaxSize.IsChecked = false;
                }
                else
                {
                    if (ImageFitSize.IsChecked == false && ImageMaxSize.IsChecked == false)
                    {
                        ImageRect image = null;
                        if (selectedImage != null) image = (ImageRect)selectedImage;
                        if (selectedIllust != null) image = selectedIllust;
                        if (image != null && image.Source != null)
                        {
                            image.DrawMode = ImageRect.DrawModes.AsIs;
                            if (image.Source != null) image.InvalidateVisual();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "ImageFitSize_Click", "");
            }
        }
        /// <summary>
        /// Applies FitToFrame to the image. With onlyFit true, the toggle, location buttons and
        /// undo data are left alone. Returns false after showing a warning and reverting to AsIs
        /// when IsBadFitImage reports the picture as too small.
        /// </summary>
        private bool ExecuteImageFitSize(ImageRect image, bool onlyFit)
        {
            // 最大化で使用不可の場合切り抜かれるので警告を出して終了する
            if (image.IsBadFitImage())
            {
                if(!onlyFit) ImageFitSize.IsChecked = false;
                MessageBox2.ShowOK("最大化サイズで使用するには、画像サイズが不足しています。画像は、印刷時に使用可能な最大サイズで表示します。"
                    , "最大化サイズ", "了解(_O)", MessageBoxImage.Error);
                image.DrawMode = ImageRect.DrawModes.AsIs;
                ImageSizeRate.Value = 100;
                image.InvalidateVisual();
                if(!onlyFit) SetCurrentDataToUndoData(image);
                return false;
            }
            // Resize values are zeroed and JustifyMode is set to 4, which
            // SetImageLocationNumToScreen shows as ImageLocationBtn5. The method waits for drawing
            // so callers read the sizes after the redraw.
            image.DrawMode = ImageRect.DrawModes.FitToFrame;
            image.ImageResizeX = image.ImageResizeY = 0;
            image.SetMovePos = false;
            image.JustifyMode = 4;
            if (!onlyFit) SetImageLocationNumToScreen(4);
            if (!onlyFit) SetCurrentDataToUndoData(image);
            if (image.Source != null) image.InvalidateVisual();
            WaitForDrawingFinish();
            return true;
        }
        /// <summary>
        /// Counterpart of ExecuteImageFitSize for MaxSize. The error dialog is suppressed while
        /// IsInImageSetting is true.
        /// </summary>
        private bool ExecuteImageMaxSize(ImageRect image, bool onlyMaximize)
        {
            // 最大化で使用不可の場合切り抜かれるので警告を出して終了する
            if (image.IsBadMaxSize())
            {
                if (!onlyMaximize) ImageMaxSize.IsChecked = false;
                if (!IsInImageSetting) DispErrorFitSizeForImage(image);
                image.DrawMode = ImageRect.DrawModes.AsIs;
                ImageSizeRate.Value = 100d;
                image.InvalidateVisual();
                if (!onlyMaximize) SetCurrentDataToUndoData(image);
                return false;
            }
            image.DrawMode = ImageRect.DrawModes.MaxSize;
            image.ImageResizeX = image.ImageResizeY = 0;
            image.SetMovePos = false;
            image.JustifyMode = 4;
            if(!onlyMaximize) SetImageLocationNumToScreen(4);
            if (!onlyMaximize) SetCurrentDataToUndoData(image);
            if (image.Source != null) image.InvalidateVisual();
            WaitForDrawingFinish();
            return true;
        }
        /// <summary>
        /// Mirrors ImageFitSize_Click with the roles of the two toggles swapped.
        /// </summary>
        private void ImageMaxSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ImageMaxSize.IsChecked == true)
                {
                    ImageRect image = null;
                    if (selectedImage != null) image = (ImageRect)selectedImage;
                    if (selectedIllust != null) image = selectedIllust;
                    if (image != null && image.Source != null)
                    {
                        if(sender != null) AddUndoDataForUpdation(image);
                        if (!ExecuteImageMaxSize(image, false)) return;
                        int useW = (image.RealPixelWidth == 0) ? ((BitmapSource)image.Source).PixelWidth : image.RealPixelWidth;
                        IgnoreChangeImageSizeRate = true;
                        ImageSizeRate.Value = image.ImageResizeX / image.Convert300dpiTo96dpi(useW) * 100.0;
                        IgnoreChangeImageSizeRate = false;
                    }
                    ImageFitSize.IsChecked = false;
                }
                else
                {
                    if (ImageFitSize.IsChecked == false && ImageMaxSize.IsChecked == false)
                    {
                        ImageRect image = null;
                        if (selectedImage != null) image = (ImageRect)selectedImage;
                        if (selectedIllust != null) image = selectedIllust;
                        if (image != null && image.Source != null)
                        {
                            image.DrawMode = ImageRect.DrawModes.AsIs;
                            if (image.Source != null) image.InvalidateVisual();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "ImageMaxSize_Click", "");
            }
        }
        /// <summary>
        /// Index 0 to 8 checks ImageLocationBtn1 through ImageLocationBtn9, and -1 unchecks all of
        /// them. An index above 8 throws, and any other negative value does nothing.
        /// </summary>
        private void SetImageLocationNumToScreen(int index)
        {
            C1ToolbarToggleButton[] ImageLocBtns = new C1ToolbarToggleButton[]{
                ImageLocationBtn1, ImageLocationBtn2, ImageLocationBtn3,
                ImageLocationBtn4, ImageLocationBtn5, ImageLocationBtn6,
                ImageLocationBtn7, ImageLocationBtn8, ImageLocationBtn9
            };
            // The null check on ImageLocationBtn1 skips the update while the toolbar buttons do
            // not exist yet.
            if (index >= 0 && this.ImageLocationBtn1 != null)
                ImageLocBtns[index].IsChecked = true;
            else if (index == -1 && this.ImageLocationBtn1 != null)
            {
                for (int i = 0; i < ImageLocBtns.Length; i++)
                    if (ImageLocBtns[i].IsChecked == true)
                        ImageLocBtns[i].IsChecked = false;
            }
        }

        /// <summary>
        /// Shared handler for all nine location buttons. The text after the first 16 characters of
        /// the name, which is the length of "ImageLocationBtn", gives the number, so
        /// ImageLocationBtn7 sets JustifyMode 6.
        /// </summary>
        private void ImageLocationBtn1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                C1ToolbarToggleButton rbtn = (C1ToolbarToggleButton)sender;
                int num = int.Parse(rbtn.Name.Substring(16)) - 1;
                if (selectedImage != null)
                {
                    ImageRect image = (ImageRect)selectedImage;
                    AddUndoDataForUpdation(image, true);
                    image.JustifyMode = num;
                    // After JustifyMode changes, Move is called with a zero offset before the
                    // redraw.
                    image.Move(new Point(0, 0), false);
                    image.InvalidateVisual();
                    SetCurrentDataToUndoData(image);
                }
                if (selectedIllust != null)
                {
                    ImageRect illust = selectedIllust;
                    AddUndoDataForUpdation(illust, true);
                    illust.JustifyMode = num;
                    illust.Move(new Point(0, 0), false);
                    illust.InvalidateVisual();
                    SetCurrentDataToUndoData(illust);
                }
                // Page edits outside template edit mode mark the page data as touched.
                if (!TemplateEditMode) PageDatas.SetTouchFlag();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "ImageLocation_SelectionChanged", "");
            }
        }
        /// <summary>
        /// Rotates selectedImage by 90 degrees times the Rotate combo index, so index 2 gives 180.
        /// The image is then reloaded from its file. selectedImage must be non-null, or the cast
        /// and the member calls fail.
        /// </summary>
        public void RotationExecute()
        {
            ImageRect image = (ImageRect)selectedImage;
            AddUndoDataForUpdation(image);
            image.RotateAngle = Rotate.SelectedIndex * 90;
            ComboBoxItem cbi = (ComboBoxItem)Rotate.SelectedItem;
            string strKey = GetImageCacheKey(image);
            // Removing the cached bitmap and setting UniqueID to -1 means the reload cannot reuse
            // the unrotated image.
            if (actSettings.CacheImage && dicImageCashe.ContainsKey(strKey))
            {
                dicImageCashe.Remove(strKey);
                image.UniqueID = -1;
            }
            // On a 32-bit OS the real pixel sizes are kept in the Temp fields before they are
            // zeroed for the reload.
            if (Is32BitOs)
            {
                image.RealPixelWidthTemp = image.RealPixelWidth;
                image.RealPixelHeightTemp = image.RealPixelHeight;
            }
            image.ImageResizeX = image.ImageResizeY = 0;
            image.RealPixelWidth = image.RealPixelHeight = 0;
            LoadImageFromFile(image);
            selectedImage.InvalidateVisual();
            selectedImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
            SetCurrentDataToUndoData(selectedImage);
            // Selection handles are rebuilt from the first handle, because the rotated image's
            // size may differ.
            if (handleList.Count > 0) ReCreateHandleChips(handleList[0]);
            WaitDrawFinishAndRemakePageThumb(CurrentPageIdx, true, false, null);
            if (!TemplateEditMode) PageDatas.SetTouchFlag();

        }

        /// <summary>
        /// Rotation applies only to selectedImage and runs inside a modal WaitAlertWin set to
        /// IMAGE_ROTATE. NotChangeImageAttr blocks it while the combo is being set from code.
        /// </summary>
        private void Rotate_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (NotChangeImageAttr) return;
                if (selectedImage != null)
                {
                    WaitAlertWin wa = new WaitAlertWin();
                    wa.TypeOfProcess = WaitAlertWin.ProcessType.IMAGE_ROTATE;
                    wa.toolbarBD = this;
                    wa.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Rotate_SelectionChanged", "");
            }
        }

        /// <summary>
        /// The grid toggle controls whether guides snap.
        /// </summary>
        private void SetGridUnit_Click(object sender, RoutedEventArgs e)
        {
            DoGuideToSnap = (SetGridUnit.IsChecked == true);
        }

        /// <summary>
        /// Paints every pixel with a non-zero alpha in the colour parsed from the CMYK string. If
        /// an Image is passed, its Source is replaced as well, and a frozen BitmapImage copy is
        /// returned.
        /// </summary>
        public BitmapImage ChangeColorForImage(object image, string ChgColorCmyk, Color OrgColor)
        {
            WriteableBitmap wb = null;
            Color ChgColor = CmykStringToColor(ChgColorCmyk);
            if (image.GetType() == typeof(Image))
                wb = new WriteableBitmap((BitmapSource)((Image)image).Source);
            else
                wb = new WriteableBitmap((BitmapSource)image);
            int[] pixels = new int[wb.PixelWidth * wb.PixelHeight];
            wb.CopyPixels(pixels, wb.BackBufferStride, 0);
            wb.Lock();
            // OrgInt packs ChgColor as ARGB and is the value that gets written; for example,
            // opaque red gives 0xFFFF0000.
            int ChgInt = OrgColor.A << 24 | OrgColor.R << 16 | OrgColor.G << 8 | OrgColor.B;
            int OrgInt = ChgColor.A << 24 | ChgColor.R << 16 | ChgColor.G << 8 | ChgColor.B;
            // On a 32-bit OS the replacement colour has no alpha, and each pixel keeps its own
            // alpha, so a pixel with alpha 0x80 stays half transparent. Otherwise ChgColor's alpha
            // replaces it.
            if (Is32BitOs == true) OrgInt = ChgColor.R << 16 | ChgColor.G << 8 | ChgColor.B; // 32ビットの場合はAlphaが効かないので代替
            // yi is the index where row y starts, which is y times PixelWidth. This matches the
            // stride only when pixels are 32 bits and rows have no padding.
            for (int y = 0, yi = 0; y < wb.PixelHeight; y++)
            {
                for (int x = 0; x < wb.PixelWidth; x++)
                {
                    // Fully transparent pixels are left as they are, so the shape's outline is
                    // kept.
                    if ((pixels[yi + x] & 0xff000000) != 0)
                    {
                        if (Is32BitOs == true)
                            pixels[yi + x] = OrgInt | (int)(pixels[yi + x] & 0xff000000);
                        else
                            pixels[yi + x] = OrgInt;
                    }
                }
                yi += wb.PixelWidth;
            }
            wb.WritePixels(new Int32Rect(0, 0, wb.PixelWidth, wb.PixelHeight), pixels, wb.BackBufferStride, 0);
            wb.Unlock();
            if (image.GetType() == typeof(Image)) ((Image)image).Source = wb;
            return ConvertWriteableBitmapToBitmapImage(wb);
        }
        /// <summary>
        /// Converts the bitmap by encoding it to PNG in memory. OnLoad caching decodes the image
        /// during EndInit, before the using block disposes the stream, and Freeze makes the result
        /// immutable.
        /// </summary>
        public BitmapImage ConvertWriteableBitmapToBitmapImage(WriteableBitmap wbm)
        {
            BitmapImage bmp = new BitmapImage();
            using (MemoryStream stream = new MemoryStream())
            {
                PngBitmapEncoder ecoder = new PngBitmapEncoder();
                ecoder.Frames.Add(BitmapFrame.Create(wbm));
                ecoder.Save(stream);
                bmp.BeginInit();
                // The bitmap scaling mode is set on the new image only on a 32-bit OS.
                if(Is32BitOs == true) RenderOptions.SetBitmapScalingMode(bmp, ImageScalingMode);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                bmp.Freeze();
            }
            return bmp;
        }

        /// <summary>
        /// Convenience overload that passes false and null for the two extra arguments.
        /// </summary>
        private BitmapImage MakeMonochromeImage(ImageRect image, int MonoIndex, bool NoUseCache)
        {
            return MakeMonochromeImage(image, MonoIndex, NoUseCache, false, null);
        }
    }
}

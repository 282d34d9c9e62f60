/*
 * Keeps the book designer toolbar's image frames, font lists and text-attribute controls in step
 * with the book and the canvas. For images, it marks which photos in the photo list are used by
 * the book and replaces the photo or illustration in a frame. Each change to a frame is bracketed
 * by an undo snapshot and then marks the page or template as modified. It also sizes the reduced
 * display bitmap and handles drag and drop from the photo list and of text. For fonts, it reads
 * two XML adjustment tables, builds the font name lists and combo boxes, and resolves a
 * GlyphTypeface from a name with a cache. InitializeFontName reads the PDF adjustment table first,
 * because the combo box items it then creates look up that table to show their check marks.
 * NotChangeImageAttr and two dispatcher timers coordinate screen updates with the attribute-change
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace fit.BookDesigner
{
    /// <summary>
    /// 画像・イラスト・フォント・テキスト属性
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        #region 画像・イラスト
        /// <summary>
        /// 画像一覧の各写真に、ブック内で使われているか（GreenOk24）の印を付け直す
        /// </summary>
        public void SetAllImageSelectionLB()
        {
            // The set ignores case, so one path written in different cases counts as a single
            // file. It gathers file names from the page data of every page and also from the image
            // frames on the canvas right now.
            HashSet<string> usedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < PageDatas.GetPageCount(); i++)
            {
                PageData pd = PageDatas.GetPageData(i);
                if (pd.ImageFileList != null)
                    foreach (string f in pd.ImageFileList) if (!string.IsNullOrEmpty(f)) usedFiles.Add(f);
            }
            if (CanvasAreaX != null)
                foreach (UIElement child in CanvasAreaX.Children)
                    if (child is ImageRect && ((ImageRect)child).ImageType == ImageRect.ImageTypes.Image && ((ImageRect)child).FileName != "")
                        usedFiles.Add(((ImageRect)child).FileName);
            // 配置済み画像の一覧（画像一覧からの削除・リンク切れの確認で使う）
            ImageFileNames.Clear();
            // The map is rebuilt as a plain set of keys; its values are always empty strings.
            foreach (string f in usedFiles) ImageFileNames[f] = "";

            // Each list item is expected to be a Grid whose first child is a WrapPanel with at
            // least three children: [0] a StackPanel holding the mark Image, and [2] a Label
            // holding the file name. Any item that does not match this layout is skipped and keeps
            // its old mark.
            foreach (object item in ImageListBox.Items)
            {
                Grid grid = item as Grid;
                if (grid == null || grid.Children.Count == 0) continue;
                WrapPanel wrap = grid.Children[0] as WrapPanel;
                if (wrap == null || wrap.Children.Count < 3) continue;
                StackPanel sp = wrap.Children[0] as StackPanel;
                Label lbl = wrap.Children[2] as Label;
                if (sp == null || sp.Children.Count == 0 || lbl == null) continue;
                // The lookup uses the set's case-insensitive comparer, so a list entry matches a
                // used file that differs only in case.
                string mark = usedFiles.Contains((string)lbl.Content) ? "GreenOk24.png" : "Transparent24.png";
                ((Image)sp.Children[0]).Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/" + mark, UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// 画面に画像の属性を入れる間、属性の変更イベントで画像を書き換えないようにする（画面の更新が済んだら戻す）
        /// </summary>
        private void SetNotChangeImageAttr()
        {
            // The flag is set at once, and a timer clears it later. ApplicationIdle priority plus
            // the 100 ms interval keep the clear from running until the dispatcher has finished
            // the work queued by filling the screen.
            NotChangeImageAttr = true;
            // A still-pending timer is stopped, so calls made in quick succession push the clear
            // back, and only the newest timer resets the flag.
            if (dispatcherTimerNCI != null) dispatcherTimerNCI.Stop();
            dispatcherTimerNCI = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
            dispatcherTimerNCI.Interval = TimeSpan.FromMilliseconds(100);
            dispatcherTimerNCI.Tick += (s, e) =>
            {
                // The handler reads the field, not a local copy, so it stops and drops whichever
                // timer is current at that moment.
                if (dispatcherTimerNCI != null) { dispatcherTimerNCI.Stop(); dispatcherTimerNCI = null; }
                NotChangeImageAttr = false;
            };
            dispatcherTimerNCI.Start();
        }

        /// <summary>
        /// ブックの画像でリンク切れ（見つからない画像）があるか調べる。開くのをやめる場合 true
        /// </summary>
        private bool CheckImageLink(string bookFileName)
        {
            // ReadBookData fills both counts through its ref parameters while it checks every
            // image link in the book.
            int validCount = 0, notFoundCount = 0;
            // 調べるだけなので、今のページデータを壊さないよう別のページデータに読む
            BookPage orgPages = PageDatas;
            // PageDatas is temporarily pointed at an empty BookPage with its toolbar set, because
            // the read goes into PageDatas.
            try
            {
                PageDatas = new BookPage();
                PageDatas.toolbarBD = this;
                fileMgr.ReadBookData(bookFileName, false, false, false, true, ref validCount, ref notFoundCount);
            }
            finally
            {
                // The finally block restores the open book's page data even when reading throws.
                PageDatas = orgPages;
            }
            // When no image is missing, the book opens without asking.
            if (notFoundCount == 0) return false;
            MessageBoxResult result = MessageBox2.ShowYesNo(
                string.Format("ブックの画像{0}個のうち{1}個が見つかりません（リンク切れ）。" + Environment.NewLine + "このままブックを開きますか？", validCount, notFoundCount),
                "画像のリンク切れ", "開く(_Y)", "開かない(_N)", MessageBoxImage.Warning);
            // Only an explicit "Open" (Yes) continues. Any other result, including closing the
            // dialog, returns true and cancels opening.
            return result != MessageBoxResult.Yes;
        }

        /// <summary>
        /// イラスト枠のイラストを読み込む（色指定があれば色を変える）
        /// </summary>
        public void LoadIllustImage(ImageRect illust, string fileName)
        {
            // FileName is set first, and the frame itself is passed to the loader together with
            // the file name.
            illust.FileName = fileName;
            BitmapImage bmp = LoadIllustFileToBitmap(fileName, false, illust);
            illust.Source = bmp;
            // Recoloring happens only when loading gave a bitmap and OrgColor is non-empty. A
            // failed load leaves Source null, and nothing is recolored.
            if (bmp != null && illust.OrgColor != null && illust.OrgColor != "")
                illust.Source = ChangeColorForImage(bmp, illust.OrgColor, Colors.Transparent);
            illust.InvalidateVisual();
        }

        /// <summary>
        /// イラスト枠のイラストを置き換える（Undo登録）
        /// </summary>
        private void ReplaceIllustImage(ImageRect illust, string fileName)
        {
            // The undo entry captures the frame before any change, and SetCurrentDataToUndoData
            // below stores the state after the change, so undo gets a before/after pair.
            AddUndoDataForUpdation(illust);
            // Manual resize and move offsets are cleared so they do not carry over to the new
            // illustration.
            illust.ImageResizeX = illust.ImageResizeY = 0;
            illust.SetMovePos = false;
            LoadIllustImage(illust, fileName);
            // Fit-to-frame runs only when the checkbox is on and the load produced an image.
            if (ImageFitSize.IsChecked == true && illust.Source != null) ExecuteImageFitSize(illust, true);
            illust.UpdateToolTip();
            // The Uid is restamped with the current time on every replacement.
            illust.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
            SetCurrentDataToUndoData(illust);
            SetIllustSelectionState();
            WaitDrawFinishAndRemakePageThumb();
            // In template editing the template flag is raised; otherwise the page data is marked
            // as changed.
            if (TemplateEditMode) TouchTemplateFlag = true;
            else PageDatas.SetTouchFlag();
        }

        /// <summary>
        /// 画像枠の写真を、写真一覧の fileName（一覧の listIndex 番目）に置き換える
        /// </summary>
        private void ReplaceImageBoxItem(ImageRect image, object dummy1, object dummy2, string fileName, int listIndex)
        {
            // FileName and OrgFileName both take the new path, replacing whatever the frame showed
            // before.
            image.FileName = fileName;
            image.OrgFileName = fileName;
            // 回転は枠の設定のまま（呼び出し側は単色化だけ画面を戻す）
            image.Monochrome = 0;
            image.RealPixelWidth = image.RealPixelHeight = 0;
            image.ImageResizeX = image.ImageResizeY = 0;
            image.SetMovePos = false;
            // Alignment, resize and move settings of the frame are reset before loading.
            image.JustifyMode = 4;
            // MaxSize draw mode is applied only when the checkbox is on. ImageArea_Drop turns the
            // checkbox on first, so a dropped photo always uses it.
            if (ImageMaxSize.IsChecked == true) image.DrawMode = ImageRect.DrawModes.MaxSize;
            LoadImageFromFile(image);
            image.UpdateToolTip();
            image.InvalidateVisual();
            // The set of used files has changed, so the "in use" marks in the photo list are
            // redrawn.
            SetAllImageSelectionLB();
            // A negative or out-of-range index skips scrolling instead of throwing.
            if (listIndex >= 0 && listIndex < ImageListBox.Items.Count) ImageListBox.ScrollIntoView(ImageListBox.Items[listIndex]);
            // Unlike ReplaceIllustImage, nothing is flagged here while in template editing mode.
            if (!TemplateEditMode) PageDatas.SetTouchFlag();
        }

        /// <summary>
        /// 画像の表示用（縮小）ビットマップの画素数を決める。表示中の枠を最大ズームで見ても粗くならない大きさ
        /// src: 元画像（null なら image の RealPixelWidth/Height、回転で 0 にされていれば回転前に取っておいた RealPixelWidthTemp/HeightTemp）、
        /// dst: 縮小して読み込むビットマップ（BeginInit 後、null なら計算のみ）。元画像の画素数は RealPixelWidth/Height に入れる
        /// （縮小したビットマップからは原寸が分からないため）
        /// </summary>
        private Size SetImageQualityCommon(ImageRect image, BitmapImage src, BitmapImage dst, bool OnlyCalc = false)
        {
            // Without a source bitmap, the stored original size is used. If rotation set it to 0,
            // the Temp values saved before rotating are used instead.
            double pw = src != null ? src.PixelWidth : (image.RealPixelWidth != 0 ? image.RealPixelWidth : image.RealPixelWidthTemp);
            double ph = src != null ? src.PixelHeight : (image.RealPixelHeight != 0 ? image.RealPixelHeight : image.RealPixelHeightTemp);
            // The original size is recorded only from a real source, because the reduced bitmap
            // cannot tell its original pixel count.
            if (src != null) { image.RealPixelWidth = src.PixelWidth; image.RealPixelHeight = src.PixelHeight; }
            // When the size is unknown (0 or less), the method returns it unchanged and sets no
            // decode size, so the image is decoded at full size.
            if (pw <= 0 || ph <= 0) return new Size(pw, ph);
            double maxZoom = CanvasZoom != null ? CanvasZoom.Maximum : zoomRatio;
            // The larger of the width and height ratios keeps both sides sharp at maximum zoom.
            // Example: a 200x100 frame, a 4000x3000 original and maximum zoom 4 give ratios of
            // 0.05 and 0.033, so scale = 0.05 × 4 = 0.2.
            double scale = Math.Max(image.Width / pw, image.Height / ph) * maxZoom;
            // The scale is capped at 1 so the image is never decoded larger than the original. A
            // NaN scale, for example from an unset frame size, also falls back to 1.
            if (double.IsNaN(scale) || scale > 1) scale = 1;
            // Rounding up keeps the size from falling below the target. In the example, 4000x3000
            // × 0.2 gives 800x600.
            Size size = new Size(Math.Ceiling(pw * scale), Math.Ceiling(ph * scale));
            // Only one decode dimension is set, so the decoder keeps the aspect ratio. With
            // OnlyCalc, or with no destination bitmap, the size is only returned.
            if (dst != null && !OnlyCalc)
            {
                // 回転（90/270度）の時は、読み込み時の横幅は表示の縦になる
                if (image.RotateAngle == 90 || image.RotateAngle == 270) dst.DecodePixelHeight = (int)size.Width;
                else dst.DecodePixelWidth = (int)size.Width;
            }
            // The computed size is returned even when nothing was applied to dst.
            return size;
        }

        /// <summary>
        /// テンプレート編集時、イラスト一覧の内容からイラストリスト（IllustFileList）を作る
        /// </summary>
        private void SaveIllustListBoxItemsToListArray()
        {
            // The trailing backslash makes the prefix strip below leave a relative path with no
            // leading separator.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\";
            IllustFileList.Clear();
            // Items use the same layout as the photo list: [1] a Border holding the thumbnail
            // Image and [2] a Label holding the full file name. Items without the label are
            // skipped.
            foreach (object item in IllustListBox.Items)
            {
                Grid grid = item as Grid;
                if (grid == null || grid.Children.Count == 0) continue;
                WrapPanel wrap = grid.Children[0] as WrapPanel;
                if (wrap == null || wrap.Children.Count < 3) continue;
                Border border = wrap.Children[1] as Border;
                Label lbl = wrap.Children[2] as Label;
                if (lbl == null) continue;
                string fileName = (string)lbl.Content;
                IllustRegInfo info = new IllustRegInfo();
                // A path under the user's AppData folder is stored relative to it. For example,
                // "<AppData>\Illust\a.png" becomes "Illust\a.png". Other paths are kept as they
                // are.
                info.FileName = fileName.StartsWith(appData) ? fileName.Substring(appData.Length) : fileName;
                // The thumbnail is optional. Without a BitmapSource, ThumbnailImage is left unset
                // for that entry.
                BitmapSource thumb = border != null && border.Child is Image ? ((Image)border.Child).Source as BitmapSource : null;
                if (thumb != null)
                {
                    // The thumbnail is encoded as PNG and kept as a byte array.
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(thumb));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        info.ThumbnailImage = ms.ToArray();
                    }
                }
                IllustFileList.Add(info);
            }
        }

        /// <summary>
        /// テキストに付ける画像枠（一辺 size の正方形）を作り、テキストと同じキャンバスに置く
        /// </summary>
        private ImageRect CreateImageRectToText(TextArea text, double size)
        {
            // The new frame is a photo frame owned by this toolbar and starts at the text area's
            // top-left corner.
            ImageRect image = new ImageRect();
            image.ImageType = ImageRect.ImageTypes.Image;
            image.myParent = this;
            SetImageRectInitial(image, Canvas.GetLeft(text), Canvas.GetTop(text));
            // Both sides are set to size after SetImageRectInitial, which gives a square of that
            // size.
            image.Width = image.Height = size;
            Canvas.SetLeft(image, Canvas.GetLeft(text));
            Canvas.SetTop(image, Canvas.GetTop(text));
            // If the text area is not directly on a Canvas, the frame goes on CanvasAreaX.
            Canvas canvas = text.Parent as Canvas ?? CanvasAreaX;
            canvas.Children.Add(image);
            // Mouse handlers are attached only after the frame is on the canvas.
            AddMouseEventHandler4ImageRect(image);
            return image;
        }

        /// <summary>
        /// 画像の拡大率スライダー：元画像（300dpi換算）に対する倍率で画像の大きさを変える
        /// </summary>
        private void ImageSizeRate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // A null sender means the call came from code. NotChangeImageAttr blocks only
                // changes that come from the slider, so code-driven calls still resize, but
                // without undo or a modified flag.
                if (IgnoreChangeImageSizeRate || (sender != null && NotChangeImageAttr)) return;
                ImageRect image = null;
                if (selectedImage != null) image = (ImageRect)selectedImage;
                // When both a photo and an illustration are selected, the illustration is used.
                if (selectedIllust != null) image = selectedIllust;
                if (image == null || image.Source == null) return;
                // 利用者の操作の時だけUndoに登録し、最大化・枠に合わせるを解除する
                if (sender != null)
                {
                    AddUndoDataForUpdation(image);
                    ImageFitSize.IsChecked = false;
                    ImageMaxSize.IsChecked = false;
                }
                // If the original pixel size was never recorded (0), the decoded bitmap's own
                // pixel size is used, which may be the reduced one.
                int useW = (image.RealPixelWidth == 0) ? ((BitmapSource)image.Source).PixelWidth : image.RealPixelWidth;
                int useH = (image.RealPixelHeight == 0) ? ((BitmapSource)image.Source).PixelHeight : image.RealPixelHeight;
                // The slider value is a percentage. For example, 150 gives rate 1.5, which is
                // applied to the 300 dpi-converted width and height.
                double rate = ImageSizeRate.Value / 100.0;
                // AsIs draw mode makes the frame draw at the explicit ImageResizeX/Y size.
                image.DrawMode = ImageRect.DrawModes.AsIs;
                image.ImageResizeX = image.Convert300dpiTo96dpi(useW) * rate;
                image.ImageResizeY = image.Convert300dpiTo96dpi(useH) * rate;
                image.InvalidateVisual();
                image.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                if (sender != null)
                {
                    SetCurrentDataToUndoData(image);
                    if (!TemplateEditMode) PageDatas.SetTouchFlag();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown through DispExceptionMessage rather than thrown out of the
                // event handler.
                DispExceptionMessage(ex, e, "ImageSizeRate_ValueChanged", "");
            }
        }

        /// <summary>
        /// 写真一覧からのドラッグが画像枠の上に来た：ローカルファイル以外は受け付けない
        /// </summary>
        private void ImageArea_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                // Dropping is refused unless the checks below allow a move.
                e.Effects = DragDropEffects.None;
                ImageDragItem item = GetFirstImageDragItem(e.Data);
                if (item != null && ((ImageRect)sender).IsEnabled)
                {
                    BitmapImage bmp = item.image.Source as BitmapImage;
                    // The move is refused only when the dragged bitmap is stream-backed (no
                    // UriSource) and its file does not exist on disk.
                    if (!(bmp != null && bmp.UriSource == null && bmp.StreamSource != null) || File.Exists(item.FileName))
                        e.Effects = DragDropEffects.Move;
                }
                // The event is always marked handled, so the frame's own drag handling does not
                // run.
                e.Handled = true;
            }
            catch (Exception ex) { DispExceptionMessage(ex, e, "ImageArea_DragOver", ""); }
        }

        /// <summary>
        /// 写真一覧からのドロップ：画像枠の写真を置き換える（複数ならその先頭）
        /// </summary>
        private void ImageArea_Drop(object sender, DragEventArgs e)
        {
            try
            {
                ImageDragItem item = GetFirstImageDragItem(e.Data);
                ImageRect image = (ImageRect)sender;
                // The drop checks again that the file exists, whatever DragOver decided.
                if (item == null || !image.IsEnabled || !File.Exists(item.FileName)) return;
                // Any text being typed is committed before the selection changes.
                if (currentTA != null) textInputFinish();
                resetSelectedItem();
                // The drop target's canvas becomes the active one, and this frame becomes the only
                // selected item.
                CheckAndSwitchCanvasArea(image.Parent as Canvas, null);
                replaceSelectedList(selectedImage = image);
                image.IsSelected = true;
                // An UPDATE undo entry for the current page is recorded before the photo is
                // replaced.
                AddToUndo(image, UndoManager.DataTypes.UPDATE, CurrentPageIdx, -1);
                // Checking MaxSize makes ReplaceImageBoxItem use MaxSize draw mode.
                ImageMaxSize.IsChecked = true;
                ReplaceImageBoxItem(image, null, null, item.FileName, item.ListBoxIndex);
                // The toolbar controls are refreshed from the frame's new attributes.
                SetImageAttrToScreen(image);
                image.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                SetCurrentDataToUndoData(image);
                WaitDrawFinishAndRemakePageThumb();
                e.Handled = true;
            }
            catch (Exception ex) { DispExceptionMessage(ex, e, "ImageArea_Drop", ""); }
        }

        /// <summary>
        /// Accepts either a single ImageDragItem or a list of them and returns the first one. An
        /// empty or missing list gives null.
        /// </summary>
        private ImageDragItem GetFirstImageDragItem(IDataObject data)
        {
            if (data.GetData(typeof(ImageDragItem)) != null) return (ImageDragItem)data.GetData(typeof(ImageDragItem));
            List<ImageDragItem> items = data.GetData(typeof(List<ImageDragItem>)) as List<ImageDragItem>;
            return (items != null && items.Count > 0) ? items[0] : null;
        }

        /// <summary>
        /// テキストエリアへのドラッグ：入力中のテキストエリアへの文字だけ受け付ける（写真は受け付けない）
        /// </summary>
        private void TextArea_DragOver(object sender, DragEventArgs e)
        {
            // Only Unicode text dragged onto the text area currently being edited is accepted, as
            // a copy.
            e.Effects = (sender == currentTA && e.Data.GetDataPresent(DataFormats.UnicodeText)) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// テキストエリアへのドロップ：入力中のテキストエリアに文字を貼り付ける
        /// </summary>
        private void TextArea_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // Drops on any other text area are ignored, but the event is still marked handled.
                if (sender == currentTA && e.Data.GetDataPresent(DataFormats.UnicodeText))
                {
                    // The target area is recorded before pasting.
                    DroppedTextArea = (TextArea)sender;
                    PasteTextToTextArea((string)e.Data.GetData(DataFormats.UnicodeText));
                }
                e.Handled = true;
            }
            catch (Exception ex) { DispExceptionMessage(ex, e, "TextArea_Drop", ""); }
        }

        /// <summary>
        /// WPFの図形の塗りを、PDF出力の塗り種別（0:なし 1:塗りつぶし）と色にする
        /// </summary>
        private void GetWpfFillTypeToPdfFillInfo(MShape shape, out int fillType, out Color fillColor)
        {
            // Defaults: no fill and a transparent color.
            fillType = 0;
            fillColor = Colors.Transparent;
            // A solid brush gives its color, and a gradient gives its first stop's color only. Any
            // other brush, or no brush, returns with no fill.
            if (shape.Fill is SolidColorBrush)
                fillColor = ((SolidColorBrush)shape.Fill).Color;
            else if (shape.Fill is GradientBrush && ((GradientBrush)shape.Fill).GradientStops.Count > 0)
                fillColor = ((GradientBrush)shape.Fill).GradientStops[0].Color;
            else
                return;
            // A fully transparent color (alpha 0) keeps fillType at 0 even though a color was
            // found.
            if (fillColor.A != 0) fillType = 1;
        }
        #endregion

        #region フォント
        // フォント名から作ったGlyphTypefaceの再利用
        private Dictionary<string, GlyphTypeface> dicName2GlyphTypeface = new Dictionary<string, GlyphTypeface>();

        /// <summary>
        /// フォント名のGlyphTypeface（和文フォント一覧、欧文フォント一覧、フォントファイルの順に探す）
        /// </summary>
        public GlyphTypeface GetGlyphTypeface(string fontName)
        {
            GlyphTypeface gt;
            if (fontName == null) return null;
            // Earlier results are reused. A null result is never cached, so a name that failed is
            // searched again on the next call.
            if (dicName2GlyphTypeface.TryGetValue(fontName, out gt)) return gt;
            Uri uri = null;
            string key, file;
            // The Japanese list is searched through the name-to-key map. A collection key may need
            // "#0", which selects the collection's first face.
            if (dicFontName2ListKey.TryGetValue(fontName, out key) && fontListJpn != null)
            {
                if (fontListJpn.ContainsKey(key)) uri = fontListJpn[key];
                else if (fontListJpn.ContainsKey(key + "#0")) uri = fontListJpn[key + "#0"];
            }
            if (uri == null && dicFontName2ListKeyE.TryGetValue(fontName, out key) && fontListEng != null && fontListEng.ContainsKey(key))
                uri = fontListEng[key];
            // The file path from the font folder scan is used next.
            if (uri == null && dicFontName2FileName.TryGetValue(fontName, out file))
                uri = new Uri(file);
            // フォント一覧のキー（ファイル名）で呼ばれた場合
            if (uri == null && fontListEng != null && fontListEng.ContainsKey(fontName)) uri = fontListEng[fontName];
            // The name may itself be a list key (a file name), so both lists are also tried
            // directly.
            if (uri == null && fontListJpn != null && fontListJpn.ContainsKey(fontName)) uri = fontListJpn[fontName];
            // If no file is found, the installed family with that name is used. If it has no glyph
            // typeface, null is returned.
            if (uri != null)
                gt = new GlyphTypeface(uri);
            else if (!new Typeface(fontName).TryGetGlyphTypeface(out gt))
                return null;
            // The cache key is the name exactly as passed in.
            dicName2GlyphTypeface[fontName] = gt;
            return gt;
        }

        /// <summary>
        /// フォント名のコンボBOXを作る（和文は和文フォント、欧文は先頭に「和文と同じ」と全フォント）。
        /// フォント一覧（fontNameList/fontNameListE 等）は最初の一回か ReloadFonts の時に作る
        /// </summary>
        public void InitializeFontName(ComboBox fontComboBox, bool IsJapanese, bool ReloadFonts)
        {
            try
            {
                // The lists are built only on first use, when no font files are known yet, or when
                // a reload is requested.
                if (dicFontName2FileName.Count == 0 || ReloadFonts)
                {
                    // PDF位置調整表：フォント検索（AddAllStyleFontNameDic）と動作確認済みの印が読む
                    PdfAdjInfoInitialize();
                    // フォント名→フォントファイル（和文フォント一覧 fontListJpn もここで作られる）
                    dicFontName2FileName = LoadFontsFromDirectory();
                    // プリセット見本の描画（GetDrawingFontByName）が使う、インストール済みフォントのファミリー
                    ifcFamilies = new System.Drawing.Text.InstalledFontCollection().Families;
                    // The name-to-key map for the Western font list is rebuilt whenever that list
                    // exists.
                    if (fontListEng != null) CreateFontName2ListKeyEN();
                    // File-name matching ignores case.
                    HashSet<string> jpnFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // 和文フォント一覧のキーはファイル名（TTCは「名前.ttc#番号」）。フォント名→ファイルの値も TTC は「パス#番号」
                    if (fontListJpn != null)
                        foreach (string key in fontListJpn.Keys) jpnFiles.Add(key);
                    // Both lists are rebuilt in font-name order.
                    fontNameList.Clear(); fontNameListE.Clear();
                    foreach (KeyValuePair<string, string> font in dicFontName2FileName.OrderBy(f => f.Key))
                    {
                        // Unusable fonts are left out. The Western list holds every usable font,
                        // and the Japanese list only those whose file name (with "#index" for a
                        // collection) is a Japanese list key.
                        if (IsCantUseFont(font.Key)) continue;
                        fontNameListE.Add(font.Key);
                        if (jpnFiles.Contains(Path.GetFileName(font.Value))) fontNameList.Add(font.Key);
                    }
                    // プロポーショナル判定とGlyphTypefaceは、使う時にフォントの番号の位置に入れる
                    ProportionalFlagsJ = new List<bool?>(new bool?[fontNameList.Count]);
                    FontName2TypefaceList = new List<GlyphTypeface>(new GlyphTypeface[fontNameList.Count]);
                    ProportionalFlagsE = new List<bool?>(new bool?[fontNameListE.Count]);
                    FontName2TypefaceListE = new List<GlyphTypeface>(new GlyphTypeface[fontNameListE.Count]);
                }

                // The combo box is refilled on every call, even when the lists were not rebuilt.
                fontComboBox.Items.Clear();
                // The Western combo box gets an extra first entry with no adjustment key, so its
                // item index is the list index plus one.
                if (!IsJapanese) fontComboBox.Items.Add(CreateFontNameItem("（和文と同じ）", null));
                foreach (string name in IsJapanese ? fontNameList : fontNameListE)
                    fontComboBox.Items.Add(CreateFontNameItem(name, name + (IsJapanese ? "0" : "1")));
                if (IsJapanese)
                {
                    ComboBoxFNRealCount = fontNameList.Count;
                    int idx = GetSurrogateFontNameJ();
                    // An out-of-range substitute index falls back to 0, or to -1 when there are no
                    // Japanese fonts.
                    fontComboBox.SelectedIndex = LastFontNameCBIndex = (idx >= 0 && idx < fontNameList.Count) ? idx : (fontNameList.Count > 0 ? 0 : -1);
                    // 欧文フォントのコンボBOXは、和文と同じ一覧から作る
                    if (fontComboBox == FontName && FontNameE.Items.Count == 0) InitializeFontName(FontNameE, false, false);
                }
                else
                {
                    ComboBoxFNRealCountE = fontNameListE.Count;
                    // The Western combo box starts on the "same as Japanese" entry.
                    fontComboBox.SelectedIndex = LastFontNameCBIndexE = 0;
                }
            }
            catch (Exception ex)
            {
                // The final true argument is passed to DispExceptionMessage only in this handler.
                DispExceptionMessage(ex, null, "InitializeFontName", "", true);
            }
        }

        /// <summary>
        /// フォント名コンボBOXの項目（CheckJapanFontOkNgState・CloneComboBoxItem が読む形：StackPanel に
        /// チェックマークの Image と名前の Label）。adjKey が PDF位置調整表にあれば動作確認済みの印を付ける
        /// </summary>
        private ComboBoxItem CreateFontNameItem(string name, string adjKey)
        {
            Image mark = new Image { Width = 16, Height = 16 };
            // A null key, which is used for the "same as Japanese" entry, never gets a check mark.
            bool check = adjKey != null && dicName2PdfAdjInfo.ContainsKey(adjKey);
            mark.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/" + (check ? "font-checkmark.png" : "Transparent16.png"), UriKind.RelativeOrAbsolute));
            if (check) SetFontCheckMarkToolTipTexts(mark);
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(mark);
            panel.Children.Add(new Label { Content = name, Padding = new Thickness(2, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center });
            return new ComboBoxItem { Content = panel };
        }

        /// <summary>
        /// 袋文字（アウトライン）の線幅。文字サイズに対する割合（設定の OutlineLineWidth ％）
        /// </summary>
        public double GetOutlineWidth(double fontSizeEm)
        {
            // Example: font size 20 with OutlineLineWidth 5 gives a line width of 1.0.
            return fontSizeEm * actSettings.OutlineLineWidth / 100.0;
        }

        /// <summary>
        /// フォントの位置調整情報（LocalFonts.xml）。無ければ null
        /// </summary>
        public LocalFontInfo GetLocalFontInfo(string fontName)
        {
            LocalFontInfo info;
            // A null name, or one not in the table, gives null.
            if (fontName != null && dicName2FontPosInfo.TryGetValue(fontName, out info)) return info;
            return null;
        }

        /// <summary>
        /// フォントの位置調整情報（LocalFonts.xml）を読み込む
        /// </summary>
        internal void FontPosInfoInitialize()
        {
            // The tables are cleared first, so a missing file leaves them empty.
            listFontPosInfo.Clear();
            dicName2FontPosInfo.Clear();
            string fileName = AppDataDir + "\\LocalFonts.xml";
            if (!File.Exists(fileName)) return;
            XmlSerializer serializer = new XmlSerializer(typeof(List<LocalFontInfo>));
            // The file is read as UTF-8.
            using (StreamReader reader = new StreamReader(fileName, new System.Text.UTF8Encoding(true)))
                listFontPosInfo = (List<LocalFontInfo>)serializer.Deserialize(reader);
            // When several entries share a font name, the first one wins.
            foreach (LocalFontInfo info in listFontPosInfo)
                if (!dicName2FontPosInfo.ContainsKey(info.FontName)) dicName2FontPosInfo.Add(info.FontName, info);
        }

        /// <summary>
        /// PDFのフォント位置調整表（PdfAdjust.xml）を読み込む。キーはフォント名＋半角なら"1"、全角なら"0"
        /// </summary>
        private void PdfAdjInfoInitialize()
        {
            // The path is kept in PdfAdjFileName.
            PdfAdjFileName = AppDataDir + "\\PdfAdjust.xml";
            listPdfAdjInfo.Clear();
            dicName2PdfAdjInfo.Clear();
            if (!File.Exists(PdfAdjFileName)) return;
            XmlSerializer serializer = new XmlSerializer(typeof(List<PdfAdjustInfo>));
            using (StreamReader reader = new StreamReader(PdfAdjFileName, new System.Text.UTF8Encoding(true)))
                listPdfAdjInfo = (List<PdfAdjustInfo>)serializer.Deserialize(reader);
            foreach (PdfAdjustInfo info in listPdfAdjInfo)
            {
                // For example, entry "FontA" with IsHankaku true gets the key "FontA1". The first
                // entry for a key wins.
                string key = info.FontName + (info.IsHankaku ? "1" : "0");
                if (!dicName2PdfAdjInfo.ContainsKey(key)) dicName2PdfAdjInfo.Add(key, info);
            }
        }

        /// <summary>
        /// レジストリのフォント登録で、同じフォント名に複数のファイルが登録されているものは最初のファイルだけにする（一度だけ）
        /// </summary>
        private void deleteDupFontRegistry()
        {
            // The flag is set before the work, so the pruning runs at most once for this instance.
            if (DeleteDupFontDicAlready) return;
            DeleteDupFontDicAlready = true;
            HashSet<string> names = new HashSet<string>();
            // The keys are copied with ToList because entries are removed while looping. For each
            // font name, the file found first in enumeration order is kept.
            foreach (string fileKey in dicFontFileNmToFontName.Keys.ToList())
                if (!names.Add(dicFontFileNmToFontName[fileKey])) dicFontFileNmToFontName.Remove(fileKey);
        }

        /// <summary>
        /// フォントファイルが使えるか（読めて文字の割り当てがあり、使えないフォントの一覧に無い）
        /// </summary>
        private bool CanUseFontByCheckFont(string fileName)
        {
            try
            {
                // Any failure while loading the font file counts as unusable.
                GlyphTypeface gt = new GlyphTypeface(new Uri(fileName));
                if (gt.CharacterToGlyphMap.Count == 0) return false;
                // The font is rejected if any of its family names, in any language, is in the
                // unusable list.
                foreach (string name in gt.FamilyNames.Values)
                    if (dicCantUseFontNames.ContainsKey(name)) return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region テキスト属性
        /// <summary>
        /// テキストの属性変更が済んだ後に、フォントサイズの表示を合わせ直すタイマーを登録する
        /// </summary>
        private void RegisterTimer4TextAttrSet()
        {
            // Restarting the timer on each call means it fires 300 ms after the last attribute
            // change.
            if (dispatcherTimerSFS != null) dispatcherTimerSFS.Stop();
            dispatcherTimerSFS = new DispatcherTimer(DispatcherPriority.Normal);
            dispatcherTimerSFS.Interval = TimeSpan.FromMilliseconds(300);
            // 表示するサイズは、変更の済んだ時点のサイズ欄の値
            dispatcherTimerSFS.Tick += (s, e) =>
            {
                double size;
                // If the size box text does not parse, the previous SetFontSizeAfterTimeout is
                // kept.
                if (double.TryParse(FontSizeCB.Text, out size)) SetFontSizeAfterTimeout = size;
            };
            // This handler is added after the lambda, so on each tick it runs after the captured
            // size has been stored.
            dispatcherTimerSFS.Tick += new EventHandler(SetFontSizeAfterTimer_Tick);
            dispatcherTimerSFS.Start();
        }

        /// <summary>
        /// プリセットの「登録」「適用」ボタンを、選択中のプリセットとテキストの状態に合わせて使用可否にする
        /// </summary>
        private void SetPresetTextButtonsEnableState()
        {
            // The selection index is 1-based into TextAttrPresets, and 0 means no preset is
            // selected.
            int index = GetPresetSelectIndex();
            bool hasText = selectedTA != null || currentTA != null;
            // Apply needs a text area, an index within the preset list, and a preset with at least
            // one attribute.
            if (PresetApplyButton != null)
                PresetApplyButton.IsEnabled = hasText && index > 0 && index <= TextAttrPresets.Count && TextAttrPresets[index - 1].Count > 0;
            // 登録は文字を選択していない時だけ（ツールバーの状態を登録するため）
            if (PresetRegist != null)
                PresetRegist.IsEnabled = hasText && index > 0 && (currentTA == null || currentTA.selectRangeBegin == -1);
        }
        #endregion

        #region 呼び出し側の引数の形に合わせた多重定義
        /// <summary>
        /// Forwards with -1 as the fourth argument, the same value ImageArea_Drop passes.
        /// </summary>
        public void AddToUndo(object[] datas, UndoManager.DataTypes type, int PageIndex)
        {
            AddToUndo(datas, type, PageIndex, -1);
        }

        /// <summary>
        /// Forwards with null as the extra last argument.
        /// </summary>
        public void WaitDrawFinishAndRemakePageThumb(int pageIndex, bool cantUseTimer, bool NoUpdatePageLabel)
        {
            WaitDrawFinishAndRemakePageThumb(pageIndex, cantUseTimer, NoUpdatePageLabel, null);
        }

        /// <summary>
        /// Forwards with ForPrinting set to false.
        /// </summary>
        public void LoadPageContents(int PageIndex, Canvas SpecificCanvas)
        {
            LoadPageContents(PageIndex, SpecificCanvas, false);
        }

        /// <summary>
        /// Forwards with false for both extra trailing flags.
        /// </summary>
        public void LoadPageContents(int PageIndex, Canvas SpecificCanvas, bool ForPrinting, bool ForTemplateChange, bool DontLoadTextDefAttr, PageData pageSource)
        {
            LoadPageContents(PageIndex, SpecificCanvas, ForPrinting, ForTemplateChange, DontLoadTextDefAttr, pageSource, false, false);
        }

        /// <summary>
        /// Forwards with an empty string as the third argument.
        /// </summary>
        public void SetCanvasTitle(CANVAS_EDIT_TYPE type, CANVAS_EDIT_MODE mode)
        {
            SetCanvasTitle(type, mode, "");
        }

        /// <summary>
        /// Forwards with false as the second argument.
        /// </summary>
        public void AddTextAndAttrToUndoData(TextArea text)
        {
            AddTextAndAttrToUndoData(text, false);
        }

        /// <summary>
        /// Forwards with false for the three extra trailing flags.
        /// </summary>
        public Grid AddCanvasPageImage(Grid ParentGrid, int PageIndex, bool InsertMode, int InsertIndex, bool ForBlankPage,
            bool ReplaceMode, bool ForceSpreadTwoPage, Image thumbnailImage)
        {
            return AddCanvasPageImage(ParentGrid, PageIndex, InsertMode, InsertIndex, ForBlankPage, ReplaceMode, ForceSpreadTwoPage, thumbnailImage, false, false, false);
        }
        #endregion
    }
}

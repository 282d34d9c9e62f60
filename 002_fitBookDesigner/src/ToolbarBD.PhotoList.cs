/*
 * Measures how far each wide alphanumeric character sits from the top and bottom of its em box,
 * caches these per-font bearings in FontBearing.xml, and builds and sorts the photo thumbnail list
 * with its hover popup for placing images. InitializeFontBearingInfo first loads the saved bearing
 * file into dicFontName2BearingDic when that dictionary is empty, and measures a font only if the
 * file did not contain it; it then sets BearingDicIsChanged so SaveFontBearingInfo knows to
 * rewrite the file. Photos live in PhotoFileList and dicPhotoName2Info, which share PhotoRegInfo
 * objects whose PNG thumbnail bytes let list items be rebuilt without reopening the image file.
 * SortPhotoList refills both collections before calling AddPhotoToImageListBox, so every item is
 * built from the cached thumbnail. ReCalcPhotoListBoxItemSize and ImageListItem_MouseEnter both
 * depend on the Grid, WrapPanel, Border and Image nesting that AddPhotoToImageListBox creates.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Windows.Forms.Integration;
using System.Globalization;
using System.Threading;
using WaterTrans.TypeLoader;

using Ionic.Zip;
using System.Xml.Serialization;
using MyOpenDialogLibrary;


using System.Resources;
using C1.WPF;

using System.Management;
using System.Printing;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Documents.Serialization;
using System.Windows.Xps.Serialization;
using System.Windows.Xps.Packaging;

using NeedSearchInfo = System.Collections.Generic.List<int>;
using ContentAndLine = System.Tuple<System.Collections.Generic.List<string>, int, int>;
using LinkedContAndLine = System.Collections.Generic.List<System.Tuple<System.Collections.Generic.List<string>, int, int>>;
using LinkedContent = System.Collections.Generic.List<System.Collections.Generic.List<string>>;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : System.Windows.Controls.UserControl
    {
        /// <summary> FontBearingInfo を初期化
        /// </summary>
        /// <param name="FontName">フォント名</param>
        public void InitializeFontBearingInfo(String FontName, GlyphTypeface typeface)
        {
            // Holds the bearings of the one font being measured, keyed by glyph id; during file
            // loading it is recreated for each font in the file.
            Dictionary<UInt16, FontBearingInfo> dicFontBearing = new Dictionary<ushort, FontBearingInfo>();
            Boolean bAlreadyExist = false;

            // The bearing cache file sits in the application data directory and is read and
            // written only by this pair of methods.
            String strBearingFileName = AppDataDir + "\\FontBearing.xml";
            // DestFontName keeps the full requested name, possibly with a style suffix, and is the
            // dictionary key; FontName may later be trimmed to the family name for rendering.
            String DestFontName = FontName;
            // The file is loaded only when the in-memory dictionary is still empty, so it is read
            // at most once while entries exist; later calls rely on the dictionary alone.
            if (File.Exists(strBearingFileName) && dicFontName2BearingDic.Count == 0)
            {
                List<FontBearingFileInfo> listData = new List<FontBearingFileInfo>();
                XmlSerializer serializer = new XmlSerializer(typeof(List<FontBearingFileInfo>));

                // The reader is given a UTF-8 encoding that accepts a byte order mark, so files
                // written with or without a BOM are read the same way.
                StreamReader ls = new System.IO.StreamReader(strBearingFileName, new System.Text.UTF8Encoding(true));
                listData = (List<FontBearingFileInfo>)serializer.Deserialize(ls);
                ls.Close();
                for (int idx0 = 0; idx0 < listData.Count; idx0++)
                {
                    dicFontBearing = new Dictionary<ushort, FontBearingInfo>();
                    FontBearingFileInfo fbfi = listData[idx0];
                    // GidList and ListBearing are parallel arrays, as written by
                    // SaveFontBearingInfo; entry i of one belongs to entry i of the other.
                    for (int idx1 = 0; idx1 < fbfi.GidList.Length; idx1++)
                        dicFontBearing.Add(fbfi.GidList[idx1], fbfi.ListBearing[idx1]);
                    // Dictionary.Add throws on a repeated key, so each font name may appear only
                    // once in the file.
                    dicFontName2BearingDic.Add(listData[idx0].FontName, dicFontBearing);
                    if (FontName == listData[idx0].FontName) bAlreadyExist = true;
                }
            }

            // A font already found in the saved file needs no measuring, and the wait cursor is
            // never shown.
            if (bAlreadyExist) return;

            // Both the global override cursor and the spinner's cursor are saved so they can be
            // put back after the slow measuring loop.
            System.Windows.Input.Cursor saveCursor = System.Windows.Input.Mouse.OverrideCursor;
            Cursor saveCursorTLC = (Cursor)this.MojiTumeSpinner.Cursor;
            System.Windows.Input.Mouse.OverrideCursor = this.MojiTumeSpinner.Cursor = System.Windows.Input.Cursors.Wait;

            double dHeight = 1500.0;

            // Each character is drawn at 1000 units and scanned for its first and last black pixel
            // rows.
            for (int idx0 = 0; idx0 < TypeSetting.cWideAlphaNum.Length; idx0++)
            {
                // A space ends the scan, so characters after the first space in cWideAlphaNum are
                // never measured.
                if (TypeSetting.cWideAlphaNum[idx0] == ' ') break;
                // Characters without descenders use a 1000-pixel-tall canvas; g, j, p, q and y get
                // 1500 pixels so the part below the baseline is not clipped.
                dHeight = 1000.0;
                if (TypeSetting.cWideAlphaNum[idx0] == 'p' || TypeSetting.cWideAlphaNum[idx0] == 'q' ||
                    TypeSetting.cWideAlphaNum[idx0] == 'j' || TypeSetting.cWideAlphaNum[idx0] == 'y' ||
                    TypeSetting.cWideAlphaNum[idx0] == 'g') dHeight = 1500.0;
                //  g j p q y
                DrawingVisual drawingVisual = new System.Windows.Media.DrawingVisual();
                DrawingContext drawingContext = drawingVisual.RenderOpen();
                // A white background is painted first, so any pixel that stays non-black after
                // text drawing is treated as empty by the scan.
                drawingContext.DrawRectangle(System.Windows.Media.Brushes.White,
                    new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 0),
                    new System.Windows.Rect(0, 0, 1000.0, dHeight));
                // フォントの投影を作成
                System.Windows.Media.FormattedText formattedText = null;
                FontStyle fs = FontStyles.Normal;
                FontWeight fw = FontWeights.Normal;
                // A name such as a family followed by "(Bold Italic)" selects bold weight and
                // italic style from the suffix text.
                if (DestFontName.Contains('(')) // "丸ゴシック(Bold Italic)"
                {
                    if (DestFontName.Contains("(Bold")) fw = FontWeights.Bold;
                    if (DestFontName.Contains("Italic)")) fs = FontStyles.Italic;
                    // Keeps the text that ends one character before '(' and uses it as the family
                    // name; DestFontName is not changed and stays the key.
                    FontName = DestFontName.Substring(0, DestFontName.IndexOf('(') - 1);
                }
                formattedText = new System.Windows.Media.FormattedText(
                    TypeSetting.cWideAlphaNum[idx0].ToString(),
                    CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface(
                        new System.Windows.Media.FontFamily(FontName),
                        fs, fw, FontStretches.Normal),
                    1000.0,
                    System.Windows.Media.Brushes.Black);
                // The glyph id comes from the GlyphTypeface passed in, not from the rendered font,
                // and the CharacterToGlyphMap indexer throws if the character has no glyph.
                ushort usGid = typeface.CharacterToGlyphMap[TypeSetting.cWideAlphaNum[idx0]];
                double dAdjY = 0.0;
                // A per-font vertical shift for half-width text is scaled by 10 and halved; for
                // example a HankakuAdjustY of 3 moves the drawn text down 15 pixels.
                if (dicName2FontPosInfo.ContainsKey(FontName)) dAdjY = dicName2FontPosInfo[FontName].HankakuAdjustY * 10.0 / 2.0;
                drawingContext.DrawText(formattedText, new System.Windows.Point(0.0, dAdjY));
                drawingContext.Close();
                // The bitmap is rendered at 96 DPI, so one device-independent unit equals one
                // pixel and rows map directly to font units.
                System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap =
                    new System.Windows.Media.Imaging.RenderTargetBitmap(1000, (int)dHeight, 96.0, 96.0, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(drawingVisual);
                int UpPoint = -1;
                int DownPoint = -1;
                WriteableBitmap wb = null;
                // ビットマップにテキストを描画
                wb = new WriteableBitmap(renderTargetBitmap);
                // One int per pixel; in Pbgra32 the low 24 bits hold blue, green and red and the
                // top byte holds alpha.
                int[] cPixels = new int[(wb.PixelWidth) * (wb.PixelHeight)];
                // 配列にビットマップのピクセル値を格納
                wb.CopyPixels(cPixels, wb.BackBufferStride, 0);
                wb.Lock();
                // Scans rows from the top; idx2 is the index of the first pixel of row idx1,
                // advanced by one row width each time.
                for (int idx1 = 0, idx2 = 0; idx1 < wb.PixelHeight; idx1++)
                {
                    for (int idx3 = 0; idx3 < wb.PixelWidth; idx3++)
                        if ((cPixels[idx2 + idx3] & 0xFFFFFF) == 0)
                        {
                            UpPoint = idx1;
                            break;
                        }
                    if (UpPoint != -1) break;
                    idx2 += wb.PixelWidth;
                }
                // The same search from the bottom row upward finds the lowest row with ink.
                for (int idx1 = wb.PixelHeight - 1, idx2 = (wb.PixelHeight - 1) * wb.PixelWidth; idx1 >= 0; idx1--)
                {
                    for (int idx3 = 0; idx3 < wb.PixelWidth; idx3++)
                        if ((cPixels[idx2 + idx3] & 0xFFFFFF) == 0)
                        {
                            DownPoint = idx1;
                            break;
                        }
                    if (DownPoint != -1) break;
                    idx2 -= wb.PixelWidth;
                }
                FontBearingInfo fbInfo = new FontBearingInfo();
                // Rows are divided by 1000 to give fractions of the em; for example UpPoint 200
                // and DownPoint 950 give 0.2 top and 0.05 bottom bearing.
                fbInfo.TopSideBearing = UpPoint / 1000.0;
                // The bottom is measured from 1000 even on the 1500-pixel canvas, so ink below row
                // 1000 gives a negative value; with no ink at all both points stay -1 and the
                // results are -0.001 and 1.001.
                fbInfo.BottomSideBearing = (1000 - DownPoint) / 1000.0;
                fbInfo.Gid = usGid;
                dicFontBearing.Add(usGid, fbInfo);
            }

            // Keyed by the full name including any style suffix, so bold and italic variants are
            // stored apart from the plain font.
            dicFontName2BearingDic.Add(DestFontName, dicFontBearing);
            // Marks the cache dirty so SaveFontBearingInfo will rewrite the file.
            BearingDicIsChanged = true;
            System.Windows.Input.Mouse.OverrideCursor = saveCursor;
            this.MojiTumeSpinner.Cursor = saveCursorTLC;
        }

        /// <summary> フォントBearing情報をxmlに保存する
        /// </summary>
        private void SaveFontBearingInfo()
        {
            // Writing is skipped when nothing was measured since the file was loaded.
            if (!BearingDicIsChanged) return;
            List<FontBearingFileInfo> listData = new List<FontBearingFileInfo>();
            // Flattens each font's glyph dictionary into the parallel GidList and ListBearing
            // arrays that InitializeFontBearingInfo expects on loading.
            Dictionary<String, Dictionary<ushort, FontBearingInfo>>.Enumerator enm1 = dicFontName2BearingDic.GetEnumerator();
            while (enm1.MoveNext())
            {
                KeyValuePair<String, Dictionary<ushort, FontBearingInfo>> itm1 = enm1.Current;
                FontBearingFileInfo fbfi = new FontBearingFileInfo();
                fbfi.FontName = itm1.Key;
                fbfi.GidList = new ushort[itm1.Value.Count];
                fbfi.ListBearing = new FontBearingInfo[itm1.Value.Count];
                // idx places each glyph id and its bearing at the same position in both arrays.
                int idx = 0;
                Dictionary<ushort, FontBearingInfo>.Enumerator enm2 = itm1.Value.GetEnumerator();
                while (enm2.MoveNext())
                {
                    KeyValuePair<ushort, FontBearingInfo> itm2 = enm2.Current;
                    fbfi.GidList[idx] = itm2.Key;
                    fbfi.ListBearing[idx] = itm2.Value;
                    idx++;
                }
                listData.Add(fbfi);
            }

            XmlSerializer serializer = new XmlSerializer(typeof(List<FontBearingFileInfo>));
            // The file is overwritten, not appended to, and is written as UTF-8 without a byte
            // order mark.
            StreamWriter sw = new System.IO.StreamWriter(
                AppDataDir + "\\FontBearing.xml", false, new System.Text.UTF8Encoding(false));
            serializer.Serialize(sw, listData);
            sw.Close();
        }

        #region  表紙テーマ操作関連

        // ============　　テーマ操作　　==============


        /// <summary>
        /// テーマファイル（ListThemeInfo.xml）（UTF8,BOM付き)から情報を読み込む
        /// </summary>
        /// <param name="ThemeFileName"></param>
        private void LoadThemeInfo(String ThemeFileName)
        {
            // A missing theme file leaves ThemeList as it was.
            if (!File.Exists(ThemeFileName)) return;
            XmlSerializer serializer = new XmlSerializer(typeof(List<ThemeInfo>));

            StreamReader ls = new System.IO.StreamReader(ThemeFileName, new System.Text.UTF8Encoding(true));
            // The whole list is replaced by the file contents.
            ThemeList = (List<ThemeInfo>)serializer.Deserialize(ls);
            ls.Close();
        }

        #endregion

        /// <summary> 表紙テーマ内に挿入された挿絵のリストファイル（UserIllust.xml）（UTF8,BOM付き)から情報を読み込みIllustFileListを作成する
        /// </summary>
        /// <param name="ListFileName">挿絵情報リストのファイル名</param>
        private void LoadIllustList(String ListFileName)
        {
            // A missing list file leaves IllustFileList unchanged.
            if (!File.Exists(ListFileName)) return;
            XmlSerializer serializer = new XmlSerializer(typeof(List<IllustRegInfo>));

            StreamReader ls = new System.IO.StreamReader(ListFileName, new System.Text.UTF8Encoding(true));
            // Replaces IllustFileList with everything read from the file.
            IllustFileList = (List<IllustRegInfo>)serializer.Deserialize(ls);
            ls.Close();
        }

        #region PhotoのListBoxからのイベント

        /// <summary>
        /// 画像リストの再構成ボタン
        /// </summary>
        private void RefreshPhotoLB_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the visible items from PhotoFileList in its current order without sorting.
            ImageListBox.Items.Clear();
            for (int n = 0; n < PhotoFileList.Count; n++)
            {
                PhotoRegInfo info = null;
                // Passing a null info works only for files already present in dicPhotoName2Info,
                // which take the cached-thumbnail branch.
                AddPhotoToImageListBox(PhotoFileList[n].FileName, ref info);
            }
            SetAllImageSelectionLB(); // 画像が何も選択されていないフラグ付ける
        }

        /// <summary>
        /// PhotoListにDragDropハンドラ動作で追加された画像をを並べ変える、または、再読み込みのために再配置する場合
        /// </summary>
        public void SortPhotoList()
        {
            // The public entry sorts without the per-item delay used during initialization.
            SortPhotoList(false);
        }

        /// <summary> PhotoListにDragDropハンドラ動作で追加された画像をを並べ変える、または、再読み込みのために再配置する場合
        /// </summary>
        private void SortPhotoList(bool ForInitialize)
        {
            // The previous cursor is kept in a field and restored at the end of the method.
            orgCursor4WaitImageList = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;

            if (UseProgress4Image)
            {
                ImageProgressBar.Visibility = Visibility.Visible;
            }
            ImageListBox.Items.Clear();

            List<PhotoSortInfo> sortedList = new List<PhotoSortInfo>();
            // Walks PhotoFileList backwards, so when PhotoSortType matches no branch below the
            // list ends up in reversed order.
            for (int idx = PhotoFileList.Count - 1; idx >= 0; idx--)
            {
                PhotoSortInfo psInfo = new PhotoSortInfo();
                psInfo.FileNameWithoutDir = System.IO.Path.GetFileName(PhotoFileList[idx].FileName);
                psInfo.FileName = PhotoFileList[idx].FileName;
                System.IO.FileInfo fi = new FileInfo(PhotoFileList[idx].FileName);
                // A file that no longer exists keeps its stored thumbnail and sizes, gets an empty
                // date string and no file size from disk.
                if (fi.Exists == false)
                {
                    psInfo.FileDatetime = "";
                    psInfo.RegDatetime = PhotoFileList[idx].RegDatetime;
                    // 画像の再読み込み中に、ファイルが削除された場合に、サムネイルの再配置に失敗するため
                    psInfo.ThumbnailImage = PhotoFileList[idx].ThumbnailImage;
                    psInfo.ImageSpace = PhotoFileList[idx].ImageSpace;
                    psInfo.PixelWidth = PhotoFileList[idx].PixelWidth;
                    psInfo.PixelHeight = PhotoFileList[idx].PixelHeight;
                    sortedList.Add(psInfo);
                    continue;
                }
                DateTime dt = fi.LastWriteTime;
                // The zero-padded year-month-day,hour-minute-second form makes plain string
                // comparison chronological; the empty string of a missing file sorts before every
                // date in ascending order.
                psInfo.FileDatetime = string.Format("{0:0000}-{1:00}-{2:00},{3:00}-{4:00}-{5:00}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                psInfo.RegDatetime = PhotoFileList[idx].RegDatetime;
                // The length is cast to int for the subtraction comparer used with PhotoSortType
                // 2.
                psInfo.FileSize = (int)fi.Length;
                psInfo.ImageSpace = PhotoFileList[idx].ImageSpace;
                psInfo.PixelWidth = PhotoFileList[idx].PixelWidth;
                psInfo.PixelHeight = PhotoFileList[idx].PixelHeight;
                psInfo.ThumbnailImage = PhotoFileList[idx].ThumbnailImage;
                sortedList.Add(psInfo);
            }
            // Array.Sort is not stable, so items with equal keys may change their relative order.
            var sortArray = sortedList.ToArray();

            // PhotoSortType picks the key: 0 file time, 1 registration time, 2 file size, 3 file
            // name without folder; PhotoSortDir 0 is ascending and any other value descending.
            if (PhotoSortType == 0)
            {
                if (PhotoSortDir == 0) Array.Sort(sortArray, (a, b) => a.FileDatetime.CompareTo(b.FileDatetime));
                else Array.Sort(sortArray, (a, b) => b.FileDatetime.CompareTo(a.FileDatetime));
            }
            else if (PhotoSortType == 1)
            {
                if (PhotoSortDir == 0) Array.Sort(sortArray, (a, b) => a.RegDatetime.CompareTo(b.RegDatetime));
                else Array.Sort(sortArray, (a, b) => b.RegDatetime.CompareTo(a.RegDatetime));
            }
            else if (PhotoSortType == 2)
            {
                // Sizes are compared by subtraction: a positive result puts a after b.
                if (PhotoSortDir == 0) Array.Sort(sortArray, (a, b) => a.FileSize - b.FileSize);
                else Array.Sort(sortArray, (a, b) => b.FileSize - a.FileSize);
            }
            else if (PhotoSortType == 3)
            {
                if (PhotoSortDir == 0) Array.Sort(sortArray, (a, b) => a.FileNameWithoutDir.CompareTo(b.FileNameWithoutDir));
                else Array.Sort(sortArray, (a, b) => b.FileNameWithoutDir.CompareTo(a.FileNameWithoutDir));
            }

            // Both collections are rebuilt from the sorted array so that list order and name
            // lookup agree.
            PhotoFileList.Clear();
            dicPhotoName2Info.Clear();
            for (int idx = 0; idx < sortArray.Length; idx++)
            {
                PhotoRegInfo info = new PhotoRegInfo();
                info.FileName = sortArray[idx].FileName;
                info.RegDatetime = sortArray[idx].RegDatetime;
                info.ImageSpace = sortArray[idx].ImageSpace;
                info.PixelWidth = sortArray[idx].PixelWidth;
                info.PixelHeight = sortArray[idx].PixelHeight;
                info.ThumbnailImage = sortArray[idx].ThumbnailImage;
                PhotoFileList.Add(info);
                // When the same path appears twice, the dictionary keeps the first entry in sorted
                // order.
                if (!dicPhotoName2Info.ContainsKey(info.FileName)) dicPhotoName2Info.Add(info.FileName, info);
            }
            // This loop runs after dicPhotoName2Info is filled, so each AddPhotoToImageListBox
            // call uses the cached thumbnail and never writes to the null info.
            for (int idx = 0; idx < PhotoFileList.Count; idx++)
            {
                if(UseProgress4Image)
                {
                    ImageProgressBar.Value = idx;
                    // Lets the dispatcher process pending work so the progress bar repaints
                    // between items.
                    DoEvents();
                }
                // During initialization each item waits 200 ms; for example 50 photos add 10
                // seconds.
                if (ForInitialize) Thread.Sleep(200);
                PhotoRegInfo info = null;
                AddPhotoToImageListBox(PhotoFileList[idx].FileName, ref info);
            }

            // Item size is recalculated once after all thumbnails are in the list.
            ReCalcPhotoListBoxItemSize();
            System.Windows.Input.Mouse.OverrideCursor = orgCursor4WaitImageList;
            orgCursor4WaitImageList = null;
            if(UseProgress4Image) ImageProgressBar.Visibility = Visibility.Collapsed;
         }

        /// <summary> 入力情報を受け付けないようにしているWPFコントロールの入力受付を開始させる
        /// </summary>
        public void DoEvents()
        {
            // A nested dispatcher frame runs queued work until the Background-priority callback
            // ends it, so anything of higher priority, such as layout and rendering, is processed
            // first.
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrames), frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Setting Continue to false makes PushFrame in DoEvents return.
        /// </summary>
        public object ExitFrames(object frames)
        {
            ((DispatcherFrame)frames).Continue = false;

            return null;
        }

        /// <summary>
        /// 取り込みを行ったImageListBoxの表示条件が変わった場合にに、WrapPanelを呼び出して再配置する</summary>
        public void ReCalcPhotoListBoxItemSize()
        {
            // Uses the main photo list without the space for a file name label.
            ReCalcPhotoListBoxItemSize(ImageListBox, false);
        }

        /// <summary>
        /// 取り込みを行ったImageListBoxの表示条件が変わった場合にに、WrapPanelを呼び出して再配置する</summary>
        /// <param name="listBox">再配置を行うImageListBox</param>
        /// <param name="forDeleteImg">選択画像リストで、使用していないものを非表示にした場合にtrue</param>
        public void ReCalcPhotoListBoxItemSize(ListBox listBox, bool forDeleteImg)
        {
            double imgMaxWidth = 0.0;
            double imgMaxHeight = 0.0;
            double labelHeight = 0.0;
            // Items are either a bare Grid or a StackPanel holding that Grid and a file name
            // Label, as built by AddPhotoToImageListBox.
            for (int idx = 0; idx < listBox.Items.Count; idx++)
            {
                Grid gridItem = null;
                if (listBox.Items[idx].GetType() == typeof(Grid)) gridItem = (Grid)listBox.Items[idx];
                else
                {
                    gridItem = (Grid)((StackPanel)listBox.Items[idx]).Children[0];
                    // The label height is taken from the first StackPanel item only; all labels
                    // are assumed the same height.
                    if (labelHeight == 0.0) labelHeight = ((Label)((StackPanel)listBox.Items[idx]).Children[1]).Height;
                }
                // Image is found through Grid, then WrapPanel, then the Border at child index 1;
                // changing the item layout in AddPhotoToImageListBox breaks this lookup.
                WrapPanel wrap = (WrapPanel)gridItem.Children[0];
                Border border = (Border)wrap.Children[1];
                Image img = (Image)border.Child;
                // Every cell gets the largest width and height; for example images of 120x90 and
                // 100x150 give a 120x150 cell before the adders.
                if (imgMaxWidth < img.Width) imgMaxWidth = img.Width;
                if (imgMaxHeight < img.Height) imgMaxHeight = img.Height;
            }
            
            WrapPanel wrapPanel = (WrapPanel)FindControl(listBox, typeof(WrapPanel));
            // With no WrapPanel found in the list box, the sizes are not applied.
            if (wrapPanel == null) return;
            imgMaxWidth += IMAGE_LISTBOX_ITEM_WIDTH_ADDER;
            imgMaxHeight += IMAGE_LISTBOX_ITEM_HEIGHT_ADDER;
            wrapPanel.ItemWidth = imgMaxWidth;
            // The label height is added only when forDeleteImg is true.
            wrapPanel.ItemHeight = imgMaxHeight + (forDeleteImg ? labelHeight : 0);
        }

        /// <summary>
        /// ファイル名と選択用ImageListBoxコントロールを与えてImageListBoxItemを追加する
        /// </summary>
        /// <param name="fileName">取り込もうとする画像ファイル名</param>
        /// <param name="listBox">追加先のImageListBox</param>
        /// <returns>ファイルに問題がある場合はfalseを返す</returns>
        public bool AddPhotoToImageListBox(String fileName, ListBox listBox)
        {
            PhotoRegInfo info = null;
            // Items added through this overload get a file name label under the thumbnail.
            return AddPhotoToImageListBox(fileName, ref info, listBox, true);
        }

        /// <summary>ファイル名と選択用ImageListBoxコントロールを与えてImageListBoxItemを追加する
        /// </summary>
        /// <param name="fileName">取り込もうとする画像ファイル名（DDのリストからも与えられる可能性あり）</param>
        /// <param name="info">PhotoListに保存する情報（ファイルが登録されていないようなら、画像サイズとサムネイルを格納して返す)</param>
        /// <returns>ファイルに問題がある場合はfalseを返す</returns>
        public bool AddPhotoToImageListBox(String fileName, ref PhotoRegInfo info)
        {
            // Targets the main ImageListBox without a file name label and with the hover popup
            // handler.
            return AddPhotoToImageListBox(fileName, ref info, ImageListBox, false);
        }

        /// <summary> ファイル名、ImageListBoxを与えてImageListBoxItemを追加する
        /// </summary>
        /// <param name="fileName">取り込もうとする画像ファイル名</param>
        /// <param name="info">PhotoListに保存する情報（ファイルが登録されていないようなら、画像サイズとサムネイルを格納して返す)</param>
        /// <param name="listBox">追加先のImageListBox</param>
        /// <param name="AddFileName">ファイル名がItemの下にくる場合はtrue,ない場合はfalse</param>
        /// <returns>ファイルに問題がある場合はfalseを返す</returns>
        private bool AddPhotoToImageListBox(String fileName, ref PhotoRegInfo info, ListBox listBox, bool AddFileName)
        {
            // Each item is a Grid holding a WrapPanel whose children are a status icon column, the
            // bordered thumbnail and a hidden path label, in that order.
            Grid gItem = new Grid();
            gItem.Margin = new Thickness(0, 2, 0, 2);
            gItem.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            System.Windows.Media.Effects.DropShadowEffect ds = new System.Windows.Media.Effects.DropShadowEffect();
            ds.BlurRadius = 5.0;
            ds.Direction = 315.0;
            ds.RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality;
            ds.ShadowDepth = 2.0;
            gItem.Effect = ds;

            WrapPanel wrapItem = new WrapPanel();
            gItem.Children.Add(wrapItem);
            wrapItem.HorizontalAlignment = HorizontalAlignment.Stretch;
            wrapItem.Orientation = Orientation.Horizontal;
            StackPanel spItem = new StackPanel();
            spItem.Orientation = Orientation.Vertical;
            Image imgLinkStat = new Image();
            imgLinkStat.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Transparent24.png", UriKind.RelativeOrAbsolute));
            imgLinkStat.Height = imgLinkStat.Width = 24;
            imgLinkStat.Margin = new Thickness(0, 0, 0, 0);
            // The name is numbered from the count of ImageListBox, even when another list box is
            // the target.
            imgLinkStat.Name = "IMAGE_SEL_IMAGE" + (ImageListBox.Items.Count + 1).ToString();
            spItem.Children.Add(imgLinkStat);
            if (spItem.Children.Count == 2) spItem.Children.RemoveAt(1);
            // A file that no longer exists gets an extra out-of-link icon under the status icon.
            if (!File.Exists(fileName))
            {
                Image imgOutOfLink = new Image();
                imgOutOfLink.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/OutOfLink24x24.png", UriKind.RelativeOrAbsolute));
                imgOutOfLink.Height = imgOutOfLink.Width = 24;
                imgOutOfLink.Margin = new Thickness(0, 5, 0, 0);
                spItem.Children.Add(imgOutOfLink);
            }
            wrapItem.Children.Add(spItem);

            Image img = new Image();
            BitmapImage bmpImg = new BitmapImage();
            // Files not yet registered are decoded from disk; registered ones are rebuilt from
            // their stored PNG thumbnail.
            if (!dicPhotoName2Info.ContainsKey(fileName))
            {
                using (System.IO.FileStream fStream = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    // The whole file is read into memory so the decoder works from a MemoryStream
                    // and the file can be closed.
                    byte[] buff = new byte[(int)fStream.Length];
                    fStream.Read(buff, 0, (int)fStream.Length);
                    int cnt = 0;
                    MemoryStream memStream;
                    String strErr = "";
                    while (true)
                    {
                        // Each attempt decodes from a new MemoryStream over the same buffer.
                        memStream = new MemoryStream(buff);
                        bmpImg.BeginInit();
                        bmpImg.StreamSource = memStream;
                        // OnLoad decodes fully at EndInit, so the pixel sizes are known right away
                        // and the image does not depend on the stream afterward.
                        bmpImg.CacheOption = BitmapCacheOption.OnLoad;
                        bmpImg.CreateOptions = BitmapCreateOptions.None;
                        RenderOptions.SetBitmapScalingMode(bmpImg, ImageScalingMode);
                        bmpImg.EndInit();
                        bmpImg.Freeze();
                        // This branch writes to info, so it needs a non-null info.
                        info.ImageSpace = bmpImg.PixelWidth * bmpImg.PixelHeight;
                        info.PixelWidth = bmpImg.PixelWidth;
                        info.PixelHeight = bmpImg.PixelHeight;
                        // Outside a 32-bit OS the first decode is accepted without any checks.
                        if (Is32BitOs == false) break;
                        strErr = "";
                        // A width of 1 or less is treated as a failed decode; cnt allows four
                        // retries, so at most five decodes, each retry after a one-second pause
                        // and a garbage collection.
                        if (bmpImg.PixelWidth <= 1)
                        {
                            if (Is32BitOs && ++cnt < 5)
                            {
                                memStream.Dispose();
                                bmpImg = null;
                                bmpImg = new BitmapImage();
                                Thread.Sleep(1000);
                                ExecGarbageCollect();
                            }
                            else
                            {
                                strErr = "一部画像のロードに失敗しました。画像サイズが大き過ぎる可能性があります。サイズ縮小後に再び取り込んでください。";
                                break;
                            }
                        }
                        else
                        {
                            // On a 32-bit OS a decode larger than 5500 pixels wide or 3600 high is
                            // rejected with an error message.
                            if (bmpImg.PixelWidth > 5500 || bmpImg.PixelHeight > 3600)
                                strErr = "画像サイズが大き過ぎます。32Bit-OS ではメモリを多く使用できないため、5500x3600pxを超える画像を取り込むことはできません。";
                            break;
                        }
                    }
                    // On any error the message is shown, the partly built item is emptied and
                    // nothing is added to the list box.
                    if (strErr != "")
                    {
                        MessageBox2.ShowOK(strErr, "画像取り込みエラー", "確認(_O)", MessageBoxImage.Error);
                        spItem.Children.Clear();
                        wrapItem.Children.Clear();
                        gItem.Children.Clear();
                        return false;
                    }
                    BitmapImage thub = new BitmapImage();
                    thub.BeginInit();
                    // The thumbnail decodes the same bytes again from the start of the stream.
                    memStream.Seek(0, System.IO.SeekOrigin.Begin);
                    // Height keeps the aspect ratio; for example a 4000x3000 image with
                    // ImageThumbSize 200 gives a ratio of 20 and a 200x150 thumbnail.
                    Double dRatio = bmpImg.PixelWidth / (double)ImageThumbSize;
                    thub.DecodePixelWidth = ImageThumbSize;
                    thub.DecodePixelHeight = (int)(bmpImg.PixelHeight / dRatio);
                    RenderOptions.SetBitmapScalingMode(thub, ImageScalingMode);
                    thub.StreamSource = memStream;
                    thub.CacheOption = BitmapCacheOption.OnLoad;
                    thub.CreateOptions = BitmapCreateOptions.None;
                    thub.EndInit();
                    thub.Freeze();
                    // The list item shows the thumbnail, not the full-size image.
                    bmpImg = thub;

                    // The thumbnail is stored as PNG bytes in info, which is what the cached
                    // branch below and SortPhotoList reuse.
                    PngBitmapEncoder pbe = new PngBitmapEncoder();
                    pbe.Frames.Add(BitmapFrame.Create(thub));
                    MemoryStream memStream2 = new MemoryStream();
                    pbe.Save(memStream2);
                    info.ThumbnailImage = new Byte[memStream2.Length];
                    memStream2.Seek(0, System.IO.SeekOrigin.Begin);
                    memStream2.Read(info.ThumbnailImage, 0, (int)memStream2.Length);
                    memStream2.Close();
                    // On a 32-bit OS the source stream is released immediately to free memory.
                    if(Is32BitOs) memStream.Dispose();
                }
            }
            else
            {
                // Decodes the PNG bytes saved earlier; OnLoad lets the stream be closed right
                // after EndInit.
                MemoryStream memStream = new MemoryStream(dicPhotoName2Info[fileName].ThumbnailImage);
                bmpImg.BeginInit();
                bmpImg.CacheOption = BitmapCacheOption.OnLoad;
                bmpImg.CreateOptions = BitmapCreateOptions.None;
                bmpImg.StreamSource = memStream;
                bmpImg.EndInit();
                bmpImg.Freeze();
                memStream.Close();
            }
            img.Source = bmpImg;
            img.MouseEnter += ImageInListBox_MouseEnter;
            SetImageImageSize(img, wrapItem);

            img.Name = "IMAGE_IMAGE" + (ImageListBox.Items.Count + 1).ToString();
            RenderOptions.SetBitmapScalingMode(img, ImageScalingMode);
            Border border = new Border();
            border.BorderThickness = new Thickness(1);
            border.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            border.Child = img;
            wrapItem.Children.Add(border);
            Label label = new Label();
            // The full path is kept in the item tree without being shown.
            label.Visibility = Visibility.Collapsed;
            label.Content = fileName;
            wrapItem.Children.Add(label);
            // The StackPanel form, with the Grid first and the label second, is the shape
            // ReCalcPhotoListBoxItemSize reads for items with a file name.
            if (AddFileName)
            {
                StackPanel sp = new StackPanel();
                sp.Orientation = Orientation.Vertical;
                Label lb = new Label();
                lb.Content = System.IO.Path.GetFileName(fileName);
                sp.Children.Add(gItem);
                sp.Children.Add(lb);
                listBox.Items.Add(sp);
                sp.ToolTip = lb.Content;
            }
            else
            {
                // 画像一覧の項目にマウスが入ったら「配置」ボタンを出す
                gItem.MouseEnter += new System.Windows.Input.MouseEventHandler(ImageListItem_MouseEnter);
                listBox.Items.Add(gItem);
            }
            return true;
        }

        #endregion ListBoxからのイベント

        #region PhotoのItemからのイベント

        /// <summary> Photo中のGridItemにMouseEnterイベント発生
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImageListItem_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // The popup is offered only while a selected image exists and is not of the Illust
                // type.
                if (selectedImage == null ||
                    ((ImageRect)selectedImage).ImageType == ImageRect.ImageTypes.Illust)
                {
                    return;
                }

                if (ImageSettingPopup != null)
                {
                    // Re-entering the grid that already owns the open popup keeps it as is.
                    if (ImageSettingGrid == (Grid)sender) // 同じ画像に MouseEnter しているなら何もしない
                    {
                        return;
                    }
                    ImageSettingPopup.IsOpen = false;
                }
                ImageSettingGrid = (Grid)sender;

                // Records the position of the hovered grid in ImageListBox; items wrapped in a
                // StackPanel never match.
                for (int idx = 0; idx < ImageListBox.Items.Count; idx++)
                    if (ImageListBox.Items[idx] == ImageSettingGrid)
                        ImageSettingIndex = idx;

                // A new popup is built on each hover of a different item, with a white padded
                // grid, a drop shadow and a black stack holding one button.
                ImageSettingPopup = new System.Windows.Controls.Primitives.Popup();
                ImageSettingPopup.AllowsTransparency = true;
                // CornorRadius=4がデフォルト
                Grid gridPop = new Grid();
                gridPop.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                gridPop.Margin = new Thickness(10);
                System.Windows.Media.Effects.DropShadowEffect ds = new System.Windows.Media.Effects.DropShadowEffect();
                ds.BlurRadius = 15.0;
                ds.Direction = -90.0;
                ds.RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality;
                ds.ShadowDepth = 2.0;
                gridPop.Effect = ds;

                StackPanel sp = new StackPanel();
                sp.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                gridPop.Children.Add(sp);

                ImageSettingButton = new Button();
                Image setterImage = new Image();
                setterImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/icon_02_gazoutsuika.png", UriKind.RelativeOrAbsolute));
                setterImage.ToolTip = "イメージを配置します";
                ImageSettingButton.Click += new RoutedEventHandler(ImageSetting_Click);
                ImageSettingButton.Content = setterImage;
                sp.Children.Add(ImageSettingButton);

                // Uses the same Grid, WrapPanel, Border and Image layout built in
                // AddPhotoToImageListBox to find the thumbnail size.
                WrapPanel wp = (WrapPanel)ImageSettingGrid.Children[0];
                Border border = (Border)wp.Children[1];
                Image ip = (Image)border.Child;
                Point pnt = ((Grid)sender).PointToScreen(new Point(ip.Width, ((ip.Height - 48) / 2))); // PointToScreen は効かない

                ImageSettingPopup.Child = gridPop;
                ImageSettingPopup.IsOpen = true;
                ImageSettingPopup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade;
                // Placed relative to the item's WrapPanel: 20 pixels right of the thumbnail, and
                // for a 150-pixel-tall image 51 pixels down.
                ImageSettingPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                ImageSettingPopup.PlacementTarget = wp;
                ImageSettingPopup.HorizontalOffset = ip.Width + 20;
                ImageSettingPopup.VerticalOffset = ((ip.Height - 48) / 2);

                // Any running timer is dropped so the close countdown restarts for the new popup.
                if (dispatcherTimerIS != null)
                {
                    dispatcherTimerIS.Stop();
                    dispatcherTimerIS = null;
                }
                dispatcherTimerIS = new DispatcherTimer(DispatcherPriority.Normal);
                // The popup closes three seconds after it opens unless another item is hovered
                // first.
                dispatcherTimerIS.Interval = new TimeSpan(0, 0, 3);
                dispatcherTimerIS.Tick += new EventHandler(ImageSettingPopupTimer_Tick);
                dispatcherTimerIS.Start();
            }
            catch (Exception ex)
            {
                // Errors are reported with the handler name instead of being thrown to WPF.
                DispExceptionMessage(ex, null, "ImageListItem_MouseEnter", "");
            }
        }

        /// <summary>.ImageSettingPopup表示に一定時間かかる（無駄に表示しないように）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImageSettingPopupTimer_Tick(object sender, EventArgs e)
        {
            // The timer is used once: stopped and released on its first tick.
            if (dispatcherTimerIS != null)
            {
                dispatcherTimerIS.Stop();
                dispatcherTimerIS = null;
                if (ImageSettingPopup != null && ImageSettingPopup.IsOpen)
                {
                    // Clearing ImageSettingPopup lets a later hover over the same item open a new
                    // popup, since the same-item check runs only while a popup exists.
                    ImageSettingPopup.IsOpen = false;
                    ImageSettingPopup = null;
                }
            }
        }

        #endregion PhotoのItemからのイベント
    }
}

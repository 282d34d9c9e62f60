/*
 * Builds the bitmap for an image item's colour effect (original, monochrome or sepia), draws the
 * millimetre rulers along the top and left of the page canvas, and rebuilds the attention-area
 * path. When the effect combo box changes, a modal wait dialog is shown for this toolbar.
 * MonochromeChangeExecute either hands the change to the range routine or, for a single item,
 * records undo data, calls MakeMonochromeImage and refreshes the page thumbnail.
 * MakeMonochromeImage loads the file into memory and stores the effect index on the item. For the
 * colour effects it then applies a GDI+ colour matrix in process on 64-bit systems, or runs an
 * external helper executable on 32-bit ones. The rulers are cleared and redrawn on each call from
 * the scroll offset, the zoom ratio and the paper size.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO; // for File Stream
using System.Runtime.Serialization.Formatters.Binary;
using System.Drawing.Imaging;
using System.ComponentModel; // for Custom Model(BackWorker)
using System.Diagnostics; // for Shell Execute
using System.Windows.Media.Animation; // GirdLabel用Animation
using System.Runtime.Remoting.Channels;
using System.Windows.Markup;
using C1.WPF;
using System.Windows.Shapes;
using System.Windows.Resources;
using C1.WPF.Docking;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : System.Windows.Controls.UserControl
    {
        #region "ローカル関数群"
        /// <summary>
        /// Returns the bitmap for effect index MonoIndex (0 original, 1 monochrome, 2 sepia).
        /// Unless ForPrint is set, it also installs the bitmap as the item's Source, applies the
        /// item's rotation and resizes the item. The path comes from image when image is not null,
        /// otherwise from FileName. With NoUseCache the reduced copy and the cache registration are
        /// skipped. Any other index returns the plain decode and leaves Source unchanged.
        /// </summary>
        private BitmapImage MakeMonochromeImage(ImageRect image, int MonoIndex, bool NoUseCache, bool ForPrint, string FileName)
        {
            // A garbage collection is forced only on 32-bit systems, before several full-size
            // bitmaps are decoded below.
            if (Is32BitOs) ExecGarbageCollect();

            BitmapImage bmpImg = null;
            bmpImg = new BitmapImage();
            bmpImg.BeginInit();
            // The whole file is copied into a byte array and the stream is closed at once, so
            // decoding works from memory and the file is not held open afterwards.
            FileStream st = new FileStream(image != null ? image.FileName : FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            Byte[] bytes = new Byte[st.Length];//storedImage; // your stored image
            st.Read(bytes, 0, (int)st.Length);
            st.Close();

            MemoryStream stream = null;
            stream = new MemoryStream(bytes);

            bmpImg.StreamSource = stream;
            // Print output stays unrotated. Screen output takes RotateAngle, and any angle other
            // than 90, 180 or 270 leaves the bitmap unrotated.
            if (!ForPrint)
            {
                if (image.RotateAngle == 90) bmpImg.Rotation = Rotation.Rotate90;
                else if (image.RotateAngle == 180) bmpImg.Rotation = Rotation.Rotate180;
                else if (image.RotateAngle == 270) bmpImg.Rotation = Rotation.Rotate270;
            }
            // OnLoad decodes everything at EndInit, so the bitmap no longer depends on the stream.
            // Freeze makes it read-only, so it can be shared and assigned as Source.
            bmpImg.CacheOption = BitmapCacheOption.OnLoad;
            bmpImg.CreateOptions = BitmapCreateOptions.None; // ここを指定していると画像のまま不変
            bmpImg.EndInit();
            bmpImg.Freeze();

            // The index is stored before the switch because the 32-bit helper path reads
            // image.Monochrome to build its /Mono argument.
            if (image != null) image.Monochrome = MonoIndex; // 適用済みの明暗度の更新

            switch (MonoIndex)
            {
                #region "元画像"
                case 0:
                    // A second, reduced decode replaces the full one when caching is on or on any
                    // 32-bit system, unless NoUseCache is set. The same condition decides below
                    // whether the item is registered in the cache.
                    if ((actSettings.CacheImage || Is32BitOs) && !NoUseCache)
                    {
                        BitmapImage makedImg = new BitmapImage();  // 生成した画像を画面上に表示する
                        makedImg.BeginInit();
                        // The first decode has consumed the stream, so it is rewound before the
                        // second decode reads it.
                        stream.Seek(0, SeekOrigin.Begin);
                        makedImg.StreamSource = stream;
                        // SetImageQualityCommon receives the full decode and the still-open copy
                        // before EndInit, so any decode settings it places on the copy take
                        // effect.
                        SetImageQualityCommon(image, bmpImg, makedImg);
                        // Without this the copy would show unrotated, because a new BitmapImage
                        // starts at Rotate0.
                        makedImg.Rotation = bmpImg.Rotation;
                        makedImg.CacheOption = BitmapCacheOption.OnLoad;
                        makedImg.CreateOptions = BitmapCreateOptions.None; // ここを指定していると画像のまま不変
                        makedImg.EndInit();
                        makedImg.Freeze();
                        bmpImg = makedImg;
                    }
                    if (!ForPrint)
                    {
                        image.Source = bmpImg;
                        if ((actSettings.CacheImage || Is32BitOs) && !NoUseCache) AddImageInfo2CasheInfo(image);
                    }
                    break;
                #endregion
                #region "モノクロ／セピア"
                case 1:
                case 2:
                    // On 64-bit systems the matrix is applied in process through GDI+. On 32-bit
                    // systems the helper reads the effect from image.Monochrome instead, so no
                    // matrix is built.
                    if (!Is32BitOs)
                    {
                        ColorMatrix matrix;
                        // All-zero arguments select the grey matrix. Index 2 selects sepia.
                        if (MonoIndex == 1) matrix = CreateMaskedMatrix(0, 0, 0); // モノクロ
                        else matrix = CreateSepiaMatrix(); // セピア調
                        bmpImg = CreateBitmapMaskedMatrix(image, bmpImg, matrix, NoUseCache, FileName);
                    }
                    else
                        bmpImg = CreateBitmapMaskedMatrixFor32BitOS(image);
                    // Unlike the index 0 path, Source is set here even when ForPrint is true, as
                    // long as an item is given.
                    if (image != null) image.Source = bmpImg;
                    // Here cache registration depends on CacheImage alone, not on the 32-bit flag
                    // as it does for index 0.
                    if (!NoUseCache)
                    {
                        if (actSettings.CacheImage)
                        {
                            AddImageInfo2CasheInfo(image);
                        }
                    }
                    break;
                    #endregion
            }
            // 調整中にはリサイズを行わない
            // Mouse Upでリサイズを行う ⇒ リサイズしてしまうと元画像に戻すのが不可能
            if (!ForPrint) ReSizeImageForLoadImage(image);
            return (bmpImg);
        }
        /// <summary>
        /// Produces the monochrome or sepia bitmap on 32-bit systems by running BackIllustMake.exe
        /// from the program's folder and reading back its output file. The arguments carry the
        /// stored effect index, a target size, the rotation angle, a fresh temp file and the source
        /// path. The call blocks until the helper exits, then decodes the output from memory with
        /// the item's rotation and deletes the temp file.
        /// </summary>
        private BitmapImage CreateBitmapMaskedMatrixFor32BitOS(ImageRect image)
        {
            Process proc = new Process();
            // Element 0 of the command line is the running program's path, so the helper is looked
            // up next to the executable.
            string path = System.Environment.GetCommandLineArgs()[0];
            string path2 = System.IO.Path.GetDirectoryName(path);
            proc.StartInfo.FileName = path2 + "\\BackIllustMake.exe";
            // GetTempFileName creates an empty, uniquely named file, and the result is read back
            // from it after the helper exits.
            string tempFile = System.IO.Path.GetTempFileName();
            // Called with null bitmaps and true, SetImageQualityCommon returns the size used for
            // /ReSizeX and /ReSizeY. F0 formats it without decimals, so 1234.6 is passed as 1235.
            Size srcSize = SetImageQualityCommon(image, null, null, true);
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format("/Mono={0} /ReSizeX={1} /ReSizeY={2} /Rotation={3}",
                        image.Monochrome, srcSize.Width.ToString("F0"), srcSize.Height.ToString("F0"), image.RotateAngle));
            sb.Append(" /Image=\"" + tempFile + "\" /File=\"" + image.FileName + "\"");
            proc.StartInfo.Arguments = sb.ToString();
            proc.Start();
            // WaitForExit blocks this thread until the helper finishes, so the output file is
            // complete before it is read.
            proc.WaitForExit();
            BitmapImage src = new System.Windows.Media.Imaging.BitmapImage();
            using (FileStream tmp = new FileStream(tempFile, FileMode.Open))
            {
                // The output is copied into memory so the temp file can be deleted once this block
                // closes it.
                Byte[] bytes = new Byte[tmp.Length];
                tmp.Read(bytes, 0, (int)tmp.Length);
                MemoryStream stream = new MemoryStream(bytes);

                src.BeginInit();
                if (image.RotateAngle == 90) src.Rotation = Rotation.Rotate90;
                else if (image.RotateAngle == 180) src.Rotation = Rotation.Rotate180;
                else if (image.RotateAngle == 270) src.Rotation = Rotation.Rotate270;

                src.StreamSource = stream;
                src.EndInit();
                src.Freeze();
                // 拡大した画像情報から実質の画像の縮小率を出して再度反映
                if (image.RotateAngle != 0)
                {
                    // For a rotated item the decoded pixel size becomes the item's real size and
                    // the target size is recomputed. The same bytes are then decoded again with
                    // only DecodePixelWidth set, which keeps the aspect ratio.
                    image.RealPixelWidth = src.PixelWidth;
                    image.RealPixelHeight = src.PixelHeight;
                    srcSize = SetImageQualityCommon(image, null, null, true);
                    BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();
                    img.BeginInit();
                    img.DecodePixelWidth = (int)srcSize.Width;
                    if (image.RotateAngle == 90) img.Rotation = Rotation.Rotate90;
                    else if (image.RotateAngle == 180) img.Rotation = Rotation.Rotate180;
                    else if (image.RotateAngle == 270) img.Rotation = Rotation.Rotate270;

                    // The first decode has read the stream, so it is rewound for the second
                    // decode.
                    stream.Seek(0, SeekOrigin.Begin);
                    img.StreamSource = stream;
                    img.EndInit();
                    img.Freeze();
                    src = img;
                }
            }
            // The using block has closed the file by now, and the bitmap keeps its own bytes in
            // memory.
            File.Delete(tempFile);
            return (src);
        }
        /// <summary>
        /// Handles a new choice in the Monochrome combo box. It returns early when nothing is
        /// selected, when the selection has no Source, or when NotChangeImageAttr is set.
        /// Exceptions are reported through DispExceptionMessage rather than rethrown.
        /// </summary>
        private void Monochrome_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (selectedImage == null) return;
                if (selectedImage.Source == null) return;
                if (NotChangeImageAttr) return;

                // MonochromeChangeExecute reads the range from this field rather than taking it as
                // an argument.
                MonochromeRange = GetAndSetImageApplyRange(); // 反映範囲をチェックボックスから取得して保存

                //コンボボックスで画像をモノクロ化するのはバックグラウンドで行う。
                WaitAlertWin wawWin = new WaitAlertWin();
                wawWin.toolbarBD = this;
                wawWin.TypeOfProcess = WaitAlertWin.ProcessType.MONOCHROME;
                // ShowDialog is modal, so the focus and touch-flag steps below run only after the
                // dialog closes.
                wawWin.ShowDialog();
                CanvasAreaX.Focus(); // ListBoxから戻す
                if (!TemplateEditMode) PageDatas.SetTouchFlag(); //見開きの場合には両ページに対して反映
            }
            catch (Exception err)
            {
                DispExceptionMessage(err, null, "Monochrome_SelectionChanged", "");
            }
        }
        /// <summary>
        /// Applies the current Monochrome combo index using the range stored by
        /// Monochrome_SelectionChanged. Spread and all-pages ranges go to
        /// ApplyAttributeToRangeCommon as an EffectImage change. Any other range changes only the
        /// selected image, and handles undo and the thumbnail here.
        /// </summary>
        public void MonochromeChangeExecute()
        {
            ApplyRanges ChkRanges = MonochromeRange;
            if (ChkRanges == ApplyRanges.ForSpreadPages || ChkRanges == ApplyRanges.ForAllPages)
            {
                ApplyAttributeToRangeCommon(ApplyAttributes.EffectImage, selectedImage, Monochrome.SelectedIndex, ChkRanges);
            }
            else
            {
                // The undo snapshot is taken before the bitmap is rebuilt, so it holds the
                // previous state.
                AddUndoDataForUpdation(selectedImage); // 明暗度が変わるのはリサイズ時、縮小すると復元出来なくなるのでUndoData生成
                MakeMonochromeImage((ImageRect)selectedImage, Monochrome.SelectedIndex, false);

                // The Uid is stamped with the current time before the new state is copied into the
                // undo entry.
                selectedImage.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                SetCurrentDataToUndoData(selectedImage); // AddUndoDataForOneTimeUpdation指定時はこの処理は不要	

                // 反映しなかったCanvasArea2は生成し直す必要無し！
                WaitDrawFinishAndRemakePageThumb(CurrentPageIdx, true, false, null);

                ImageRect img = (ImageRect)selectedImage;
                img.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT); // モノクロ化もページのサムネイル作成契機
            }
        }
        /// <summary>
        /// Same as the five-argument form with no file name, so the source comes from the bitmap's
        /// stream or from the item's file.
        /// </summary>
        private BitmapImage CreateBitmapMaskedMatrix(Object image, BitmapImage bmp, ColorMatrix matrix, bool NoUseCache)
        {
            return (CreateBitmapMaskedMatrix(image, bmp, matrix, NoUseCache, null));
        }
        /// <summary>
        /// Applies a GDI+ colour matrix to a source image and returns the result as a frozen WPF
        /// bitmap. The source is chosen in this order: the bitmap's stream when there is no file
        /// name and the Rotate index is above 0; otherwise FileName; otherwise the ImageRect's
        /// file; otherwise the stream. The image is drawn through the matrix at the same pixel
        /// size, encoded as PNG in memory and decoded back.
        /// </summary>
        private BitmapImage CreateBitmapMaskedMatrix(Object image, BitmapImage bmp, ColorMatrix matrix, bool NoUseCache, string FileName)
        {
            ImageAttributes ia = new ImageAttributes();
            // With a colour matrix set, DrawImage multiplies every pixel's RGBA vector by the
            // matrix.
            ia.SetColorMatrix(matrix);

            System.Drawing.Bitmap src = null;

            // 90度 or -90度回転している場合にはファイルから直接イメージを取得
            // -90度回転に対してはbmp.StreamSourceを使うと回転を相殺してまた反対に回転している
            //      結果としてそのまま表示されているので、ファイル名を直接渡して処理するようにした
            if (FileName == null && Rotate.SelectedIndex > 0) // -90度回転はここには来ない
            {
                // An earlier decode may have left the stream at its end, so it is rewound before
                // GDI+ reads it.
                bmp.StreamSource.Seek(0, SeekOrigin.Begin);
                src = new System.Drawing.Bitmap(bmp.StreamSource);
            }
            else if (FileName != null)
            {
                src = new System.Drawing.Bitmap(FileName);
            }
            else if (image.GetType() == typeof(ImageRect))
            {
                src = new System.Drawing.Bitmap(((ImageRect)image).FileName);
            }
            else
            {
                bmp.StreamSource.Seek(0, SeekOrigin.Begin);
                src = new System.Drawing.Bitmap(bmp.StreamSource);
            }
            System.Drawing.Bitmap dest = new System.Drawing.Bitmap(src.Width, src.Height);

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(dest))
            {
                // Drawing the whole source onto the same-sized destination through ia is the step
                // that changes the colours. The geometry is unchanged.
                g.DrawImage(src, new System.Drawing.Rectangle(0, 0, src.Width, src.Height),
                    0, 0, src.Width, src.Height, System.Drawing.GraphicsUnit.Pixel, ia);
            }

            BitmapImage retImg;
            using (MemoryStream ms = new MemoryStream())
            {
                // PNG keeps the result lossless. The position is reset so decoding starts at the
                // first byte.
                dest.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;

                retImg = new BitmapImage();
                retImg.BeginInit();
                retImg.StreamSource = ms;
                // 回転が入っているとイメージが崩れるので、回転は Imageに対して変換しておいてキャッシュにはそのまま登録する
                if (!NoUseCache)
                {
                    // The result carries the item's rotation only when the cache is in use.
                    if (((ImageRect)image).RotateAngle == 90) retImg.Rotation = Rotation.Rotate90;
                    else if (((ImageRect)image).RotateAngle == 180) retImg.Rotation = Rotation.Rotate180;
                    else if (((ImageRect)image).RotateAngle == 270) retImg.Rotation = Rotation.Rotate270;
                }
                // OnLoad reads all the bytes at EndInit, so the bitmap stays valid after the using
                // block disposes ms.
                retImg.CacheOption = BitmapCacheOption.OnLoad;
                retImg.CreateOptions = BitmapCreateOptions.None; // ここを指定していると画像のまま不変
                retImg.EndInit();
                retImg.Freeze();

                #region "キャッシュイメージ"
                if (!NoUseCache)
                {
                    if (actSettings.CacheImage || Is32BitOs)
                    {
                        BitmapImage makedImg = new BitmapImage();  // 生成したモノクロ画像を画面上に表示する
                        makedImg.BeginInit();
                        // The reduced copy decodes the same PNG bytes, so the stream is rewound
                        // first. Its settings come from SetImageQualityCommon, as in the index 0
                        // path.
                        ms.Seek(0, SeekOrigin.Begin);
                        makedImg.StreamSource = ms;
                        SetImageQualityCommon((ImageRect)image, retImg, makedImg);
                        makedImg.Rotation = retImg.Rotation;
                        makedImg.CacheOption = BitmapCacheOption.OnLoad;
                        makedImg.CreateOptions = BitmapCreateOptions.None; // ここを指定していると画像のまま不変
                        makedImg.EndInit();
                        makedImg.Freeze();
                        retImg = makedImg;
                    }
                }
                #endregion

                // Both GDI+ bitmaps are disposed once their pixels are in the PNG, which frees
                // their native memory. For src this also releases any file it was opened from.
                dest.Dispose();
            }
            src.Dispose();
            return (retImg);
        }
        #region "画像カラー調整"
        /// <summary>
        /// Sepia matrix in GDI+ row-vector order, where each column gives one output channel, e.g.
        /// output red = 0.393R + 0.769G + 0.189B. A white pixel gives about (345, 307, 239) before
        /// clamping, so it ends up as (255, 255, 239). The alpha row passes alpha through
        /// unchanged.
        /// </summary>
        private ColorMatrix CreateSepiaMatrix()
        {
            return new ColorMatrix(new float[][] {
	            new float[] {0.393f, 0.349f, 0.272f, +0, 0},
	            new float[] {0.769f, 0.686f, 0.534f, +0, 0},
	            new float[] {0.189f, 0.168f, 0.131f, +0, 0},
	            new float[] {0,0,0,1.0f,0},
	            new float[] {0,0,0,0,1.0f}});
        }
        /// <summary>
        /// With r, g and b all zero, every output channel receives 0.299R + 0.587G + 0.114B, so
        /// pure red (255,0,0) becomes about (76,76,76). Any other arguments select a matrix whose
        /// first column is zero, which zeroes the red output. Apart from that choice, the argument
        /// values are not used.
        /// </summary>
        private ColorMatrix CreateMaskedMatrix(float r, float g, float b)
        {
            if (r == 0 && b == 0 && g == 0)
                return new ColorMatrix(new float[][] {
                    new float[] {0.299f, 0.299f, 0.299f, +0, 0}, // Red Filterの適用率
                    new float[] {0.587f, 0.587f, 0.587f, +0, 0}, // Green Filterの適用率
                    new float[] {0.114f, 0.114f, 0.114f, +0, 0}, // Blue Filterの適用率
                    new float[] {0,0,0,1.0f,0},
                    new float[] {0,0,0,0,1.0f}});
            else
                return new ColorMatrix(new float[][] {
                    new float[] {0, 0.299f, 0.299f, +0, 0}, // Red Filterの適用率
                    new float[] {0, 0.587f, 0.587f, +0, 0}, // Green Filterの適用率
                    new float[] {0, 0.114f, 0.114f, +0, 0}, // Blue Filterの適用率
                    new float[] {0,0,0,1.0f,0},
                    new float[] {0,0,0,0,1.0f}});
        }
        /// <summary>
        /// A double-click on the title image closes the application. If either save check returns
        /// false, the exit is cancelled. Otherwise the message is sent, the open auxiliary windows
        /// and the parent window are closed, and then the settings, lists and font info are saved,
        /// the temp files are removed and ForceEndToProcessForBackup runs.
        /// </summary>
        private void TitleImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount == 2)
                {
                    // テンプレートの変更チェック
                    if (!CheckUpdateAndSaveTemplate()) return;
                    // 現在の編集ファイルの保存
                    if (!CheckUpdateAndSaveBookData()) return;
                    SendMessageToServer("MSG: メニューにて「終了」が選択されました(TitleImage_MouseLeftButtonDown)\n");
                    if (debugWin != null) debugWin.Close();
                    if (paraWin != null) paraWin.Close();
                    if (zoomWindow != null) zoomWindow.Close();
                    if (bookWizard != null) bookWizard.Close();
                    GetMyParentWindow().Close();
                    SaveCustomColorList();
                    SaveEnvSettings();
                    SavePhotoList();
                    SaveFontBearingInfo();
                    RemoveTempSaveFiles();
                    ForceEndToProcessForBackup();
                }
            }
            catch (Exception err)
            {
                DispExceptionMessage(err, null, "TitleImage_MouseLeftButtonDown", "");
            }
        }
        #endregion
        #region "ゲージ処理"
        /// <summary>
        /// Rebuilds the horizontal ruler on CanvasAreaH for the current scroll position and zoom.
        /// It draws a gradient band, a ruled strip, one tick per millimetre, a GaugeLabel and a
        /// half-transparent arrow at the mouse position. A spread doubles the scale. When two
        /// separate pages are shown side by side, a second scale and label are added.
        /// </summary>
        private void DrawMyHorzGauge()
        {
            int MaxV2 = CanvasAreaH.Children.Count;
            // Children are removed from the end so that removal does not shift the indices still
            // to be visited. TextBlocks whose names start with GaugeLabel are kept.
            for (int i = MaxV2 - 1; i >= 0; i--)
            {
                if (CanvasAreaH.Children[i].GetType() == typeof(TextBlock)
                 && ((FrameworkElement)CanvasAreaH.Children[i]).Name.StartsWith("GaugeLabel")) continue;
                CanvasAreaH.Children.RemoveAt(i);
            }

            // Dividing by zoomRatio puts the scroll offset in unzoomed units, matching the tick
            // positions computed below.
            double start_pos = ScrollView.HorizontalOffset / zoomRatio; // 現在の左側の表示座標
            double start_posR = ScrollView.HorizontalOffset; // 現在の左側の表示座標

            Rectangle rect = new Rectangle();
            Canvas.SetLeft(rect, 0);
            Canvas.SetTop(rect, 0);
            rect.Width = 10000;
            // Sizes here are divided by zoomRatio, e.g. at zoomRatio 2 the band is 20 units high
            // and the ticks are 0.5 thick.
            rect.Height = (40) / zoomRatio;
            LinearGradientBrush brushBackColor = new LinearGradientBrush();
            brushBackColor.StartPoint = new Point(0.5, 0);
            brushBackColor.EndPoint = new Point(0.5, 1);
            brushBackColor.GradientStops.Add(new GradientStop(Color.FromRgb(200, 200, 200), 0));
            brushBackColor.GradientStops.Add(new GradientStop(Color.FromRgb(240, 240, 240), 0.5));
            brushBackColor.GradientStops.Add(new GradientStop(Color.FromRgb(210, 210, 210), 1));
            rect.Fill = brushBackColor;
            CanvasAreaH.Children.Add(rect);

            Line rect2 = new Line();
            rect2.X1 = 0; rect2.X2 = 10000; rect2.Y1 = rect2.Y2 = 33 / zoomRatio;
            rect2.StrokeThickness = 14 / zoomRatio;
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0.5, 0);
            brush.EndPoint = new Point(0.5, 1);
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(180, 200, 200), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(230, 255, 255), 1));
            rect2.Stroke = brush;
            CanvasAreaH.Children.Add(rect2);
            // loopStartMM is the millimetre position of each tick, starting at the gauge offset. i
            // counts millimetres from the scale's zero and picks the tick style.
            double loopStartMM = GaugeOffset.X;
            double loopEndMM = PaperSizeX;
            if (SpreadTwoPage) loopEndMM = PaperSizeX * 2; // 見開き状態の場合には倍にする
            // The bound is inclusive, so a 210 mm paper draws 211 ticks, 0 through 210.
            for (int i = 0; i <= loopEndMM; i++, loopStartMM++)
            {
                Line l = new Line();
                // Millimetres become units at 96 per 25.4 mm, minus the scroll start. For example,
                // 10 mm is about 37.8 units, so with start_pos 20 the tick lands at about 17.8.
                l.X1 = l.X2 = (loopStartMM / 25.4 * 96) - start_pos;
                // continue still runs the for iterator, so loopStartMM keeps advancing for ticks
                // that are scrolled off to the left.
                if (l.X1 < 0) continue; // 負の座標にはラインを引かないようにする
                int MyExecDelta = 10;
                // Every 10th millimetre, including 0, gets a long red tick (20). Other 5th
                // millimetres get a dark-blue tick (15), and the rest get a grey tick (10). All
                // ticks end at 39/zoomRatio, so at zoom 1 a long tick spans 19 to 39.
                if (i == 0 || i > 0 && i % 10 == 0)
                {
                    MyExecDelta = 20;
                    l.Stroke = new SolidColorBrush(Colors.Red);
                }
                else if (i > 0 && i % 5 == 0)
                {
                    MyExecDelta = 15;
                    l.Stroke = new SolidColorBrush(Colors.DarkBlue);
                }
                else
                    l.Stroke = new SolidColorBrush(Colors.Gray);
                l.Y1 = (39 - MyExecDelta) / zoomRatio;
                l.Y2 = 39 / zoomRatio;
                l.StrokeThickness = 1 / zoomRatio;
                CanvasAreaH.Children.Add(l);
            }
            // 対向面の場合には全体目盛にしなければならないので上記で書いた以前にスタート位置１のところを調整する
            if (ViewSpreadTwoPage && !SpreadTwoPage)
            {
                // After the first loop, loopStartMM sits one millimetre past its last tick.
                // Stepping back makes the right page's 0 tick fall on the left page's last tick,
                // and PaperSizeX + 1 more ticks are then drawn.
                loopStartMM--; // ここでPaperOuterは無視する
                for (int i = 0; i <= PaperSizeX; i++, loopStartMM++)
                {
                    Line l = new Line();
                    l.X1 = l.X2 = (loopStartMM / 25.4 * 96) - start_pos;
                    if (l.X1 < 0) continue; // 負の座標にはラインを引かないようにする
                    int MyExecDelta = 10;
                    if (i == 0 || i > 0 && i % 10 == 0)
                    {
                        MyExecDelta = 20;
                        l.Stroke = new SolidColorBrush(Colors.Red);
                    }
                    else if (i > 0 && i % 5 == 0)
                    {
                        MyExecDelta = 15;
                        l.Stroke = new SolidColorBrush(Colors.DarkBlue);
                    }
                    else
                        l.Stroke = new SolidColorBrush(Colors.Gray);
                    l.Y1 = (39 - MyExecDelta) / zoomRatio;
                    l.Y2 = 39 / zoomRatio;
                    l.StrokeThickness = 1 / zoomRatio;
                    CanvasAreaH.Children.Add(l);
                }
            }

            // The label spans PaperSizeX, doubled for a spread and reduced by 1 mm for
            // side-by-side pages. It starts at the crop offset plus PaperOuter.
            GaugeLabel label = new GaugeLabel();
            label.EndMMx = PaperSizeX;
            label.EndMMy = PaperSizeY;
            if (SpreadTwoPage) label.EndMMx = PaperSizeX * 2;
            if (ViewSpreadTwoPage && !SpreadTwoPage) label.EndMMx = label.EndMMx - 1;
            label.offset = start_pos;
            label.toolbarBD = this;

            label.StartMMx = CropAreaOffMMx + PaperOuter;
            CanvasAreaH.Children.Add(label);
            GaugeLabelH1 = label;
            if (ViewSpreadTwoPage && !SpreadTwoPage)
            {
                GaugeLabel label2 = new GaugeLabel();
                label2.StartMMx = CropAreaOffMMx + PaperSizeX + PaperOuter;
                label2.EndMMx = PaperSizeX;
                label2.toolbarBD = this;
                label2.offset = start_pos;
                CanvasAreaH.Children.Add(label2);
                GaugeLabelH2 = label;
            }

            // 仕事中のマウス位置を表示する
            Image imageH = new Image();
            imageH.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ArrowDownB16.png", UriKind.RelativeOrAbsolute));
            // Subtracting half of the 16-unit width centres the arrow on GaugeCurPos.X.
            Canvas.SetLeft(imageH, GaugeCurPos.X - 8 / zoomRatio);
            Canvas.SetTop(imageH, 24 / zoomRatio);
            imageH.Opacity = 0.5; // 不透明度を調整する
            imageH.Width = 16 / zoomRatio;
            imageH.Height = 16 / zoomRatio;
            CanvasAreaH.Children.Add(imageH);
            image4HorzGauge4MousePos = imageH;

            // FindResource throws when the key is missing. The as cast gives null only when the
            // resource has another type.
            storyGaugeH = this.FindResource("GaugeBrinkX") as Storyboard;
            storyGaugeV = this.FindResource("GaugeBrinkY") as Storyboard;

            GaugeLabelX.FontSize = 11 / zoomRatio;
            GaugeLabelX.Padding = new Thickness(2 / zoomRatio);
        }
        /// <summary>
        /// Rebuilds the vertical ruler on CanvasAreaV in the same way as the horizontal one, but
        /// over PaperSizeY only, with no spread handling and with long and medium ticks of 17 and
        /// 13. A second arrow image is added when the selected text area, or otherwise the current
        /// one, has Dir set to true.
        /// </summary>
        private void DrawMyVertGauge()
        {
            int MaxV2 = CanvasAreaV.Children.Count;
            for (int i = MaxV2 - 1; i >= 0; i--)
            {
                if (CanvasAreaV.Children[i].GetType() == typeof(TextBlock)
                 && ((FrameworkElement)CanvasAreaV.Children[i]).Name.StartsWith("GaugeLabel")) continue;
                CanvasAreaV.Children.RemoveAt(i);
            }

            double start_pos = ScrollView.VerticalOffset / zoomRatio; // 表示領域の開始位置．ここからの位置としたい
            Rectangle rect = new Rectangle();
            Canvas.SetLeft(rect, 0);
            Canvas.SetTop(rect, 0);
            rect.Width = 40 / zoomRatio;
            rect.Height = 5000;
            LinearGradientBrush brush_Back = new LinearGradientBrush();
            brush_Back.StartPoint = new Point(0, 0.5);
            brush_Back.EndPoint = new Point(1, 0.5);
            brush_Back.GradientStops.Add(new GradientStop(Color.FromRgb(200, 200, 200), 0));
            brush_Back.GradientStops.Add(new GradientStop(Color.FromRgb(240, 240, 240), 0.5));
            brush_Back.GradientStops.Add(new GradientStop(Color.FromRgb(210, 210, 210), 1));
            rect.Fill = brush_Back;
            CanvasAreaV.Children.Add(rect);

            Line rect2 = new Line();
            rect2.Y1 = 0; rect2.Y2 = 5000; rect2.X1 = rect2.X2 = (33) / zoomRatio;
            rect2.StrokeThickness = 15 / zoomRatio;
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0, 0.5);
            brush.EndPoint = new Point(1, 0.5);
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(180, 200, 200), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(230, 255, 255), 1));
            rect2.Stroke = brush;
            CanvasAreaV.Children.Add(rect2);
            double loopStartMM = GaugeOffset.Y;
            // Ticks run from GaugeOffset.Y for PaperSizeY + 1 millimetres. Negative positions are
            // skipped while loopStartMM still advances.
            for (int i = 0; i <= PaperSizeY; i++, loopStartMM++)
            {
                Line l = new Line();
                l.Y1 = l.Y2 = (loopStartMM / 25.4 * 96) - start_pos;
                if (l.Y1 < 0) continue; // 負の座標にはラインを引かないようにする
                int MyExecDelta = 10;
                if (i == 0 || i > 0 && i % 10 == 0)
                {
                    MyExecDelta = 17;
                    l.Stroke = new SolidColorBrush(Colors.Red);
                }
                else if (i > 0 && i % 5 == 0)
                {
                    MyExecDelta = 13;
                    l.Stroke = new SolidColorBrush(Colors.DarkBlue);
                }
                else
                    l.Stroke = new SolidColorBrush(Colors.Gray);
                // Ticks end at x = 39/zoomRatio, so at zoom 1 a long tick spans 22 to 39.
                l.X1 = (39 - MyExecDelta) / zoomRatio;
                l.X2 = 39 / zoomRatio;
                l.StrokeThickness = 1 / zoomRatio;
                CanvasAreaV.Children.Add(l);
            }

            GaugeLabel label = new GaugeLabel();
            label.IsVertical = true;
            label.offset = start_pos;
            label.toolbarBD = this;
            label.StartMMy = CropAreaOffMMy + PaperTop;
            CanvasAreaV.Children.Add(label);
            GaugeLabelV = label;

            // 仕事中のマウス位置を表示する
            Image image = new Image();
            image.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ArrowRightB16.png", UriKind.RelativeOrAbsolute));
            // Subtracting half of the 16-unit height centres the arrow on GaugeCurPos.Y.
            Canvas.SetTop(image, GaugeCurPos.Y - 8 / zoomRatio);
            Canvas.SetLeft(image, 24 / zoomRatio);
            image.Opacity = 0.5; // 不透明度を調整する
            image.Width = 16 / zoomRatio;
            image.Height = 16 / zoomRatio;
            CanvasAreaV.Children.Add(image);

            //メイン領域が縦書きのときは、うしろに矢印を表示する
            TextArea ta = ((selectedTA != null) ? selectedTA : currentTA); //テキスト領域選択中なら、そちらを基準にする。
            // ta is selectedTA when one is selected, otherwise currentTA. The check that at least
            // one of them is not null ensures ta is not null before Dir is read.
            if (((selectedTA != null) || (currentTA != null)) && ta.Dir == true)
            {
                Image image2 = new Image();
                image2.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ArrowRightG16.png", UriKind.RelativeOrAbsolute));
                Canvas.SetTop(image2, GaugeCurPos.Y - 8 / zoomRatio);
                Canvas.SetLeft(image2, 2 / zoomRatio);
                image2.Opacity = 0.5; // 不透明度を調整する
                image2.Width = 16 / zoomRatio;
                image2.Height = 16 / zoomRatio;
                CanvasAreaV.Children.Add(image2);
            }

            image4VertGauge4MousePos = image;

            GaugeLabelY.FontSize = 10 / zoomRatio;
            GaugeLabelY.Padding = new Thickness(2 / zoomRatio);
        }
        #endregion
        #region "ズーミング処理"
        /// <summary>
        /// Toggles DispAttentionArea from the check box. Checked rebuilds the path; unchecked calls
        /// SetOrResetAttentionArea. Because IsChecked is a nullable bool, an indeterminate state
        /// counts as unchecked.
        /// </summary>
        private void AttentionDispCHK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AttentionDispCHK.IsChecked == true)
                {
                    DispAttentionArea = true;
                    ReMakeAttentionAreaPath();
                }
                else
                {
                    DispAttentionArea = false;
                    SetOrResetAttentionArea(); // 注意領域を載せたりするとズレるので見えなくする処理
                }
            }
            catch (Exception err)
            {
                DispExceptionMessage(err, null, "AttentionDispCHK_Click", "");
            }
        }
        /// <summary>
        /// Rebuilds the path on one canvas in single-page or spread view, and on both the left and
        /// right canvases when separate pages are shown side by side.
        /// </summary>
        private void ReMakeAttentionAreaPath()
        {
            // 注意禁止線もいったん消して構築して直す
            if (!ViewSpreadTwoPage || SpreadTwoPage) ReMakeAttentionAreaPath(false);
            else
            {
                ReMakeAttentionAreaPath(false);
                ReMakeAttentionAreaPath(true);
            }
        }
        /// <summary>
        /// Replaces the attention-area path on one page's canvas. The left page uses CanvasArea1
        /// and the right uses CanvasArea2, except with PageThumbOpositeDir in side-by-side view,
        /// where left maps to CanvasArea2 and right to CanvasArea1R. The existing path is removed
        /// first so that repeated calls do not stack paths.
        /// </summary>
        private void ReMakeAttentionAreaPath(bool RightPage)
        {
            Canvas CanvasArea = CanvasArea1;
            if (RightPage) CanvasArea = CanvasArea2; // 左右を素直に見る場合
            if (PageThumbOpositeDir && ViewSpreadTwoPage && !SpreadTwoPage)
            {
                if (RightPage) CanvasArea = CanvasArea1R;
                else CanvasArea = CanvasArea2;
            }

            //　変更前に既存の注意領域パスを削除して再生成
            if (GetObjectFromCanvasByName(ATTENTION_LINE_PREFIX) != null)
            {
                int MyIdx = -1;
                Object target = GetObjectFromCanvasByName(ATTENTION_LINE_PREFIX, false, ref MyIdx, CanvasArea);
                CanvasArea.Children.Remove((UIElement)target);
            }
            System.Windows.Shapes.Path MyPath = null;
            // The page side is passed on only when separate pages are shown side by side.
            if (!ViewSpreadTwoPage || SpreadTwoPage) MyPath = MakeAttentionAreaPath(zoomRatio);
            else MyPath = MakeAttentionAreaPath(zoomRatio, true, RightPage);
            CanvasArea.Children.Add(MyPath);
        }
        /// <summary>
        /// Single-page form: builds the path at the given zoom with both page flags false.
        /// </summary>
        public System.Windows.Shapes.Path MakeAttentionAreaPath(double ZoomRatio)
        {
            return (MakeAttentionAreaPath(ZoomRatio, false, false));
        }
        #endregion
        #endregion
    }
}

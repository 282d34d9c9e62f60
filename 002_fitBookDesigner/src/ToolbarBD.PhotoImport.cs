/*
 * Imports photos into the designer's image list and places a chosen list image into the selected
 * image box, with print-size and colour checks. Both browse handlers fill ImportPhotoFileList and
 * then open a modal WaitAlertWin of type IMPORT_PHOTO, and ImportToPhotoList consumes that list.
 * ImportToPhotoList screens each file by its header bytes before adding a PhotoRegInfo to
 * PhotoFileList and dicPhotoName2Info, which the delete paths keep in step. Placement goes through
 * a WaitAlertWin of type IMAGE_LOAD and ImageSettingExecute, which pairs an undo snapshot before
 * the change with refreshed undo data after it. A ten-second link popup shows hints, and two
 * helpers record the canvases' original element names and strip later additions from the main
 * canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Documents;

using Ionic.Zip;
using C1.WPF;
using Microsoft.Win32;
using MyOpenDialogLibrary;
using WaterTrans.TypeLoader;
using System.Xml.Serialization;

using Style = System.Windows.Style;
using FontFamily = System.Windows.Media.FontFamily;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using File = System.IO.File;
using FileAccess = System.IO.FileAccess;
using FileMode = System.IO.FileMode;
using FileShare = System.IO.FileShare;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxOptions = System.Windows.MessageBoxOptions;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Pen = System.Windows.Media.Pen;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;

namespace fit.BookDesigner {
    public partial class ToolbarBD : System.Windows.Controls.UserControl {

        /// <summary>
        /// Shows the minimum source size that keeps print quality in this box. The box's Width and
        /// Height are converted from 96 dpi screen units to 300 dpi pixels, then rounded up with
        /// Math.Ceiling and printed with no decimals, so a converted width of 1181.2 appears as
        /// 1182.
        /// </summary>
        private void DispErrorFitSizeForImage(ImageRect image)
        {
            string szImageSize = string.Format("「幅{0}px × 高さ{1}px」以上の画像サイズが必要です。",
                Math.Ceiling(image.Convert96dpiTo300dpi(image.Width)).ToString("F0"),
                Math.Ceiling(image.Convert96dpiTo300dpi(image.Height)).ToString("F0"));
            // The message tells the user the image will next be drawn at its largest printable
            // size. ImageSettingExecute delivers on that by switching the box to AsIs drawing at
            // 100 percent right after this call.
            MessageBox2.ShowOK(
                "画像データの「サイズ」が小さすぎます！" + Environment.NewLine
                + "このスペースできれいな画質の印刷を行うには、" + Environment.NewLine
                + szImageSize + Environment.NewLine
                + "上記サイズ以上の画像をご使用ください。" + Environment.NewLine
                + "この警告の後、画像を印刷可能な最大サイズで表示します。" + Environment.NewLine
                + Environment.NewLine,
                "画像サイズ不足","了解(_O)", System.Windows.MessageBoxImage.Exclamation, true, 
                "https://help.example/howto/howto-23/", "help.exampleで解決方法を表示（ブラウザを開く）", 840);
        }

        /// <summary>
        /// Does not place the image itself. It opens a modal WaitAlertWin of type IMAGE_LOAD that
        /// holds a back reference to this toolbar, and ShowDialog blocks until that window closes.
        /// </summary>
        private void ImageSetting_Click(object sender, RoutedEventArgs e)
        {
            WaitAlertWin waitAlert = new WaitAlertWin();
            waitAlert.toolbarBD = this;
            waitAlert.TypeOfProcess = WaitAlertWin.ProcessType.IMAGE_LOAD;
            waitAlert.ShowDialog();
        }
        /// <summary>
        /// Replaces the picture in selectedImage with the list image shown in ImageSettingGrid. It
        /// then resets the monochrome state, forces mono for grayscale JPEGs, and either fits the
        /// image at maximum size or falls back to AsIs at 100 percent. Last, it refreshes the page
        /// thumbnail and records undo data. selectedImage must be an ImageRect; any failed cast
        /// lands in the catch block below.
        /// </summary>
        public void ImageSettingExecute()
        {
            try
            {
                // Any open setting popup is closed and released first so it does not stay on
                // screen over the replaced image.
                if (ImageSettingPopup != null) { ImageSettingPopup.IsOpen = false; ImageSettingPopup = null; }
                // This relies on a fixed layout: the grid's first child is a WrapPanel, and that
                // panel's third child is a Label whose Content is the image's full file path.
                Grid ImageSettingGrid = (Grid)this.ImageSettingGrid;
                WrapPanel wrap = (WrapPanel)ImageSettingGrid.Children[0];
                Border bdr = (Border)wrap.Children[1];
                Label lbl = (Label)wrap.Children[2];
                // The undo entry is taken before ReplaceImageBoxItem changes the box, so undo
                // restores the previous picture. SetCurrentDataToUndoData at the end stores the
                // state after the change.
                AddToUndo(selectedImage, UndoManager.DataTypes.UPDATE, CurrentPageIdx, -1);
                // Max-size fitting is assumed first. It is unchecked further down when
                // IsBadMaxSize reports true.
                ImageMaxSize.IsChecked = true;
                ReplaceImageBoxItem((ImageRect)selectedImage, null, null, (string)lbl.Content,
                                    ImageSettingIndex);

                ImageRect selImage = (ImageRect)selectedImage;
                // IsInImageSetting brackets the programmatic selection change and drops back to
                // false right away, so only this one assignment is flagged.
                IsInImageSetting = true;
                Monochrome.SelectedIndex = 0;
                IsInImageSetting = false;

                // Every newly placed image starts as colour with no mono setting. Only the
                // grayscale JPEG branch below switches it to mono.
                selImage.SourceIsMono = false;
                selImage.Monochrome = 0;
                Monochrome.IsEnabled = true;
                if (selImage.Source != null)
                {
                    // The probe runs only when the source is a BitmapImage and the upper-cased
                    // file name contains ".JPG". A name ending in ".jpeg" becomes ".JPEG", which
                    // does not contain ".JPG", so such files skip this branch.
                    if (selImage.Source.GetType() == typeof(BitmapImage) && selImage.FileName.ToUpper().Contains(".JPG"))
                    {
                        // Re-encoding the source into a memory stream builds a frame whose pixel
                        // format can be read. A Gray8 frame means the picture has a single grey
                        // channel.
                        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create((BitmapImage)selImage.Source));
                        System.IO.MemoryStream stream = new System.IO.MemoryStream();
                        encoder.Save(stream);
                        if (encoder.Frames[0].Format == PixelFormats.Gray8)
                        {
                            // gray8で入ってるならもれなくモノクロ画像ということなのでそのときだけ対応が必要
                            MessageBox2.ShowOK(
                            "モノクロ画像が選択されました。単色化設定は、常に「モノクロ」になります。他の設定は選択できません。", 
                                "画像配置", "了解(_O)", MessageBoxImage.Warning);
                            // For a grey source, mono is forced: SourceIsMono is set, index 1 is
                            // selected, and the combo is disabled so no other setting can be
                            // picked.
                            selImage.SourceIsMono = true;
                            IsInImageSetting = true;
                            Monochrome.SelectedIndex = 1;
                            IsInImageSetting = false;
                            Monochrome.IsEnabled = false;
                        }
                    }
                }
                // When IsBadMaxSize returns true, max-size fitting is dropped. The user is warned,
                // the box draws the image AsIs, and the size slider is set to 100.
                if (((ImageRect)selectedImage).IsBadMaxSize())
                {
                    ImageMaxSize.IsChecked = false;
                    DispErrorFitSizeForImage(selImage);
                    ImageRect selectedImageRect = ((ImageRect)selectedImage);
                    selectedImageRect.DrawMode = ImageRect.DrawModes.AsIs;
                    ImageSizeRate.Value = 100;
                    selectedImage.InvalidateVisual();
                    // Calling the slider's change handler with null arguments applies the new rate
                    // of 100 exactly as if the user had moved the slider.
                    ImageSizeRate_ValueChanged(null, null);
                }
                else
                {
                    ((ImageRect)selectedImage).JustifyMode = 4;
                    // The JustifyMode value and the fifth location button are set together so the
                    // toolbar state matches the image's new alignment.
                    ImageLocationBtn5.IsChecked = true;
                    selectedImage.InvalidateVisual();
                }

                // In template edit mode the thumbnail rebuild and the size-rate controls are
                // skipped.
                if (!TemplateEditMode) {
                    WaitDrawFinishAndRemakePageThumb();
                    ImageSizeRateLabel.Visibility = ImageSizeRate.Visibility = Visibility.Visible;
                    if (ImageMaxSize.IsChecked == true) {
                        // A RealPixelWidth of 0 is taken as unknown, and the source bitmap's
                        // PixelWidth is used instead. In that case Source must be a BitmapSource,
                        // or the cast throws.
                        int nWidth = selImage.RealPixelWidth == 0 ? ((BitmapSource)selImage.Source).PixelWidth : selImage.RealPixelWidth;
                        IgnoreChangeImageSizeRate = true;
                        // The slider shows the drawn width as a percentage of the image's natural
                        // width at 300 dpi, expressed in screen units. For example, if
                        // ImageResizeX is 240 and the converted natural width is 480, the slider
                        // reads 50. IgnoreChangeImageSizeRate brackets the assignment.
                        ImageSizeRate.Value = selImage.ImageResizeX / selImage.Convert300dpiTo96dpi(nWidth) * 100;
                        IgnoreChangeImageSizeRate = false;
                    }
                }
                if (selectedImage != null) {
                    // The Uid is restamped with the current time in ITEM_UID_DATE_FORMAT before
                    // the undo data is refreshed.
                    selectedImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    SetCurrentDataToUndoData(selectedImage);
                }
            } catch (Exception ex) {
                // A file-in-use error is recognised only by the message prefix meaning "used by
                // another process", so it matches only when the exception text is in Japanese. Any
                // other message goes to the general handler.
                if (ex.Message.StartsWith("別のプロセスで使用")) {
                    MessageBox2.ShowOK(
                        "ほかの人、または他のプログラムがこの画像ファイルを使用しているため、操作を完了できませんでした。" + Environment.NewLine
                        + "該当プログラムを終了してから、再度操作を行ってください。" + Environment.NewLine + Environment.NewLine,
                            "他のプロセスが使用中", "確認(_O)", MessageBoxImage.Warning, true,
                        "https://help.example/howto/howto-201/", "help.exampleで解決方法を表示（ブラウザが開く）", 840);
                    return;
                }
                DispExceptionMessage(ex, null, "ImageSetting_Click");
            }
        }

        /// <summary>
        /// On hover over a list thumbnail, this checks that the file behind the item still exists.
        /// If the file is missing, it adds a broken-link badge and offers deletion. If the file is
        /// present, it removes a stale badge and sets a pixel-size tooltip.
        /// </summary>
        private void ImageInListBox_MouseEnter(object sender, MouseEventArgs e) {
            try {
                // The hovered Image sits in a Border inside the item's WrapPanel. That panel's
                // child 0 is a StackPanel holding badges, and child 2 is the Label with the path.
                Image image = (Image)sender;
                Border boder = (Border)image.Parent;
                WrapPanel wrapPanel = (WrapPanel)boder.Parent;
                Label lbl = (Label)wrapPanel.Children[2];
                // When the tooltip already contains size text and the file still exists, nothing
                // needs refreshing and the handler returns.
                if (image.ToolTip is string && ((string)image.ToolTip).Contains(", 幅=") && File.Exists((string)lbl.Content)) return;
                StackPanel stackPanel = (StackPanel)wrapPanel.Children[0];
                if (!File.Exists((string)lbl.Content)) {
                    // The badge is added only while the stack has a single child, so repeated
                    // hovers never stack badges. It is recognised later by its resource file name.
                    if (stackPanel.Children.Count == 1) {
                        Image image1 = new Image();
                        image1.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/OutOfLink24x24.png", UriKind.RelativeOrAbsolute));
                        image1.Width = image1.Height = 24;
                        image1.Margin = new System.Windows.Thickness(0, 5, 0, 0);
                        stackPanel.Children.Add(image1);
                    }
                    // Images already placed in a box, meaning keys in ImageFileNames, keep their
                    // badge but skip the deletion prompt.
                    if (ImageFileNames.ContainsKey((string)lbl.Content)) return;
                    string message = string.Format("「リンク切れ」です。画像（{0})がみつかりません。リストから削除しますか？（注）配置済み画像は、自動削除されました"
                        + Environment.NewLine + Environment.NewLine, (string)lbl.Content);

                    MessageBoxResult rs =
                        MessageBox2.ShowYesNoCancel(
                        message, "画像選択警告",
                        "リンク切れ画像を全削除(_Y)", "削除する(_N)", "削除しない(_C)",
                        MessageBoxImage.Question, true, "https://help.example/howto/howto-221/", "help.exampleで解決方法を表示（ブラウザが開く）"
                        );
                    // Yes removes every missing file from the data lists and then calls
                    // SortPhotoList. No removes only this entry, from both the data and the
                    // ListBox. Cancel keeps everything.
                    if (rs == MessageBoxResult.Yes) {
                        // リスト中のリンク切れ画像（ない画像ファイル）を全て削除する
                        for (int i = PhotoFileList.Count - 1; i >= 0; i--) {
                            if (File.Exists(PhotoFileList[i].FileName)) continue;
                            DeletePhotoFromList(PhotoFileList[i].FileName);
                        }
                        SortPhotoList();
                    } else if (rs == MessageBoxResult.No) {
                        DeletePhotoFromList((string)lbl.Content);
                        ImageListBox.Items.Remove(wrapPanel.Parent);
                    }
                } else {
                    // The file is reachable again, so a badge at index 1 is removed, but only when
                    // its bitmap's local path names the broken-link image. The cast assumes the
                    // badge's source is a BitmapImage.
                    if (stackPanel.Children.Count == 2) {
                        Image ph = (Image)stackPanel.Children[1];
                        Uri localUri = ((BitmapImage)ph.Source).UriSource;
                        if (localUri.LocalPath.Contains("OutOfLink24x24.png")) {
                            stackPanel.Children.RemoveAt(1);
                        }
                    }
                    // The size comes from the PhotoRegInfo registered at import. When no entry
                    // exists, the tooltip is left unchanged.
                    if (dicPhotoName2Info.ContainsKey((string)lbl.Content)) {
                        PhotoRegInfo info = dicPhotoName2Info[(string)lbl.Content];
                        ToolTipService.SetToolTip(image, String.Format("幅={0}px, 高={1}px", info.PixelWidth, info.PixelHeight));
                    }
                }
            } catch (Exception ex) {
                DispExceptionMessage(ex, null, "ImageInListBox_MouseEnter");
            }
        }

        /// <summary>
        /// Walks JPEG marker segments from just after the two-byte start marker. It returns true
        /// only when a progressive frame marker (0xC2) appears before a baseline frame, start of
        /// scan or end of image; in that case it closes the stream and warns first. Otherwise it
        /// returns false and leaves the stream open for the caller's using block.
        /// </summary>
        private bool CheckAvailableJpegFileFormat(System.IO.FileStream fs, string FileName) {
            fs.Seek(2, System.IO.SeekOrigin.Begin);

            // The loop stops when a read comes up short at the end of the stream, or when one of
            // the break markers turns up.
            while (true) {
                byte[] buffMarker = new byte[2];
                byte[] buffSize = new byte[2];
                // Each segment header is a two-byte marker followed by a two-byte length, and a
                // short read ends the loop.
                if (fs.Read(buffMarker, 0, 2) < 2) break;
                if (fs.Read(buffSize, 0, 2) < 2) break;
                if (buffMarker[0] == 0xFF && buffMarker[1] == 0xC2) {
                    //プログレッシブJpeg
                    fs.Close();
                    MessageBox2.ShowOK(
                        String.Format("({0})はプログレッシブJpegなので取り込みできません" + Environment.NewLine + Environment.NewLine, FileName),
                        "画像取り込み", "確認(_O)", MessageBoxImage.Warning, true,
                        "https://help.example/howto/howto-227/", "help.exampleで解決方法を表示（ブラウザを開く）", 800);
                    return true;
                } else if (buffMarker[0] == 0xFF && buffMarker[1] == 0xD9) {
                    //EOI
                    break;
                } else if (buffMarker[0] == 0xFF && buffMarker[1] == 0xC0) {
                    //SOF (ベースライン)
                    break;
                } else if (buffMarker[0] == 0xFF && buffMarker[1] == 0xDA) {
                    //SOS
                    break;
                }

                // The length is big-endian and counts its own two bytes, so the code skips size
                // minus 2 to reach the next marker. For example, bytes 0x00 0x10 give 16, and 14
                // bytes are skipped. Seeking past the end makes the next Read return 0, which ends
                // the loop.
                int size = buffSize[0] * 256 + buffSize[1];
                fs.Seek(size - 2, System.IO.SeekOrigin.Current);
            }
            return false;
        }
        /// <summary>
        /// Browse handler built on MyOpenDialog, which can return either selected files or a whole
        /// folder. Either way, ImportPhotoFileList is filled and a modal WaitAlertWin of type
        /// IMPORT_PHOTO is opened.
        /// </summary>
        private void ReferPhotoLoad1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SendMessageToServer("MSG: 「画像取り込み」の参照ボタン押下\n");
                // On a 32-bit OS with 50 or more listed photos, import is refused before any
                // dialog opens. ImportToPhotoList checks the same cap again for every file.
                if (Is32BitOs && 50 <= PhotoFileList.Count)
                {
                    DispImageCountOverFor32BitOS();
                    SendMessageToServer("MSG: 「画像取り込み」の参照ボタン押下 ---> 最大個数(50)をオーバーにより中断\n");
                    return;
                }

                MyOpenDialog openFileDialog = new MyOpenDialog();
                openFileDialog.Caption = "画像ファイルの取り込み";
                // The order of the filter entries matters: SelectedFileType is the 1-based index
                // of the chosen entry and selects the matching row of filterPatterns below.
                openFileDialog.Filter =
                    "イメージファイル|*.png;*.ping;*.jpg;*.jpeg|" +
                    "PNGファイル (.png)|*.png|JPGファイル (.jpg)|*.jpg|JPEGファイル (.jpeg)|*.jpeg";
                // 複数選択
                openFileDialog.Multiselect = true;

                MyOpenDialog.MyDialogResult showResult =
                    openFileDialog.showMyOpenDialog(GetMyParentWindow());
                if (showResult == MyOpenDialog.MyDialogResult.Cancel)
                {
                    // キャンセルの場合
                    return;
                }
                ImportPhotoFileList.Clear();
                // In folder mode only the top folder is scanned. Each pattern of the chosen row
                // runs in turn, so files are queued grouped by pattern.
                if (showResult == MyOpenDialog.MyDialogResult.Directory)
                {
                    // フォルダ選択の場合
                    string[][] filterPatterns = new string[][] {
                        new string[] { "*.png" , "*.ping" , "*.jpg", "*.jpeg" },
                        new string[] { "*.png" },
                        new string[] { "*.jpg" },
                        new string[] { "*.jpeg" },
                    };
                    List<string> allTypeFiles = new List<string>();

                    // The index is SelectedFileType minus 1. For example, type 3 (JPG) picks row
                    // 2, which is { "*.jpg" }.
                    foreach (var spattern in filterPatterns[openFileDialog.SelectedFileType - 1])
                    {
                        string[] img_arry = System.IO.Directory.GetFiles(openFileDialog.SelectedPathName, spattern);
                        foreach (var sfname in img_arry)
                        {
                            allTypeFiles.Add(sfname);
                        }
                    }
                    var sA = allTypeFiles.ToArray();
                    foreach (var sfname in sA)
                    {
                        ImportPhotoFileList.Add(sfname);
                    }
                }
                else if (showResult == MyOpenDialog.MyDialogResult.File)
                {
                    // ファイル選択の場合

                    for (int i = 0; i < openFileDialog.FileNames.Length; i++)
                    {
                        ImportPhotoFileList.Add(openFileDialog.FileNames[i]);
                    }
                }

                // The wait cursor and progress bar are used only when more than one file is
                // queued. The previous override cursor is saved here so ImportToPhotoList can
                // restore it at the end.
                if (1 < ImportPhotoFileList.Count)
                {
                    orgCursor4WaitImageList = Mouse.OverrideCursor;
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    ImageProgressBar.Visibility = System.Windows.Visibility.Visible;
                    ImageProgressBar.Maximum = ImportPhotoFileList.Count;
                    useProgress4ImportPhoto = true;
                }
                WaitAlertWin waitAlert = new WaitAlertWin();
                waitAlert.toolbarBD = this;
                waitAlert.TypeOfProcess = WaitAlertWin.ProcessType.IMPORT_PHOTO;
                waitAlert.ShowDialog();            
            } catch (Exception ex) {
                DispExceptionMessage(ex, null, "ReferPhotoLoad1_Click");
                // On failure, the parent window's cursor is put back to the arrow.
                GetMyParentWindow().Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Same import flow through the standard OpenFileDialog, which returns files only. This
        /// variant shows the progress bar only when more than two files are chosen.
        /// </summary>
        private void ReferPhoto_Click(object sender, RoutedEventArgs e) {
            try {
                SendMessageToServer("MSG: 「画像取り込み」の参照ボタン押下\n");
                if (Is32BitOs && 50 <= PhotoFileList.Count) {
                    DispImageCountOverFor32BitOS();
                    SendMessageToServer("MSG: 「画像取り込み」の参照ボタン押下 ---> 最大個数(50)をオーバーにより中断\n");
                    return;
                }

                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "イメージファイル|*.png;*.ping;*.jpg;*.jpeg|" +
                    "PNGファイル (.png)|*.png|JPGファイル (.jpg)|*.jpg|JPEGファイル (.jpeg)|*.jpeg";
                openFileDialog.Multiselect = true; //複数選択
                openFileDialog.Title = "画像ファイルの取り込み";
                bool? result = openFileDialog.ShowDialog();
                // ShowDialog returns null or false on cancel, so only an explicit true continues.
                if (result != true) {
                    return;
                }
                // The window's Wait cursor is reset to Arrow by ImportToPhotoList after its loop.
                GetMyParentWindow().Cursor = System.Windows.Input.Cursors.Wait;
                if (2 < openFileDialog.FileNames.Length) {
                    orgCursor4WaitImageList = Mouse.OverrideCursor;
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    ImageProgressBar.Visibility = System.Windows.Visibility.Visible;
                    ImageProgressBar.Maximum = openFileDialog.FileNames.Length;
                    useProgress4ImportPhoto = true;
                }

                ImportPhotoFileList.Clear();
                for (int i = 0; i < openFileDialog.FileNames.Length; i++){
                    ImportPhotoFileList.Add(openFileDialog.FileNames[i]);
                }
                WaitAlertWin waitAlert = new WaitAlertWin();
                waitAlert.toolbarBD = this;
                waitAlert.TypeOfProcess = WaitAlertWin.ProcessType.IMPORT_PHOTO;
                waitAlert.ShowDialog();

            } catch (Exception ex) {
                DispExceptionMessage(ex, null, "ReferPhoto_Click");
                GetMyParentWindow().Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// States the 50-image cap for 32-bit systems and explains that removing list entries does
        /// not affect images already placed on pages.
        /// </summary>
        private void DispImageCountOverFor32BitOS() {
            string message = "32bit-OSパソコンで、画像リストに表示できるのは50点までです。" + Environment.NewLine
                + "新規画像を取り込む場合は、不要画像またはページ配置済み画像を本画像リストから削除して、画像を取り込んでください。" + Environment.NewLine
                + "本画像リストから画像を一部削除、または全削除しても、ページ配置済みの画像の印刷・注文等に影響はありません。";
            MessageBox2.ShowOK(message, "画像追加制限(32BitOS)", "確認(_O)", MessageBoxImage.Information, 800);
        }
        //--------------------------
        // 写真読み込み共通処理
        //--------------------------
        public void ImportToPhotoList() {
            // Processes ImportPhotoFileList in order and adds only files that exist, are not
            // already listed, and pass the header checks. Each accepted file becomes a
            // PhotoRegInfo in the list box, PhotoFileList and dicPhotoName2Info. When the loop
            // finishes, the code tidies up the cursor and progress bar, reports duplicates, sorts
            // the list and shows a hint popup.
            SendMessageToServer(string.Format("MSG: 「画像取り込み」処理を開始...個数=[{0}]\n", ImportPhotoFileList.Count));
            // The image tab is selected so the list being filled is visible.
            TabImage.IsSelected = true;

            // Only the last duplicate path is kept for the summary, while the counter totals every
            // duplicate in the batch.
            String IgnoreDuplicateStr = "";
            int nIgnoreDuplicateStrCount = 0;

            for (int i = 0; i < ImportPhotoFileList.Count; i++) {
                // The cap is checked before each file, so a batch stops as soon as the list
                // reaches 50 and the remaining files are not processed.
                if (Is32BitOs && 50 <= PhotoFileList.Count)
                {
                    DispImageCountOverFor32BitOS();
                    break;
                }
                bool IsDuplicate = false;

                for (int j = 0; j < PhotoFileList.Count; j++)
                {
                    // Duplicates are detected by exact, case-sensitive string equality, so the
                    // same file reached by a differently cased path counts as new.
                    if (PhotoFileList[j].FileName == ImportPhotoFileList[i])
                    {
                        IgnoreDuplicateStr = ImportPhotoFileList[i];
                        nIgnoreDuplicateStrCount++;
                        IsDuplicate = true;
                        break;
                    }
                }
                if (IsDuplicate)
                {
                }
                else
                {
                    // Paths that no longer exist are skipped without any message.
                    if (File.Exists(ImportPhotoFileList[i]))
                    {
                        // 画像が壊れている場合があるので、取り込み時に確認する
                        using (System.IO.FileStream imgStream = new System.IO.FileStream(ImportPhotoFileList[i], System.IO.FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            byte[] buff = new byte[3];
                            // Only the first three bytes are read. For a file shorter than that,
                            // the unread bytes stay zero, match no signature, and the file is
                            // passed on to AddPhotoToImageListBox.
                            imgStream.Read(buff, 0, 3);
                            // The bytes 0xFF 0xD8 are the JPEG start marker.
                            // CheckAvailableJpegFileFormat seeks to offset 2 on its own, so the
                            // stream position after this read does not matter.
                            if (buff[0] == 0xFF && buff[1] == 0xD8)
                            {
                                // JPEGと推定できる
                                if (CheckAvailableJpegFileFormat(imgStream, ImportPhotoFileList[i])) {
                                    //プログレッシブJpeg
                                    continue;
                                }
                            }
                            else
                            {
                                bool unsupportedFormat = false;
                                // The signatures checked are "BM" for BMP, "MM" or "II" for TIFF,
                                // "GIF" for GIF, and 0x89 "PN" for PNG. Headers that match none of
                                // them are not rejected here.
                                if (buff[0] == 0x42 && buff[1] == 0x4D) {
                                    //BMP
                                    unsupportedFormat = true;
                                }
                                else if ((buff[0] == 0x4D && buff[1] == 0x4D) || (buff[0] == 0x49 && buff[1] == 0x49)) {
                                    //TIFF
                                    unsupportedFormat = true;
                                }
                                else if (buff[0] == 0x47 && buff[1] == 0x49 && buff[2] == 0x46) {
                                    //GIF
                                    unsupportedFormat = true;
                                } else if (buff[0] == 0x89 && buff[1] == 0x50 && buff[2] == 0x4E) {
                                    //PNG
                                    imgStream.Seek(0x18, System.IO.SeekOrigin.Begin);
                                    // In a PNG, the 8-byte signature plus the IHDR length, type,
                                    // width and height fields total 24 bytes (0x18). The next
                                    // bytes are the bit depth, read here only to move past it, and
                                    // then the colour type.
                                    int nColorBit = imgStream.ReadByte();
                                    int nColorType = imgStream.ReadByte();
                                    // Only colour types 2 (RGB) and 6 (RGB with alpha) are
                                    // accepted. Grayscale, grayscale with alpha, and palette PNGs
                                    // are refused with a message.
                                    if (nColorType != 2 && nColorType != 6)
                                    {
                                        string messagePNG =
                                            String.Format("({0})は、印刷に適さないpng形式のため取り込めません。", ImportPhotoFileList[i])
                                            + System.Environment.NewLine + "jpegに変換してから再度画像を取り込んでください。";
                                        MessageBox2.ShowOK(
                                            messagePNG,
                                            "画像取り込み", "確認(_O)", MessageBoxImage.Warning);
                                        continue;
                                    }
                                }
                                if (unsupportedFormat)
                                {
                                    string messageFormat =
                                        String.Format("({0})はJPGやPNG以外の形式でサポートされていないイメージ形式です。", ImportPhotoFileList[i]);
                                    MessageBox2.ShowOK(
                                        messageFormat,
                                        "画像取り込み", "確認(_O)", MessageBoxImage.Warning);
                                    continue;
                                }
                            }
                        }

                        // The entry is built after the using block has closed the file.
                        // RegDatetime holds the zero-padded date with hyphens, a comma, and then
                        // the time with hyphens.
                        PhotoRegInfo data = new PhotoRegInfo();
                        data.FileName = ImportPhotoFileList[i];

                        DateTime dt = DateTime.Now;
                        data.RegDatetime = string.Format("{0:0000}-{1:00}-{2:00},{3:00}-{4:00}-{5:00}",
                                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                        // data is passed by ref so AddPhotoToImageListBox can change it. It is
                        // registered only when that call returns true, and the dictionary add is
                        // guarded against a key that already exists.
                        bool addedItem = AddPhotoToImageListBox(ImportPhotoFileList[i], ref data);
                        if (addedItem) PhotoFileList.Add(data);
                        if (addedItem && !dicPhotoName2Info.ContainsKey(data.FileName)) dicPhotoName2Info.Add(data.FileName, data);

                        if (useProgress4ImportPhoto)
                        {
                            // The bar uses the batch index, and DoEvents lets the window repaint
                            // during a long import.
                            ImageProgressBar.Value = i + 1;
                            DoEvents();
                        }
                        
                    }
                }
            }
            // Item sizes are recalculated once after the whole batch rather than once per file.
            ReCalcPhotoListBoxItemSize();

            GetMyParentWindow().Cursor = System.Windows.Input.Cursors.Arrow;

            // One summary is shown per batch, naming the last duplicate and the total number
            // skipped.
            if (IgnoreDuplicateStr != "")
            {
                MessageBox2.ShowOK(
                string.Format("({0})を含む[{1}]個のファイルがリストに登録済ですので、それらのファイルの取り込みは行いませんでした。", IgnoreDuplicateStr, nIgnoreDuplicateStrCount),
                "画像取り込み", "確認(_O)", MessageBoxImage.Warning);
            }
            // The bar is hidden and the saved override cursor restored only when a browse handler
            // switched progress on.
            if (useProgress4ImportPhoto)
            {
                ImageProgressBar.Visibility = Visibility.Collapsed;
                Mouse.OverrideCursor = orgCursor4WaitImageList;
            }
            SortPhotoList();
            SendMessageToServer("MSG: ...「画像取り込み」処理を終了\n");
            // Passing 1 anchors the hint popup to ReferPhotoLoad3, and the popup closes itself
            // after ten seconds.
            this.displayToolTipWithLink(
                null,
                "パソコン動作を軽快にするため、\nページ内画像の「表示画質」は下げていますが、\n印刷製本時の画質には影響ありません。\n詳細は、下記記事へ（ブラウザが開きます）。"
                , "https://help.example/howto/howto-235/", "ページ内の画像表示画質", 1);
        }
        /// <summary>
        /// Shows one hint popup at a time: any previous popup and its close timer are removed
        /// before a new one is built. The popup is a bordered stack with an optional bold title,
        /// wrapped text and a hyperlink. num chooses the anchor, checked in order: 1, then
        /// WindowPane.ToolbarPane, then 3. Any other value leaves PlacementTarget unset.
        /// </summary>
        public void displayToolTipWithLink(string title, string tiptext, string url, string content, int num) {
            try {
                if (ImageLoadingWarning != null) { ImageLoadingWarning.IsOpen = false; ImageLoadingWarning = null; }
                if (dispatcherTimerTLT4 != null) { dispatcherTimerTLT4.Stop(); dispatcherTimerTLT4 = null; }
                Popup pop;
                ImageLoadingWarning = pop = new Popup();
                StackPanel sp2 = new StackPanel() {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(10)
                };
                Border brdr2 = new Border() {
                    Background = Brushes.White,
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(1)
                };
                // num 3 uses a tinted background in place of white.
                if (num == 3) brdr2.Background = new SolidColorBrush(Color.FromRgb(221, 237, 192));
                brdr2.Child = sp2;
                if (title != null) {
                    TextBlock tbl = new TextBlock() {
                        TextWrapping = TextWrapping.Wrap,
                        Text = title,
                        FontWeight = FontWeights.Bold
                    };
                    sp2.Children.Add(tbl);
                }
                if (tiptext != null) {
                    TextBlock tbl2 = new TextBlock() {
                        TextWrapping = TextWrapping.Wrap,
                        Text = tiptext
                    };
                    sp2.Children.Add(tbl2);
                }
                if (url != null) {
                    // new Uri throws on a relative or malformed string. The catch below reports
                    // the error, and no popup opens.
                    C1HyperlinkButton link = new C1HyperlinkButton() {
                        NavigateUri = new Uri(url), IsEnabled = true, Content = content, IsHitTestVisible = true
                    };
                    sp2.Children.Add(link);
                }
                pop.Child = brdr2;
                pop.Placement = PlacementMode.Relative;
                if (num == 1) {
                    pop.PlacementTarget = ReferPhotoLoad3;
                    pop.HorizontalOffset = 100;
                    pop.VerticalOffset = 25;
                } else if (num == WindowPane.ToolbarPane) {
                    pop.PlacementTarget = BookEditBtn;
                    pop.HorizontalOffset = 0;
                    pop.VerticalOffset = -40;
                } else if (num == 3) {
                    pop.PlacementTarget = Menu_File1;
                    pop.HorizontalOffset = 5;
                    pop.VerticalOffset = 35;
                }
                pop.IsOpen = true;
                // The popup and timer are kept in fields so the next call or the tick handler can
                // close them. The tick fires after 10 seconds.
                dispatcherTimerTLT4 = new DispatcherTimer(DispatcherPriority.Normal);
                dispatcherTimerTLT4.Interval = new TimeSpan(0, 0, 10); //10 秒
                dispatcherTimerTLT4.Tick += new EventHandler(ToolTipOffTimer_Tick4);
                dispatcherTimerTLT4.Start();
            } catch (Exception ex) {
                DispExceptionMessage(ex, null, "displayToolTipWithLink");
            }
        }
        /// <summary>
        /// The timer is stopped on its first tick, so it fires only once, and then the popup is
        /// closed and both fields are cleared.
        /// </summary>
        void ToolTipOffTimer_Tick4(object sender, EventArgs e) {
            if (dispatcherTimerTLT4 != null) {
                dispatcherTimerTLT4.Stop();
                dispatcherTimerTLT4 = null;
                if (ImageLoadingWarning != null) { ImageLoadingWarning.IsOpen = false; ImageLoadingWarning = null; }
            }
        }
        //---------------------------------
        // 画像リストパレットからの削除
        //---------------------------------
        public void DeletePhotoProcess(ListBox listBox)
        {
            // Deletes the ListBox's selected photos after one confirmation, which names the first
            // item and the total count. A second warning appears when any selected photo is placed
            // in an image box. Each photo is then removed from the data lists and from the
            // ListBox.
            try
            {
                if (listBox.SelectedItems.Count == 0) return;
                // Selected items are copied into a separate list first because removing entries
                // from Items changes SelectedItems while the code loops.
                List<Grid> selectedItems = new List<Grid>();
                // An item is either a Grid or a StackPanel whose first child is that Grid, and
                // both forms are reduced to the Grid.
                for (int i = 0; i < listBox.SelectedItems.Count; i++)
                    if (listBox.SelectedItems[i].GetType() == typeof(Grid))
                        selectedItems.Add((Grid)listBox.SelectedItems[i]);
                    else
                        selectedItems.Add((Grid)((StackPanel)listBox.SelectedItems[i]).Children[0]);

                int count = 0;
                for (int i = 0; i < selectedItems.Count; i++)
                {
                    Grid gridPhotoBoxItem = selectedItems[i];
                    WrapPanel wrapPanel = (WrapPanel)gridPhotoBoxItem.Children[0];
                    Label lbl = (Label)wrapPanel.Children[2];
                    // The confirmation is asked only on the first pass, and declining it returns
                    // before anything is deleted.
                    if (i == 0)
                    {
                        string message;
                        if (listBox.SelectedItems.Count == 1)
                            message = string.Format("{0}をリストから削除しますが良いですか？", (string)lbl.Content);
                        else
                            message = string.Format("{0}を含む{1}個の画像をリストから削除しますが良いですか？",
                                           (string)lbl.Content,
                                           listBox.SelectedItems.Count
                                           );
                        MessageBoxResult rs = MessageBox2.ShowYesNo(
                                        message, "画像をリストから削除",
                                        "削除する(_Y)", "削除しない(_N)", MessageBoxImage.Question);
                        if (rs != MessageBoxResult.Yes) return;
                    }
                    // Counts selected photos whose paths are keys in ImageFileNames; any nonzero
                    // count triggers the placed-image warning.
                    if (ImageFileNames.ContainsKey((string)lbl.Content)) count++;
                }
                if (0 < count)
                {
                    string message2 = 
                        "選択画像はイメージボックス配置済み画像です。" +
                        "この「画像リスト」から削除をしても、作業画面ページ内の配置済み画像は削除されず、" + 
                        "画像編集・印刷・注文に影響はありません。" +
                        "ただし、" +
                        "選択画像を「画像リスト」から削除すると、他のイメージボックスに配置する操作はできません。" +
                        "削除をしますか？";
                    MessageBoxResult rs = MessageBox2.ShowYesNo(
                                    message2, "画像削除確認",
                                    "削除する(_Y)", "削除しない(_N)", MessageBoxImage.Question);
                    if (rs != MessageBoxResult.Yes) return;
                }

                for (int i = 0; i < selectedItems.Count; i++)
                {
                    Grid gridPhotoBoxItem = selectedItems[i];
                    WrapPanel wrapPanel = (WrapPanel)gridPhotoBoxItem.Children[0];
                    Label lbl = (Label)wrapPanel.Children[2];
                    DeletePhotoFromList((string)lbl.Content);
                    // The element removed is the one actually held in Items: the wrapping
                    // StackPanel when there is one, otherwise the Grid.
                    listBox.Items.Remove(gridPhotoBoxItem.Parent is StackPanel ? gridPhotoBoxItem.Parent : gridPhotoBoxItem);
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "DeletePhotoProcess");
            }
        }
        /// <summary>
        /// Opens DeleteImageWin with a back reference to this toolbar. initImage runs before
        /// ShowDialog so the window is populated when it appears.
        /// </summary>
        private void DeletePhoto_Click(object sender, RoutedEventArgs e)
        {
            DeleteImageWin deleteImageWin = new DeleteImageWin();
            deleteImageWin.toolbarBD = this;
            deleteImageWin.initImage();
            deleteImageWin.ShowDialog();
        }
        /// <summary>
        /// Removes the first PhotoFileList entry with this exact path, together with its dictionary
        /// entry. It does not touch the ListBox; callers remove that item themselves.
        /// </summary>
        private void DeletePhotoFromList(string FileName)
        {
            for (int i = 0; i < PhotoFileList.Count; i++)
                if (PhotoFileList[i].FileName == FileName) {
                    PhotoFileList.RemoveAt(i);
                    if (dicPhotoName2Info.ContainsKey(FileName)) dicPhotoName2Info.Remove(FileName);
                    break;
                }
        }
        /// <summary>
        /// Records the Name of every FrameworkElement child of the three canvases in their
        /// OriginalItemList dictionaries, which serve as sets with empty values. The ContainsKey
        /// guard keeps repeat calls and shared names from throwing on Dictionary.Add.
        /// </summary>
        public void RegisterOrgItemList() {
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                if (CanvasAreaX.Children[i] is FrameworkElement)
                    if (!OriginalItemList.ContainsKey(((FrameworkElement)CanvasAreaX.Children[i]).Name))
                        OriginalItemList.Add(((FrameworkElement)CanvasAreaX.Children[i]).Name, "");
            for (int i = 0; i < CanvasArea2.Children.Count; i++)
                if (CanvasArea2.Children[i] is FrameworkElement)
                    if (!OriginalItemList2.ContainsKey(((FrameworkElement)CanvasArea2.Children[i]).Name))
                        OriginalItemList2.Add(((FrameworkElement)CanvasArea2.Children[i]).Name, "");
            for (int i = 0; i < CanvasArea1R.Children.Count; i++)
                if (CanvasArea1R.Children[i] is FrameworkElement)
                    if (!OriginalItemList1R.ContainsKey(((FrameworkElement)CanvasArea1R.Children[i]).Name))
                        OriginalItemList1R.Add(((FrameworkElement)CanvasArea1R.Children[i]).Name, "");
        }
        /// <summary>
        /// Resets CanvasAreaX to its original content plus the named template. The assignment
        /// inside the call sets PageColor and the background brush together. Elements in
        /// OriginalItemList stay, elements missing from TemplateItemList are removed, and template
        /// ImageRects are restored from TemplateImageList. Template items that are not ImageRect,
        /// or that have no stored copy, are left as they are.
        /// </summary>
        public void ClearCanvasAreaWithoutTemplate(string TemplateName) {
            CanvasAreaX.Background = new SolidColorBrush(CmykStringToColor(this.PageColor = "0,0,0,0"));
            // The loop runs backwards so RemoveAt and Insert at index i never shift children that
            // have not been visited yet.
            for (int i = CanvasAreaX.Children.Count - 1; 0 <= i; i--)
                if (CanvasAreaX.Children[i] is FrameworkElement) {
                    if (!OriginalItemList.ContainsKey(((FrameworkElement)CanvasAreaX.Children[i]).Name)) {
                        if (!TemplateItemList.ContainsKey(((FrameworkElement)CanvasAreaX.Children[i]).Name))
                            CanvasAreaX.Children.RemoveAt(i);
                        else if (CanvasAreaX.Children[i].GetType() == typeof(ImageRect)) {
                            // Stored template images are keyed as "template,element"; for example,
                            // template "A" with element "img1" gives "A,img1".
                            string QueryUnified = TemplateName + "," + ((FrameworkElement)CanvasAreaX.Children[i]).Name;
                            if (TemplateImageList.ContainsKey(QueryUnified)) {
                                ImageRect selImage = TemplateImageList[QueryUnified];
                                // A deep copy is inserted at the same index, which keeps the
                                // stacking order and leaves the stored instance unattached so
                                // later resets can copy it again.
                                ImageRect imgRectTemp = DeepCopyImage(selImage);
                                CanvasAreaX.Children.RemoveAt(i);
                                CanvasAreaX.Children.Insert(i, imgRectTemp);
                            }
                        }
                    }
                }
        }
    }
}

/*
 * Fills and maintains the toolbar's illustration and template picker lists, and switches the
 * toolbar into template editing. Illustration groups come from the folder tree under
 * IllustBaseDir. ReLoadIllustListBox fills IllustListBox with one Grid per ".pngx" file, and
 * AddIllustToListBox builds each Grid as a WrapPanel holding a selector at child 0, a bordered
 * thumbnail at child 1 and a hidden Label with the full file path at child 2. The mouse, checkbox
 * and selection handlers find items again by that fixed child order, so the layout and those
 * handlers must change together. In template edit mode the checkboxes edit
 * selectedIllust.AvailableNames and a hover popup places an illustration on selectedIllust;
 * outside it the list shows only the names selectedIllust allows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Threading;
using System.Text;
using System.Security.Cryptography;
using Ionic.Zip;
using System.ComponentModel;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Opens the delete-item dialog modally, but only while a custom template is in use or
        /// template editing is on; otherwise it returns without doing anything. The dialog gets
        /// this toolbar in toolbarBD before Init runs, and ShowDialog blocks until the window
        /// closes.
        /// </summary>
        public void OpenDeleteItemWin()
        {
            if (!UseCustomTemplate && !TemplateEditMode) return;

            var drWin = new DeleteItemWindow();
            drWin.toolbarBD = this;
            drWin.Init();
            drWin.ShowDialog();
        }

        private void Menu_DeleteItemWin_Click(object sender, EventArgs e)
        {
            OpenDeleteItemWin();
        }

        #region 色変換初期化
        private void InitializeCmyk2RgbData()
        {

        }
        /// <summary>
        /// Builds a Windows color-system transform from the system's standard sRGB profile to the
        /// CMYK ICC file AppDataDir\ICC\DefaultIccFile. The transform handle stored in
        /// IccProfileTrandform is the method's only result.
        /// </summary>
        private void InitColorProfile()
        {
            bool result;
            // The buffer holds 256 characters; dwSize is passed in bytes, two per UTF-16
            // character, so 256 becomes 512.
            StringBuilder sProfileName = new StringBuilder(256);
            uint dwSize = (uint)(sProfileName.Capacity * 2);

            // Writes the path of the standard sRGB profile into sProfileName; dwSize is passed by
            // ref so the call can update it.
            result =
                WinColorSys.GetStandardColorSpaceProfile(
                    0,
                    WinColorSys.LogicalColorSpace.sRGB,
                    sProfileName,
                    ref dwSize);

            WinColorSys.ProfileFilename in_RgbProfileFilename = new WinColorSys.ProfileFilename(sProfileName.ToString());
            IntPtr hInProfileRgb = WinColorSys.OpenColorProfile(in_RgbProfileFilename,
                1,
                WinColorSys.FileShare.Read,
                WinColorSys.CreateDisposition.OpenExisting);

            WinColorSys.ProfileFilename in_CmykProfileFilename = new WinColorSys.ProfileFilename(AppDataDir + "\\ICC\\" + DefaultIccFile);
            IntPtr hInProfileCmyk = WinColorSys.OpenColorProfile(in_CmykProfileFilename,
                1,
                WinColorSys.FileShare.Read,
                WinColorSys.CreateDisposition.OpenExisting);

            // The order of this array sets the direction of the transform: the RGB profile is the
            // input and the CMYK profile is the output. A single intent entry covers the whole
            // chain.
            IntPtr[] aProfiles = { hInProfileRgb, hInProfileCmyk };
            uint[] aIntents = { 0 };

            IntPtr hTransform = WinColorSys.CreateMultiProfileTransform(
                aProfiles,                          // 変換対象プロファイルのハンドル配列
                2,                                  // 変換対象プロファイル数（入力⇒出力）
                aIntents,                           // レンダリングインテント配列
                1,                                  // レンダリングインテント数
                WinColorSys.ColorTransformMode.BestMode,         // 色変換の品質
                0);// ICC プロファイル変換の処理速度などのオプション設定

            IccProfileTrandform = hTransform;
        }
        #endregion

        private void Execute(string text)
        {

        }

        private void PasteButton_Click(object sender, RoutedEventArgs e)
        {

        }

        public void sizeChanged(SizeChangedEventArgs e)
        {

        }

        /// <summary>
        /// Stores a copy of an image under the key "TemplateFileName,imageName". For example,
        /// template "a.tpl" and image "IMG1" give "a.tpl,IMG1". The first entry for a key wins and
        /// later calls with the same key are ignored. The dictionary gets what DeepCopyImage
        /// returns, not the passed image itself.
        /// </summary>
        public void AddImageData2TemplateImageDic(ImageRect image, string TemplateFileName)
        {
            string Key = TemplateFileName + "," + image.Name;
            if (TemplateImageList.ContainsKey(Key)) return;

            ImageRect image2 = DeepCopyImage(image);
            TemplateImageList.Add(Key, image2);
        }

        #region テンプレート編集開始イベント
        /// <summary>
        /// Switches the toolbar into template editing: it swaps menus and tabs, shows the page
        /// scroll view, hides the splitter and shows the stroke-style group.
        /// </summary>
        private void EditTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            Menu1.Visibility = System.Windows.Visibility.Collapsed;
            Menu2.Visibility = System.Windows.Visibility.Visible;
            ToolbarTab_BookEdit.Visibility = System.Windows.Visibility.Collapsed;
            ToolbarTab_Template.Visibility = System.Windows.Visibility.Visible;

            ScrollViewPage.Visibility = System.Windows.Visibility.Visible;

            // TemplateEditMode must be set before the reload on the next line, because
            // AddIllustToListBox picks a checkbox instead of an image selector and
            // SetIllustSelectionState picks its branch from this flag.
            TemplateEditMode = true;
            IllustGroup_SelectionChanged(null, null);

            SetCanvasTitle(CANVAS_EDIT_TYPE.TEMPLATE, CANVAS_EDIT_MODE.NEW, "");

            DocToPageSplitter.Visibility = System.Windows.Visibility.Collapsed;
            
            // Row 1 is replaced by an Auto-height row, so it sizes to its content instead of the
            // star split that ToggleWrapPanelVisibility uses.
            RowDefinition rd = new RowDefinition();
            rd.Height = GridLength.Auto;
            GridCanvas.RowDefinitions[1] = rd;

            ToolbarGroup_StrokeStyle.Visibility = System.Windows.Visibility.Visible;
        }
        #endregion

        /// <summary>
        /// Toggles the two canvas rows between an 8:2 and a 10:0 star split. The test only checks
        /// whether row 1 is exactly 2*, so any other height, including the Auto row set by
        /// EditTemplateButton_Click, leads to the 8:2 split.
        /// </summary>
        private void ToggleWrapPanelVisibility(object sender, RoutedEventArgs e)
        {
            var rd = GridCanvas.RowDefinitions[0];
            var rd2 = GridCanvas.RowDefinitions[1];

            if (rd2.Height != new GridLength(2, GridUnitType.Star))
            {
                rd.Height = new GridLength(8, GridUnitType.Star);
                rd2.Height = new GridLength(2, GridUnitType.Star);
                // Both page views are refreshed after each height change, in both branches.
                PageView1_Click(null, null);
                PageView2_Click(null, null);
            }
            else
            {
                rd.Height = new GridLength(10, GridUnitType.Star);
                rd2.Height = new GridLength(0, GridUnitType.Star);
                PageView1_Click(null, null);
                PageView2_Click(null, null);
            }

            SendMessageToServer("MSG: ページサムネイル折り畳み機能が選択されました\n");
        }

        #region ヘルパー機能
        private void EditLayout_Click(object sender, RoutedEventArgs e)
        {

        }
        #endregion
        /// <summary>
        /// Depth-first, pre-order search of the visual tree that returns the first element whose
        /// runtime type equals controlType exactly; subclasses don't match. Children are visited in
        /// index order, and a null start or no match returns null.
        /// </summary>
        private DependencyObject FindControl(DependencyObject obj, Type controlType)
        {
            if (obj == null) return null;

            if (obj.GetType() == controlType)
                return obj;

            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                DependencyObject dep = VisualTreeHelper.GetChild(obj, i);
                DependencyObject lv = FindControl(dep, controlType);
                if ((lv != null) && (lv.GetType() == controlType))
                {
                    return lv;
                }
            }

            return null;
        }

        private void pageSize_ValueChanged(object sender, C1.WPF.PropertyChangedEventArgs<double> e)
        {

        }

        /// <summary>
        /// Fills the list box with one BitmapImage for each file in the fixed folder whose path
        /// contains ".jpg", ".png" or ".Jpeg". The check is a case-sensitive substring search, so
        /// "a.png" is added while "a.JPG" is skipped.
        /// </summary>
        private void carouselListBox_Initialized(object sender, EventArgs e)
        {
            ListBox carouselLb = (ListBox)sender;

            // C:\Work\Photos フォルダーの画像で、カルーセルリストボックスを初期化します。
            string[] files = System.IO.Directory.GetFiles(@"C:\Work\Photos");
            foreach (string file in files)
            {
                if (file.IndexOf(".jpg") > 0 || file.IndexOf(".png") > 0 || file.IndexOf(".Jpeg") > 0)
                {
                    BitmapImage bi3 = new BitmapImage(new Uri(file));
                    carouselLb.Items.Add(bi3);
                }
            }

        }

        private void ListBox_Initialized(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Re-sorts the photo list and refreshes selections when the zoom changes.
        /// UseProgress4Image is false only while those two calls run.
        /// </summary>
        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                #region ランニング初期化中
                // While ImageListBox is still null the handler returns at once, so a value change
                // before the list exists does nothing.
                if (ImageListBox == null) return;
                #endregion

                UseProgress4Image = false;

                SortPhotoList();

                SetAllImageSelectionLB();

                UseProgress4Image = true;
            }
            catch (Exception ex)
            {
                // If either call throws, the error is reported here and UseProgress4Image stays
                // false, because the line that restores it is inside the try.
                DispExceptionMessage(ex, null, "ZoomSlider_ValueChanged", "");
            }
        }

        /// <summary>
        /// Groups are appended after whatever items IllustGroup already holds; ReLoadIllustListBox
        /// treats index 0 as the combined view and reads groups from index 1 on.
        /// </summary>
        private void IllustListBox_Initialized(object sender, EventArgs e)
        {
            ListBox LB = (ListBox)sender;

            // Every subfolder at any depth becomes a group, named by its path relative to
            // IllustBaseDir; folders under a Background folder are left out.
            string[] dirs = System.IO.Directory.GetDirectories(IllustBaseDir, "*", System.IO.SearchOption.AllDirectories);

            for (int i = 0; i < dirs.Length; i++)
            {
                // Only descendants of a Background folder are skipped: "D:\Illust\Background"
                // itself has no trailing backslash and is still added, while
                // "D:\Illust\Background\Sky" is skipped.
                if (dirs[i].Contains("\\Background\\")) continue;

                // For example, with IllustBaseDir "D:\Illust", the folder "D:\Illust\Animals\Cats"
                // becomes the item text "Animals\Cats"; the +1 drops the separating backslash.
                ComboBoxItem item = new ComboBoxItem();
                // The path relative to IllustBaseDir is kept, and ReLoadIllustListBox joins it
                // straight to IllustBaseDir.
                item.Content = dirs[i].Substring(IllustBaseDir.Length + 1);

                IllustGroup.Items.Add(item);
            }
            ReLoadIllustListBox();
        }

        /// <summary>
        /// Returns while IllustListBox is still null, so a selection made before the list exists
        /// doesn't trigger a reload.
        /// </summary>
        private void IllustGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IllustListBox == null) return;

            ReLoadIllustListBox();
        }

        /// <summary>
        /// Starts a lowest-priority thread whose only work is to queue ReLoadIllustListBox(true) on
        /// the UI dispatcher. The reload, including its 300 ms pause before each file, then runs on
        /// the UI thread, and the background thread ends right after queuing.
        /// </summary>
        private void ReLoadIllustListBox2()
        {
            ThreadStart ts = new ThreadStart(ReLoadIllustListBox3);
            Thread thd = new Thread(ts);
            thd.Priority = ThreadPriority.Lowest;
            thd.Start();
        }
        private void ReLoadIllustListBox3()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ReLoadIllustListBox4();
            }));
        }
        private void ReLoadIllustListBox4()
        {
            ReLoadIllustListBox(true);
        }

        private void ReLoadIllustListBox()
        {
            ReLoadIllustListBox(false);
        }

        /// <summary>
        /// Clears IllustListBox and rebuilds it from disk. Index 0 loads every group and disables
        /// ReferIllust; any other index loads only the selected group's folder and enables
        /// ReferIllust. Only files whose extension is exactly ".pngx" are added, so "a.PNGX" is
        /// skipped. With ForInitialize set, each file waits 300 ms, so a group of 10 files takes at
        /// least 3 s.
        /// </summary>
        private void ReLoadIllustListBox(bool ForInitialize)
        {
            IllustListBox.Items.Clear();
            if (IllustGroup.SelectedIndex == 0)
            {
                for (int i = 1; i < IllustGroup.Items.Count; i++)
                {
                    ComboBoxItem CBItem = (ComboBoxItem)IllustGroup.Items[i];
                    // The group's relative path is joined to IllustBaseDir with a backslash, the
                    // inverse of the Substring in IllustListBox_Initialized.
                    string[] tmpfiles = System.IO.Directory.GetFiles(IllustBaseDir + "\\" + (string)(CBItem.Content));

                    foreach (string singleFile in tmpfiles)
                    {
                        if (Path.GetExtension(singleFile) == ".pngx")
                        {
                            if (ForInitialize) Thread.Sleep(300);
                            AddIllustToListBox(singleFile);
                        }
                    }
                }
                ReferIllust.IsEnabled = false;
                // SetIllustSelectionState walks the items just added, so it must come after the
                // loop. Outside template editing, when selectedIllust is set, it replaces the
                // folder listing with the names selectedIllust allows.
                SetIllustSelectionState();
                IllustListBox.IsEnabled = true;
            }
            else if (IllustGroup.SelectedIndex != 0 || !TemplateEditMode)
            {
                string[] files;
                files = System.IO.Directory.GetFiles(IllustBaseDir + "\\" + (string)((ComboBoxItem)IllustGroup.SelectedItem).Content);

                foreach (string singleFile in files)
                {
                    if (Path.GetExtension(singleFile) == ".pngx")
                    {
                        if (ForInitialize) Thread.Sleep(300);
                        AddIllustToListBox(singleFile);
                    }
                }

                SetIllustSelectionState();
                ReferIllust.IsEnabled = true;
                IllustListBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses the defaults: not a background, no ImageRect and caching allowed. Because no
        /// ImageRect is passed, this overload always reads the file.
        /// </summary>
        public BitmapImage LoadIllustFileToBitmap(string FileName)
        {
            return LoadIllustFileToBitmap(FileName, false, null);
        }
        public BitmapImage LoadIllustFileToBitmap(string FileName, bool ForBackground, ImageRect illust)
        {
            return LoadIllustFileToBitmap(FileName, ForBackground, illust, false);
        }
        /// <summary>
        /// Reads a whole ".pngx" file, decrypts it with CryptLibrary.DecryptBinary and
        /// ILLUST_PASSWORD, and decodes the result from memory. A cached bitmap is returned instead
        /// only when settings exist and enable CacheImage, illust is given, NotUseCache is false,
        /// UniqueID is not -1 and the ID is already in dicIllustCashe. This method never adds to
        /// that cache.
        /// </summary>
        public BitmapImage LoadIllustFileToBitmap(string FileName, bool ForBackground, ImageRect illust, bool NotUseCache)
        {
            if (
                actSettings != null &&
                actSettings.CacheImage &&
                illust != null &&
                !NotUseCache &&
                illust.UniqueID != -1 &&
                dicIllustCashe.ContainsKey(illust.UniqueID)
                )
            {
                return (BitmapImage)dicIllustCashe[illust.UniqueID];
            }

            BitmapImage bmp = new BitmapImage();

            bmp.BeginInit();
            FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read);
            byte[] tmpdat = new byte[fs.Length];
            fs.Read(tmpdat, 0, (int)fs.Length);
            fs.Close();

            byte[] tdata;
            tdata = CryptLibrary.DecryptBinary(tmpdat, ILLUST_PASSWORD);

            MemoryStream ms = new MemoryStream(tdata);
            bmp.StreamSource = ms;


            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.None;

            // Thumbnails decode to IllustThumbSize pixels wide; WPF scales the height to keep the
            // aspect ratio when only the width is set. Backgrounds on a 32-bit OS, outside PDF
            // printing, decode to a fixed 255 by 357; other backgrounds decode at full size.
            if (!ForBackground)
                bmp.DecodePixelWidth = IllustThumbSize;
            else if (!DuringPrintToPDF && Is32BitOs)
            {
                bmp.DecodePixelWidth = 255;
                bmp.DecodePixelHeight = 357;
            }
            bmp.EndInit();
            bmp.Freeze();
            // With BitmapCacheOption.OnLoad the pixels are decoded during EndInit, so a
            // thumbnail's stream can be closed. A background's stream stays open and is rewound to
            // position 0 instead.
            if (!ForBackground) ms.Close();
            else ms.Seek(0, SeekOrigin.Begin);

            // In the reduced background case the ImageRect is given fixed RealPixelWidth and
            // RealPixelHeight values and the background scaling mode.
            if (ForBackground && !DuringPrintToPDF && Is32BitOs && illust != null)
            {
                illust.RealPixelWidth = 2552;
                illust.RealPixelHeight = 3579;
                RenderOptions.SetBitmapScalingMode(illust, ImageScalingMode);
            }

            return bmp;
        }

        #region イラストリスト関連
        /// <summary>
        /// Adds one list item for the file path s: a shadowed white Grid around a WrapPanel holding
        /// a selector, a bordered thumbnail and a hidden path label, in that child order.
        /// </summary>
        private void AddIllustToListBox(string s)
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(5, 10, 5, 10);
            grid.Background = new SolidColorBrush(Colors.White);
            DropShadowEffect dropShadowEffect = new DropShadowEffect();
            dropShadowEffect.BlurRadius = 5;
            dropShadowEffect.Direction = 315;
            dropShadowEffect.RenderingBias = RenderingBias.Quality;
            dropShadowEffect.ShadowDepth = 2;
            grid.Effect = dropShadowEffect;

            WrapPanel WP = new WrapPanel();
            grid.Children.Add(WP);
            WP.HorizontalAlignment = HorizontalAlignment.Stretch;
            WP.Orientation = Orientation.Horizontal;

            BitmapImage bi3;

            // Fills dicStrToIllustInfo once, only while it is empty and IllustFileList has
            // entries. Its keys are the ApplicationData folder, a backslash and FileName, so s
            // must match that form exactly to use a stored thumbnail; any other path is decrypted
            // from disk.
            if (dicStrToIllustInfo.Count == 0 && IllustFileList.Count > 0)
            {
                String myDocumentPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                for (int i = 0; i < IllustFileList.Count; i++)
                    dicStrToIllustInfo.Add(myDocumentPath + "\\" + IllustFileList[i].FileName, IllustFileList[i]);
            }


            bi3 = new BitmapImage();
            if (dicStrToIllustInfo.ContainsKey(s))
            {
                // The stored ThumbnailImage bytes are decoded with OnLoad, so the MemoryStream can
                // be closed right after EndInit.
                MemoryStream ms2 = new MemoryStream(dicStrToIllustInfo[s].ThumbnailImage);

                bi3.BeginInit();
                bi3.CacheOption = BitmapCacheOption.OnLoad;
                bi3.CreateOptions = BitmapCreateOptions.None;
                bi3.StreamSource = ms2;
                bi3.EndInit();
                bi3.Freeze();

                ms2.Close();
            }
            else
                bi3 = LoadIllustFileToBitmap(s);

            if (!TemplateEditMode)
            {
                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                img.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Transparent24.png", UriKind.RelativeOrAbsolute));
                img.Height = img.Width = 24;
                img.Margin = new Thickness(2, 0, 0, 0);
                // The selector's name and the thumbnail's name share one number: if illustMaxNum
                // is 4, this gives "ILLUST_SEL_IMAGE5" and the thumbnail below becomes
                // "ILLUST_IMAGE5", because only the selector increments the counter.
                img.Name = "ILLUST_SEL_IMAGE" + (++illustMaxNum);
                WP.Children.Add(img);
            }
            else
            {
                // In template edit mode the selector is a CheckBox, which
                // IllustListItem_MouseEnter, IllustCheckBox_Clicked and SetIllustSelectionState
                // cast from child 0.
                System.Windows.Controls.CheckBox img_Check = new System.Windows.Controls.CheckBox();
                img_Check.Margin = new Thickness(2, 0, 0, 0);
                img_Check.Height = img_Check.Width = 24;
                img_Check.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                img_Check.Name = "ILLUST_SEL_CHECK" + (++illustMaxNum);
                img_Check.Click += new System.Windows.RoutedEventHandler(IllustCheckBox_Clicked);
                WP.Children.Add(img_Check);
            }

            System.Windows.Controls.Image img2 = new System.Windows.Controls.Image();
            img2.Source = bi3;
            SetIllustImageSize(img2, WP);
            img2.Name = "ILLUST_IMAGE" + illustMaxNum;
            RenderOptions.SetBitmapScalingMode(img2, IllustScalingMode);

            Border BO = new Border();
            BO.BorderThickness = new Thickness(1);
            BO.BorderBrush = new SolidColorBrush(Colors.Black);
            BO.Margin = new Thickness(3);
            BO.Child = img2;
            WP.Children.Add(BO);

            // The collapsed label holds the full path s. IllustSetting_Click passes it to
            // ReplaceIllustImage, and the checkbox code strips the IllustBaseDir prefix from it to
            // compare with AvailableNames.
            System.Windows.Controls.Label lb = new System.Windows.Controls.Label();

            lb.Visibility = System.Windows.Visibility.Collapsed;

            lb.Content = s;

            WP.Children.Add(lb);

            // The hover handler is attached in both modes, but it returns at once unless
            // TemplateEditMode is on.
            grid.MouseEnter += new System.Windows.Input.MouseEventHandler(IllustListItem_MouseEnter);
            IllustListBox.Items.Add(grid);
        }

        /// <summary>
        /// Shows a small popup with one placement button beside a checked illustration while
        /// editing a template. Only one popup exists at a time: entering the same Grid again keeps
        /// it, and entering another Grid closes the old one first.
        /// </summary>
        private void IllustListItem_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (selectedIllust == null) return;
                if (!TemplateEditMode) return;

                if (IllustSettingPopup != null)
                {
                    if (IllustSettingGrid == (Grid)sender)
                        return;

                    IllustSettingPopup.IsOpen = false;
                }

                Grid OIG = (Grid)sender;
                WrapPanel WRP = (WrapPanel)(OIG.Children[0]);
                // The CheckBox cast is only valid in edit mode, which is why the TemplateEditMode
                // check has to come before it; unchecked items get no popup.
                if (((System.Windows.Controls.CheckBox)(WRP.Children[0])).IsChecked != true)
                    return;

                IllustSettingGrid = (Grid)sender;
                // Records the item's index by scanning the list; if the Grid is not found,
                // IllustSettingIndex keeps its previous value.
                for (int i = 0; i < IllustListBox.Items.Count; i++)
                    if (IllustListBox.Items[i] == IllustSettingGrid) IllustSettingIndex = i;

                IllustSettingPopup = new System.Windows.Controls.Primitives.Popup();
                IllustSettingPopup.AllowsTransparency = true;

                Grid IllustSettingGrid2 = new Grid();
                IllustSettingGrid2.Background = new SolidColorBrush(Colors.White);
                IllustSettingGrid2.Margin = new Thickness(10);
                DropShadowEffect dropShadowEffect = new DropShadowEffect();

                dropShadowEffect.BlurRadius = 15;
                dropShadowEffect.Direction = -90;
                dropShadowEffect.RenderingBias = RenderingBias.Quality;
                dropShadowEffect.ShadowDepth = 2;
                IllustSettingGrid2.Effect = dropShadowEffect;

                StackPanel SP = new StackPanel();
                SP.Background = new SolidColorBrush(Colors.Black);
                IllustSettingGrid2.Children.Add(SP);

                System.Windows.Controls.Button SPButton1 = new System.Windows.Controls.Button();
                Image SPButton1Img;
                SPButton1Img = new Image();
                SPButton1Img.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/ImageCheck48.png", UriKind.RelativeOrAbsolute));
                SPButton1Img.ToolTip = "デフォルトのイラストとして配置します";
                SPButton1.Click += new RoutedEventHandler(IllustSetting_Click);
                SPButton1.Content = SPButton1Img;

                SP.Children.Add(SPButton1);
                IllustSettingButton = SPButton1;

                WrapPanel tmpWP = (WrapPanel)IllustSettingGrid.Children[0];
                Image tmpImg = (Image)((Border)tmpWP.Children[1]).Child;
                // The popup sits to the right of the thumbnail, offset in Grid coordinates and
                // then converted to screen pixels. For example, a thumbnail 100 wide and 100 high
                // gives the Grid point (100, 26), and 25 more pixels are added horizontally.
                Point pp3 = ((Grid)sender).PointToScreen(new Point(tmpImg.Width, (tmpImg.Height - 48) / 2));

                IllustSettingPopup.Child = IllustSettingGrid2;
                IllustSettingPopup.IsOpen = true;
                IllustSettingPopup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade;
                IllustSettingPopup.HorizontalOffset = pp3.X + 25;
                IllustSettingPopup.VerticalOffset = pp3.Y;

                IllustSettingPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;

                // Any earlier close timer is stopped and discarded, so only the newest popup's
                // 3-second timer can close it.
                if (dispatcherTimerILS != null)
                {
                    dispatcherTimerILS.Stop();
                    dispatcherTimerILS = null;
                }

                dispatcherTimerILS = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                dispatcherTimerILS.Interval = new TimeSpan(0, 0, 3);
                dispatcherTimerILS.Tick += new EventHandler(IllustSettingPopupTimer_Tick);

                dispatcherTimerILS.Start();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "IllustListItem_MouseEnter", "");
            }
        }

        /// <summary>
        /// One-shot close for the hover popup: the timer stops itself and clears its field, then
        /// closes and drops the popup if it is still open. A tick arriving after the field is
        /// cleared does nothing.
        /// </summary>
        private void IllustSettingPopupTimer_Tick(object sender, EventArgs e)
        {
            if (dispatcherTimerILS != null)
            {
                dispatcherTimerILS.Stop();
                dispatcherTimerILS = null;

                if (IllustSettingPopup != null && IllustSettingPopup.IsOpen)
                {
                    IllustSettingPopup.IsOpen = false;
                    IllustSettingPopup = null;
                }
            }
        }

        /// <summary>
        /// Places the hovered illustration on selectedIllust. It uses IllustSettingGrid, saved at
        /// hover time, rather than the sender, because the sender is the popup's button and not the
        /// list item. ImageFitSize is checked before ReplaceIllustImage runs.
        /// </summary>
        private void IllustSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!TemplateEditMode) return;
                if (selectedIllust == null) return;

                Grid OIG = IllustSettingGrid;
                WrapPanel WRP = (WrapPanel)(OIG.Children[0]);
                Border tmpImg = (Border)WRP.Children[1];
                System.Windows.Controls.Label lb = (System.Windows.Controls.Label)WRP.Children[2];

                this.ImageFitSize.IsChecked = true;
                ReplaceIllustImage(selectedIllust, (string)lb.Content);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "IllustSetting_Click", "");
            }
        }

        /// <summary>
        /// Keeps selectedIllust.AvailableNames in step with the checkboxes. With no selectedIllust,
        /// any new check is undone and nothing else changes.
        /// </summary>
        private void IllustCheckBox_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedIllust == null)
                {
                    if (((System.Windows.Controls.CheckBox)sender).IsChecked == true)
                        ((System.Windows.Controls.CheckBox)sender).IsChecked = false;

                    return;
                }

                // Finds the item whose child-0 CheckBox is the sender and stops after the first
                // match.
                for (int i = 0; i < IllustListBox.Items.Count; i++)
                {
                    Grid OIG = (Grid)IllustListBox.Items[i];
                    WrapPanel WRP = (WrapPanel)(OIG.Children[0]);
                    if ((System.Windows.Controls.CheckBox)sender != (System.Windows.Controls.CheckBox)(WRP.Children[0])) continue;

                    System.Windows.Controls.Label lb = (System.Windows.Controls.Label)WRP.Children[2];
                    // Turns the full path into the stored relative name: with IllustBaseDir
                    // "D:\Illust", "D:\Illust\Animals\cat.pngx" becomes "Animals\cat.pngx".
                    string tmpstr = ((string)lb.Content).Substring(IllustBaseDir.Length + 1);

                    if (((System.Windows.Controls.CheckBox)sender).IsChecked == true)
                        selectedIllust.AvailableNames.Add(tmpstr);
                    else if (selectedIllust.AvailableNames.Contains(tmpstr))
                        selectedIllust.AvailableNames.Remove(tmpstr);

                    // AvailableNameListToStr runs after each add or remove, whichever way the box
                    // changed.
                    selectedIllust.AvailableNameListToStr();

                    break;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "IllustCheckBox_Clicked", "");
            }
        }

        /// <summary>
        /// Brings the list in line with selectedIllust and does nothing when it is null. In edit
        /// mode each checkbox is set to whether its relative name equals an AvailableNames entry,
        /// compared case-sensitively.
        /// </summary>
        public void SetIllustSelectionState()
        {
            if (TemplateEditMode && selectedIllust != null)
            {
                for (int i = 0; i < IllustListBox.Items.Count; i++)
                {
                    Grid OIG = (Grid)IllustListBox.Items[i];
                    WrapPanel WRP = (WrapPanel)(OIG.Children[0]);
                    System.Windows.Controls.Label lb = (System.Windows.Controls.Label)WRP.Children[2];
                    String illustname = (String)lb.Content;
                    bool tmp = false;
                    for (int j = 0; j < selectedIllust.AvailableNames.Count; j++)
                        if (illustname.Substring(IllustBaseDir.Length + 1) == selectedIllust.AvailableNames[j])
                        {
                            tmp = true;
                            break;
                        }

                    System.Windows.Controls.CheckBox tmpRB = (System.Windows.Controls.CheckBox)WRP.Children[0];

                    tmpRB.IsChecked = tmp;
                }
            }

            // Outside edit mode the list is rebuilt from AvailableNames alone, joining each name
            // to IllustBaseDir with a backslash, the inverse of the Substring above.
            if (!TemplateEditMode && selectedIllust != null)
            {
                if (IllustListBox.Items.Count > 0)
                    IllustListBox.Items.Clear();

                for (int i = 0; i < selectedIllust.AvailableNames.Count; i++)
                    AddIllustToListBox(IllustBaseDir + "\\" + selectedIllust.AvailableNames[i]);
            }
        }
        #endregion


        #region テンプレートリスト関連
        /// <summary>
        /// Uses no cached bitmap and an empty file name, so template must not be null here.
        /// </summary>
        private BitmapImage AddTemplateListBoxItem(TemplateData template, ref int counter)
        {
            return AddTemplateListBoxItem(template, ref counter, null, "");
        }

        /// <summary>
        /// Adds one template item with the same three-child layout as the illustration list and
        /// returns the bitmap, so a caller can pass it back later as cacheImage and skip decoding.
        /// When cacheImage is null, template must be non-null, because its image arrays are read.
        /// In edit mode, or when CanvasImg4Book is null or empty, CanvasImage is shown; otherwise
        /// CanvasImg4Book is.
        /// </summary>
        private BitmapImage AddTemplateListBoxItem(TemplateData template, ref int counter, BitmapImage cacheImage, string FileName)
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(5, 10, 5, 10);
            grid.Background = new SolidColorBrush(Colors.White);
            DropShadowEffect dropShadowEffect = new DropShadowEffect();
            dropShadowEffect.BlurRadius = 15;
            dropShadowEffect.Direction = -90;
            dropShadowEffect.RenderingBias = RenderingBias.Quality;
            dropShadowEffect.ShadowDepth = 2;
            grid.Effect = dropShadowEffect;

            WrapPanel WP = new WrapPanel();
            grid.Children.Add(WP);
            WP.HorizontalAlignment = HorizontalAlignment.Stretch;
            WP.Orientation = Orientation.Horizontal;

            BitmapImage bmp = null;
            if (cacheImage == null)
            {
                MemoryStream ms;
                if (TemplateEditMode || template.CanvasImg4Book == null || template.CanvasImg4Book.Length == 0)
                    ms = new MemoryStream(template.CanvasImage);
                else
                    ms = new MemoryStream(template.CanvasImg4Book);

                BitmapImage bmx2 = new BitmapImage();
                bmx2.BeginInit();
                bmx2.CacheOption = BitmapCacheOption.OnLoad;
                bmx2.CreateOptions = BitmapCreateOptions.None;
                bmx2.StreamSource = ms;
                bmx2.EndInit();
                bmx2.Freeze();
                ms.Close();

                bmp = bmx2;
            }
            else
            {
                bmp = cacheImage;
            }

            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            img.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Transparent24.png", UriKind.RelativeOrAbsolute));
            img.Width = img.Height = 24; //「選択」アイコンサイズ固定
            img.Margin = new Thickness(2, 0, 0, 0);
            if (TemplateEditMode)
            {
                if (template != null) img.ToolTip = System.IO.Path.GetFileName(template.FileName);
                else img.ToolTip = System.IO.Path.GetFileName(FileName);
            }
            // counter is shared by ref across calls and incremented once per item, so the selector
            // and the image get the same number, for example "TEMPLATE_SEL_IMAGE3" and
            // "TEMPLATE_IMAGE3".
            img.Name = "TEMPLATE_SEL_IMAGE" + (++counter);
            WP.Children.Add(img);

            System.Windows.Controls.Image img2 = new System.Windows.Controls.Image();
            img2.Source = bmp;
            SetTemplateImageSize(img2, WP);
            img2.Name = "TEMPLATE_IMAGE" + counter;
            RenderOptions.SetBitmapScalingMode(img2, TemplateScalingMode);
            RenderOptions.SetEdgeMode(img2, TemplateEdgeMode);

            Border BO = new Border();
            BO.BorderThickness = new Thickness(1);
            BO.BorderBrush = new SolidColorBrush(Colors.Black);
            BO.Margin = new Thickness(3);
            BO.Child = img2;
            WP.Children.Add(BO);

            System.Windows.Controls.Label lb = new System.Windows.Controls.Label();
            lb.Visibility = System.Windows.Visibility.Collapsed;
            // The hidden label takes template.FileName when a template is given and otherwise the
            // FileName argument.
            if (template != null) lb.Content = template.FileName;
            else lb.Content = FileName;

            WP.Children.Add(lb);

            TemplateListBox.Items.Add(grid);

            // The tooltip uses the last three backslash-separated parts of the path, so the path
            // needs at least three parts: "...\P01\Cat\a.tpl" gives "Page=P01, カテゴリ=Cat,
            // File=a.tpl".
            string[] paths = ((string)lb.Content).Split('\\');
            string tooltip2 = string.Format("Page={0}, カテゴリ={1}, File={2}", paths[paths.Length - 3], paths[paths.Length - 2], paths[paths.Length - 1]);
            System.Windows.Controls.ToolTipService.SetToolTip(grid, tooltip2);

            grid.MouseEnter += new System.Windows.Input.MouseEventHandler(TemplateListItem_MouseEnter);
            return bmp;
        }

        /// <summary>
        /// Clears both the list box items and TemplateList before
        /// InitializeCategoryListFromFolderList rebuilds them, so a repeated initialization does
        /// not leave duplicates from the previous pass.
        /// </summary>
        private void TemplateListBox_Initialized(object sender, EventArgs e)
        {
            ListBox arg = (ListBox)sender;

            #region ランニング初期化中
            if (arg.Items.Count > 0) arg.Items.Clear();
            #endregion
            TemplateList.Clear();

            InitializeCategoryListFromFolderList();
        }

        /// <summary>
        /// One-shot timer: it stops itself, clears dispatcherTimerDTU and sets DontRemakeTemplateLB
        /// back to false. A tick after the field is cleared changes nothing.
        /// </summary>
        private void DontTemplateUpdTimer_Tick(object sender, EventArgs e)
        {
            if (dispatcherTimerDTU != null)
            {
                dispatcherTimerDTU.Stop();
                dispatcherTimerDTU = null;

                DontRemakeTemplateLB = false;
            }
        }

        #endregion
        #region テンプレート初期表示用

        /// <summary>
        /// Forwards to the overload with false.
        /// </summary>
        private void MakeCategoryComboBoxItem()
        {
            MakeCategoryComboBoxItem(false);
        }
        #endregion
    }
}

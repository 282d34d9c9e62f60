/*
 * Rebuilds the visible contents of a book page when it is loaded for editing or drawn for
 * printing. Background illustrations and the page-frame design are placed onto a target canvas,
 * and the frame toolbar, canvas background and crop mask are synchronised with the page's data.
 * Image and illustration files are read into frozen bitmaps, with illustrations decrypted first,
 * and these can be kept in dicImageCashe under a key built from the file name and element name.
 * ReDrawFrameDesignAfterAllPages reloads the later pages that carry OUTER or USHAPED frames.
 * ChangeJustFitCanvas switches CanvasAreaX, the canvas most other methods draw into, so it has to
 * run before a page is loaded. Page number and title texts are copied from ready-made template
 * arrays and mirrored for right-hand pages, and thumbnail selection is shown through
 * DropShadowEffect settings.
 */
using C1.WPF.Toolbar;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;
using System.Web;
using System.Xml.Serialization;
using WaterTrans;
using System.Drawing;
using System.IO.Compression;
using System.Windows.Threading;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Places the page's background illustrations and frame design onto TargetCanvas. When
        /// ForPrinting is true, existing illustration elements are left where they are and the
        /// method returns after the frame step, so the toolbar, canvas background and crop mask are
        /// only updated for on-screen loading.
        /// </summary>
        private void BackIllustAndPageFrameForLoadPg(Canvas TargetCanvas, PageData pageData, bool ForPrinting,int PageIndex)
        {
            // 背景イラスト
            if (pageData.BackIllust != null)
            {
                // A single, non-spread page's background illustration is given the BackPage type
                // before anything else reads it.
                if (pageData.BackIllust.IllustType != ImageRect.IllustTypes.BackPage && !pageData.SpreadTwoPage)
                {
                    pageData.BackIllust.IllustType = ImageRect.IllustTypes.BackPage;
                }
                if (ForPrinting == false)
                {
                    // A WPF element can have only one parent, so the illustration is detached from
                    // whichever canvas holds it before being added to TargetCanvas; adding it
                    // while it is still parented would throw.
                    if (pageData.BackIllust.Parent != null && pageData.BackIllust.Parent.GetType() == typeof(Canvas))
                        ((Canvas)pageData.BackIllust.Parent).Children.Remove(pageData.BackIllust);

                    // On a spread the first illustration covers only the left half (BackPgLeft);
                    // otherwise it covers the whole page.
                    if (!pageData.SpreadTwoPage)
                        pageData.BackIllust.IllustType = ImageRect.IllustTypes.BackPage;
                    else
                        pageData.BackIllust.IllustType = ImageRect.IllustTypes.BackPgLeft;

                    TargetCanvas.Children.Add(pageData.BackIllust);
                }
            }
            // Right half of a spread: an existing BackIllust2 is moved onto the target canvas like
            // the first one. Otherwise a second illustration is rebuilt from the first one's file
            // name and replacement colour through SetNewIllustDataCommon with index 2, and a
            // non-empty OrgColor passes the colour-replace flag as true.
            if (pageData.BackIllust2 != null && pageData.SpreadTwoPage == true && ForPrinting == false)
            {
                if (pageData.BackIllust2.Parent != null && pageData.BackIllust2.Parent is Canvas)
                    ((Canvas)pageData.BackIllust2.Parent).Children.Remove(pageData.BackIllust2);
                TargetCanvas.Children.Add(pageData.BackIllust2);
            }
            else if (pageData.BackIllust != null && pageData.SpreadTwoPage == true)
            {
                // When printing, the rebuilt right-half illustration is drawn straight onto
                // TargetCanvas.
                if (ForPrinting)
                    SetNewIllustDataCommon(pageData,
                        2,
                        pageData.BackIllust.FileName,
                        pageData.BackIllust.OrgColor, pageData.BackIllust.OrgColor != "", TargetCanvas);
                else
                {
                    // 一旦Parentから関係を切り離す
                    object obj = GetObjectFromCanvasByName(BACK_ILLUST_NAME_PREFIX + 1.ToString());
                    // The element found by name with suffix 1 is detached from its parent canvas
                    // so the following call can rebuild it; the casts require the found object to
                    // be an ImageRect whose parent is a Canvas.
                    if (obj != null)
                        ((Canvas)((ImageRect)obj).Parent).Children.Remove((ImageRect)obj);

                    SetNewIllustDataCommon(pageData,
                        2,
                        pageData.BackIllust.FileName,
                        pageData.BackIllust.OrgColor, pageData.BackIllust.OrgColor != "", null);
                    // 右側のページのメンバにセットするためTargetCanvasは指定しない
                }
            }
            // ページ枠デザイン
            if (FrameFillColor != null && App.PdfMarginCreateMode == false)
            {
                // With a frame, the colour picker is rebuilt and set to the page's CMYK frame
                // string (such as "100,0,0,0") in three forms, as original colour, selected WPF
                // Color and selected CMYK, before the frame shapes are drawn.
                if (pageData.FrameType != PageData.FrameTypes.NONE)
                {
                    FrameFillColor.RebuildCustomColorPanel();
                    FrameFillColor.SetOrgColor(pageData.FrameColor);
                    FrameFillColor.SelectedColor = CmykStringToColor(pageData.FrameColor);
                    FrameFillColor.SetSelectedCmyk(pageData.FrameColor);
                    FrameIsRoundCorner.IsChecked = pageData.FrameIsRoundCorner;
                    CreateFrameDesignShape(pageData, pageData.FrameType, pageData.FrameColor, TargetCanvas,PageIndex);
                }
                else
                {
                    // ボタンのスポイトセットの処理
                    FrameFillColor.SetOrgColor("100,0,0,0");
                    // SelectedColor is derived from OrgCmykColor, so SetOrgColor has to run on the
                    // line before it.
                    FrameFillColor.SelectedColor = CmykStringToColor(FrameFillColor.OrgCmykColor);
                    FrameFillColor.SetSelectedCmyk("100,0,0,0");
                }
            }
            else if (ForPrinting && Is32BitOs)
                if (pageData.FrameType != PageData.FrameTypes.NONE)
                    CreateFrameDesignShape(pageData, pageData.FrameType, pageData.FrameColor, TargetCanvas, PageIndex);

            // Printing stops here. On a 32-bit OS the frame was drawn in the branch above only
            // when FrameFillColor is null or PdfMarginCreateMode is on.
            if (ForPrinting) return;

            // The remaining steps are screen-only. Frame buttons come first, then the canvas
            // background: a null BackColor falls back to "0,0,0,0", and PageColor is assigned
            // inside the call, so it holds the CMYK string that was actually applied. The
            // crop-mask area of the same page is refreshed last.
            FrameInfoToScreen(pageData);

            // 背景色取得
            if (pageData.BackColor != null)
                TargetCanvas.Background = new SolidColorBrush(CmykStringToColor(PageColor = pageData.BackColor));
            else
                TargetCanvas.Background = new SolidColorBrush(CmykStringToColor(PageColor = "0,0,0,0"));

            // 断ちゾーンの背景も変更
            SetCropMaskAreaBackground(PageIndex);
        }

        /// <summary>
        /// Shows the page's frame type in the toolbar: the matching pattern button is checked, the
        /// delete button is enabled only when a frame exists, and the round-corner control state
        /// follows the frame type's integer value.
        /// </summary>
        private void FrameInfoToScreen(PageData pageData)
        {
            SetFrameDesignToScreen(pageData.FrameType);
            FrameDelete.IsEnabled = pageData.FrameType == PageData.FrameTypes.NONE ? false : true;
            SetFrameIsRoundCornerEnableState((int)pageData.FrameType);
        }

        /// <summary>
        /// Creates a new background illustration element on the canvas, copying position, size,
        /// name, layer and colour settings from OrgBackIllust, and loads its bitmap again from the
        /// same file name.
        /// </summary>
        private void MakeCloneBackIllustImageToCanvas(Canvas canvas,
            ImageRect OrgBackIllust, PageData page)
        {
            ImageRect clonedImage = new ImageRect();
            clonedImage.ImageType = ImageRect.ImageTypes.Illust;
            Canvas.SetLeft(clonedImage, Canvas.GetLeft(OrgBackIllust));
            Canvas.SetTop(clonedImage, Canvas.GetTop(OrgBackIllust));
            clonedImage.Width = OrgBackIllust.Width;
            clonedImage.Height = OrgBackIllust.Height;
            // Suffix "0" is used here, while the element looked up before the second spread
            // illustration is rebuilt uses suffix 1.
            clonedImage.Name = BACK_ILLUST_NAME_PREFIX + "0";

            if (!page.SpreadTwoPage)
                clonedImage.IllustType = ImageRect.IllustTypes.BackPage;
            else
                clonedImage.IllustType = ImageRect.IllustTypes.BackPgLeft;
            clonedImage.myParent = this;
            Panel.SetZIndex(clonedImage, LAYER_BACK_ILLUSTP);

            canvas.Children.Add(clonedImage);

            clonedImage.FileName = string.Copy(OrgBackIllust.FileName);
            BitmapImage bmp = LoadIllustFileToBitmap(clonedImage.FileName, true, clonedImage);

            // スポイト色差し替え判定
            bool changed = OrgBackIllust.OrgColor != "" ? true : false;
            // A non-empty OrgColor means the original had a replaced colour, so the freshly loaded
            // bitmap is recoloured from OrgColor to the current BackSpuitColor. OrgColor and
            // ChangeColor are then copied so the clone carries the same recolour state.
            if (changed)
                clonedImage.Source = ChangeColorForImage(bmp, OrgBackIllust.OrgColor, BackSpuitColor);
            else
                clonedImage.Source = bmp;
            clonedImage.OrgColor = OrgBackIllust.OrgColor;
            clonedImage.ChangeColor = OrgBackIllust.ChangeColor;
        }

        // 2015/11/12 larger sizeにしたらframeの再描画が必要になった
        // ページ毎に変更した際に前のページのframe情報が残るのでcurrentページは飛ばして描画する必要がある
        public void ReDrawFrameDesignAfterAllPages(int PageIndex, bool AfterLoadPage)
        {
            // Same as the four-argument form with NoSavePageContents and OnlyCheck false; the
            // result is discarded.
            ReDrawFrameDesignAfterAllPages(PageIndex, AfterLoadPage, false);
        }

        public bool ReDrawFrameDesignAfterAllPages(int PageIndex, bool AfterLoadPage, bool NoSavePageContents)
        {
            return ReDrawFrameDesignAfterAllPages(PageIndex, AfterLoadPage, NoSavePageContents, false);
        }

        /// <summary>
        /// Reloads every page from PageIndex onward that has an OUTER or USHAPED frame and is not a
        /// spread, then reloads the current page. Returns true when at least one such page was
        /// found. With OnlyCheck it only reports this and redraws nothing, although the current
        /// page is still saved first unless NoSavePageContents is set.
        /// </summary>
        public bool ReDrawFrameDesignAfterAllPages(int PageIndex, bool AfterLoadPage, bool NoSavePageContents, bool OnlyCheck)
        {
            // The current page is saved first because the loop reuses the canvases and empties
            // them with AllClearItemAndETC.
            if (NoSavePageContents == false)
                SavePageContents(CurrentPageIdx);

            bool ErrorExitFlag = false;

            Canvas tmpc = CanvasAreaX; // 前のページを描いたキャンバスに戻しておくため
            for (int ii = PageIndex; ii < PageDatas.GetPageCount(); ii++)
            {
                // currentページは後で行う
                if (ii == CurrentPageIdx) continue;

                // 効率化 ループは処理に時間が掛かるので枠の有無を最初に判定するようにしないと上手くいかない
                PageData currData = PageDatas.GetPageData(ii);
                // 空ページはスキップ (見開きの枠がある場合ListIndexOutOfBoundsExceptionが発生する事がある)
                if (currData.IsEmptyPage) continue;
                // Only OUTER and USHAPED frames cause a reload; frameless pages and other frame
                // types are skipped before any costly loading.
                if (currData.FrameType != PageData.FrameTypes.OUTER &&
                    currData.FrameType != PageData.FrameTypes.USHAPED) continue;

                // A spread page with such a frame is not reloaded, and the extra ii++ in the else
                // branch also skips the index after it.
                if (currData.SpreadTwoPage == false) // fullspreadならrestore処理は不必要
                {
                    ErrorExitFlag = true; // 作り直し処理が必要()
                    if (OnlyCheck) continue; // OnlyCheckの場合はジャスフィットキャンバス処理は実行しなくていい

                    // Each page is reloaded on the canvas chosen for its position: the canvas is
                    // cleared, the template is read when its file exists or embedded text data is
                    // present, the contents are loaded, and the thumbnail is rebuilt after drawing
                    // finishes. Example: with PageIndex 3, CurrentPageIdx 4 and OUTER frames on
                    // pages 5 and 6, pages 5 and 6 are reloaded here and page 4 after the loop.
                    ChangeJustFitCanvas(currData.SpreadTwoPage, ii);

                    AllClearItemAndETC();
                    // Layout and template 読み込み
                    if (File.Exists(currData.TemplateName) || currData.TemplateTextData != null)
                        fileMgr.ReadTemplateFile(currData.TemplateName, null, false, currData, ii);

                    // image, illust 読み込み
                    LoadPageContents(ii);
                    WaitDrawFinishAndRemakePageThumb(ii, true, true, null);
                }
                else
                    ii++;
            }

            // The check-only mode ends here with the flag alone.
            if (OnlyCheck) return ErrorExitFlag;

            // currentページは後で枠だけ再描画しておく（効率化）
            if (AfterLoadPage && ErrorExitFlag) // 作り直し処理が必要()
            {
                // The current page is reloaded only when AfterLoadPage is set and some other page
                // needed reloading, and no thumbnail is rebuilt for it.
                PageData currData = PageDatas.GetPageData(CurrentPageIdx);
                // ChangeJustFitCanvas sets panel visibility for the current page's layout, and the
                // line after it replaces its canvas choice with the one saved before the loop.
                ChangeJustFitCanvas(currData.SpreadTwoPage, CurrentPageIdx);
                CanvasAreaX = tmpc; // 前のページを描いたキャンバスに戻しておくため
                AllClearItemAndETC();
                // Layout and template 読み込み
                if (File.Exists(currData.TemplateName) || currData.TemplateTextData != null)
                    fileMgr.ReadTemplateFile(currData.TemplateName, null, false, currData, CurrentPageIdx);

                // image, illust 読み込み
                LoadPageContents(CurrentPageIdx);
            }
            return ErrorExitFlag;
        }

        /// <summary>
        /// Has an effect only in two-page view. A spread page uses CanvasArea1 alone and hides
        /// CanvasArea1R and CanvasArea2. Other pages alternate by index parity: normally even goes
        /// to CanvasArea1 and odd to CanvasArea2, while with PageThumbOpositeDir even goes to
        /// CanvasArea1R. Example: index 3 in normal direction draws into CanvasArea2. In
        /// single-page view CanvasAreaX keeps its current value.
        /// </summary>
        public void ChangeJustFitCanvas(bool SpreadPage, int PageIndex)
        {
            if (!ViewSpreadTwoPage) return;
            if (SpreadPage)
            {
                CanvasAreaX = CanvasArea1;
                if (CanvasArea1.Visibility != System.Windows.Visibility.Visible)
                    CanvasArea1.Visibility = System.Windows.Visibility.Visible;
                if (CanvasArea1R.Visibility == System.Windows.Visibility.Visible)
                    CanvasArea1R.Visibility = System.Windows.Visibility.Collapsed;
                if (CanvasArea2.Visibility == System.Windows.Visibility.Visible)
                    CanvasArea2.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                if (PageThumbOpositeDir == false)
                {
                    if (PageIndex % 2 == 0) CanvasAreaX = CanvasArea1;
                    else CanvasAreaX = CanvasArea2;

                    if (CanvasArea1.Visibility != System.Windows.Visibility.Visible)
                        CanvasArea1.Visibility = System.Windows.Visibility.Visible;
                    if (CanvasArea2.Visibility != System.Windows.Visibility.Visible)
                        CanvasArea2.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    if (PageIndex % 2 == 0) CanvasAreaX = CanvasArea1R;
                    else CanvasAreaX = CanvasArea2;

                    if (CanvasArea1R.Visibility != System.Windows.Visibility.Visible)
                        CanvasArea1R.Visibility = System.Windows.Visibility.Visible;
                    if (CanvasArea2.Visibility != System.Windows.Visibility.Visible)
                        CanvasArea2.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// NONE checks the delete button, and AROUND, USHAPED, FOOTER, HEADER and OUTER check
        /// FramePattern1 to FramePattern5 in that order; any other value leaves the buttons
        /// unchanged.
        /// </summary>
        private void SetFrameDesignToScreen(PageData.FrameTypes type)
        {
            // 枠デザインの種類に応じたボタンを選択状態にする
            if (type == PageData.FrameTypes.NONE)
                FrameDelete.IsChecked = true;
            else if (type == PageData.FrameTypes.AROUND)
                FramePattern1.IsChecked = true;
            else if (type == PageData.FrameTypes.USHAPED)
                FramePattern2.IsChecked = true;
            else if (type == PageData.FrameTypes.FOOTER)
                FramePattern3.IsChecked = true;
            else if (type == PageData.FrameTypes.HEADER)
                FramePattern4.IsChecked = true;
            else if (type == PageData.FrameTypes.OUTER)
                FramePattern5.IsChecked = true;
        }

        /// <summary>
        /// Trims the page's lists to the items the load actually placed, removing every entry from
        /// each counter onward. The image file and data lists are cut together and the image
        /// selection list is refreshed, and illustrations are cut the same way. Text trimming
        /// treats TextItemNameList as running in parallel with TextDataList.
        /// </summary>
        private void ClearImageAndText4LoadPage(int imageCounter, int illustCounter, int textCounter, Canvas canvas, PageData page)
        {
            // イメージデータの解放処理
            // param imageCounter:初期化した配置しているイメージデータの個数を返す
            if (page.ImageFileList.Count > imageCounter)
            {
                // 不要になったイメージデータを解放
                page.ImageFileList.RemoveRange(imageCounter, page.ImageFileList.Count - imageCounter);
                page.ImageDataList.RemoveRange(imageCounter, page.ImageDataList.Count - imageCounter);
                SetAllImageSelectionLB();
            }
            if (page.IllustFileList.Count > illustCounter)
            {
                // 不要になったイラストデータを解放
                // param illustCounter:初期化した配置しているイラストデータの個数を返す
                page.IllustFileList.RemoveRange(illustCounter, page.IllustFileList.Count - illustCounter);
                page.IllustDataList.RemoveRange(illustCounter, page.IllustDataList.Count - illustCounter);
            }
            // テキストデータの解放処理
            // param textCounter:初期化した配置しているテキストデータの個数を返す
            if (page.TextDataList.Count > textCounter && page.TextItemNameList.Count > 0)
            {
                // Example: with 5 text entries, textCounter 2 and names "A", "PTEXT_TITLE1" and
                // "B" at positions 2 to 4, "A" is removed, the title is kept and pos moves to 3,
                // and "B" is removed, leaving 3 entries.
                int totalt = page.TextDataList.Count - textCounter;
                int pos = textCounter;
                // A page number or title at the current index is kept, and the index moves past it
                // so the items after it are still examined.
                for (int tt = 0; tt < totalt; tt++)
                {
                    // ページ番号とページタイトルは解放しては駄目
                    if (!page.TextItemNameList[pos].StartsWith("PTEXT_NUMBLE") &&
                        !page.TextItemNameList[pos].StartsWith("PTEXT_TITLE"))
                    {
                        // Both lists lose the entry at the same position so their indexes stay
                        // aligned.
                        page.TextDataList.RemoveAt(pos);
                        page.TextItemNameList.RemoveAt(pos);
                    }
                    else
                        pos++;
                }
            }
        }
        /// <summary>
        /// Stores the element's current Source in the cache, replacing any bitmap already held
        /// under the same key. UniqueID is set to the current entry count, but the key is built
        /// only from FileName and Name, so UniqueID does not affect which entry is used.
        /// </summary>
        private void AddImageInfo2CasheInfo(ImageRect image)
        {
            // Imagecacheに指定した画像を登録しておく
            // imageがnewされるたびに名前が付与されるわけではないので、別に名前を作る
            image.UniqueID = dicImageCashe.Count;
            // The Source is cast to BitmapSource when stored, so the element must already hold a
            // bitmap source at this point.
            string key = GetImageCacheKey(image);
            if (dicImageCashe.ContainsKey(key) == false)
                dicImageCashe.Add(key, (BitmapSource)image.Source);
            else
                dicImageCashe[key] = (BitmapSource)image.Source;
        }
        public string GetImageCacheKey(ImageRect image)
        {
            return GetImageCacheKey(image, 0, 0, null);
        }

        /// <summary>
        /// With an element the key is "FileName,Name", for example "a.png,img1"; without one it is
        /// the given FileName and Mono, for example "b.png,0".
        /// </summary>
        public string GetImageCacheKey(ImageRect image, int Mono, int nRotation, string FileName)
        {
            if (image == null)
                return FileName + "," + Mono.ToString();
            else
                return image.FileName + "," + image.Name;
        }
        public void RemoveImageCacheInfo(ImageRect image)
        {
            string key = GetImageCacheKey(image);
            if (dicImageCashe.ContainsKey(key)) dicImageCashe.Remove(key);
        }
        public void LoadImageFromFile(ImageRect image)
        {
            LoadImageFromFile(image, false);
        }
        public void LoadImageFromFile(ImageRect image, bool NoUseCache)
        {
            LoadImageFromFile(image, NoUseCache, false, null, 0, 0);
        }
        /// <summary>
        /// Main loader. The file name comes from the element or from FileName. A cache hit assigns
        /// the cached bitmap and returns null without resizing. Monochrome requests are handed to
        /// MakeMonochromeImage. Otherwise the file is decoded from memory. For printing the decoded
        /// bitmap is returned; on screen the element is resized and its Source is returned.
        /// </summary>
        public BitmapImage LoadImageFromFile(ImageRect image, bool NoUseCache, bool ForPrint,
                                             string FileName, int Mono, int nRotation)
        {
            string fname = image != null ? image.FileName : FileName;
            // A null, empty or nonexistent file name returns null without touching the element.
            if (fname == null || fname == "" || !File.Exists(fname)) return null;

            // Printing on a 32-bit OS returns an empty BitmapImage rather than reading the file.
            if (Is32BitOs && ForPrint)
                return new BitmapImage(); // 64bitしか対応していない
            bool already_loaded = false;
            BitmapImage bmpReturn = null;
            int ImageMono = image != null ? image.Monochrome : Mono;
            int nRot = image != null ? image.RotateAngle : nRotation;
            string key = GetImageCacheKey(image);
            // The cache is consulted only with an element, NoUseCache false and the CacheImage
            // setting on.
            if (image != null && NoUseCache == false && actSettings.CacheImage && dicImageCashe.ContainsKey(key))
            {
                image.Source = dicImageCashe[key];
                already_loaded = true;
            }
            else
            {
                // Monochrome loading is delegated completely, and because ImageMono > 0 the resize
                // step at the end is also skipped.
                if (ImageMono > 0)
                    bmpReturn = MakeMonochromeImage(image, ImageMono, NoUseCache, ForPrint, FileName);
                else
                {
                    // Bitmapのキャッシュをしないモード、ポスター作成時はこっちのルートを通る
                    // create bitmap
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    // jpeg or png ファイルが破損している時に フリーズするので、メモリに展開してから渡す

                    using (var stream = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] result = new byte[stream.Length];
                        stream.Read(result, 0, (int)stream.Length);

                        System.IO.MemoryStream mstream = null;
                        // Plain images, and loads without an element, use the bytes as they are;
                        // other image types such as illustrations are decrypted with
                        // CryptLibrary.DecryptBinary first.
                        if (image == null || image.ImageType == ImageRect.ImageTypes.Image)
                            mstream = new System.IO.MemoryStream(result);
                        else
                        {
                            // illust などはファイルサイズ圧縮などのため暗号化されてるので、戻す
                            byte[] dec = CryptLibrary.DecryptBinary(result, ILLUST_PASSWORD);
                            mstream = new System.IO.MemoryStream(dec);
                        }
                        bmp.StreamSource = mstream;

                        if (image != null) image.Opacity = 1.0;

                        // Rotation is applied only for the screen, and only for 90, 180 and 270;
                        // any other angle leaves the bitmap unrotated.
                        if (!ForPrint)
                        {
                            if (nRot == 90) bmp.Rotation = Rotation.Rotate90;
                            else if (nRot == 180) bmp.Rotation = Rotation.Rotate180;
                            else if (nRot == 270) bmp.Rotation = Rotation.Rotate270;
                        }

                        // OnLoad decodes the whole image during EndInit, so the bitmap no longer
                        // needs the stream afterwards, and Freeze makes it immutable and usable
                        // from other threads.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.CreateOptions = BitmapCreateOptions.None;
                        bmp.EndInit();
                        bmp.Freeze();

                        if (bmp.PixelWidth <= 1)
                        {
                            Debug.WriteLine("");
                        }
                        // For a quarter-turn rotation, the decoded bitmap's pixel size is recorded
                        // on the element.
                        if (!ForPrint && (image.RotateAngle == 90 || image.RotateAngle == 270))
                        {
                            image.RealPixelWidth = bmp.PixelWidth;
                            image.RealPixelHeight = bmp.PixelHeight;
                        }

                        // When caching is wanted, or on a 32-bit OS, a second bitmap is decoded
                        // from the same memory stream. The stream is rewound first so reading
                        // starts from its first byte, quality options are applied through
                        // SetImageQualityCommon, and the rotation is copied across.
                        if (NoUseCache == false && (actSettings.CacheImage || Is32BitOs))
                        {
                            // memory streamに共有ロックかかるので、作りなおす
                            BitmapImage bmp2 = new BitmapImage();
                            bmp2.BeginInit();
                            // stream position に注意！
                            mstream.Seek(0, SeekOrigin.Begin);
                            bmp2.StreamSource = mstream;
                            // 画質オプション追加
                            SetImageQualityCommon(image, bmp, bmp2);
                            bmp2.Rotation = bmp.Rotation;
                            bmp2.CacheOption = BitmapCacheOption.OnLoad;
                            bmp2.CreateOptions = BitmapCreateOptions.None;
                            bmp2.EndInit();
                            bmp2.Freeze();
                            bmp = bmp2;
                        }
                        else if (actSettings.CacheImage && !Is32BitOs && image != null)
                        {
                            // イラストは単色変更時に色付けするのにコピーが必要なので。。。
                            // 64bit版はcacheがなぜか効かないので、あえてここでbitmap化しておくべし！
                            BitmapImage bmp2 = new BitmapImage();
                            bmp2.BeginInit();
                            // stream position に注意！
                            mstream.Seek(0, SeekOrigin.Begin);
                            bmp2.StreamSource = mstream;
                            // 画質オプション追加
                            SetImageQualityCommon(image, bmp, bmp2);
                            bmp2.Rotation = bmp.Rotation;
                            bmp2.CacheOption = BitmapCacheOption.OnLoad;
                            bmp2.CreateOptions = BitmapCreateOptions.None;
                            bmp2.EndInit();
                            bmp2.Freeze();
                            bmp = bmp2;
                        }
                    }

                    // The element shows the final bitmap, and printing also returns it.
                    if (image != null) image.Source = bmp;
                    if (ForPrint) bmpReturn = bmp;

                    // Registration happens after Source is set because AddImageInfo2CasheInfo
                    // reads the element's Source.
                    if (!NoUseCache && actSettings.CacheImage)
                        AddImageInfo2CasheInfo(image);
                }
            }
            // After a fresh, non-monochrome load for the screen, the element is sized by its draw
            // mode and its Source becomes the return value.
            if (!already_loaded && ImageMono <= 0)
            {
                if (!ForPrint)
                {
                    ReSizeImageForLoadImage(image);

                    // 画像読込直後見えなかった問題対応
                    bmpReturn = (BitmapImage)image.Source;
                }
            }
            return bmpReturn;
        }

        /// <summary>
        /// Sizes the loaded image by calling toolbar handlers with null sender and arguments:
        /// MaxSize uses the max-size handler, FitToFrame uses the fit handler, and a non-positive
        /// ImageResizeX uses the size-rate handler. A positive ImageResizeX in any other mode
        /// leaves the size alone.
        /// </summary>
        private void ReSizeImageForLoadImage(ImageRect image)
        {
            if (image.DrawMode == ImageRect.DrawModes.MaxSize)
                ImageMaxSize_Click(null, null);
            else if (image.DrawMode == ImageRect.DrawModes.FitToFrame)
                ImageFitSize_Click(null, null);
            else if (image.ImageResizeX <= 0)
                ImageSizeRate_ValueChanged(null, null);
        }
        /// <summary>
        /// Registers every visible line, rectangle and ellipse on the canvas in the page's three
        /// parallel design-item lists, with an empty colour and opacity 0. Entries are only
        /// appended, so existing entries stay and each call adds new ones.
        /// </summary>
        private void InitializeDesignItemInfo(ref PageData page, Canvas canvas)
        {
            // １ページ内の線、矩形、楕円初期化

            for (int i = 0; i < canvas.Children.Count; i++)
            {
                if (canvas.Children[i].Visibility != System.Windows.Visibility.Visible) continue;
                if (canvas.Children[i] is FrameworkElement)
                {
                    FrameworkElement framElm = (FrameworkElement)canvas.Children[i];
                    if (framElm.Name.StartsWith(LINE_NAME_PREFIX) || framElm.Name.StartsWith(RECT_NAME_PREFIX) ||
                        framElm.Name.StartsWith(CIRCLE_NAME_PREFIX))
                    {
                        page.DesignItemNames.Add(framElm.Name);
                        page.DesignItemColors.Add("");
                        page.DesignItemOpacities.Add(0);
                    }
                }
            }
        }

        public void AddPageNumberAndPageTitle(int PageIndex)
        {
            AddPageNumberAndPageTitle(null, PageIndex);
        }

        public void AddPageNumberAndPageTitle(Canvas SpecificCanvas, int PageIndex)
        {
            AddPageNumberAndPageTitle(SpecificCanvas, PageIndex, false, null);
        }

        /// <summary>
        /// Picks the template set: a spread uses ReadyMadeItems2, and single-page view or printing
        /// of a non-spread uses ReadyMadeItems1. In two-page view the choice depends on parity and
        /// direction: normally even uses ReadyMadeItems1 and odd ReadyMadeItems1R, and the reverse
        /// when PageThumbOpositeDir is set. Printing reads page.SpreadTwoPage, so page must be
        /// given when ForPrint is true.
        /// </summary>
        public void AddPageNumberAndPageTitle(Canvas SpecificCanvas, int PageIndex, bool ForPrint, PageData page)
        {
            Canvas canvas = CanvasAreaX;
            if (SpecificCanvas != null) canvas = SpecificCanvas;
            FrameworkElement[] ReadyMadeItemsX = null;
            if ((!ForPrint && SpreadTwoPage) || (ForPrint && page.SpreadTwoPage))
                ReadyMadeItemsX = ReadyMadeItems2;
            else
            {
                if ((!ForPrint && !ViewSpreadTwoPage) || ForPrint)
                    ReadyMadeItemsX = ReadyMadeItems1;
                else
                {
                    if (PageThumbOpositeDir == false)
                    {
                        if (PageIndex % 2 == 0)
                            ReadyMadeItemsX = ReadyMadeItems1;
                        else
                            ReadyMadeItemsX = ReadyMadeItems1R;
                    }
                    else
                    {
                        if (PageIndex % 2 == 0)
                            ReadyMadeItemsX = ReadyMadeItems1R;
                        else
                            ReadyMadeItemsX = ReadyMadeItems1;
                    }
                }
            }
            int dummy = 0;
            // 一応同一ページの２重追加防止のため１つ目のページテキストがあるかチェック
            object text00 = GetObjectFromCanvasByName(ReadyMadeItemsX[0].Name, false, ref dummy, canvas);
            // If the canvas already holds a TextArea named like the first template item, nothing
            // is added, which prevents adding the texts twice to one page.
            if (text00 != null && text00.GetType() == typeof(TextArea)) return;
            for (int i = 0; i < ReadyMadeItemsX.Length; i++)
            {
                // 見開きページの右側に印刷するモードがon && 見開きページでないページの場合は左右反転のコピーを貼り付ける
                // 印刷時に見開きオプションが on で 見開きページなら見開き用を印刷
                if ((!ForPrint && !SpreadTwoPage || ForPrint && !page.SpreadTwoPage) &&
                    ((!PageThumbOpositeDir && PageIndex % 2 == 1) || (PageThumbOpositeDir && PageIndex % 2 == 0)) &&
                    ReadyMadeItemsX[i].GetType() == typeof(TextArea))
                {
                    TextArea OrgText = (TextArea)ReadyMadeItemsX[i];
                    // AttrListToString runs on the template before DeepCopy, and setTextList and
                    // StringToAttrList run on the copy afterwards.
                    OrgText.AttrListToString();
                    TextArea tmpText = (TextArea)DeepCopy(OrgText);
                    // クローンペースト
                    // left位置の補正を行う
                    double PaperWidth = mmToDot(PaperSizeX);
                    // The left edge is mirrored across the paper width: left' = width − left −
                    // item width. For example, with 600 dots of paper, left 20 and width 100, the
                    // copy starts at 480.
                    Canvas.SetLeft(tmpText, PaperWidth - Canvas.GetLeft(OrgText) - OrgText.Width);
                    tmpText.IsEnabled = true;
                    tmpText.myParent = this;
                    tmpText.AllowDrop = true;
                    tmpText.Focusable = true;
                    tmpText.focusReady = false;
                    tmpText.keyInFinish = true;
                    tmpText.setTextList();
                    tmpText.StringToAttrList();
                    Panel.SetZIndex(tmpText, LAYER_TEXT_BOX);
                    canvas.Children.Add(tmpText);

                    // Mouse handlers and the tooltip are attached only for the screen.
                    if (ForPrint == false)
                    {
                        AddMouseEventHandler4TextArea(tmpText);
                        tmpText.InvalidateLayout = true;
                        tmpText.UpdateToolTip();
                    }
                }
                else
                {
                    if (ReadyMadeItemsX[i].GetType() == typeof(TextArea))
                    {
                        // On screen a deep copy with mouse handlers is added. For printing, the
                        // template element itself is moved onto the canvas after being detached
                        // from any Canvas parent, so it leaves the canvas it was on before.
                        if (ForPrint == false)
                        {
                            TextArea OrgText = (TextArea)ReadyMadeItemsX[i];
                            OrgText.AttrListToString();
                            TextArea tmpText = (TextArea)DeepCopy(OrgText);
                            AddMouseEventHandler4TextArea(tmpText);
                            tmpText.InvalidateLayout = true;
                            tmpText.UpdateToolTip();
                            tmpText.IsEnabled = true;
                            tmpText.myParent = this;
                            tmpText.AllowDrop = true;
                            tmpText.Focusable = true;
                            tmpText.focusReady = false;
                            tmpText.keyInFinish = true;
                            tmpText.setTextList();
                            tmpText.StringToAttrList();
                            Panel.SetZIndex(tmpText, LAYER_TEXT_BOX);
                            canvas.Children.Add(tmpText);
                        }
                        else
                        {
                            if (ReadyMadeItemsX[i].Parent != null && ReadyMadeItemsX[i].Parent.GetType() == typeof(Canvas))
                                ((Canvas)ReadyMadeItemsX[i].Parent).Children.Remove(ReadyMadeItemsX[i]);
                            canvas.Children.Add(ReadyMadeItemsX[i]);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Gives every thumbnail whose shadow is not black the unselected look: blur 7, direction
        /// 315, depth 3, black. The casts require the layout PagePanel → Grid → StackPanel →
        /// StackPanel → Grid.
        /// </summary>
        public void ForceClearSelectStateForAllPageThumbnail()
        {
            for (int i = 0; i < PagePanel.Children.Count; i++)
            {
                Grid gPageThumb = (Grid)PagePanel.Children[i];
                StackPanel sp = (StackPanel)gPageThumb.Children[0];
                for (int j = 0; j < sp.Children.Count; j++)
                {
                    StackPanel spb = (StackPanel)sp.Children[j];
                    Grid g = (Grid)spb.Children[0];
                    DropShadowEffect ef = g.Effect as DropShadowEffect;
                    if (ef != null && ef.Color != System.Windows.Media.Colors.Black)
                    {
                        ef.BlurRadius = 7.0;
                        ef.Direction = 315;
                        ef.ShadowDepth = 3;
                        ef.Color = System.Windows.Media.Colors.Black;
                    }
                }
            }
        }

        /// <summary>
        /// Switches one thumbnail between the unselected shadow and the selected one (blur 15,
        /// direction -90, depth 2, cyan), then resizes through its parent StackPanel. The grid's
        /// Effect must be a DropShadowEffect and its parent a StackPanel.
        /// </summary>
        public void SetPageThumbnailState(Grid grid, bool IsSelected)
        {
            DropShadowEffect ef = (DropShadowEffect)grid.Effect;
            StackPanel sp = (StackPanel)grid.Parent;
            if (!IsSelected)
            {
                ef.BlurRadius = 7.0;
                ef.Direction = 315;
                ef.ShadowDepth = 3;
                ef.Color = System.Windows.Media.Colors.Black;
            }
            else
            {
                ef.BlurRadius = 15.0;
                ef.Direction = -90;
                ef.ShadowDepth = 2;
                ef.Color = System.Windows.Media.Colors.Cyan;
            }
            SetPageImageSizeWH(sp);
        }

        /// <summary>
        /// Counts the ImageRect children of CanvasAreaX by name prefix; only elements whose exact
        /// type is ImageRect are counted. The illustration tab is shown only when at least one
        /// illustration exists and selectedIllust is set, and the image tab only when at least one
        /// image exists.
        /// </summary>
        public void CheckAndReDispImageAndIllustListBox()
        {
            int imageLaysers = 0;
            int illustLayers = 0;
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
            {
                if (CanvasAreaX.Children[i].GetType() == typeof(ImageRect))
                    if (((ImageRect)CanvasAreaX.Children[i]).Name.StartsWith(IMAGE_NAME_PREFIX))
                        imageLaysers++;
                    else if (((ImageRect)CanvasAreaX.Children[i]).Name.StartsWith(ILLUST_NAME_PREFIX))
                        illustLayers++;
            }
            // イラスト選択タブの選択部分
            TabIllust.Visibility = illustLayers == 0 || selectedIllust == null ?
                System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // 画像選択タブの選択部分
            TabImage.Visibility = imageLaysers == 0 ?
                System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
    }
}

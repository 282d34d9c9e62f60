/*
 * Transfers a page's contents between the canvas items and the page's stored PageData, in both
 * directions. SavePageContents walks the canvas children in order and records photos,
 * illustrations and text areas into parallel lists, one entry per item. LoadPageContents walks the
 * target canvas in the same order and consumes those lists with running cursors, so the two depend
 * on the canvas holding the same items in the same order. Loading also repairs broken photo links,
 * substitutes fonts that are not installed, restores title and number texts by name in a separate
 * pass, and lays text out at once when printing. It ends by applying per-item geometry overrides
 * through ApplyAddtionalDataToItemAttribute, while the shorter LoadPageContents overloads only
 * fill in defaults and forward to the nine-argument one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD
    {
        #region //ページ情報、アイテム情報のやり取り

        /// <summary>
        /// Captures the current state of CanvasAreaX into the PageData at pageIndex. Text areas
        /// append one entry to each of the text, attribute, default attribute, name, overflow and
        /// spacing lists, so index k in every one of those lists describes the same text area. The
        /// loader's single text cursor depends on that alignment.
        /// </summary>
        public void SavePageContents(int pageIndex)
        {
            PageData pageData = PageDatas.GetPageData(pageIndex);

            if (pageData == null || pageData.IsEmptyPage) return; //全くの白紙ページは保存しない

            // The lists are built fresh and assigned to the page data only at the end, so they
            // replace the previous lists rather than adding to them.
            var targetImageFileList = new List<string>();
            var targetImageDataList = new List<ImageData>();
            var targetIllustFileList = new List<string>();
            var targetIllustDataList = new List<ImageData>();
            var targetObjList = new List<FrameworkElement>();
            var targetTextList = new List<string>();
            var targetTextDefAttrList = new List<string>();
            var targetTextAttrList = new List<string>();
            var targetTextItemNameList = new List<string>();
            var targetTextOverflowList = new List<bool>();
            var targetSpacePercentagesList = new List<List<int>>();
            var targetFmtTextList = new List<List<System.Windows.Media.FormattedText>>();
            var targetTextGeomList = new List<List<System.Windows.Media.Geometry>>();

            // When the page has no template name, or its template file is absent and no template
            // text data is held, text areas are left out of the save and all text lists end up
            // empty.
            var DoNotSavePt = pageData.TemplateName == "" || (!File.Exists(pageData.TemplateName) && pageData.TemplateTextData == null);

            // Reset first so that a background path deleted since the last save does not survive;
            // it is set again below only if a child with that name is still on the canvas.
            pageData.IllustPath1 = null;
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
            {
                if (CanvasAreaX.Children[i] is System.Windows.FrameworkElement)
                {
                    // EPS取り込みの背景パスは、ページ読み込み時に復元できるようページデータに残す
                    if (((System.Windows.FrameworkElement)CanvasAreaX.Children[i]).Name == BACKILLUST_PATH1)
                        pageData.IllustPath1 = fileMgr.ConvertPathToPath4Illust((System.Windows.Shapes.Path)CanvasAreaX.Children[i]);
                    // Items named in OriginalItemList are not saved at all. Of the rest, only
                    // those not named in TemplateItemList go into ObjList, while template photos
                    // and text areas are still recorded below through their own lists.
                    if (!OriginalItemList.ContainsKey(((System.Windows.FrameworkElement)CanvasAreaX.Children[i]).Name))
                    {
                        if (!TemplateItemList.ContainsKey(((System.Windows.FrameworkElement)CanvasAreaX.Children[i]).Name)) targetObjList.Add((System.Windows.FrameworkElement)CanvasAreaX.Children[i]);

                        if (CanvasAreaX.Children[i].GetType() == typeof(ImageRect))
                        {
                            ImageRect imageRect = (ImageRect)CanvasAreaX.Children[i];
                            ImageData ImgData = fileMgr.GetImageDataFromImageRect(imageRect);

                            // Photos and illustrations go to separate list pairs, and in each pair
                            // the file name and the image data are added together so they stay at
                            // the same index.
                            if (imageRect.ImageType == ImageRect.ImageTypes.Image)
                            {
                                targetImageFileList.Add(imageRect.FileName);
                                targetImageDataList.Add(ImgData);
                            }
                            else
                            {
                                targetIllustFileList.Add(imageRect.FileName);
                                targetIllustDataList.Add(ImgData);
                            }
                        }
                        if (!DoNotSavePt && CanvasAreaX.Children[i].GetType() == typeof(TextArea))
                        {
                            TextArea text = (TextArea)CanvasAreaX.Children[i];

                            // Converts the area's line and attribute lists into their string
                            // forms, so Text and Attrib read below hold the current edits.
                            text.TextListToStringText();
                            text.AttrListToString();

                            //オーバーフロー名または本文名が付いているなら、次のオーバーフロー（本文）にリンクされてるかをサーチ
                            bool isLinked = false;
                            // After the loop, j points at the first TextArea whose LinkName equals
                            // this text's name, or equals the child count when there is none;
                            // isLinked tells the two cases apart before j is used as an index.
                            int j;
                            for (j = 0; j < CanvasAreaX.Children.Count; j++)
                                if (CanvasAreaX.Children[j] is TextArea && ((TextArea)CanvasAreaX.Children[j]).LinkName == text.Name)
                                {
                                    isLinked = true;
                                    break;
                                }
                            //リンクされているならそのテキストエリアを保護、いないならそのテキストは保護しない
                            if (isLinked && ((TextArea)CanvasAreaX.Children[j]).OverflowArea && (text.LinkName.Length <= 0 || text.OverflowArea))
                                text.Text = "";

                            //標題、場所、通し番号、中綴じのページ数/部数（カスタムページ番号が一致）は保存しないようにする
                            if (text.PastLinkName != "" && text.LinkTextStringIndex != -1 || text.Name.StartsWith("PTEXT_NUMBLE"))
                            {
                                // Items reaching here have a non-empty PastLinkName with a
                                // LinkTextStringIndex other than -1, or a name starting with
                                // PTEXT_NUMBLE, since && binds tighter than ||. An empty string
                                // keeps their slot, and the content is regenerated on load, unless
                                // the custom page number flag is present and true.
                                bool UseCustomPageNo = false;
                                bool? use = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, text.DefAttr); //カスタムページを決めてる場合のカスタムページ番を使う設定はあるか
                                if (use.HasValue)
                                {
                                    use = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, text.DefAttr);
                                    // UseCustomPageNo becomes true only when the attribute exists
                                    // in DefAttr and is true; an absent attribute counts as false.
                                    UseCustomPageNo = use.GetValueOrDefault() == true && use.HasValue;
                                }
                                if (!UseCustomPageNo)
                                    targetTextList.Add("");
                                else
                                    targetTextList.Add((string)text.Text);//カスタムページ番号を使うのだからこそ保存必須
                            }
                            else //他の文字データも保管
                                targetTextList.Add((string)text.Text);

                            // These adds run for every text area that reached this block,
                            // whichever branch chose its text, which keeps the six text lists the
                            // same length.
                            targetTextAttrList.Add((string)text.Attrib);
                            targetTextDefAttrList.Add((string)text.DefAttrib);
                            targetTextItemNameList.Add((string)string.Copy(text.Name));
                            targetTextOverflowList.Add((bool)text.OverflowArea);
                            targetSpacePercentagesList.Add(text.SpacePercentages);

                            // Formatted text is cached only when TextDispTuning is on, taken from
                            // the horizontal or vertical list according to Dir; it lines up with
                            // the other lists only while that setting stays the same between save
                            // and load.
                            if (actSettings.TextDispTuning) targetFmtTextList.Add((!text.Dir) ? text.listFT : text.listFTv);
                            // A null is added for horizontal text so the geometry list keeps one
                            // slot per text area and its indexes match the other text lists.
                            if (actSettings.TextDispTuningV) targetTextGeomList.Add(text.Dir ? text.listTextGeom : null);
                        }
                    }
                }
            }

            pageData.TextDataList = targetTextList;
            pageData.TextDefAttrList = targetTextDefAttrList;
            pageData.TextAttrList = targetTextAttrList;
            pageData.TextItemNameList = targetTextItemNameList;
            pageData.TextOverflowList = targetTextOverflowList;
            pageData.TextSpaceValList = targetSpacePercentagesList;

            pageData.ObjList = targetObjList;
            pageData.ImageFileList = targetImageFileList;
            pageData.ImageDataList = targetImageDataList;
            pageData.IllustFileList = targetIllustFileList;
            pageData.IllustDataList = targetIllustDataList;
            // With a tuning setting off, the matching list on the page data is not replaced and
            // keeps whatever it held before.
            if (actSettings.TextDispTuning) pageData.FmtTextList = targetFmtTextList;
            if (actSettings.TextDispTuningV) pageData.TextGeomList = targetTextGeomList;

            // Called on every save that gets past the early return, whether or not anything
            // differs from the stored page.
            PageDatas.SetTouchFlag();
        }

        /// <summary>
        /// Returns through the ref parameters the blank-page marker line and image belonging to the
        /// given canvas. Only CanvasArea1 and CanvasArea1R are matched explicitly; any other canvas
        /// gets the BlankPageLine2 and BlankPageImage2 pair.
        /// </summary>
        private void GetBlankPageImageAndLine(ref System.Windows.Shapes.Line BlankLine, ref System.Windows.Controls.Image BlankImage, System.Windows.Controls.Canvas CurrentCanvas)
        {
            if (CurrentCanvas == CanvasArea1)
            {
                BlankLine = BlankPageLine;
                BlankImage = BlankPageImage;
            }
            else if (CurrentCanvas == CanvasArea1R)
            {
                BlankLine = BlankPageLine1R;
                BlankImage = BlankPageImage1R;
            }
            else
            {
                BlankLine = BlankPageLine2;
                BlankImage = BlankPageImage2;
            }
        }

        /// <summary>
        /// テキストの全フォントと、デフォルトフォントが設定端末にない場合は、置き換える。
        /// </summary>
        private void CheckAndReplaceNotExistFont(TextArea text)
        {
            // Japanese fonts are checked against dicFontName2ListKey and Latin fonts against
            // dicFontName2ListKeyE; any name not found as a key is replaced, the default
            // attributes first and then every per-line font attribute.
            string OrgFontJ = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, text.DefAttr);
            string OrgFontE = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, text.DefAttr);
            if (!dicFontName2ListKey.ContainsKey(OrgFontJ)) text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, "ＭＳ ゴシック");
            if (!dicFontName2ListKeyE.ContainsKey(OrgFontE)) text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, "Arial");

            // AttrList holds one entry per line, and a null entry (a line without attributes) is
            // skipped. Each unknown font attribute found on line i triggers one SetAttribute call
            // for that line.
            for (int i = 0; i < text.AttrList.Count; i++)
            {
                var oneLine = text.AttrList[i];
                if (oneLine == null) continue;
                // 1行
                for (int j = 0; j < oneLine.Count; j++)
                {
                    if (oneLine[j].attr == TextArea.TEXTATTR.TEXTATTR_FONT_J)
                    {
                        if (!dicFontName2ListKey.ContainsKey((string)oneLine[j].value)) text.SetAttribute(TextArea.TEXTATTR.TEXTATTR_FONT_J, "ＭＳ ゴシック", i);
                    }
                    if (oneLine[j].attr == TextArea.TEXTATTR.TEXTATTR_FONT_E)
                    {
                        if (!dicFontName2ListKeyE.ContainsKey((string)oneLine[j].value)) text.SetAttribute(TextArea.TEXTATTR.TEXTATTR_FONT_E, "Arial", i);
                    }
                }
            }
        }

        /// <summary>
        /// Plain load of the page into CanvasAreaX with every option off.
        /// </summary>
        public void LoadPageContents(int PageIndex)
        {
            LoadPageContents(PageIndex, null, false);
        }

        /// <summary>
        /// Same as the plain load, except that NoReplaceImageData set to true stops the additional
        /// page data from being applied at the end.
        /// </summary>
        public void LoadPageContents(int PageIndex, bool NoReplaceImageData)
        {
            LoadPageContents(PageIndex, null, false, false, false, null, false, false, NoReplaceImageData);
        }

        /// <summary>
        /// The third argument becomes ForPrinting in the longer overloads.
        /// </summary>
        public void LoadPageContents(int PageIndex, System.Windows.Controls.Canvas SpecificCanvas, bool illustPrintOK)
        {
            LoadPageContents(PageIndex, SpecificCanvas, illustPrintOK, false);
        }

        public void LoadPageContents(int PageIndex, System.Windows.Controls.Canvas SpecificCanvas, bool ForPrinting, bool ForTemplateChange)
        {
            LoadPageContents(PageIndex, SpecificCanvas, ForPrinting, ForTemplateChange, false);
        }

        public void LoadPageContents(int PageIndex, System.Windows.Controls.Canvas SpecificCanvas, bool ForPrinting, bool ForTemplateChange, bool DontLoadTextDefAttr)
        {
            LoadPageContents(PageIndex, SpecificCanvas, ForPrinting, ForTemplateChange, DontLoadTextDefAttr, null, false, false);
        }

        /// <summary>
        /// Forwards with NoReplaceImageData false, so additional page data may still be applied.
        /// </summary>
        public void LoadPageContents(int PageIndex
            , System.Windows.Controls.Canvas SpecificCanvas
            , bool ForPrinting
            , bool ForTemplateChange
            , bool DontLoadTextDefAttr
            , PageData pageSource
            , bool SameTemplate
            , bool ForPageAdd)
        {
            LoadPageContents(PageIndex, SpecificCanvas, ForPrinting, ForTemplateChange, DontLoadTextDefAttr, pageSource, SameTemplate, ForPageAdd, false);
        }

        /// <summary>
        /// Fills OutputCanvas (SpecificCanvas, or CanvasAreaX when null) from the page at
        /// PageIndex, or from pageSource when one is given. An empty page is shown as a blank
        /// marker; otherwise canvas children are matched to saved entries by three cursors, one
        /// each for photos, illustrations and texts. ForPrinting skips disk loading and lays text
        /// out at once, and ForTemplateChange refits photos to the new frames. ForPageAdd with
        /// SameTemplate copies only image data and text default attributes, while ForPageAdd
        /// without it applies nothing in the main loop. OnlyApplyTextAttr limits the work to text.
        /// </summary>
        public void LoadPageContents(int PageIndex
            , System.Windows.Controls.Canvas SpecificCanvas
            , bool ForPrinting
            , bool ForTemplateChange
            , bool DontLoadTextDefAttr
            , PageData pageSource
            , bool SameTemplate
            , bool ForPageAdd
            , bool NoReplaceImageData
        )
        {
            // On a 32-bit OS memory is collected before any images are loaded.
            if (Is32BitOs) ExecGarbageCollect();

            System.Windows.Controls.Canvas OutputCanvas = CanvasAreaX;
            if (SpecificCanvas != null) OutputCanvas = SpecificCanvas;

            PageData pageData = pageSource == null ? PageDatas.GetPageData(PageIndex) : pageSource;
            System.Windows.Shapes.Line BlankLine = null;
            System.Windows.Controls.Image BlankImage = null;
            GetBlankPageImageAndLine(ref BlankLine, ref BlankImage, OutputCanvas);

            // A page flagged empty is drawn as a blank sheet, unless OnlyApplyTextAttr is set, in
            // which case the normal branch runs.
            if (pageData.IsEmptyPage && !OnlyApplyTextAttr)
            {
                AllClearItemAndETC(SpecificCanvas);
                SpreadTwoPage = pageData.SpreadTwoPage;
                SetCanvasSettingOnChangePaper();

                // The marker line runs corner to corner from bottom-left to top-right: on a 600 by
                // 800 canvas it goes from (0,800) to (600,0).
                BlankLine.Y2 = BlankLine.X1 = 0;
                BlankLine.Y1 = OutputCanvas.Height;
                BlankLine.X2 = OutputCanvas.Width;
                // The marker image is centred: a 100-wide image on a 600-wide canvas gets Left
                // (600-100)/2 = 250.
                System.Windows.Controls.Canvas.SetLeft(BlankImage, (OutputCanvas.Width - BlankImage.Width) / 2);
                System.Windows.Controls.Canvas.SetTop(BlankImage, (OutputCanvas.Height - BlankImage.Height) / 2);
                BlankImage.Visibility = Visibility.Visible;
                BlankLine.Visibility = Visibility.Visible;

                // PageColor is reset and the background forced to white, so no colour from the
                // previously shown page remains.
                PageColor = "0,0,0,0";
                OutputCanvas.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);

                SetCropMaskAreaBackground(PageIndex);
            }
            else
            {
                // The markers are hidden only when the image exists and is currently visible; the
                // line is hidden along with it.
                if (BlankImage != null && BlankImage.Visibility == Visibility.Visible)
                {
                    BlankImage.Visibility = Visibility.Hidden;
                    BlankLine.Visibility = Visibility.Hidden;
                }

                //デザイン項目の情報を読んでおく（デザインが変更されてしまっても、同じ紙ならデザインを維持して配置する為）
                if (!ForPrinting && pageData.DesignItemNames.Count == 0) InitializeDesignItemInfo(ref pageData, OutputCanvas);

                // The cursors below index the page's saved lists in the order SavePageContents
                // wrote them. ImageNameStringIndex covers the photo file, data and original file
                // lists, IllustNameStringIndex the illustration lists, and TextStrIndex all text
                // lists.
                var targetImageFileList = pageData.ImageFileList;
                var targetIllustFileList = pageData.IllustFileList;
                var targetImageOrgFileList = pageData.ImageOrgFileList;
                int ImageNameStringIndex = 0;
                int IllustNameStringIndex = 0;
                int TextStrIndex = 0;
                // NotExistFontItem counts photos found too small for a fitted frame during a
                // template change and triggers the size warning. RemoveFileCount counts links
                // repaired from the book folder, and NotExistFileCount1stNo with
                // NotExistFileName1stNo count unrepairable links and keep the first such name for
                // the message.
                int NotExistFontItem = 0;
                int RemoveFileCount = 0;
                int NotExistFileCount1stNo = 0;
                string NotExistFileName1stNo = "";

                for (int i = 0; i < OutputCanvas.Children.Count; i++)
                {
                    // When a page is added from a different template, nothing saved is applied to
                    // the new items: every child is skipped and all cursors stay at zero.
                    if (ForPageAdd && !SameTemplate)
                    {
                        continue;
                    }

                    //画像のロード
                    if (OutputCanvas.Children[i].GetType() == typeof(ImageRect) && !OnlyApplyTextAttr)
                    {
                        ImageRect imgrect = (ImageRect)OutputCanvas.Children[i];

                        if (imgrect.ImageType == ImageRect.ImageTypes.Image)
                        {
                            // Once the photo list is exhausted, further photo frames are left
                            // untouched.
                            if (!(ImageNameStringIndex < targetImageFileList.Count)) continue;

                            // During a template change the stored image data is not pushed onto
                            // the frame, because the new template's frame is kept and the photo is
                            // refitted below.
                            if (!ForTemplateChange) fileMgr.SetImageDataToImageRect4BookEdit(pageData.ImageDataList[ImageNameStringIndex], ref imgrect);
                            // & on two bools gives the same result as && here. For a same-template
                            // page add only the image data is copied, and the cursor still
                            // advances so later frames take later entries; file names are not
                            // assigned.
                            if (ForPageAdd & SameTemplate)
                            {
                                ImageNameStringIndex++;
                                continue;
                            }

                            //オリジナル画像のファイル名も読み込む
                            bool setOrg = false;
                            // The original file list may be null or shorter than the photo list,
                            // and an empty entry also means there is no original name.
                            if (targetImageOrgFileList != null && targetImageOrgFileList.Count > ImageNameStringIndex && targetImageOrgFileList[ImageNameStringIndex] != "")
                            {
                                imgrect.OrgFileName = targetImageOrgFileList[ImageNameStringIndex];
                                setOrg = true;
                            }

                            //本当にファイルがなければ空にする
                            if (targetImageFileList[ImageNameStringIndex] != "" && !File.Exists(targetImageFileList[ImageNameStringIndex]))
                            {
                                //ブックと同じフォルダに同名ファイルがあったら差し替えで処理
                                string photoDir = Path.GetDirectoryName(targetImageFileList[ImageNameStringIndex]);
                                // Example: a saved path D:\photos\a.jpg that no longer exists is
                                // retried as the book's folder plus a.jpg; only the file name is
                                // kept from the old path.
                                string photoFile = Path.GetFileName(targetImageFileList[ImageNameStringIndex]);
                                string bookDir = Path.GetDirectoryName(fileMgr.LastReadBookFileName);
                                string newFileFullPath = bookDir + @"\" + photoFile;
                                if (File.Exists(newFileFullPath))
                                {
                                    // Every PhotoFileList entry carrying the old path is
                                    // redirected, and the list entry read from the page data is
                                    // overwritten, so the repaired path is the one the frame
                                    // receives.
                                    for (int j = 0; j < PhotoFileList.Count; j++)
                                        if (PhotoFileList[j].FileName == targetImageFileList[ImageNameStringIndex]) PhotoFileList[j].FileName = newFileFullPath;
                                    targetImageFileList[ImageNameStringIndex] = newFileFullPath;
                                    RemoveFileCount++;
                                }
                                else
                                {
                                    // Only the first missing name is kept for the message. The
                                    // entry is blanked so the frame is treated as having no file
                                    // from here on.
                                    if (NotExistFileCount1stNo == 0) NotExistFileName1stNo = targetImageFileList[ImageNameStringIndex];
                                    NotExistFileCount1stNo++;
                                    targetImageFileList[ImageNameStringIndex] = "";
                                }
                            }

                            // The post-increment advances the photo cursor here, once for each
                            // photo frame that got this far.
                            imgrect.FileName = targetImageFileList[ImageNameStringIndex++];
                            if (setOrg) imgrect.UpdateToolTip();

                            // During a template change an existing file is reloaded now, and the
                            // draw mode is chosen by whether the image is big enough for its
                            // frame.
                            if (ForTemplateChange && File.Exists(imgrect.FileName) && !ForPrinting)
                            {
                                if (Is32BitOs) ExecGarbageCollect();

                                LoadImageFromFile(imgrect, !Is32BitOs);
                                // IsBadMaxSize is acted on only when a bitmap was actually loaded.
                                // The photo is then drawn as is, sized from RealPixelWidth and
                                // RealPixelHeight through Convert300dpiTo96dpi; when either value
                                // is 0, the bitmap's own pixel size is used instead.
                                if (imgrect.IsBadMaxSize() && imgrect.Source != null)
                                {
                                    NotExistFontItem++;

                                    imgrect.DrawMode = ImageRect.DrawModes.AsIs;
                                    imgrect.JustifyMode = 4;
                                    var Bmp = (System.Windows.Media.Imaging.BitmapSource)imgrect.Source;
                                    int SrcPixWidth = imgrect.RealPixelWidth == 0 ? Bmp.PixelWidth : imgrect.RealPixelWidth;
                                    int SrcPixHeight = imgrect.RealPixelHeight == 0 ? Bmp.PixelHeight : imgrect.RealPixelHeight;
                                    imgrect.ImageResizeX = imgrect.Convert300dpiTo96dpi(SrcPixWidth);
                                    imgrect.ImageResizeY = imgrect.Convert300dpiTo96dpi(SrcPixHeight);
                                }
                                else
                                {
                                    // Otherwise the photo fills the frame at maximum size, and
                                    // zero resize values leave the size to the draw mode.
                                    imgrect.DrawMode = ImageRect.DrawModes.MaxSize;
                                    imgrect.ImageResizeY = imgrect.ImageResizeX = 0;
                                    imgrect.JustifyMode = 4;
                                }
                            }
                            else if (imgrect.FileName != "" && imgrect.Source == null)
                            {
                                string src = GetImageCacheKey(imgrect);
                                if (actSettings.CacheImage && dicImageCashe.ContainsKey(src)) imgrect.Source = dicImageCashe[src];
                            }
                        }
                        else
                        {
                            // An illustration is restored only when both its file list and its
                            // data list still have an entry at the cursor, so the shorter list
                            // ends illustration loading.
                            if (!(IllustNameStringIndex < targetIllustFileList.Count) || !(IllustNameStringIndex < pageData.IllustDataList.Count)) continue;

                            fileMgr.SetImageDataToImageRect4BookEdit(pageData.IllustDataList[IllustNameStringIndex], ref imgrect);
                            ((ImageRect)OutputCanvas.Children[i]).FileName = targetIllustFileList[IllustNameStringIndex++];
                        }

                        {
                            // Outside printing, files are read from disk: photos here unless the
                            // template-change path already loaded them, illustrations through
                            // LoadIllustFileToBitmap. Frames with no file get their frame sized to
                            // the item.
                            if (!ForPrinting)
                            {
                                if (((ImageRect)OutputCanvas.Children[i]).FileName != "")
                                {
                                    if (imgrect.ImageType == ImageRect.ImageTypes.Image)
                                    {
                                        if (!ForTemplateChange) LoadImageFromFile((ImageRect)OutputCanvas.Children[i]);
                                    }
                                    else
                                        imgrect.Source = LoadIllustFileToBitmap(((ImageRect)OutputCanvas.Children[i]).FileName, false, imgrect);
                                }
                                else
                                {
                                    imgrect.Frame.Width = imgrect.Width;
                                    imgrect.Frame.Height = imgrect.Height; //白紙ページで非表示に
                                }
                            }
                        }

                        // The redraw is skipped when printing, because print layout is done
                        // explicitly after this loop.
                        if (!ForPrinting) OutputCanvas.Children[i].InvalidateVisual();
                    }

                    //文字データのロード
                    if (OutputCanvas.Children[i].GetType() == typeof(TextArea))
                    {
                        TextArea text = (TextArea)OutputCanvas.Children[i];
                        if (DontLoadTextDefAttr) text.AttrListToString(); //属性が不安定な場合(iPadのシミュレータの場合など）は、現在の属性を保つ（レガシー対策）

                        // lastAttrib carries DefAttrib across Clear; it is put back after the
                        // clear only when DontLoadTextDefAttr is set.
                        string lastAttrib = text.DefAttrib;

                        //印刷のために直ぐ呼ばれる場合は、前ページからのテキストが残らないよう、ここでクリアしておく
                        if (!ForPrinting || ForPrinting && pageData.TextDataList.Count > TextStrIndex && pageData.TextDataList[TextStrIndex].Length > 0) text.Clear();

                        // When printing, the Clear above runs only if the saved entry at the
                        // cursor has content, so an empty saved entry leaves the area's current
                        // text; page titles, however, are always cleared for printing.
                        if (ForPrinting && text.PageTitle) text.Clear(); //紙面タイトルは保存しないので、基本的にはクリアしてから描画する

                        if (DontLoadTextDefAttr) text.DefAttrib = lastAttrib; //属性が不安定な場合(iPadのシミュレータの場合など）は、現在の属性を保つ（レガシー対策）

                        //標題、場所、通し番号、中綴じのページ数/部数
                        for (; TextStrIndex < pageData.TextItemNameList.Count && (pageData.TextItemNameList[TextStrIndex].StartsWith("PTEXT_TITLE") || pageData.TextItemNameList[TextStrIndex].StartsWith("PTEXT_NUMBLE")); TextStrIndex++) ;
                        // The loop just above moves the cursor past saved entries whose names
                        // start with PTEXT_TITLE or PTEXT_NUMBLE, which the later pass restores by
                        // name. Names [PTEXT_TITLE1, BODY1] with the cursor at 0 leave it at 1.
                        // The body runs only while a saved text exists at the cursor.
                        if (pageData.TextDataList.Count > TextStrIndex)
                        {
                            try
                            {
                                // Title and number areas on the canvas do not consume a saved
                                // entry: continue moves to the next child without advancing the
                                // cursor.
                                if (text.Name.StartsWith("PTEXT_TITLE") || text.Name.StartsWith("PTEXT_NUMBLE")) continue;

                                // For a same-template page add only the default attributes are
                                // taken over; the text the area already holds is kept.
                                if (ForPageAdd & SameTemplate)
                                {
                                    //白紙ページ情報ではテンプレートで指定されたフォントにならない項目があったので追加
                                    text.DefAttrib = pageData.TextDefAttrList[TextStrIndex];
                                    text.StringToAttrList();
                                    var pgFont_J = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, text.DefAttr);
                                    var pgFont_E = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, text.DefAttr);
                                    // When both default fonts are equal and TEXTATTR_FONTE_SAME_J
                                    // is absent, the flag is set to true; an existing value, true
                                    // or false, is left alone.
                                    if (pgFont_J == pgFont_E)
                                    {
                                        bool? fontE = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, text.DefAttr);
                                        if (!fontE.HasValue) text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
                                    }

                                    TextStrIndex++;
                                    continue;
                                }

                                bool isBlankText = false;
                                if (ForTemplateChange && pageData.TextDataList[TextStrIndex].Length > 0)
                                {
                                    isBlankText = true;
                                    for (int k = 0; k < pageData.TextDataList[TextStrIndex].Length; k++)
                                        if (pageData.TextDataList[TextStrIndex][k] != ' ' && pageData.TextDataList[TextStrIndex][k] != '　' && pageData.TextDataList[TextStrIndex][k] != '\r')
                                        {
                                            isBlankText = false;
                                            break;
                                        }
                                }

                                // Unless DontLoadTextDefAttr is set, the saved default attributes
                                // replace the template's, and so do the line attributes unless the
                                // text is blank.
                                if (!DontLoadTextDefAttr)
                                {
                                    text.DefAttrib = pageData.TextDefAttrList[TextStrIndex];
                                    if (!isBlankText) text.Attrib = pageData.TextAttrList[TextStrIndex];
                                }

                                text.Text = pageData.TextDataList[TextStrIndex];
                                //オーバーフロー名または本文名が付いているなら、次のオーバーフロー（本文）にリンクされてるかをサーチ
                                bool isLinked = false;
                                int j;
                                for (j = 0; j < OutputCanvas.Children.Count; j++)
                                    if (OutputCanvas.Children[j] is TextArea && ((TextArea)OutputCanvas.Children[j]).LinkName == text.Name)
                                    {
                                        isLinked = true;
                                        break;
                                    }
                                //リンクされているならそのテキストエリアを保護、いないならそのテキストは保護しない
                                if (isLinked && ((TextArea)OutputCanvas.Children[j]).OverflowArea && (text.LinkName.Length <= 0 || text.OverflowArea))
                                    text.Text = "";

                                // Order matters: the line list is built, attributes are parsed,
                                // and link information is set against SpecificCanvas before the
                                // fonts are checked, so the check sees the saved font names.
                                if (!isBlankText) text.setTextList();

                                text.StringToAttrList();
                                text.SetTextLinkInfo(SpecificCanvas);

                                // Saved fonts not installed on this machine are swapped for
                                // defaults before the TEXTATTR_FONTE_SAME_J check below, so that
                                // check compares the fonts actually in use.
                                CheckAndReplaceNotExistFont(text);

                                var font_J = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, text.DefAttr);
                                var font_E = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, text.DefAttr);
                                if (font_J == font_E)
                                {
                                    bool? fontE = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, text.DefAttr);
                                    if (!fontE.HasValue) text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
                                }

                                // Saved spacing is applied only when the list exists and has an
                                // entry at the cursor; otherwise the area keeps its current
                                // spacing.
                                if (pageData.TextSpaceValList != null && pageData.TextSpaceValList.Count > TextStrIndex)
                                    text.SpacePercentages = pageData.TextSpaceValList[TextStrIndex];

                                // Cached formatted text is reused only for an ordinary on-screen
                                // load of a stored page: not printing, not changing template, not
                                // keeping attributes, and not loading from pageSource. Title and
                                // number areas never take it.
                                if (actSettings.TextDispTuning && !DontLoadTextDefAttr && !ForPrinting && !ForTemplateChange && pageSource == null)
                                {
                                    if (!text.Name.StartsWith("PTEXT_NUMBLE") && !text.Name.StartsWith("PTEXT_TITLE") && pageData.FmtTextList != null && pageData.FmtTextList.Count > TextStrIndex)
                                        if (!text.Dir) text.listFT = pageData.FmtTextList[TextStrIndex]; else text.listFTv = pageData.FmtTextList[TextStrIndex];
                                }
                                // Cached geometry is reused for vertical text only, so the null
                                // slots saved for horizontal text are never read here.
                                if (actSettings.TextDispTuningV)
                                {
                                    if (text.Dir && pageData.TextGeomList != null && pageData.TextGeomList.Count > TextStrIndex)
                                        if (!text.Name.StartsWith("PTEXT_NUMBLE") && !text.Name.StartsWith("PTEXT_TITLE")) text.listTextGeom = pageData.TextGeomList[TextStrIndex];
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing entry is logged, and the cursor still advances, so the
                                // next text area reads the next entry instead of this one again.
                                System.Diagnostics.Debug.WriteLine(ex.StackTrace);
                                if (!ForPrinting) text.InvalidateLayout = true;
                                TextStrIndex++;
                                continue;
                            }

                            // Marking the layout invalid lets the area lay itself out on its next
                            // draw; printing lays out explicitly instead.
                            if (!ForPrinting) text.InvalidateLayout = true;
                            TextStrIndex++;
                        }
                        else if (pageData.TextDefAttrList.Count > TextStrIndex)
                        {

                            // When no text is saved at the cursor but default attributes are, only
                            // those are applied, and a DIR attribute set to true switches the area
                            // to vertical. If neither list reaches the cursor, the area is left as
                            // it is.
                            text.DefAttrib = pageData.TextDefAttrList[TextStrIndex++];
                            text.DefAttr = (List<TextArea.Attr>)TextArea.StringToAttrList(text.DefAttrib, text.DefAttr);
                            bool? vert = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_DIR, text.DefAttr);
                            if (vert.HasValue && (bool)vert == true) text.Dir = true; //ファイル保存読み出し時「相互」などのテキストサイズ変更を有効にするために必要 
                        }

                        if (!ForPrinting) text.InvalidateVisual();
                    }

                    //MShapeロード　本文背景と囲み枠背景のために文字位置付近で使いたいのでロードエリアを分けておく
                    if (OutputCanvas.Children[i].GetType() == typeof(MShape) && !OnlyApplyTextAttr)
                    {
                        // Shapes take only their transparency from the page data, looked up by the
                        // shape's name.
                        MShape shape = (MShape)OutputCanvas.Children[i];

                        string TransparentColorName = "";
                        int transparent = 0;
                        transparent = pageData.GetItemTransparent(shape.Name, shape);
                        SetDesignItemTransparent(shape, transparent);
                    }
                }

                if (ForPrinting)//印刷では直ぐにレイアウトを実行して文字チラツキを抑える
                {
                    // Vertical areas are laid out only if they have lines; horizontal ones also
                    // when they show a page number, whose text is filled in first.
                    for (int i = 0; i < OutputCanvas.Children.Count; i++)
                    {
                        if (OutputCanvas.Children[i].GetType() == typeof(TextArea))
                        {
                            TextArea text = (TextArea)OutputCanvas.Children[i];
                            text.ForPrint = true;

                            if (text.Dir && text.TextList.Count > 0) text.DoLayoutVert();
                            else if (!text.Dir && (text.TextList.Count > 0 || text.PageNumber))
                            {
                                if (text.PageNumber) text.SetPageNumberToText();
                                text.DoLayoutHorz();
                            }
                        }
                    }
                }

                for (int i = 0; i < OutputCanvas.Children.Count; i++) //タイトル、番号はグループ化した場合に個数が変わるので、一応、取り直してみる
                {
                    if (OutputCanvas.Children[i].GetType() == typeof(TextArea) && !OnlyApplyTextAttr)
                    {
                        TextArea text = (TextArea)OutputCanvas.Children[i];

                        //開催地、タイトル、ページ数、中綴じページは一箇所だけ
                        if (text.Name.StartsWith("PTEXT_TITLE") || text.Name.StartsWith("PTEXT_NUMBLE"))
                        {
                            // pereated records whether the saved page has an entry with exactly
                            // this area's name.
                            bool pereated = false;
                            for (int j = 0; j < pageData.TextItemNameList.Count; j++) if (text.Name == pageData.TextItemNameList[j]) { pereated = true; break; } //元ページに開催地、タイトルあれば

                            // && binds tighter than ||, so the test has three alternatives. If the
                            // saved page has this exact name, only that entry matches; if not, the
                            // first saved entry of the same kind (PTEXT_TITLE or PTEXT_NUMBLE
                            // prefix) is used, so a canvas PTEXT_TITLE2 with only PTEXT_TITLE1
                            // saved takes PTEXT_TITLE1's text.
                            for (int j = 0; j < pageData.TextItemNameList.Count; j++)
                                if (!pereated && text.Name.StartsWith("PTEXT_TITLE") && pageData.TextItemNameList[j].StartsWith("PTEXT_TITLE") || //新ページに同名タイトルあれば
                                    !pereated && text.Name.StartsWith("PTEXT_NUMBLE") && pageData.TextItemNameList[j].StartsWith("PTEXT_NUMBLE") || //新ページに同名ページ数あれば
                                     pereated && text.Name == pageData.TextItemNameList[j])
                                {
                                    // Text and both attribute strings come from the matched entry
                                    // index directly, independent of the cursors used in the main
                                    // loop.
                                    text.Text = pageData.TextDataList[j];
                                    text.DefAttrib = pageData.TextDefAttrList[j];
                                    text.Attrib = pageData.TextAttrList[j];
                                    text.setTextList();
                                    text.StringToAttrList();
                                    //横書き/縦書きの属性は不適切
                                    for (int p = text.DefAttr.Count - 1; p >= 0; p--)
                                    {
                                        // Every DIR attribute is forced to false and Dir cleared,
                                        // so titles and numbers are always laid out horizontally.
                                        if (text.DefAttr[p].attr == TextArea.TEXTATTR.TEXTATTR_DIR)
                                        {
                                            text.DefAttr[p].value = false;
                                            text.Dir = false;
                                        }
                                    }

                                    if (!ForPrinting)
                                    {
                                        text.InvalidateLayout = true;
                                        text.InvalidateVisual();
                                    }
                                    else
                                    {
                                        // Mirrors the earlier print layout, except that horizontal
                                        // layout runs only when lines exist after the page number
                                        // has been filled in.
                                        text.ForPrint = true;
                                        if (text.Dir && text.TextList.Count > 0) text.DoLayoutVert();
                                        else if (!text.Dir && (text.TextList.Count > 0 || text.PageNumber))
                                        {
                                            if (text.PageNumber) text.SetPageNumberToText();
                                            if (text.TextList.Count > 0) text.DoLayoutHorz();
                                        }
                                    }

                                    // Only the first matching saved entry is applied to each area.
                                    break;
                                }
                        }
                    }
                }

                // With OnlyApplyTextAttr nothing after the text passes runs: no background path,
                // no messages, no clearing, no background illustration and no additional data.
                if (OnlyApplyTextAttr) return;

                // The saved background path is rebuilt, named, and appended at the end of the
                // canvas children.
                if (pageData.IllustPath1 != null)
                {
                    var Shp = fileMgr.ConvertPath4IllustToPath(pageData.IllustPath1);
                    Shp.Name = BACKILLUST_PATH1; //削除やアンドゥ再生で特定できるようにしておく
                    OutputCanvas.Children.Add(Shp);
                }

                // One warning covers all unrepairable links, naming only the first one found.
                if (NotExistFileCount1stNo > 0 && !OnlyApplyTextAttr)
                {
                    var message = string.Format("[{0}]を含む {1}個のファイルのリンクが切れています。それらのイメージを削除しました。" + Environment.NewLine + Environment.NewLine, NotExistFileName1stNo, NotExistFileCount1stNo);
                    MessageBox2.ShowOK(message,
                                        "ページ読み込み", "了解(_O)", MessageBoxImage.Warning, true ,"https://help.example/howto/howto-221/", "help.exampleで解決方法を表示（ブラウザが開く）",800);
                }

                // The photo list is re-sorted only when at least one link was redirected to the
                // book folder.
                if (RemoveFileCount > 0) SortPhotoList();

                if (NotExistFontItem > 0) MessageBox2.ShowOK("フィットサイズで使用するには、画像サイズが不足しているイメージがありました。画像は、印刷時に使用可能な最大サイズで表示します。",
                                                             "テンプレート差し替え", "了解(_O)", MessageBoxImage.Warning);

                // The final cursor values tell ClearImageAndText4LoadPage how many photo,
                // illustration and text entries were used; it is not called for a page add.
                if (!ForPageAdd) ClearImageAndText4LoadPage(ImageNameStringIndex, IllustNameStringIndex, TextStrIndex, OutputCanvas, pageData);
                if (ForPageAdd) pageData = PageDatas.GetPageData(PageIndex); //新規追加ページの場合はページ移動してCanvasの表示するページの実体が変わったので、取得し直しておく

                //キャッシュからイラスト削除して読み直しておく
                if (Is32BitOs && pageData.BackIllust != null)
                {
                    // On a 32-bit OS the background illustration's cache entry is dropped and its
                    // UniqueID set to -1, and then the file is read again. If OrgColor is
                    // non-empty, the bitmap is recoloured with BackSpuitColor before it is used.
                    if (actSettings.CacheImage && dicIllustCashe.ContainsKey(pageData.BackIllust.UniqueID))
                    {
                        dicIllustCashe.Remove(pageData.BackIllust.UniqueID);
                        pageData.BackIllust.UniqueID = -1;
                    }

                    var tmp = LoadIllustFileToBitmap(pageData.BackIllust.FileName, true, pageData.BackIllust);

                    bool UseOrgColor = pageData.BackIllust.OrgColor != "";
                    if (UseOrgColor)
                        pageData.BackIllust.Source = ChangeColorForImage(tmp, pageData.BackIllust.OrgColor, BackSpuitColor);
                    else
                        pageData.BackIllust.Source = tmp;

                }
                // The background illustration and page frame are set for every non-empty page,
                // after the 32-bit reload above.
                BackIllustAndPageFrameForLoadPg(OutputCanvas, pageData, ForPrinting, PageIndex);

                // Additional per-item data is applied only for custom templates, when not changing
                // template, when the list has entries, and when NoReplaceImageData is false.
                if (UseCustomTemplate && !ForTemplateChange && pageData.AdditionalData != null && ((List<PageAdditionalData>)pageData.AdditionalData).Count > 0 && !NoReplaceImageData)
                    ApplyAddtionalDataToItemAttribute(pageData, OutputCanvas);
            }
        }

        /// <summary>
        /// Applies per-item overrides stored in the page's AdditionalData to items on TargetCanvas,
        /// matched by name and processed in list order. The part of a name before the first
        /// underscore chooses the item kind, so RECT_3 is handled as RECT.
        /// </summary>
        private void ApplyAddtionalDataToItemAttribute(PageData pageData, System.Windows.Controls.Canvas TargetCanvas)
        {
            var listData = (List<PageAdditionalData>)pageData.AdditionalData;
            string[] num;
            object element;

            int n = -1;
            int pos = -1;
            for (int i = 0; i < listData.Count; i++)
            {
                element = GetObjectFromCanvasByName(listData[i].Name, false, ref n, TargetCanvas); //紙面のCanvas.Children配列に、対象Nameが付いてるオブジェクトがなければ、終了
                // A missing item ends the whole method, so entries after it are not applied
                // either. INS_IMAGE entries are exempt because they look up their own target.
                if (element == null && listData[i].Type != PageAdditionalData.AddtionalTypes.INS_IMAGE) return;

                pos = listData[i].Name.IndexOf('_');
                switch (listData[i].Type)
                {
                    case PageAdditionalData.AddtionalTypes.FOUR_SIDE:
                        // FOUR_SIDE data holds four comma-separated numbers parsed with
                        // double.Parse in the current culture. "10,20,100,50" gives Left 10, Top
                        // 20, Width 100 and Height 50 for shapes, photos, illustrations and text.
                        num = listData[i].Data.Split(',');
                        switch (listData[i].Name.Substring(0, pos))
                        {
                            case "CIRCLE":
                            case "RECT":
                                var shp_t = (MShape)element;
                                System.Windows.Controls.Canvas.SetLeft(shp_t, double.Parse(num[0]));
                                System.Windows.Controls.Canvas.SetTop(shp_t, double.Parse(num[1]));
                                shp_t.Width = double.Parse(num[2]);
                                shp_t.Height = double.Parse(num[3]);
                                break;
                            // For lines the four numbers are the endpoints X1, Y1, X2 and Y2
                            // instead.
                            case "LINE":
                                var line_t = (MShape)element;
                                line_t.X1 = double.Parse(num[0]);
                                line_t.Y1 = double.Parse(num[1]);
                                line_t.X2 = double.Parse(num[2]);
                                line_t.Y2 = double.Parse(num[3]);
                                break;
                            case "IMAGE":
                            case "ILLUST":
                                var img = (ImageRect)element;
                                System.Windows.Controls.Canvas.SetLeft(img, double.Parse(num[0]));
                                System.Windows.Controls.Canvas.SetTop(img, double.Parse(num[1]));
                                img.Width = double.Parse(num[2]);
                                img.Height = double.Parse(num[3]);
                                break;
                            case "TEXT":
                                var txt_t = (TextArea)element;
                                System.Windows.Controls.Canvas.SetLeft(txt_t, double.Parse(num[0]));
                                System.Windows.Controls.Canvas.SetTop(txt_t, double.Parse(num[1]));
                                txt_t.Width = double.Parse(num[2]);
                                txt_t.Height = double.Parse(num[3]);
                                break;
                        }
                        break;
                    // One number sets both corner radii, either on the shape itself or on a
                    // photo's Frame; other item types ignore it.
                    case PageAdditionalData.AddtionalTypes.CORNER_R:
                        if (element.GetType() == typeof(MShape))
                        {
                            MShape shp = (MShape)element;
                            shp.RadiusY = shp.RadiusX = double.Parse(listData[i].Data);
                        }
                        else if (element.GetType() == typeof(ImageRect))
                        {
                            ImageRect img = (ImageRect)element;
                            img.Frame.RadiusY = img.Frame.RadiusX = double.Parse(listData[i].Data);
                        }
                        break;
                    case PageAdditionalData.AddtionalTypes.INS_IMAGE:
                        // INS_IMAGE data is sourceName,relX,relY,width,height. The image is
                        // attached to the TextArea named first; if that item is missing or not a
                        // TextArea, only this entry is skipped.
                        num = listData[i].Data.Split(',');
                        //1. 元ネームテキストをサーチ
                        element = GetObjectFromCanvasByName(num[0], false, ref n, TargetCanvas); //紙面のCanvas.Children配列に、対象Nameが付いてるオブジェクトがなければ、終了
                        if (element == null || element.GetType() != typeof(TextArea)) break;
                        var text = (TextArea)element as TextArea;
                        var image = CreateImageRectToText(text, double.Parse(num[3]));
                        //2. 元ネームが、ある場合は、位置を合わせて元ネームと画像を同時に移動できるようにする ⇒  画像作成関数で下記項目はセットしないと、保持出来ない
                        image.Width = double.Parse(num[3]);
                        image.Height = double.Parse(num[4]);
                        image.RelativeXPosFromText = double.Parse(num[1]);
                        image.RelativeYPosFromText = double.Parse(num[2]);
                        // The position is the text's position plus the stored offset: a text at
                        // (100,200) with offsets 10 and -5 puts the image at (110,195).
                        System.Windows.Controls.Canvas.SetLeft(image, System.Windows.Controls.Canvas.GetLeft(text) + image.RelativeXPosFromText);
                        System.Windows.Controls.Canvas.SetTop(image, System.Windows.Controls.Canvas.GetTop(text) + image.RelativeYPosFromText);
                        break;
                }
            }
        }


        #endregion

    }
}

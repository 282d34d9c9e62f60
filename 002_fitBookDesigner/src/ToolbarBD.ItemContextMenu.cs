/*
 * Builds and handles the right-click menu for items on the design canvas: text areas, images,
 * illustrations and shapes. ItemArea_MouseRDown filters out special modes and grouped items first.
 * It then updates the shared selection (selectedList plus selectedTA, selectedImage,
 * selectedIllust or selectedShape) and assembles a ContextMenu whose entries depend on
 * TemplateEditMode, UseCustomTemplate and the selected item's type. The menu handlers read back
 * that shared selection, and several decode their choice from a suffix of the MenuItem's Name, so
 * the names built here and the Substring offsets in the handlers must stay in step. Deletion
 * removes items with an undo record in the template modes, but in book editing clears an inner
 * image and page text instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using C1.WPF;
using System.Collections.Generic;
using C1.WPF.Toolbar;
using MyOpenDialogLibrary;
using Microsoft.Win32;
//    18.07.20 ItemArea_MouseRDown の update
//    21.08.04 右メニューの update
//    21.08.06 右メニューの update
namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    /// 
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// 右クリックメニューの表示
        /// </summary>
        private void ItemArea_MouseRDown(object sender, MouseEventArgs e)
        {
            try
            {
                // In spuit mode the click is ignored here and e.Handled stays false, so the event
                // keeps routing.
                if (IsSpuitMode) return;

                // When the canvas cannot process events, the click is swallowed by marking it
                // handled, which stops the routed event from reaching parent handlers.
                if (CantCanvasEventProcess)
                {
                    e.Handled = true;
                    return;
                }

                // The sender's Parent is cast to Canvas, so the clicked element must sit directly
                // on a Canvas, otherwise the cast throws and the catch below reports it; this runs
                // before any selection change.
                CheckAndSwitchCanvasArea((System.Windows.Controls.Canvas)((FrameworkElement)sender).Parent, e, null);

                // Items with a GroupIndex other than -1 get no menu of their own, and the event is
                // not marked handled.
                if (sender is ItemExtendProperty && ((ItemExtendProperty)sender).GroupIndex != -1) return;          // 20.03.12

                // For members found in the group info, only MShape senders go on to
                // ItemArea_MouseRDown4C; other types return with no menu.
                if (ExistInGroupInfo(sender))
                {
                    if (sender is MShape) ItemArea_MouseRDown4C(sender, e);
                    return;
                }

                // A move in progress (DRAW_MOVE_OP) is dropped back to DRAW_NONE before the
                // selection is touched.
                if (drawMode == DRAW_MODE.DRAW_MOVE_OP) drawMode = DRAW_MODE.DRAW_NONE;

                // In the simple custom-template mode, a right click with two or more items
                // selected only clears the selection through CanvasArea_MouseRDown with null
                // arguments; no menu appears and the clicked item is not selected.
                if (UseCustomTemplate && selectedList.Count > 1)            // 20.07.18 複数アイテム指定時には、右クリックにて指定を解除する
                {
                    CanvasArea_MouseRDown(null, null);
                    return;
                }

                else
                {
                    // The exact runtime type chooses the selection branch below, because typeof
                    // comparisons do not match subclasses of MShape, ImageRect or TextArea.
                    Type t = sender.GetType();
                    // Shift＋右クリック時の処理                    2018/12/07
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 &&
                        (selectedList.Count >= 1))
                    {
                        // 指定した要素が存在したら、リストに追加
                        FrameworkElement fe = (FrameworkElement)sender;
                        // Duplicates are detected by Name rather than by reference, so two
                        // elements sharing a Name count as the same item.
                        bool isExist = false;
                        for (int i = 0; i < selectedList.Count; i++)
                            if (fe.Name == ((FrameworkElement)selectedList[i]).Name) isExist = true; 
                        // Only an item not yet in the list gets handles; Shift+right-clicking an
                        // already selected item leaves the selection unchanged, and the menu is
                        // still built.
                        if (!isExist)
                        {           // 無かったら追加
                            selectedList.Add(sender);
                            addHandles(sender);//ハンドル追加
                        }
                    }
                    else
                    {
                        // A plain right click discards the previous selection, so the clicked item
                        // becomes the only selected one.
                        if (!(selectedList.Count < 1)) resetSelectedItem();
                        // Path is accepted alongside MShape, and both are stored as selectedShape.
                        if (t == typeof(MShape) || t == typeof(System.Windows.Shapes.Path)) replaceSelectedList(selectedShape = (Shape)sender);           // 20.07.19 UseS に伴い、Path を追加
                        else if (t == typeof(ImageRect) && ((ImageRect)sender).ImageType == ImageRect.ImageTypes.Image)
                        {
                            // The assignment's value is passed on, so selectedImage and the
                            // selection list refer to the same ImageRect.
                            replaceSelectedList(selectedImage = (System.Windows.Controls.Image)sender);
                            if (!TemplateEditMode && !((ImageRect)selectedImage).IsSelected)           // 属性表示のためレイヤーのアクティブ化と、画像属性表示、サムネール表示も行う  2021/02/10 
                            {
                                ((ImageRect)selectedImage).IsSelected = true;
                                SetImageAttrToScreen((ImageRect)selectedImage);
                                selectedImage.InvalidateVisual();
                            }
                            // Focus returns to CanvasAreaX after the image attribute controls have
                            // been updated.
                            CanvasAreaX.Focus();
                        }
                        else if (t == typeof(ImageRect) && ((ImageRect)sender).ImageType == ImageRect.ImageTypes.Illust)
                        {
                            // Illustrations cannot be picked by right click in the simple template
                            // mode; this return comes after resetSelectedItem has already cleared
                            // the old selection, so the result is an empty selection with no
                            // handles and no menu.
                            if (UseCustomTemplate)
                            {
                                // 簡易 TemplateModeでIllust を選択したら無視する
                                return;
                            }

                            replaceSelectedList(selectedIllust = (ImageRect)sender);
                            SetIllustSelectionState();
                            if (!TemplateEditMode && !selectedIllust.IsSelected)           // 属性表示のためレイヤーのアクティブ化と、画像属性表示、サムネール表示も行う 2021/02/10 
                            {
                                selectedIllust.IsSelected = true;
                                SetImageAttrToScreen(selectedIllust);
                                selectedIllust.InvalidateVisual();
                                CheckAndReDispImageAndIllustListBox();
                            }
                        }
                        else
                        {
                            // Every sender not matched by the branches above is treated as a
                            // TextArea and becomes selectedTA.
                            replaceSelectedList(selectedTA = (TextArea)sender);
                            SetCaretForceOff();
                            if (selectedTA.PageNumber || selectedTA.PageTitle)          // ページ番号、ページタイトル指定ならば、折り返しの上下非表示を強制する
                            {
                                // Page number and page title areas disable LineWrapSetting and
                                // hide HorzInVert; other text areas show HorzInVert again.
                                LineWrapSetting.IsEnabled = false;
                                HorzInVert.Visibility = Visibility.Hidden;
                            }
                            else HorzInVert.Visibility = Visibility.Visible;           // 20.10.30

                            if (!TemplateEditMode)           // 属性表示のためレイヤーのアクティブ化も行う
                            {
                                selectedTA.IsSelected = true;
                                selectedTA.InvalidateVisual();
                                SetPresetTextButtonsEnableState();
                                CheckAndReDispImageAndIllustListBox();
                            }
                        }

                        // Handles are added to the clicked item after whichever selection branch
                        // ran.
                        addHandles(sender);//ハンドル追加
                    }

                    // RClick で選んだ場合の処理 2020/02/28
                    if (!TemplateEditMode && !UseCustomTemplate && selectedImage != null)        // 20.07.01 templateMode 時に、テキスト指定しないとＲイメージクリック指定ができない不具合対策
                        return;

                    // Reaching this point means a template mode is on or no image is selected; in
                    // book editing, a right-clicked image is selected but gets no menu.
                    ContextMenu cm = new ContextMenu();

                    // コピー、カット、貼り付け、削除
                    Separator sep1 = new Separator();

                    // 2020/04/23 仕様変更  テキストの指定時には排除させないコトー
                    if (TemplateEditMode || UseCustomTemplate)
                    {
                        // Copy is offered in both template modes, while Cut below needs full
                        // template editing.
                        MenuItem mi = new MenuItem(); mi.Header = "コピー(_C)"; mi.Height = 24.0; mi.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                        mi.Name = "Context_Copy";
                        Image image = new Image();
                        image.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/copy16.png"));
                        mi.Icon = image;//アイコンをセット

                        mi.Click += new RoutedEventHandler(Copy_Click);
                        cm.Items.Add(mi);

                        // 簡易templateMode 時には cut をさせない   2021/03/02  
                        if (!UseCustomTemplate)
                        {
                            MenuItem mi2 = new MenuItem(); mi2.Header = "カット(_X)"; mi2.Height = 24.0; mi2.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                            mi2.Name = "Context_Cut";
                            Image image2 = new Image();
                            image2.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/cut16.png"));
                            mi2.Icon = image2;//アイコンをセット
                            // Cut is two handlers on one Click: Copy_Click runs first and
                            // Delete_Click second, because WPF invokes handlers in the order they
                            // were attached.
                            mi2.Click += new RoutedEventHandler(Copy_Click);     // カット＝コピーして削除
                            mi2.Click += new RoutedEventHandler(Delete_Click);
                            cm.Items.Add(mi2);
                        }
                    }

                    // && binds tighter than ||, so the clipboard check gates only the
                    // UseCustomTemplate case; in template editing, or with a selected or current
                    // TextArea, Paste appears whatever the clipboard holds.
                    if (TemplateEditMode || selectedTA != null || currentTA != null || UseCustomTemplate && IsValidPasteDataOnClipboard())
                    {
                        MenuItem mi3 = new MenuItem(); mi3.Header = "ペースト(_V)"; mi3.Height = 24.0; mi3.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                        mi3.Name = "Context_Paste";
                        Image image3 = new Image();
                        image3.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/paste16.png"));
                        mi3.Icon = image3;//アイコンをセット  
                        mi3.Click += new RoutedEventHandler(Paste_Click);
                        cm.Items.Add(mi3);
                    }

                    // Delete, grouping, lock, link-mark and layer commands are built only in the
                    // two template modes.
                    if (TemplateEditMode || UseCustomTemplate)
                    {
                        MenuItem mi = new MenuItem(); mi.Header = "削除(_D)"; mi.Height = 24.0; mi.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                        mi.Name = "Context_Del";
                        Image image = new Image();
                        image.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/delete16.png"));
                        mi.Icon = image;//アイコンをセット
                        mi.Click += new RoutedEventHandler(Delete_Click);
                        cm.Items.Add(mi);

                        // A selection of two or more items comes from Shift+right-click adding to
                        // an existing selection, and only then is grouping offered.
                        if (selectedList.Count > 1)
                        {
                            cm.Items.Add(new Separator());
                            MenuItem mi2 = new MenuItem(); mi2.Header = "グループ化(_G)"; mi2.Height = 24.0; mi2.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                            mi2.Name = "Context_Grp";
                            Image image2 = new Image();
                            image2.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/groupOn16.png"));
                            mi2.Icon = image2;//アイコンをセット
                            mi2.Click += new RoutedEventHandler(Grouping_Click);
                            cm.Items.Add(mi2);
                        }

                        cm.Items.Add(sep1);
                        MenuItem mi4 = new MenuItem(); mi4.Header = "ロック(_L)"; mi4.Height = 24.0; mi4.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                        mi4.Name = "Context_Lock";
                        Image image4 = new Image();
                        image4.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/lock16.png"));
                        mi4.Icon = image4;//アイコンをセット
                        mi4.Click += new RoutedEventHandler(lockM_Click);
                        cm.Items.Add(mi4);

                        // テキスト枠間リンクマークの表示／非表示     2021/05/07
                        if (selectedTA != null && selectedTA.LinkName != "")
                        {
                            // The link-mark entry exists only for a selected TextArea with a
                            // non-empty LinkName, and its header names the action a click will
                            // perform given the current IsDisplayLinkMark.
                            MenuItem miLink = new MenuItem();
                            miLink.Header = (selectedTA.IsDisplayLinkMark) ? "リンクマークを非表示" : "リンクマークを表示";
                            miLink.Height = 24.0; miLink.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
                            Image imageLink = new Image();
                            imageLink.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/textFrameLink16.png"));
                            miLink.Name = "Contet_DispL";
                            miLink.Icon = imageLink;//アイコンをセット
                            // The target is kept in a field instead of being read at click time,
                            // so DispTextLink_Click toggles the area that was selected when the
                            // menu was built.
                            LinkDispOnOffTA = selectedTA;        // ON-OFF対象のＴＥＸＴＡＲＥＡ指定
                            miLink.Click += new RoutedEventHandler(DispTextLink_Click);
                            cm.Items.Add(miLink);
                        }
                    }

                    // GRID表示
                    Image imageG = null;        // 20.04.27   ERRORを避ける為新設
                    // Grid toggling is offered in every mode whenever the first selected item is
                    // exactly a TextArea; the header reflects GridDisp, so it shows the action a
                    // click performs.
                    if (selectedList[0].GetType() == typeof(TextArea))
                    {
                        imageG = new Image();
                        cm.Items.Add(new Separator());
                        MenuItem mi = new MenuItem(); mi.Height = 24.0; mi.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                        mi.Name = "Context_Grid";
                        if (!((TextArea)selectedList[0]).GridDisp) mi.Header = "グリッド表示(_L)"; else mi.Header = "グリッド非表示(_L)";
                        imageG.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/GridOn16.png"));
                        mi.Icon = imageG;//アイコンをセット
                        mi.Click += new RoutedEventHandler(textG_Click);
                        cm.Items.Add(mi);
                        // The debug entry is added under the grid entry only while TextDebugMode
                        // is on.
                        if (TextDebugMode)
                        {
                            Image image = new Image();
                            image.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Bug16.png"));
                            MenuItem mi2 = new MenuItem(); mi2.Height = 24.0; mi2.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                            mi2.Name = "Context_Debug";
                            mi2.Icon = image;//アイコンをセット
                            mi2.Header = "デバッグ(_B)";
                            mi2.Click += new RoutedEventHandler(TextDebug_Click);
                            cm.Items.Add(mi2);
                        }
                    }
                    // レイヤー移動
                    if (TemplateEditMode || UseCustomTemplate)
                    {
                        MenuItem miLayer = new MenuItem(); miLayer.Header = "前面・背面への移動(_M)"; miLayer.Height = 24.0; miLayer.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                        // Titles and icon names line up by index with the Context_Layer0 to
                        // Context_Layer3 names that LayerMove_Click parses: 0 rear-most, 1 back, 2
                        // front, 3 front-most.
                        string[] wTitle = { "最背面へ移動(_B)", "背面へ移動(_L)", "前面へ移動(_R)", "最前面へ移動(_F)" };
                        string[] wImage = { "Back16", "Lower16", "Raise16", "Front16" };
                        // ix is 0, so the loop builds all four entries.
                        int ix = 0;
                        for (int i = ix; i < 4; i++)
                        {
                            MenuItem miLayerSub = new MenuItem();
                            Image image = new Image();
                            miLayerSub.Height = 24.0; miLayerSub.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                            // The icon path is formed from the index, for example index 2 gives
                            // Resources/OrderRaise16.png.
                            miLayerSub.Header = wTitle[i]; string wImage0 = string.Format("pack://application:,,,/Resources/Order{0}.png", wImage[i]);
                            image.Source = new BitmapImage(new Uri(wImage0));
                            miLayerSub.Icon = image;//アイコンをセット

                            miLayerSub.Name = $"Context_Layer{i}";
                            miLayerSub.Click += new RoutedEventHandler(LayerMove_Click);
                            miLayer.Items.Add(miLayerSub);
                        }
                        cm.Items.Add(miLayer);

                        // 画像のグレー色指定
                        if (selectedImage != null && selectedList.Count == 1)
                        {
                            // Gray choices are offered only for a single selected image; the cast
                            // holds because selectedImage was assigned from an ImageRect sender.
                            ImageRect img = (ImageRect)selectedImage;
                            MenuItem miGrayAuto = new MenuItem();
                            // GrayIndex -1 stands for automatic gray, so the auto entry is checked
                            // exactly then; its Name "Gray0" parses to 0 in GrayColorSelect_Click
                            // and sets GrayIndex back to -1.
                            miGrayAuto.IsCheckable = true; miGrayAuto.IsChecked = (img.GrayIndex == -1) ? true : false;
                            miGrayAuto.Height = 24.0; miGrayAuto.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                            miGrayAuto.Header = "グレー色自動"; miGrayAuto.Name = "Gray0";
                            miGrayAuto.Click += new RoutedEventHandler(GrayColorSelect_Click);
                            cm.Items.Add(miGrayAuto);

                            MenuItem miGrayColors = new MenuItem();
                            miGrayColors.Header = "グレー色指定色"; miGrayColors.Height = 24.0; miGrayColors.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                            cm.Items.Add(miGrayColors);
                            // One submenu entry is built per GrayColors element, and entry k is
                            // named "Gray" plus k+1, so "Gray1" selects GrayIndex 0.
                            for (int ix4 = 0; ix4 < ImageRect.GrayColors.Length; ix4++)
                            {
                                MenuItem miGray = new MenuItem();
                                miGray.Foreground = new SolidColorBrush(ImageRect.GrayColors[ix4]);
                                miGray.Name = "Gray" + (ix4 + 1).ToString();

                                Image image = new Image();
                                // Each swatch starts from a resource bitmap and is sized 100 by 10
                                // before being repainted in its color.
                                image.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/White100x10.png"));
                                image.Width = 100; image.Height = 10; miGray.Margin = new Thickness(0);

                                //   WriteableBitmapの作成
                                WriteableBitmap writeableBitmap = null;
                                // The WriteableBitmap is built from the decoded resource, and the
                                // pixels are written to it rather than to the BitmapImage.
                                writeableBitmap = new WriteableBitmap((BitmapSource)image.Source);
                                // WriteableBitmapのピクセルデータ配列の取得
                                int[] pixs = new int[writeableBitmap.PixelWidth * writeableBitmap.PixelHeight];
                                //写真のピクセルを配列にコピー
                                writeableBitmap.CopyPixels(pixs, writeableBitmap.BackBufferStride, 0);
                                //「ロック」してバックバッファーを操作できるようにする
                                writeableBitmap.Lock();
                                // WriteableBitmapの全ピクセルを指定のグレー色に設定
                                int Pixel = ImageRect.GrayColors[ix4].A << 24
                                        | ImageRect.GrayColors[ix4].R << 16
                                        | ImageRect.GrayColors[ix4].G << 8
                                        | ImageRect.GrayColors[ix4].B;

                                // Pixel packs the color as ARGB in one int, for example A=255,
                                // R=G=B=128 gives 0xFF808080; one int per pixel matches four bytes
                                // per pixel at the stride passed to CopyPixels and WritePixels.
                                for (int ix5 = 0; ix5 < pixs.Length; ix5++) pixs[ix5] = Pixel;
                                // WriteableBitmapに変更を反映
                                writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0,
                                    writeableBitmap.PixelWidth, writeableBitmap.PixelHeight), pixs, writeableBitmap.BackBufferStride, 0);
                                //WriteableBitmapの「ロック」を解除し、他のプロセスにバックバッファーの書き込みを許可する。
                                writeableBitmap.Unlock();

                                // The repainted bitmap becomes the swatch and the swatch becomes
                                // the header, so the entry shows a color bar instead of text.
                                image.Source = writeableBitmap;

                                miGray.Header = image;
                                miGray.Click += new RoutedEventHandler(GrayColorSelect_Click);
                                miGrayColors.Items.Add(miGray);
                            }

                        }

                        // 簡易template時、複数アイテムがある場合に、セレクト・トッシテ滞留が可能 2021/04/05
                        if (UseCustomTemplate)
                        {
                            // In the simple template mode, all canvas items whose bounds contain
                            // the click point are collected, so stacked items can each be picked
                            // from the menu.
                            List<object> ll = new List<object>();
                            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                            {
                                double x, y, w, h;
                                // Line shapes take their box from the endpoints instead of Canvas
                                // position and size; X1=50 and X2=10 give x=10 and w=40.
                                if (CanvasAreaX.Children[i].GetType() == typeof(MShape) && ((MShape)CanvasAreaX.Children[i]).Type == MShape.ShapeType.Line)
                                {
                                    MShape ms = (MShape)CanvasAreaX.Children[i];
                                    x = Math.Min(ms.X1, ms.X2); y = Math.Min(ms.Y1, ms.Y2);
                                    w = Math.Max(ms.X1, ms.X2) - Math.Min(ms.X1, ms.X2);
                                    h = Math.Max(ms.Y1, ms.Y2) - Math.Min(ms.Y1, ms.Y2);
                                }
                                else if (CanvasAreaX.Children[i].GetType() == typeof(MShape))
                                {
                                    // Other MShape, ImageRect and TextArea children use
                                    // Canvas.Left/Top plus Width/Height; an unset Left or Top is
                                    // NaN, every comparison with NaN is false, and so such an item
                                    // is never collected.
                                    x = System.Windows.Controls.Canvas.GetLeft((FrameworkElement)CanvasAreaX.Children[i]);
                                    y = System.Windows.Controls.Canvas.GetTop((FrameworkElement)CanvasAreaX.Children[i]);
                                    w = ((MShape)CanvasAreaX.Children[i]).Width; h = ((MShape)CanvasAreaX.Children[i]).Height;
                                }
                                else if (CanvasAreaX.Children[i].GetType() == typeof(ImageRect))
                                {
                                    x = System.Windows.Controls.Canvas.GetLeft((FrameworkElement)CanvasAreaX.Children[i]);
                                    y = System.Windows.Controls.Canvas.GetTop((FrameworkElement)CanvasAreaX.Children[i]);
                                    w = ((ImageRect)CanvasAreaX.Children[i]).Width; h = ((ImageRect)CanvasAreaX.Children[i]).Height;
                                }
                                else if (CanvasAreaX.Children[i].GetType() == typeof(TextArea))
                                {
                                    x = System.Windows.Controls.Canvas.GetLeft((FrameworkElement)CanvasAreaX.Children[i]);
                                    y = System.Windows.Controls.Canvas.GetTop((FrameworkElement)CanvasAreaX.Children[i]);
                                    w = ((TextArea)CanvasAreaX.Children[i]).Width; h = ((TextArea)CanvasAreaX.Children[i]).Height;
                                }
                                else continue;

                                // Edges count as inside because both sides of each test use <=,
                                // for example x=10, w=40 accepts p.X from 10 to 50.
                                double right = x + w, bottom = y + h;
                                // The click position is taken relative to CanvasAreaX, the same
                                // space as the Canvas.Left/Top values read above.
                                System.Windows.Point p = e.GetPosition(CanvasAreaX);
                                if (x <= p.X && p.X <= right && y <= p.Y && p.Y <= bottom)
                                    ll.Add(CanvasAreaX.Children[i]);
                            }

                            //20.10.09
                            if (ll.Count > 1)
                            {
                                // Entries are numbered in CanvasAreaX.Children order, which is
                                // back-to-front drawing order unless ZIndex overrides it.
                                for (int i = 0; i < ll.Count; i++)
                                {
                                    MenuItem miSel = new MenuItem(); miSel.Header = "選択_<" + ((FrameworkElement)ll[i]).Name + "> (" + (i + 1).ToString() + ")"; miSel.Height = 24.0; miSel.FontFamily = new FontFamily(CONTEXT_MENU_FONT);

                                    miSel.Name = "Context_Select" + i.ToString();
                                    Image imageS = new Image();
                                    imageS.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Select16x16.png"));
                                    miSel.Icon = imageS;//アイコンをセット
                                    miSel.Click += new RoutedEventHandler(Select_Click);
                                    // The element's Name is stored in Uid, so each entry carries
                                    // the Name of its item.
                                    miSel.Uid = ((FrameworkElement)ll[i]).Name;
                                    miSel.MouseEnter += new MouseEventHandler(Select_MouseEnter);
                                    cm.Items.Add(miSel);
                                }
                                // The candidate array and MultiSelectMode are set only when two or
                                // more items contain the point; with one item they keep their
                                // previous values.
                                SelectedObjList4C = ll.ToArray();
                                MultiSelectMode = true;
                            }

                        }
                    }

                    // IsOpenで表示・非表示指定
                    ItemRButtonMenu = cm;
                    // ItemRButtonMenu holds the menu while it is open and is reset to null by
                    // ItemRButtonMenu_Closed.
                    cm.Closed += new RoutedEventHandler(ItemRButtonMenu_Closed);
                    cm.IsOpen = true;
                    cm.Closed += new RoutedEventHandler(SelectMenu_Closed);
                    // Marking the event handled stops the right click from routing further once
                    // the menu has opened.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from selection or menu building are reported with the mouse
                // arguments; if the failure happens before IsOpen, no menu is shown.
                DispExceptionMessage(ex, e, "ItemArea_MouseRDown", "");
            }
        }

        /// <summary>
        /// Clearing the field on close means ItemRButtonMenu is non-null only between opening and
        /// closing an item menu.
        /// </summary>
        private void ItemRButtonMenu_Closed(object sender, RoutedEventArgs e)
        {
            ItemRButtonMenu = null;
        }

        /// <summary>
        /// グレー色指定
        /// </summary>
        private void GrayColorSelect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mi = (MenuItem)sender;

                // The previous gray's slot in UsedGrayFlags4Image is freed before the new one is
                // marked, so switching colors leaves at most one flag set for this image.
                if (((ImageRect)selectedImage).GrayIndex != -1)
                    UsedGrayFlags4Image[((ImageRect)selectedImage).GrayIndex] = false;

                // Substring(4) strips "Gray" from the names built above: "Gray0" gives 0, so
                // GrayIndex becomes -1 and no flag is set; "Gray3" gives GrayIndex 2 and marks
                // slot 2.
                int ix = int.Parse(mi.Name.Substring(4));
                ((ImageRect)selectedImage).GrayIndex = ix - 1;
                if (ix > 0) UsedGrayFlags4Image[ix - 1] = true;
                selectedImage.InvalidateVisual();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "GrayColorSelect_Click", "(グレイ色選択)");
            }
        }

        private void DispTextLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // LinkDispOnOffTA is assigned only where the link entry is built, and nothing
                // happens if it is null.
                if (LinkDispOnOffTA != null)
                {
                    if (LinkDispOnOffTA.IsDisplayLinkMark) LinkDispOnOffTA.IsDisplayLinkMark = false;
                    else LinkDispOnOffTA.IsDisplayLinkMark = true;

                    LinkDispOnOffTA.InvalidateVisual();
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "DispTextLink_Click", "(テキストリンクマークの表示／非表示)");
            }
        }

        /// <summary>
        /// テキストのグリッド表示／非表示
        /// </summary>
        private void DispTextGrid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Toggles GridDisp on selectedTA and redraws it; with no selected text area it
                // does nothing.
                if (selectedTA != null)
                {
                    if (selectedTA.GridDisp) selectedTA.GridDisp = false;
                    else selectedTA.GridDisp = true;

                    selectedTA.InvalidateVisual();
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "DispTextGrid_Click", "(テキストのグリッド表示／非表示)");
            }
        }

        /// <summary>
        /// 画像アイテムの指定に応じた、属性入力
        /// </summary>
        /// <param name="image"></param>
        /// 

        public void SetImageAttrToScreen(ImageRect image)
        {
            // The guard is set before any control changes, so the assignments below are meant not
            // to be written back to the image.
            SetNotChangeImageAttr();      // 2021/04/01  誤って値更新をさせないようにするフラグ

            // Both size checkboxes are cleared first, so a DrawMode other than FitToFrame or
            // MaxSize leaves both unchecked.
            ImageFitSize.IsChecked = false;
            ImageMaxSize.IsChecked = false;
            if (image.DrawMode == ImageRect.DrawModes.FitToFrame)
                ImageFitSize.IsChecked = true;
            else if (image.DrawMode == ImageRect.DrawModes.MaxSize)
                ImageMaxSize.IsChecked = true;

            // The size rate needs a file name and a loaded source; without them ImageSizeRate
            // keeps the previous image's value.
            if (image.FileName != "" && image.Source != null)
            {
                // A RealPixelWidth of 0 falls back to the bitmap's own PixelWidth.
                int width = (image.RealPixelWidth == 0) ? ((BitmapSource)image.Source).PixelWidth : image.RealPixelWidth;
                // The rate is the resize width as a percentage of the width converted from 300 to
                // 96 dpi, for example 200 over 400 gives 50; the rotation code after it maps only
                // 0, 90, 180 and 270 to indexes 0 to 3, and other angles leave Rotate as it was.
                ImageSizeRate.Value = image.ImageResizeX / image.Convert300dpiTo96dpi(width) * 100;
            }

            // 回転角度
            if (image.RotateAngle == 0)
                Rotate.SelectedIndex = 0;
            else if (image.RotateAngle == 90)
                Rotate.SelectedIndex = 1;
            else if (image.RotateAngle == 180)
                Rotate.SelectedIndex = 2;
            else if (image.RotateAngle == 270)
                Rotate.SelectedIndex = 3;

            // モノクロ化 20.07.02   21.03.02 フリッパーを同梱したので正式適用
            Monochrome.SelectedIndex = image.Monochrome;


            // 座標指定 20.02.27
            if (!image.SetMovePos) SetImageLocationNumToScreen(image.JustifyMode);
            else SetImageLocationNumToScreen(-1);       // 20.09.18

            // 20.04.12 見栄えをよくする
            double wid = image.Width;
            // wid becomes the shorter side, for example 300 by 200 gives 200, and this caps the
            // corner radius spinner below.
            if (image.Width > image.Height) wid = image.Height;
            // ImageLineStroke is checked when the frame has no stroke, and the width spinner is
            // updated only when a stroke exists, so otherwise it keeps its old value.
            ImageLineStroke.IsChecked = image.Frame.Stroke == null;
            if (image.Frame.Stroke != null) ImageLineWidthSpinner.Value = DotToMM(image.Frame.StrokeThickness);

            // The spinner's maximum is the shorter side converted by DotToMM, and the current
            // radius is converted the same way.
            CornerRadiusSpinner.Maximum = DotToMM(wid);               // 角丸のMAX値を属性フレームのMAX値にする 
            CornerRadiusSpinner.Value = DotToMM(image.Frame.RadiusX);

            // 20.08.04 2値画像ならばMono属性を disable
            Monochrome.IsEnabled = !image.SourceIsMono;

        }

        /// <summary>
        /// レイヤーの指定
        /// </summary>
        private void LayerMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mi = (MenuItem)sender;

                // Substring(13) strips "Context_Layer", which is 13 characters, leaving the digit
                // 0 to 3.
                int ix = int.Parse(mi.Name.Substring(13));
                // The first selected item is looked up on the canvas by Name and removed before
                // reinsertion, because a WPF element cannot be in Children twice; its Uid is
                // restamped with the current time after the move.
                object obj = GetObjectFromCanvasByName(((FrameworkElement)selectedList[0]).Name);
                CanvasAreaX.Children.Remove((System.Windows.UIElement)obj);
                if (ix == 1)
                {
                    // Back inserts at fileMgr.C1XChildrenCnt1st without changing ZIndex, so the
                    // item goes no lower than the children counted there.
                    CanvasAreaX.Children.Insert(fileMgr.C1XChildrenCnt1st, (System.Windows.UIElement)obj);
                }           //　10.10.25  RevFile　読み込み分は、固定
                else if (ix == 2)
                {
                    CanvasAreaX.Children.Add((System.Windows.UIElement)obj);
                }
                else if (ix == 0)
                {
                    // Rear-most and front-most also set ZIndex to LAYER_REAR_MOST or
                    // LAYER_FRONT_MOST, which overrides child order; back and front change only
                    // the order and keep any ZIndex set earlier.
                    System.Windows.Controls.Panel.SetZIndex((System.Windows.UIElement)obj, LAYER_REAR_MOST);
                    CanvasAreaX.Children.Insert(fileMgr.C1XChildrenCnt1st, (System.Windows.UIElement)obj);
                }
                else if (ix == 3)
                {
                    System.Windows.Controls.Panel.SetZIndex((System.Windows.UIElement)obj, LAYER_FRONT_MOST);
                    CanvasAreaX.Children.Add((System.Windows.UIElement)obj);
                }
                ((UIElement)selectedList[0]).Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "LayerMove_Click", "(レイヤー移動)");
            }
        }

        private void textG_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the first selected item is toggled, and only when it is exactly a TextArea.
                if (selectedList[0].GetType() != typeof(TextArea)) return;

                TextArea t = (TextArea)selectedList[0];
                t.GridDisp = !t.GridDisp;
                t.InvalidateVisual();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "DetextG_Click", "(テキストＢＯＸのグリッド表示)");
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty selection makes Delete a no-op in every mode.
                if (selectedList.Count == 0) return;

                // Outside the template modes Delete removes no items; it clears the inner image
                // through DeleteInnderImageForBookEdit and the selected TextArea's text, then
                // returns.
                if (!TemplateEditMode && !UseCustomTemplate)
                {
                    DeleteInnderImageForBookEdit();
                    DeletePageNumber();
                    return;
                }

                // The whole selection is recorded as one DELETE undo entry before anything is
                // removed.
                AddToUndo((object[])selectedList.ToArray(), UndoManager.DataTypes.DELETE, -1, -1);
                // The count is captured first because each pass shrinks selectedList; three
                // selected items give three passes, each working on the current index 0.
                int ix = selectedList.Count;
                // Always works on index 0, removing it from the canvas and from selectedList.
                for (int i = 0; i < ix; i++)
                {
                    // A deleted area with a PastLinkName has its predecessor's LinkName cleared;
                    // otherwise, one with a LinkName has its successor's PastLinkName cleared, so
                    // an area with both names gets only the first case.
                    if (selectedList[0].GetType() == typeof(TextArea) && ((TextArea)selectedList[0]).PastLinkName != "")
                    {
                        object obj = GetObjectFromCanvasByName(((TextArea)selectedList[0]).PastLinkName);       // 消えるｴﾘｱのリンク元を削除
                        if (obj != null)
                        {
                            TextArea t = (TextArea)obj;
                            t.LinkName = "";
                            t.InvalidateVisual();
                            Toolbar_TextAreaLink.IsEnabled = false;
                            Toolbar_TextAreaUnlink.IsEnabled = false;
                        }
                    }
                    else if (selectedList[0].GetType() == typeof(TextArea) && ((TextArea)selectedList[0]).LinkName != "")
                    {
                        object obj = GetObjectFromCanvasByName(((TextArea)selectedList[0]).LinkName);               // ﾘﾝｸ先をからにして再リンク指定
                        if (obj != null)
                        {
                            TextArea t = (TextArea)obj;
                            t.PastLinkName = "";
                            Toolbar_TextAreaLink.IsEnabled = false;
                            Toolbar_TextAreaUnlink.IsEnabled = false;
                        }
                    }

                    // Removing from the canvas and then from the list moves the next selected item
                    // to index 0 for the following pass.
                    CanvasAreaX.Children.Remove((System.Windows.UIElement)selectedList[0]);
                    selectedList.RemoveAt(0);
                }
                // Handles are reset before the list is cleared, and TouchTemplateFlag records that
                // the template changed.
                resetHandleChip();
                selectedList.Clear();
                TouchTemplateFlag = true;           // 20.08.17
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Delete_Click", "(アイテムの削除)");
            }
        }

        // ページ番号削除
        private void DeletePageNumber()
        {
            TextArea ta = null;

            // Only a selected TextArea that holds text is edited; otherwise nothing happens and no
            // undo data is recorded.
            if (selectedTA != null && selectedTA.TextList.Count > 0) ta = selectedTA;
            if (ta != null)
            {
                // AddTextAndAttrToUndoData is called with false before the edit and with true
                // after it, bracketing the change.
                AddTextAndAttrToUndoData(ta, false);
                TextArea linkTA = null;
                // linkTA is the next area in the link chain when LinkName resolves to a TextArea
                // on the canvas.
                if (ta.LinkName != "")     // リンク先のＴＡ検索
                {
                    object obj = GetObjectFromCanvasByName(ta.LinkName);
                    if (obj != null && obj.GetType() == typeof(TextArea)) linkTA = (TextArea)obj;
                }
                //　リンクなし（マスタ）  もしくは　連結の最後
                if ((linkTA == null && ta.LinkTextStringIndex == -1) ||
                    (linkTA != null && ta == ta.RootTextArea && linkTA.LinkTextStringIndex == -1))
                {
                    // A standalone area, or a root whose next area starts no slice, has its text
                    // cleared, its layout invalidated and its attributes reset to the custom page
                    // defaults.
                    ta.Clear();
                    ta.InvalidateLayout = true;
                    ta.InvalidateVisual();
                    ta.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, true);
                    // If ta itself held a slice of a chain (LinkTextStringIndex not -1), its
                    // predecessor's OverflowArea is turned off and ta's index is reset to -1.
                    if (ta.LinkTextStringIndex != -1)
                    {
                        object obj = GetObjectFromCanvasByName(ta.PastLinkName);    //　ひとつ前を入力不可とする
                        if (obj != null && obj.GetType() == typeof(TextArea))
                        {
                            TextArea prevTA = (TextArea)obj;
                            prevTA.OverflowArea = false;
                            prevTA.InvalidateVisual();
                        }
                        ta.LinkTextStringIndex = -1;
                    }
                }
                else         //　途中
                {
                    // In the middle case, only ta's slice is removed from the root's TextList: ta
                    // starting at 5 and the next area at 12 gives RemoveRange(5, 7); a root with
                    // index -1 removes from 0 to the next area's index, and with no next index the
                    // range runs to the end.
                    object obj = GetObjectFromCanvasByName(ta.LinkName);                // リンク先のを削除
                    if (obj != null && obj.GetType() == typeof(TextArea)) linkTA = (TextArea)obj;

                    if (ta.LinkTextStringIndex == -1) ta.RootTextArea.TextList.RemoveRange(0, linkTA.LinkTextStringIndex);   // 途中なら削除
                    else if (linkTA != null)
                    {
                        if (linkTA.LinkTextStringIndex != -1)
                            ta.RootTextArea.TextList.RemoveRange(ta.LinkTextStringIndex, linkTA.LinkTextStringIndex - ta.LinkTextStringIndex);
                        else ta.RootTextArea.TextList.RemoveRange(ta.LinkTextStringIndex, ta.RootTextArea.TextList.Count - ta.LinkTextStringIndex);
                    }
                    else ta.RootTextArea.TextList.RemoveRange(ta.LinkTextStringIndex, ta.RootTextArea.TextList.Count - ta.LinkTextStringIndex);
                    // After removal, ta's formatted lines are cleared, the root rebuilds its
                    // string text and its linked areas, and the root is laid out and redrawn.
                    ta.listFT.Clear();
                    ta.RootTextArea.TextListToStringText();
                    ta.RootTextArea.ClearToLinkedText();
                    ta.RootTextArea.InvalidateLayout = true;
                    ta.RootTextArea.InvalidateVisual();
                }
                AddTextAndAttrToUndoData(ta, true);
                // The page data is marked as edited only outside template editing.
                if (!TemplateEditMode) PageDatas.SetTouchFlag();       // 編集ありに設定  20.08.03
            }
        }

        /// <summary>
        /// 挿絵画像を削除する
        /// </summary>
        // 20.10.24
        private void DeleteInnderImageForBookEdit()
        {
            // The removal goes through ImageFileRemove_Click with null sender and arguments, so
            // that handler has to work without them.
            ImageFileRemove_Click(null, null);
        }
    }
}

/*
 * Part of the ToolbarBD user control that fills the template list and category combo box, resizes
 * thumbnails on zoom, sets up docking and window dragging, and wires the control up once it loads.
 * Template files live in a base\paper\pageAttr\category folder tree. Loaded template data and
 * bitmaps are cached in dicTemplateName2Data and dicTemplateName2Image, keyed by full file path,
 * so later rebuilds reuse them instead of reading the files again. The category combo box is
 * filled from dicPageAttr2Categories in template edit mode and from CategoryList.xml otherwise.
 * Each list box item is a Grid whose first child is a WrapPanel; the WrapPanel's second child is a
 * Border holding the Image, and its third child is a Label with the file name.
 */
namespace fit.BookDesigner {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.AccessControl;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;
    using System.Windows.Baml2006;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Shell;
    
    /// <summary>
    /// ToolbarBD
    /// </summary>
    public partial class ToolbarBD : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// Rebuilds the template list box. When NoRemakeCategoryCB is false it also rebuilds the
        /// category combo box. A TemplatePageAttrCB index of 0 or less takes all three page
        /// attributes, and index k takes only attribute k-1. A category index of 0 or less takes
        /// every category. Example: attribute index 2 and category index 0 scan every category
        /// folder of attribute 1 only.
        /// </summary>
        void MakeCategoryComboBoxItem(bool NoRemakeCategoryCB) {
            // With no category map nothing is cleared, so the list box keeps its current items.
            if ((dicPageAttr2Categories == null || dicPageAttr2Categories.Count == 0)) {; return; }
            if ((TemplateListBox == null)) return;
            int index = 0;
            // テンプレート取得
            TemplateListBox.Items.Clear();
            // When the combo box is rebuilt it is reset to just "全て" and selected, so every
            // category passes the filter at the loop below and gets added back as an item.
            if (!NoRemakeCategoryCB) {
                TemplateCategoryCB.Items.Clear();
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "全て";
                TemplateCategoryCB.Items.Add(item);
                // The flag is set before SelectedIndex changes, so
                // TemplateCategoryCB_SelectionChanged in template edit mode returns early instead
                // of calling this method again.
                DontRemakeTemplateLB = true;
                TemplateCategoryCB.SelectedIndex = 0;
                
                // A new one-second timer at normal dispatcher priority is created and started on
                // each rebuild, and DontTemplateUpdTimer_Tick is its tick handler.
                dispatcherTimerDTU = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                dispatcherTimerDTU.Interval = new TimeSpan(0, 0, 1);
                dispatcherTimerDTU.Tick += new EventHandler(DontTemplateUpdTimer_Tick);
                dispatcherTimerDTU.Start();
            }
            // 以前のリストのクリア処理
            TemplateList.Clear();
            // テンプレートのフォルダ検索
            for (int n = 0; n < 3; n++) {
                // 適用属性が違う場合はスキップ
                if ((TemplatePageAttrCB.SelectedIndex <= 0 || TemplatePageAttrCB.SelectedIndex - 1 == n)) {
                    // カテゴリのフォルダ検索
                    List<string> categories = dicPageAttr2Categories[n];
                    for (int c = 0; c < categories.Count; c++) {
                        // Compares the selected item's displayed text with the category name, so
                        // the combo text must equal the folder name exactly.
                        if (!(TemplateCategoryCB.SelectedIndex <= 0 || (string)((ComboBoxItem)TemplateCategoryCB.SelectedItem).Content == categories[c])) {; continue; }
                        // No duplicate check: a category listed under more than one page attribute
                        // gets one combo item for each of them.
                        if (!NoRemakeCategoryCB) {
                            ComboBoxItem item = new ComboBoxItem();
                            item.Content = categories[c];
                            TemplateCategoryCB.Items.Add(item);
                        }
                        // Folder layout is base\paper\pageAttr\category. The paper label comes
                        // from TemplateSize, as for the category list. The folder must exist:
                        // unlike the category handler, there is no Directory.Exists check here.
                        string fpath = string.Format("{0}\\{1}\\{2}\\{3}", TemplateBaseDir, PaperLabels[(int)TemplateSize], PageAttrLabels[n], categories[c]);
                        // GetFiles throws if fpath does not exist, and the exception leaves this
                        // method.
                        string[] fnames = System.IO.Directory.GetFiles(fpath);
                        foreach (string fname in fnames) {
                            // Any path containing ".xml" after its first character counts as a
                            // template, so "a.xml.bak" would also pass.
                            if (fname.IndexOf(".xml") > 0) {
                                // On a cache miss the file is read. A null result is skipped
                                // without being cached, so it is tried again on the next rebuild.
                                // AddTemplateListBoxItem returns the thumbnail bitmap and advances
                                // index through ref.
                                if (!dicTemplateName2Image.ContainsKey(fname)) {
                                    var tdata = fileMgr.ReadImageFromTemplateFile(fname);
                                    if (tdata == null) { continue; }
                                    TemplateList.Add(tdata);
                                    tdata.FileName = fname;
                                    var bitmap = AddTemplateListBoxItem(tdata, ref index);
                                    dicTemplateName2Image.Add(fname, bitmap);
                                    dicTemplateName2Data.Add(fname, tdata);
                                } else {
                                    // On a cache hit, the cached bitmap and the file name are
                                    // passed in place of template data, and the cached data object
                                    // goes into TemplateList.
                                    AddTemplateListBoxItem(null, ref index, dicTemplateName2Image[fname], fname);
                                    TemplateList.Add(dicTemplateName2Data[fname]);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In template edit mode this only rebuilds the list and keeps the combo box, unless
        /// DontRemakeTemplateLB is set. Otherwise it shows the templates of one category for the
        /// current page's attribute. It looks up the real folder name through RealCategoryList,
        /// which ReMakeCategoryComboBox keeps index-aligned with the combo items.
        /// </summary>
        private void TemplateCategoryCB_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (TemplateCategoryCB.SelectedItem == null || TemplateCategoryCB.SelectedIndex == -1) { return; }
                if (TemplateEditMode) {
                    if (DontRemakeTemplateLB) { return; }
                    MakeCategoryComboBoxItem(true);
                    return;
                }
                // Guards the RealCategoryList index. An empty list or an index past its end does
                // nothing.
                if (RealCategoryList.Count == 0 || !(RealCategoryList.Count > TemplateCategoryCB.SelectedIndex)) { return; }
                // カテゴリ名
                string categoryName = RealCategoryList[TemplateCategoryCB.SelectedIndex];
                SendMessageToServer(String.Format("MSG: テンプレートのカテゴリー({0})が選択されました\n", categoryName));
                // Choosing "全て" returns before anything is cleared, so the list box keeps its
                // previous contents.
                if (categoryName == "全て") { return; }
                // 以前のリストのクリア処理
                TemplateListBox.Items.Clear();
                TemplateList.Clear();
                int index = 0;
                int pageAttr = 1;
                // Maps the page index to a PageAttrLabels index: page 1 gives 0, pages 2 and up
                // give 2, and any other index (such as 0) keeps 1.
                if (CurrentPageIdx == 1) { pageAttr = 0; } else if (CurrentPageIdx >= 2) { pageAttr = 2; }
                string dname = String.Format("{0}\\{1}\\{2}\\{3}", TemplateBaseDir, PaperLabels[(int)TemplateSize], PageAttrLabels[pageAttr], categoryName);
                // フォルダがなければ終了
                if (!System.IO.Directory.Exists(dname)) { return; }
                string[] fnames = System.IO.Directory.GetFiles(dname);
                foreach (string fname in fnames) {
                    if (fname.IndexOf(".xml") > 0) {
                        // テンプレートのデータイメージをリストに登録
                        if (!dicTemplateName2Image.ContainsKey(fname)) {
                            var tdata = fileMgr.ReadImageFromTemplateFile(fname);
                            if (tdata == null) { continue; }
                            TemplateList.Add(tdata);
                            tdata.FileName = fname;
                            var bitmap = AddTemplateListBoxItem(tdata, ref index);
                            dicTemplateName2Image.Add(fname, bitmap);
                            dicTemplateName2Data.Add(fname, tdata);
                        } else {
                            AddTemplateListBoxItem(null, ref index, dicTemplateName2Image[fname], fname);
                            TemplateList.Add(dicTemplateName2Data[fname]);
                        }
                    }
                }
                // Marks templates in the list against the data of the current page, and only when
                // at least one page exists.
                if (PageDatas.GetPageCount() > 0) {
                    PageData pd = PageDatas.GetPageData(CurrentPageIdx);
                    SetOkMarkToTemplateListBox(pd);
                }
                // TemplateListReMake runs only when one of the four sort options is checked, after
                // all items are in place.
                if (TemplateSortTxCnt.IsChecked == true || TemplateSortImCnt.IsChecked == true || TemplateSortImSize.IsChecked == true || TemplateSortTxSize.IsChecked == true) {
                    TemplateListReMake();
                }
            } catch (System.Exception ex) {
                // Exceptions are shown through DispExceptionMessage and not rethrown, so a failed
                // load leaves a partly filled list.
                DispExceptionMessage(ex, null, "TemplateCategoryCB_SelectionChanged");
            }
        }

        /// <summary>
        /// Reads CategoryList.xml for the current paper and page attribute into CategoryOrderList,
        /// then adds one combo item per ThemeCategoryList entry, in that order. Each item is the
        /// first CategoryOrder whose name starts with that entry, because of the break. Entries
        /// with no match add nothing. No exception handling here: a missing or malformed file
        /// throws to the caller after the combo box has already been cleared.
        /// </summary>
        public void ReMakeCategoryComboBox() {
            // カテゴリリストを再作成
            int pageAttr = 1;
            // Same page-to-attribute mapping as the selection handler: page 1 gives 0, pages 2 and
            // up give 2, and other pages give 1.
            if (CurrentPageIdx == 1) { pageAttr = 0; } else if (CurrentPageIdx >= 2) { pageAttr = 2; }
            TemplateCategoryCB.Items.Clear();
            string pathn = String.Format("{0}\\{1}\\{2}", TemplateBaseDir, PaperLabels[(int)TemplateSize], PageAttrLabels[pageAttr]);
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<CategoryOrder>));
            System.IO.StreamReader sr = new System.IO.StreamReader(pathn + "\\CategoryList.xml", new System.Text.UTF8Encoding(true));
            CategoryOrderList = (List<CategoryOrder>)serializer.Deserialize(sr);
            sr.Close();
            RealCategoryList.Clear();
            string[] prevArr = null;
            for (int n = 0; n < ThemeCategoryList.Count; n++) {
                for(int m = 0; m < CategoryOrderList.Count; m++) {
                    if(CategoryOrderList[m].Name.StartsWith(ThemeCategoryList[n])) {
                        var ci = new ComboBoxItem();
                        // RealCategoryList gets the real name before the item is added and
                        // selected. Selection logic that indexes RealCategoryList by SelectedIndex
                        // therefore finds the matching entry.
                        RealCategoryList.Add(CategoryOrderList[m].Name);
                        var name = CategoryOrderList[m].Name;
                        var parseNames = name.Split('-');
                        // Splits on the ASCII hyphen first. Only when that finds none and the name
                        // contains '‐' (U+2010) is that character used instead.
                        if(parseNames.Length <= 1 && name.Split('‐').Length > 1) parseNames = name.Split('‐');
                        if(parseNames.Length > 1) {
                            if(prevArr!=null) {
                                if(prevArr[0] == parseNames[0]) {
                                    // Repeated group prefixes are hidden. After "Travel-Summer",
                                    // "Travel-Winter" is shown as six full-width spaces, one space
                                    // and "Winter". The +1 drops the separator.
                                    name = "".PadLeft(parseNames[0].Length, '　') +" " + name.Substring(parseNames[0].Length + 1);
                                }
                            }
                            // prevArr changes only for names with a separator. With "A-x", "B",
                            // "A-y", the third is still indented against "A-x".
                            prevArr = parseNames;
                        }
                        ci.Content = name;
                        TemplateCategoryCB.Items.Add(ci);
                        // The first item added is selected at once, so the combo box never stays
                        // empty with no selection while it is being filled.
                        if (TemplateCategoryCB.Items.Count == 1) { TemplateCategoryCB.SelectedIndex = 0; }
                        break;
                    }
                }
                
            }
        }
        public void SetImageImageSize(Image image, WrapPanel panel ) {
            // Uses ZoomSlider as the scale source.
            SetImageImageSize(image, panel, ZoomSlider);
        }

        /// <summary>
        /// Sets the image's shorter side to the slider value and scales the longer side by the
        /// source aspect ratio. Example: a 200x400 source at scale 100 gives 100x200, and a 400x200
        /// source gives 200x100. image.Source must be set before this is called.
        /// </summary>
        public void SetImageImageSize(Image image, WrapPanel panel, Slider slider) {
            double scale;
            scale = slider.Value;

            if (image.Source.Width < image.Source.Height) {
                var k1 = image.Source.Height / image.Source.Width;
                image.Width = scale;
                image.Height = scale * k1;
            } else {
                var k1 = image.Source.Width / image.Source.Height;
                image.Height = scale;
                image.Width = scale * k1;
            }
            // The panel is sized from the image plus the two IMAGE_LISTBOX_ITEM adder constants
            // and pinned to the top-left.
            panel.Width = image.Width + IMAGE_LISTBOX_ITEM_WIDTH_ADDER;
            panel.Height = image.Height + IMAGE_LISTBOX_ITEM_HEIGHT_ADDER;
            panel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        }
        /// <summary>
        /// Same shorter-side scaling as SetImageImageSize, but using ZoomSliderIllust and fixed
        /// padding: width grows by 35 and height by 6.
        /// </summary>
        private void SetIllustImageSize(Image image, WrapPanel panel) {
            double scale;
            scale = ZoomSliderIllust.Value;

            if (image.Source.Width < image.Source.Height) {
                var k1 = image.Source.Height / image.Source.Width;
                image.Width = scale;
                image.Height = scale * k1;
            } else {
                var k1 = image.Source.Width / image.Source.Height;
                image.Height = scale;
                image.Width = scale * k1;
            }
            panel.Width = image.Width + 24 +  6 + 5;
            panel.Height = image.Height + 6;
            panel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.VerticalAlignment = System.Windows.VerticalAlignment.Top;

        }
        /// <summary>
        /// Same sizing as SetIllustImageSize, using ZoomSliderTemplate. It also reapplies the
        /// control's template scaling and edge modes to the image on every resize.
        /// </summary>
        private void SetTemplateImageSize(Image image, WrapPanel panel) {
            double scale;
            scale = ZoomSliderTemplate.Value;

            if (image.Source.Width < image.Source.Height) {
                var k1 = image.Source.Height / image.Source.Width;
                image.Width = scale;
                image.Height = scale * k1;
            } else {
                var k1 = image.Source.Width / image.Source.Height;
                image.Height = scale;
                image.Width = scale * k1;
            }
            panel.Width = image.Width + 24 + 6 + 5;
            panel.Height = image.Height + 6;
            panel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            RenderOptions.SetBitmapScalingMode(image, this.TemplateScalingMode);
            RenderOptions.SetEdgeMode(image, this.TemplateEdgeMode);
        }

        /// <summary>
        /// Resizes every illustration item and scales its margin and drop shadow with the zoom
        /// value.
        /// </summary>
        private void ZoomSliderIllust_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            try {
            // Guards a slider event that arrives before the list box exists.
            if ((IllustListBox == null)) { return; }
            for (int m = 0; m < IllustListBox.Items.Count; m++) {
                var grid = (Grid)IllustListBox.Items[m];
                double addShade = 5;
                // Shade steps: 100 and above gives 5, 50 to under 100 gives 3, 30 to under 50
                // gives 2, and below 30 gives 1.
                if (ZoomSliderIllust.Value < 100) {
                    if (ZoomSliderIllust.Value < 50) {
                        if (ZoomSliderIllust.Value < 30) {
                            addShade = 1;
                        } else {
                            addShade = 2;
                        }
                    } else {
                        addShade = 3;
                    }
                }
                // Vertical margin is twice the horizontal one, so shade 3 gives a 3,6,3,6 margin.
                grid.Margin = new Thickness(addShade, addShade * 2, addShade, addShade * 2);
                var shadow = (DropShadowEffect)grid.Effect;
                shadow.BlurRadius = addShade;
                // Depth is halved only above 2. Shade 5 gives depth 2.5 and shade 3 gives 1.5,
                // while shades 2 and 1 keep their value.
                shadow.ShadowDepth = addShade > 2 ? addShade / 2 : addShade;
                // Casts assume the item layout described above. A different layout throws
                // InvalidCastException, which the catch reports.
                var panel = (WrapPanel)grid.Children[0];
                var border = (Border)panel.Children[1];
                SetIllustImageSize((Image)border.Child, panel);
            }
            } catch (Exception ex ) {
                DispExceptionMessage(ex, null, "ZoomSliderIllust_ValueChanged");
            }
        }

        /// <summary>
        /// Resizes every template thumbnail to the template zoom value, using the same item layout
        /// casts as the illustration handler.
        /// </summary>
        private void ZoomSliderTemplate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            try {
            if ((TemplateListBox == null)) { return; }
            for (int m = 0; m < TemplateListBox.Items.Count; m++) {
                var grid = (Grid)TemplateListBox.Items[m];
                var panel = (WrapPanel)grid.Children[0];
                var border = (Border)panel.Children[1];
                SetTemplateImageSize((Image)border.Child, panel);
            }
            } catch (Exception ex) {
                DispExceptionMessage(ex, null, "ZoomSliderTemplate_ValueChanged");
            }
        }
        /// <summary>
        /// 既にあるテンプレートならイメージを更新
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool ReplaceTemplateImageWhenExisting(string fileName)
        {
            // Returns true only when an item with a matching Label is found and the file is read
            // again. A null read still stops the search at the first match but returns false.
            bool r = false;
            for (int n = 0; n < TemplateListBox.Items.Count; n++) {
                var grid = (Grid)TemplateListBox.Items[n];
                var panel = (WrapPanel)grid.Children[0];
                var label = (Label)panel.Children[2];
                if((string)label.Content != fileName) { continue; }
                var tdata = fileMgr.ReadImageFromTemplateFile(fileName);
                if (tdata != null) {
                    var border = (Border)panel.Children[1];
                    System.Windows.Controls.Image image = (System.Windows.Controls.Image)border.Child;
                    System.IO.MemoryStream st = new System.IO.MemoryStream(tdata.CanvasImage);
                    System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole image inside EndInit, so the memory stream can be
                    // closed right after. Freeze makes the bitmap immutable.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.None;
                    bitmap.StreamSource = st;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    st.Close();
                    // 変更
                    image.Source = bitmap;
                    TemplateListBox.InvalidateVisual();
                    r = true;
                    // The image and data caches and TemplateList are updated too, so later rebuilds
                    // and sorts show the new template instead of the stale one.
                    if (dicTemplateName2Image.ContainsKey(fileName)) dicTemplateName2Image[fileName] = bitmap;
                    if (dicTemplateName2Data.ContainsKey(fileName)) {
                        // FileName is set on the freshly read data, as the list-building paths do,
                        // before it replaces the cached object.
                        tdata.FileName = fileName;
                        // IndexOf finds the old cached object in TemplateList. That entry is
                        // swapped only if present.
                        int listIndex = TemplateList.IndexOf(dicTemplateName2Data[fileName]);
                        if (listIndex != -1) TemplateList[listIndex] = tdata;
                        dicTemplateName2Data[fileName] = tdata;
                    }
                }
                break;
            }
            return r;
        }

        private void dockControl_PickerLoading(object sender, C1.WPF.Docking.PickerLoadingEventArgs e) {
            // For panes from docs, every docking target part listed here is switched off in the
            // picker.
            if (docs.Items.Contains(e.Source)) {
                e.ShowLeftInnerPart = false;
                e.ShowLeftOuterPart = false;
                e.ShowTopInnerPart = false;
                e.ShowTopOuterPart = false;
                e.ShowRightInnerPart = false;
                e.ShowRightOuterPart = false;
                e.ShowBottomInnerPart = false;
                e.ShowBottomOuterPart = false;
                e.ShowOverInnerPart = false;
            }
        }

        /// <summary>
        /// Builds one menu item per tab in each nested tab control except docs. Clicking a hidden
        /// tab's item docks that tab control and updates its layout, and a sliding one is slid
        /// open. Any other mode just selects the tab.
        /// </summary>
        private void dockControl_ViewChanged(object sender, EventArgs e) {
            var list = new List<C1.WPF.C1MenuItem>();
            foreach (C1.WPF.Docking.C1DockTabControl tabControl in dockControl.NestedItems) {
                if (tabControl == docs) { continue; }
                foreach (var le2 in tabControl.Items) {
                    var tabItem = (C1.WPF.Docking.C1DockTabItem)le2;
                    var mi = new C1.WPF.C1MenuItem();
                    mi.Header = tabItem.Header;
                    // Each foreach iteration has its own tabControl and tabItem variables, so each
                    // lambda acts on the tab it was made for.
                    mi.Click += (a, b) => {
                        switch (tabControl.DockMode) {
                            case C1.WPF.Docking.DockMode.Hidden:
                                tabControl.DockMode = C1.WPF.Docking.DockMode.Docked;
                                tabControl.UpdateLayout();
                                break;
                            case C1.WPF.Docking.DockMode.Sliding:
                                tabControl.SlideOpen();
                                break;
                        }
                        tabItem.IsSelected = true;
                    };
                    list.Add(mi);
                }
            }
        }

        // マウスを押しながら移動

        private void Menu1_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // The handle comes from the parent window through WindowInteropHelper.
            System.Windows.Window win = GetMyParentWindow();
            var helper = new System.Windows.Interop.WindowInteropHelper(win);
            var handle = helper.Handle;
            var WM_NCLBUTTONDOWN = 0x00A1;
            var HTCAPTION = new IntPtr(2);

            // Posts a non-client left-button-down with the caption hit code, so Windows handles
            // the press as one on the title bar and lets the user drag the window. PostMessage
            // queues the message and returns without waiting.
            PostMessage(handle, (uint)WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
        }

        private void Menu1_Loaded(object sender, RoutedEventArgs e) {
            try {
            // The flag is set before any setup, so the setup runs at most once even if Loaded
            // fires again, and it is not retried after an exception.
            if (Already_Menu1_Loaded) return;
            Already_Menu1_Loaded = true;
            CanvasAreaX = CanvasArea1;
            var w = Window.GetWindow(CanvasAreaX);
            w.KeyDown += CanvasArea_KeyDown;
            CanvasBase.KeyDown += CanvasArea_KeyDown;   // 矢印キーは ScrollView がスクロールに使って止めるので、その手前（ページの親）でも受ける
            w.TextInput += win_TextInput;
            CanvasAreaX.Cursor = System.Windows.Input.Cursors.Hand;

            // fileMgr gets this control as toolbarBD before its RegisterOrgItemList runs, and
            // before this control's own RegisterOrgItemList.
            fileMgr.toolbarBD = this;
            fileMgr.RegisterOrgItemList();
            RegisterOrgItemList();

            FontName.MouseMove += new System.Windows.Input.MouseEventHandler(this.AttrAreaTxt_MouseEnter);
            // CanvasArea1 (as CanvasAreaX), CanvasArea2 and CanvasArea1R all get the same four
            // mouse handlers.
            CanvasAreaX.MouseLeftButtonUp += new MouseButtonEventHandler(this.CanvasArea_MouseUp);
            CanvasAreaX.MouseMove += new System.Windows.Input.MouseEventHandler(this.CanvasArea_MouseMove);
            CanvasAreaX.MouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.CanvasArea_MouseRDown);
            CanvasAreaX.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.CanvasArea_MouseDown);

            CanvasArea2.MouseLeftButtonUp += new MouseButtonEventHandler(this.CanvasArea_MouseUp);
            CanvasArea2.MouseMove += new System.Windows.Input.MouseEventHandler(this.CanvasArea_MouseMove);
            CanvasArea2.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.CanvasArea_MouseDown);
            CanvasArea2.MouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.CanvasArea_MouseRDown);

            CanvasArea1R.MouseLeftButtonUp += new MouseButtonEventHandler(this.CanvasArea_MouseUp);
            CanvasArea1R.MouseMove += new System.Windows.Input.MouseEventHandler(this.CanvasArea_MouseMove);
            CanvasArea1R.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.CanvasArea_MouseDown);
            CanvasArea1R.MouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.CanvasArea_MouseRDown);


            SpuitStory = this.FindResource("SpuitIt") as Storyboard;
            HorzInVert.IsEnabled = false;
            HorzInVert.Opacity = 0.5;

            LoadPhotoList(AppDataDir + "\\PhotoList.xml");
            LoadCustomColorList(AppDataDir + "\\CustomColor.xml");
            LoadRecentColorList(AppDataDir + "\\RecentColor.xml");
            SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.NEW);
            // Snap distances are kept in dots, converted from the millimetre settings through
            // mmToDot.
            GuideSnapDist = mmToDot(GuideSnapDistMM);
            GuideSnapDist2 = mmToDot(GuideSnapDistMM2);
            GuideLineStory = this.FindResource("GuideBrink") as Storyboard;

            ToolbarTab_BookEdit.Visibility = System.Windows.Visibility.Visible;
            ToolbarTab_Template.Visibility = System.Windows.Visibility.Collapsed;
            ToolbarTab_Attribute.Visibility = System.Windows.Visibility.Visible;

            // Four empty preset lists are created, one per slot. The Already_Menu1_Loaded flag
            // keeps them from being added twice.
            TextAttrPresets.Add(new List<TextArea.Attr>());
            TextAttrPresets.Add(new List<TextArea.Attr>());
            TextAttrPresets.Add(new List<TextArea.Attr>());
            TextAttrPresets.Add(new List<TextArea.Attr>());
            if (FontColor != null) FontColor.toolbarBD = this;
            GuideHorzLine.StrokeThickness = GuideVertLine.StrokeThickness = GuideHorzLine1.StrokeThickness = GuideVertLine2.StrokeThickness = GuideVertLine1.StrokeThickness = GuideHorzLine2.StrokeThickness = GuideLineThickness;

            LoadPageNumbleAndTitleToReadyMadeItems();

            FontColor.toolbarBD = this;
            FrameFillColor.toolbarBD = this;
            BookItemColor.toolbarBD = this;
            ImageLineColor.toolbarBD = this;
            DispTextNum.Visibility = System.Windows.Visibility.Collapsed;
            // In template edit mode the C-prefixed fields point at the T-prefixed controls, and
            // otherwise at the plain ones. Code that works through the C-prefixed fields then acts
            // on whichever set is active. CBoxFillCombo is assigned only in this branch.
            if (App.TemplateEditMode) {
                // Runs the edit-template button handler directly with null sender and arguments to
                // enter template editing.
                EditTemplateButton_Click(null, null);
                docs.DockWidth = LeftDockWidth;
                // docs2 takes the main window's width minus the left dock width.
                docs2.DockWidth = System.Windows.Application.Current.MainWindow.Width - LeftDockWidth;
                SetAdderText2TitleText4Debug(" 【テンプレート編集モード】");
                ToolbarGroup_StrokeStyle.Visibility = System.Windows.Visibility.Collapsed;
                CImageLineStroke = TImageLineStroke;
                CLineWidthPanel = TLineWidthPanel;
                CLineTypePanel = TLineTypePanel;
                CImageLineTypeCombo = TImageLineTypeCombo;
                CImageLineWidthSpinner = TImageLineWidthSpinner;
                CArrowStPanel = TArrowStPanel;
                CArrowExPanel = TArrowExPanel;
                CArrowStartCombo = TArrowStartCombo;
                CArrowEndCombo = TArrowEndCombo;
                CBoxFillCombo = TBoxFillCombo;
                CCornerRPanel = TCornerRPanel;
                CCornerRadiusSpinner = TCornerRadiusSpinner;
                TrimDispCHK.Visibility = System.Windows.Visibility.Collapsed;
                AttentionDispCHK.Visibility = System.Windows.Visibility.Collapsed;
                CCornerRPanel.Visibility = System.Windows.Visibility.Collapsed;
                ToolbarTab_Attribute.Visibility = System.Windows.Visibility.Collapsed;
                PageView2.Visibility = LeftShiftPage.Visibility = RightShiftPage.Visibility = System.Windows.Visibility.Collapsed;
                TemplateSyncCategory.Visibility =
                CArrowStPanel.Visibility =
                CArrowExPanel.Visibility = System.Windows.Visibility.Collapsed;
                TabIllust.Header = "イラスト";
                TabImage.Header = "イメージ";
                TabTemplate.Header = "テンプレート";
                InitializeCategoryListFromFolderList();
                // Template editing allows a larger canvas zoom: slider maximum 40 and spinner
                // maximum 4000.
                CanvasZoom.Maximum = 40;
                CanvasZoomSpinner.Maximum = 4000;
                CanvasZoomSpinner2.Maximum = 4000;
                Toolbar_TE_SelMode.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_TextArea.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_ImageArea.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_Line.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_BoxFill.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_BoxStroke.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_CircleFill.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_CircleStroke.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_Sepa1.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_Layer.Visibility = System.Windows.Visibility.Collapsed;
                Toolbar_TE_Sepa20.Visibility = System.Windows.Visibility.Collapsed;
                TE_FillColorButton.Visibility = System.Windows.Visibility.Collapsed;
                TE_ConerR_Panel.Visibility = System.Windows.Visibility.Collapsed;
            } else {
                CImageLineStroke = ImageLineStroke;
                CLineWidthPanel = LineWidthPanel;
                CLineTypePanel = LineTypePanel;
                CImageLineTypeCombo = ImageLineTypeCombo;
                CImageLineWidthSpinner = ImageLineWidthSpinner;
                CArrowStPanel = ArrowStPanel;
                CArrowExPanel = ArrowExPanel;
                CArrowStartCombo = ArrowStartCombo;
                CArrowEndCombo = ArrowEndCombo;
                AutoTextZoom.IsChecked = AutoZoomTextBox;
                CCornerRPanel = CornerRPanel;
                CCornerRadiusSpinner = CornerRadiusSpinner;
                IllustGroupPanel.Visibility = System.Windows.Visibility.Collapsed;
                SetGridUnit.Visibility = System.Windows.Visibility.Collapsed;
                ReferIllust.Visibility = System.Windows.Visibility.Collapsed;
                TemplatePageAttrPanel.Visibility = System.Windows.Visibility.Collapsed;
                ToolbarGroup_StrokeStyle.Visibility = ToolbarGroup_Image.Visibility = ToolbarGroup_Image2.Visibility = System.Windows.Visibility.Visible;
            }
            // Runs in both modes, after the mode-specific control setup.
            initializeCmykTheme();
        } catch( Exception ex) {
                DispExceptionMessage(ex, null, "Menu1_Loaded", "", true);
            }
        }

        /// <summary>
        /// Loads the ready-made items: ReadyMadeItems1 and ReadyMadeItems1R each come from their
        /// own ReadReadyMadeItems(false) call, and ReadyMadeItems2 from ReadReadyMadeItems(true).
        /// Each one is converted to TextData into an array aligned with it by index. Every element
        /// must be a TextArea, or the cast throws InvalidCastException.
        /// </summary>
        public void LoadPageNumbleAndTitleToReadyMadeItems()
        {
            this.ReadyMadeItems1 = this.fileMgr.ReadReadyMadeItems(false);
            this.ReadyMadeItems2 = this.fileMgr.ReadReadyMadeItems(true);
            this.ReadyMadeItems1R = this.fileMgr.ReadReadyMadeItems(false);
            RMItextDatas1 = new TextData[ReadyMadeItems1.Length];
            RMItextDatas2 = new TextData[ReadyMadeItems2.Length];
            RMItextDatas1R = new TextData[ReadyMadeItems1R.Length];
            for (int i = 0; i < ReadyMadeItems1.Length; i++) RMItextDatas1[i] = fileMgr.ConvertTextAreaToTextData((TextArea)ReadyMadeItems1[i]);
            for (int i = 0; i < ReadyMadeItems2.Length; i++) RMItextDatas2[i] = fileMgr.ConvertTextAreaToTextData((TextArea)ReadyMadeItems2[i]);
            for (int i = 0; i < ReadyMadeItems1R.Length; i++) RMItextDatas1R[i] = fileMgr.ConvertTextAreaToTextData((TextArea)ReadyMadeItems1R[i]);
        }
    }
}

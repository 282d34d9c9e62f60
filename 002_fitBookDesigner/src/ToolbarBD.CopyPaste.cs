/*
 * Implements the designer toolbar's clipboard copy and paste, text pasting with undo snapshots,
 * item locking, the pre-order check and the undo and redo menu handlers. Copy writes to the
 * clipboard either plain text from a text box, or XAML for selected items or a group, with pieces
 * joined by COPY_DATA_SEPARATOR. Paste_Click reads that text back. Text that does not start with a
 * known item tag goes through PasteTextToTextArea. Item XAML is loaded, renamed with fresh
 * numbers, wired up, added to CanvasAreaX and recorded as one ADD undo entry. Text edits take two
 * AddTextAndAttrToUndoData calls, one before and one after the change, which share the
 * UndoTextWork field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml;
using System.IO;
using System.Windows.Media.Effects;
using C1.WPF;

using System.Diagnostics;
using fit;
using System.Text;
using Ionic.Zip;
using C1.WPF.Docking;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Win32;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        #region ■▼■■ アプリケーション終了処理 ■▼■■

        /// <returns>True 注文オッケー。False 注文ダメ。</returns>
        public bool IsOkToOrderStepTwo()
        {
            // Unsaved changes block the order, so the order always matches what has been saved.
            if( PageDatas.IsTouchData() ) {
                MessageBox2.ShowOK("変更があるようです。保存してから注文して下さい。", "注文", "確認(_O)", MessageBoxImage.Warning);
                return false;
            }
            // 中途の空ページチェック
            bool Exists = false;
            // Every page is scanned, the last one included, and the first empty page found is
            // enough to refuse.
            for( int i = 0 ; i < PageDatas.GetPageCount() ; i++ ) {
                if( PageDatas.GetPageData(i).IsEmptyPage ) {
                    Exists = true;
                    break;
                }
            }
            if( Exists ) {
                MessageBox2.ShowOK("途中に空ページがあります。空ページが無いようにして下さい。", "注文", "確認(_O)", MessageBoxImage.Warning);
                return false;
            }
            return true;
        }
        #endregion ■▲■■ アプリケーション終了処理 ■▲■■



        #region ■▼■■ Undo : コピー ■▼■■
        // 元に戻す・やり直し（テンプレート作成中は UnDoMgrT の履歴）
        private void Menu_UnDo_Click(object sender, EventArgs e)
        {
            // While a template is being edited, undo and redo use the separate UnDoMgrT history,
            // so template edits and page edits never undo each other.
            try { (TemplateEditMode ? UnDoMgrT : UnDoMgr).UnDo(); }
            catch (Exception ex) { DispExceptionMessage(ex, null, "Menu_UnDo_Click", "(元に戻す)"); }
        }

        private void Menu_ReDo_Click(object sender, EventArgs e)
        {
            try { (TemplateEditMode ? UnDoMgrT : UnDoMgr).ReDo(); }
            catch (Exception ex) { DispExceptionMessage(ex, null, "Menu_ReDo_Click", "(やり直し)"); }
        }

        /// <summary>
        /// The keyboard copy command and the ribbon item both end in Copy_Click with null
        /// arguments; Copy_Click reads only selection state and ignores sender and e.
        /// </summary>
        private void EditCopyExecute(object sender, ExecutedRoutedEventArgs e)
        {
            Menu_Copy_Click(null, null);
        }

        private void Menu_Copy_Click_1(object sender, SourcedEventArgs e)
        {
            Menu_Copy_Click(null, null);
        }

        private void Menu_Copy_Click(object sender, RoutedEventArgs e)
        {
            Copy_Click(sender, e);
        }
        #endregion ■▲■■ Undo : コピー ■▲■■
        #region ■▼■■　その他 ■▼■■
        /// <summary>
        /// Pastes plain text into the text box being edited (currentTA) or, failing that, the
        /// selected one (selectedTA). It replaces the whole text when the box is only selected, and
        /// replaces the selection when it is being edited.
        /// </summary>
        private void PasteTextToTextArea(string PasteContent) 
        {
            TextArea pasteTa = currentTA;

            if (selectedTA != null && currentTA == null)
            {
                pasteTa = selectedTA;
            }

            // A box that has StopTextInput set returns before any undo snapshot is taken, so a
            // refused paste leaves no empty undo entry.
            if (currentTA != null && currentTA.StopTextInput)
            {
                return;
            }

            // Before-snapshot. It must come before any clearing below, so that undo can restore
            // the old text of the whole linked chain.
            AddTextAndAttrToUndoData(pasteTa, false);

            // Selected but not being edited: the text list is emptied and the cursor goes to 0, so
            // the paste replaces the entire contents.
            if (selectedTA != null && currentTA == null)
            {
                selectedTA.TextList.Clear();
                selectedTA.currentPos = 0;
            }

            if (currentTA != null)
            {
                // すべて選択モード
                if (currentTA.AllSelectMode)
                {
                    // リンク対象のArea全部に設定。
                    TextArea ta = currentTA.RootTextArea;
                    // Walks the linked chain from its root and clears every area still in
                    // select-all mode. NextTextArea is followed, but is redirected to the area
                    // named by LinkName when that name resolves on the canvas. The walk stops at
                    // the first following area whose LinkTextStringIndex is -1.
                    while (ta != null)
                    {
                        if (ta.AllSelectMode)
                        {
                            ta.Clear();
                            ta.InvalidateVisual();
                        }
                        ta.AllSelectMode = false;
                        ta.selectRangeBegin = ta.selectRangeEnd = -1;
                        ta = ta.NextTextArea;
                        if (ta != null && ta.LinkName != "" && GetObjectFromCanvasByName(ta.LinkName) != null)
                        {
                            ta = (TextArea)GetObjectFromCanvasByName(ta.LinkName);
                        }
                        if (ta != null && ta.LinkTextStringIndex == -1)
                        {
                            break;
                        }
                    }
                    currentTA.AllSelectMode = false;
                }
                // Removes any selected range so that the pasted text takes its place at the
                // cursor.
                currentTA.RemoveSelectedRangeStrForReplaceText();
            }

            // Turns every line ending into a single '\r'. For CRLF the '\r' is appended and the
            // '\n' skipped, while a lone '\n' is appended and then replaced. For example,
            // "ab\r\ncd\ne" becomes "ab\rcd\re".
            StringBuilder sb = new StringBuilder();
            int scount = 0, ncount = 0;
            for (int pos = 0 ; pos < PasteContent.Length ; pos++ )
            {
                sb.Append(PasteContent[pos]);
                if (PasteContent[pos] == '\r' && pos + 1 < PasteContent.Length && PasteContent[pos + 1] == '\n')
                {
                    pos++;
                    scount++;
                }
                if (PasteContent[pos] == '\n')
                {
                    sb.Replace("\n", "\r");
                    ncount++;
                }

            }
            // When no line break was found, sb holds the same characters as the input, so keeping
            // the original string makes no difference.
            if( scount > 0 ) {
                PasteContent = sb.ToString();
            }
            if (ncount > 0)
            {
                PasteContent = sb.ToString();
            }

            // A box showing placeholder text is cleared first so the pasted text does not get
            // appended to the placeholder. The formatted-text cache listFT is dropped too when
            // TextDispTuning is on.
            if (pasteTa.DummyTextDraw)
            {
                pasteTa.Clear();
                if (actSettings.TextDispTuning)
                {
                    pasteTa.listFT.Clear();
                }
            }
            pasteTa.SetStringForInput(PasteContent);
            // Each change stamps a fresh timestamp Uid on the item, in the format
            // ITEM_UID_DATE_FORMAT.
            pasteTa.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);


            // After-snapshot. It fills AfterTexts and AfterAttrs of the same UndoTextWork that the
            // before call already placed in the undo list.
            AddTextAndAttrToUndoData(pasteTa, true);

            pasteTa.InvalidateLayout = true;
            pasteTa.InvalidateVisual();

            pasteTa.UpdateToolTip();

            // Only page edits mark the book as touched. IsOkToOrderStepTwo then refuses to order
            // until the book is saved.
            if (!TemplateEditMode)
                PageDatas.SetTouchFlag();


        }

        /// <summary>
        /// Called in pairs around a text change. With ForAfter false it creates a new UndoTextWork,
        /// records names, text and attributes for the box or its linked chain, and adds the entry
        /// to undo. With ForAfter true it records the resulting texts into that same object by
        /// name, so a true call must follow a false call.
        /// </summary>
        public void AddTextAndAttrToUndoData(TextArea text, bool ForAfter) {
            if (ForAfter==false) {
                UndoTextWork = new UndoTextUpdate();
                List<TextArea> TextAreaG = new List<TextArea>();
                // A box with no LinkName and no PastLinkName is stored alone. Otherwise the chain
                // is walked from RootTextArea along LinkName until the name is empty or no longer
                // found on the canvas.
                if (text.LinkName == "" && text.PastLinkName == "") TextAreaG.Add(text);
                else {
                    TextArea Tpointer = null;
                    Tpointer = text.RootTextArea;
                    while (true) {
                        // Only areas whose LinkTextStringIndex is -1 are stored, which appears to
                        // mark the area that owns the chain's text.
                        if (Tpointer.LinkTextStringIndex == -1) TextAreaG.Add(Tpointer);
                        if (Tpointer.LinkName == "") {
                            break;
                        }
                        if (GetObjectFromCanvasByName(Tpointer.LinkName) == null) {
                            break;
                        }
                        Tpointer = (TextArea)GetObjectFromCanvasByName(Tpointer.LinkName);
                    }
                }
                UndoTextWork.Names = new string[TextAreaG.Count];
                UndoTextWork.TextContents = new string[TextAreaG.Count];
                UndoTextWork.Attibutes = new string[TextAreaG.Count];
                for (int i = 0; i < TextAreaG.Count; i++) {
                    TextArea TA = TextAreaG[i];
                    UndoTextWork.Names[i] = string.Copy(TA.Name);
                    // AttrListToString and TextListToStringText serialize the live lists into
                    // Attrib and Text, which are then copied into the snapshot.
                    TA.AttrListToString();
                    if (TA.LinkTextStringIndex == -1) {
                        (TA).TextListToStringText();
                        UndoTextWork.TextContents[i] = string.Copy(TA.Text);
                        UndoTextWork.Attibutes[i] = string.Copy(TA.Attrib);
                    }
                    else {
                        UndoTextWork.TextContents[i] = UndoTextWork.Attibutes[i] = "";
                    }
                }
                // The cursor position is saved only for a box being edited; -1 means there was
                // none.
                if (currentTA != null) UndoTextWork.CursorPos = currentTA.currentPos;
                else UndoTextWork.CursorPos = -1;
            }
            else {
                UndoTextWork.AfterTexts = new string[UndoTextWork.Names.Length];
                UndoTextWork.AfterAttrs = new string[UndoTextWork.Names.Length];
                for (int i = 0; i < UndoTextWork.Names.Length; i++) {
                    Object obj;
                    TextArea TA;
                    // Boxes are found again by saved name. A name that no longer resolves leaves
                    // its after-entry null.
                    obj = GetObjectFromCanvasByName(UndoTextWork.Names[i]);
                    if (obj == null) {
                        continue;
                    }
                    TA = (TextArea)(obj);
                    TA.AttrListToString();
                    if (TA.LinkTextStringIndex == -1) {
                        (TA).TextListToStringText();
                        UndoTextWork.AfterTexts[i] = string.Copy(TA.Text);
                        UndoTextWork.AfterAttrs[i] = string.Copy(TA.Attrib);
                    }
                    else {
                        UndoTextWork.AfterTexts[i] = UndoTextWork.AfterAttrs[i] = "";
                    }
                }
            }
            // The undo entry is added once, on the before call, and it holds a reference that the
            // after call completes later.
            if( ForAfter == false )
                AddToUndo(new Object[] { UndoTextWork }, UndoManager.DataTypes.TEXT_UPDATE, CurrentPageIdx, -1);
        }
        #endregion ■▲■■　その他 ■▲■■




        #region ■▼■■ コピー/ペースト(複写貼り付け)制御 ■▼■■

        /// <summary>
        /// クリップボード上にお手製データがあるか？
        /// </summary>
        /// <returns></returns>
        private bool IsValidPasteDataOnClipboard() 
        {
            // Reports whether the clipboard text starts with one of the item tags that Copy_Click
            // writes. Any exception while reading the clipboard counts as "no".
            if( !System.Windows.Clipboard.ContainsData( System.Windows.DataFormats.Text ) ) return false;
            System.Windows.DataObject obj = null;
            string line = null;

            try {
                obj = (System.Windows.DataObject)System.Windows.Clipboard.GetDataObject();
                line = obj.GetData(DataFormats.Text).ToString();
                if( line != null && line.Length > 0 ) {
                    if( line.StartsWith("<TextArea ")
                        || line.StartsWith("<MShape ")
                        || line.StartsWith("<ImageRect ")
                        || line.StartsWith("<Canvas ")
                    ) {
                        return true;
                    }
                }
            }
            catch( Exception ) {
            }
            return false;
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.DataObject obj = null;
            string line = null;
            
            try {
                // Paste_Click also accepts "<Path " as item data, which
                // IsValidPasteDataOnClipboard does not check for.
                if( !System.Windows.Clipboard.ContainsData( System.Windows.DataFormats.Text ) ) return;
                obj = (System.Windows.DataObject)System.Windows.Clipboard.GetDataObject();
                line = obj.GetData(DataFormats.Text).ToString();
                if( line != null && line.Length > 0 ) {
                    if( !line.StartsWith("<TextArea ")
                        && !line.StartsWith("<MShape ") 
                        && !line.StartsWith("<ImageRect ")
                        && !line.StartsWith("<Path ")
                        && !line.StartsWith("<Canvas ")
                    ) {
                        // テキストボックス中：選択時、テキスト文字列とみなす。入力時、クリップボードの中身を、１文字づつ入力する。
                        if( selectedTA != null || currentTA != null ) {
                            // The box being edited wins over the selected one.
                            var targetTA = selectedTA;
                            if( currentTA != null) targetTA = currentTA;
                            // A target whose input is marked finished (keyInFinish) drops the
                            // paste. Boxes created by an item paste start with this flag set.
                            if (targetTA.keyInFinish) {
                                System.Diagnostics.Debug.WriteLine("Paste 破棄! ...");
                                return;
                            }
                            // The insert reads UnicodeText, not the Text format used for the tag
                            // check, so non-ASCII characters come through.
                            line = obj.GetData(DataFormats.UnicodeText).ToString();
                            PasteTextToTextArea(line);
                        }
                        return;
                    }
                }
            }
            catch( Exception Err ) {
                DispExceptionMessage(Err, null, "Paste_Click(1)", "(アイテムのペースト)");
                return;
            }

            // グループボックスまたはアイテム。
            try {
                // Splits the clipboard text into one XAML fragment per item. After a group copy
                // the first fragment is a header Canvas.
                string[] items = line.Split(new string[] { COPY_DATA_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
                Object[] pasted = new Object[items.Length];
                double fixedLeft = 0, fixedTop = 0;
                bool Paste_GroupCopy_Flag = false;
                int inputCnt = 0;
                for( int i = 0; i < items.Length ; i++ ) {
                    // For an image with a non-empty FileName, the name is blanked and the embedded
                    // ImageRect.Source element is cut out, so the pasted copy starts without its
                    // picture. 19 is the length of "</ImageRect.Source>". "FileName=" is 9
                    // characters long, so st lands on the opening quote.
                    if (items[i].Length > 10 && items[i].StartsWith("<ImageRect "))
                    {
                        int st = items[i].IndexOf("FileName=") + 9;
                        int en = 0;
                        for( en = st + 1 ; en < items[i].Length ; en++ ) if( items[i][en] == '"' ) break;
                        if( en - st > 1 ) {
                            items[i] = items[i].Substring(0, st) + "\"\"" + items[i].Substring(en + 1);   // 未読込みファイル名をセット
                            int st2 = items[i].IndexOf("<ImageRect.Source>");
                            int en2 = items[i].IndexOf("</ImageRect.Source>");
                            if (st2 != -1 && en2 != -1)
                                items[i] = items[i].Substring(0, st2) + items[i].Substring(en2 + 19);
                        }
                    }
                    
                    StringReader sr = new StringReader(items[i]);
                    XmlTextReader r = new XmlTextReader(sr);
                    // A null XmlResolver stops XamlReader from fetching external resources while
                    // it parses the fragment.
                    r.XmlResolver = null;

                    if (r.IsEmptyElement) return;
                    FrameworkElement feItem = (FrameworkElement)XamlReader.Load(r);

                    // A header Canvas sets the offset for the members that follow. It is 0 plus 10
                    // when GroupCopyIndex is set, so a group pasted from a group copy lands 10
                    // units right and down. The array is sized one smaller because the header is
                    // not an item.
                    if (feItem is Canvas)
                    {
                        Canvas ca = (Canvas)feItem;
                        fixedLeft = Canvas.GetLeft(ca) + (GroupCopyIndex != -1 ? 10 : 0);
                        fixedTop = Canvas.GetTop(ca) + (GroupCopyIndex != -1 ? 10 : 0);
                        Paste_GroupCopy_Flag = true;
                        pasted = new Object[items.Length - 1];
                    }

                    else {
                        // Each pasted item gets a new name from its type's running counter, so it
                        // never clashes with the source item. Lines move by their endpoints; other
                        // shapes move by Canvas.Left and Top.
                        if (feItem.Name.StartsWith("LINE_"))
                        {
                            MShape sp = (MShape)feItem;
                            sp.Name = "LINE_" + (++lineMaxNum);
                            sp.X1 += fixedLeft;
                            sp.Y1 += fixedTop;
                            sp.X2+=fixedLeft;
                            sp.Y2+=fixedTop;
                            sp.toolbarBD = this;
                            sp.Type = MShape.ShapeType.Line;
                            AddMouseEventHandler4ShapeItem(sp);
                            sp.IsEnabled = true;
                            Canvas.SetZIndex(sp, Canvas.GetZIndex(feItem));
                            CanvasAreaX.Children.Add(sp);
                            sp.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                            pasted[inputCnt] = sp;
                        }
                        else if (feItem.Name.StartsWith(RECT_NAME_PREFIX))
                        {
                            MShape sp = (MShape)feItem;
                            sp.Name = RECT_NAME_PREFIX + (++rectMaxNum);
                            Canvas.SetLeft(sp, Canvas.GetLeft(sp) + fixedLeft);
                            Canvas.SetTop(sp, Canvas.GetTop(sp) + fixedTop);
                            AddMouseEventHandler4ShapeItem(sp);
                            sp.IsEnabled = true;
                            sp.toolbarBD = this;
                            sp.Type = MShape.ShapeType.Box;
                            Canvas.SetZIndex(sp, Canvas.GetZIndex(feItem));
                            CanvasAreaX.Children.Add(sp);
                            sp.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                            pasted[inputCnt] = sp;
                            // The item's colour goes into the current page's data, using the fill
                            // colour when there is a fill and the stroke colour otherwise.
                            if (sp.Fill != null) PageDatas.GetPageData(CurrentPageIdx).SetItemColor(sp.Name, sp.FillColor);
                            else PageDatas.GetPageData(CurrentPageIdx).SetItemColor(sp.Name, sp.StrokeColor);
                        }
                        else if (feItem.Name.StartsWith(CIRCLE_NAME_PREFIX))
                        {
                            MShape sp = (MShape)feItem;
                            sp.Name = CIRCLE_NAME_PREFIX + (++ellipseMaxNum);
                            Canvas.SetLeft(sp, Canvas.GetLeft(sp) + fixedLeft);
                            Canvas.SetTop(sp, Canvas.GetTop(sp) + fixedTop);
                            sp.toolbarBD = this;
                            sp.Type = MShape.ShapeType.Ellipse;
                            AddMouseEventHandler4ShapeItem(sp);
                            sp.IsEnabled = true;
                            Canvas.SetZIndex(sp, Canvas.GetZIndex(feItem));
                            CanvasAreaX.Children.Add(sp);
                            sp.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                            pasted[inputCnt] = sp;
                        }
                        else if (feItem.Name.StartsWith(IMAGE_NAME_PREFIX))
                        {
                            // Image boxes lose their file name and take their own placeholder
                            // colour, which matches the blanked FileName above.
                            ImageRect img = (ImageRect)feItem;
                            img.Name = IMAGE_NAME_PREFIX + (++imageMaxNum);
                            Canvas.SetLeft(img, Canvas.GetLeft(img) + fixedLeft);
                            Canvas.SetTop(img, Canvas.GetTop(img) + fixedTop);
                            AddMouseEventHandler4ImageRect(img);
                            img.myParent = this;
                            img.Frame.toolbarBD = this;
                            img.IsEnabled = true;
                            img.FileName = "";



                            img.Visibility = Visibility.Visible;
                            img.ImageType = ImageRect.ImageTypes.Image;
                            Canvas.SetZIndex(img, Canvas.GetZIndex(feItem));
                            CanvasAreaX.Children.Add(img);

                            img.SetOwnDummyColor();
                            img.InvalidateVisual();
                            img.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                            pasted[inputCnt] = img;
                        }
                        else if (feItem.Name.StartsWith(ILLUST_NAME_PREFIX))
                        {
                            ImageRect img = (ImageRect)feItem;
                            img.Name = ILLUST_NAME_PREFIX + (++IllustBoxMaxNum);
                            Canvas.SetLeft(img, Canvas.GetLeft(img) + fixedLeft);
                            Canvas.SetTop(img, Canvas.GetTop(img) + fixedTop);
                            AddMouseEventHandler4IllustBox(img);
                            // Illustration boxes rebuild their list from the serialized string
                            // before they are shown.
                            img.AvailableStrsToList();
                            img.ImageType = ImageRect.ImageTypes.Illust;
                            img.myParent = this;
                            img.Frame.toolbarBD = this;
                            img.IsEnabled = true;
                            img.FileName = "";
                            img.ImageType = ImageRect.ImageTypes.Illust;
                            Canvas.SetZIndex(img, Canvas.GetZIndex(feItem));
                            CanvasAreaX.Children.Add(img);
                            img.SetOwnDummyColor();
                            img.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                            pasted[inputCnt] = img;
                            img.Visibility = Visibility.Visible;
                            img.InvalidateVisual();
                        }
                        else if (feItem.Name.StartsWith("TEXT_") || feItem.Name.StartsWith(PARAGRAPH_NAME))
                        {
                            // Text boxes and paragraph boxes are both renamed TEXT_n. The
                            // serialized text and attributes are converted back into lists, and
                            // then Text and TextList are emptied, so the pasted box holds no
                            // characters.
                            TextArea ta = (TextArea)feItem;
                            ta.Name = "TEXT_" + (++textMaxNum);
                            Canvas.SetLeft(ta, Canvas.GetLeft(ta) + fixedLeft);
                            Canvas.SetTop(ta, Canvas.GetTop(ta) + fixedTop);


                            ta.MouseRightButtonDown += ( ItemArea_MouseRDown );
                            AddMouseEventHandler4TextArea(ta);

                            ta.IsEnabled = true;
                            ta.myParent = this;
                            ta.AllowDrop = true;

                            ta.Focusable = true;
                            ta.focusReady = false;
                            ta.keyInFinish = true;
                            ta.setTextList();
                            ta.StringToAttrList();
                            Canvas.SetZIndex(ta, Canvas.GetZIndex(feItem));
                            ta.Text = ""; ta.TextList.Clear();
                            CanvasAreaX.Children.Add(ta);
                            ta.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                            pasted[inputCnt] = ta;
                        }
                        // inputCnt counts only non-header fragments. A name that matches no prefix
                        // still advances it and leaves its slot null.
                        inputCnt++;
                    }
                }
                TouchTemplateFlag = true;
                // A group paste selects every pasted item and regroups them through
                // Grouping_Click, which rebuilds the group around the copies.
                if (Paste_GroupCopy_Flag) {
                    selectedList.Clear();
                    for (int i = 0; i < pasted.Length; i++) selectedList.Add(pasted[i]);

                    Grouping_Click(null, null);
                }

                // All items from one paste become a single ADD undo entry, so one undo removes the
                // whole paste.
                AddToUndo(pasted, UndoManager.DataTypes.ADD, -1, -1);
            }
            catch( Exception Err ) {
                DispExceptionMessage(Err, null, "Paste_Click", "(アイテムのペースト)");
            }
        }

        /// <summary>
        /// Copies group idx. The index comes from the part after the first '_', either in a string
        /// sender such as "_3" or in the MenuItem's Name.
        /// </summary>
        private void GroupCopy_Click(object sender, RoutedEventArgs e)
        {
            try {
                int idx = -1;
                if( sender is string ) idx = int.Parse(((string)sender).Split(new char[] { '_' })[1]);
                else idx = int.Parse( ((MenuItem)sender).Name.Split(new char[] { '_' })[1] );

                StringBuilder sb = new StringBuilder();
                List<BitmapSource> bmpSources = new List<BitmapSource>();
                // Image sources are detached before XamlWriter.Save so no bitmap data goes into
                // the clipboard XAML. They are put back in list order right after each save.
                for (int i = 0, IName = 0; i < groupList[idx].list.Count; i++,IName++) {
                    if (groupList[idx].list[i].GetType() == typeof(ImageRect) && ((ImageRect)groupList[idx].list[i]).Source != null) {
                        bmpSources.Add((BitmapSource)((ImageRect)groupList[idx].list[i]).Source);
                        ((ImageRect)groupList[idx].list[i]).Source = null;
                    }
                    else bmpSources.Add(null);
                }
                Canvas box = new Canvas();   // 貼り付け側が読む位置 (0,0) の見出し。メンバーはキャンバス上の位置のまま
                Canvas.SetLeft(box, 0); Canvas.SetTop(box, 0);
                sb.Append(XamlWriter.Save(box));

                for (int i = 0, IName = 0; i < groupList[idx].list.Count; i++,IName++) {
                    sb.Append(COPY_DATA_SEPARATOR);
                    if (groupList[idx].list[i].GetType() == typeof(TextArea)) ((TextArea)groupList[idx].list[i]).AttrListToString();
                    string str = XamlWriter.Save(groupList[idx].list[i]);
                    if (bmpSources[IName] != null) ((ImageRect)groupList[idx].list[i]).Source = bmpSources[IName];
                    sb.Append(str);
                }

                DataObject dao = new DataObject();
                dao.SetText(sb.ToString());



                System.Windows.Clipboard.Clear();
                System.Windows.Clipboard.SetDataObject(dao);

                // Recording the index makes Paste_Click offset the pasted group by 10 units.
                GroupCopyIndex = idx;
            }
            catch (Exception Err) {
                DispExceptionMessage(Err, null, "GroupCopy_Click", "(グループのコピー)");
            }
        }
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try {
                // Order of precedence: a selected old-style group, then a new group box, then text
                // inside a text box, then selected items.
                if (selectedGroup != null) {
                    selectedGroupRect = selectedGroup.selectRect;
                    for (int i = 0; i < groupList.Count; i++)
                        if (selectedGroupRect.Name == groupList[i].selectRect.Name) {
                            GroupCopy_Click("_" + i, null);
                            break;
                        }
                    return;
                }
                if (selectedNewGroup != null) {
                    // The index found in GroupBoxList is stored and passed on as "_i".
                    for (int i = 0; i < GroupBoxList.Count; i++) {
                        if (GroupBoxList[i] == selectedNewGroup) {
                            GroupCopyIndex = i;
                            GroupCopy_Click("_" + i, null);
                            break;
                        }
                    }
                    return;
                }
                // Resetting this means a later item paste is not offset.
                GroupCopyIndex = -1;
                // Text copy happens only outside template editing and custom templates. Items can
                // be copied only in those modes.
                if (TemplateEditMode == false && UseCustomTemplate == false && ( selectedTA != null || currentTA != null ) ) {
                    // テキスト範囲選択コピー
                    StringBuilder sb = new StringBuilder();
                    if( currentTA != null && currentTA.selectRangeBegin != -1 && currentTA.AllSelectMode == false ) {
                        int SelectRangeBegin = currentTA.selectRangeBegin;
                        int SelectRangeEnd = currentTA.selectRangeEnd;
                        // The selection can run backwards, so the ends are swapped. For example,
                        // begin 7 and end 3 copies characters 3 to 6.
                        if( SelectRangeBegin > SelectRangeEnd ) {
                            SelectRangeBegin = currentTA.selectRangeEnd;
                            SelectRangeEnd = currentTA.selectRangeBegin;
                        }
                        for( int i = SelectRangeBegin ; i < SelectRangeEnd ; i++ ) sb.Append(currentTA.TextList[i]);
                    }
                    else {
                        TextArea ta = currentTA != null ? currentTA : selectedTA;
                        // A box that shows part of a linked text copies the whole text from its
                        // root.
                        if (ta.LinkTextStringIndex != -1) ta = ta.RootTextArea;
                        for (int i = 0; i < ta.TextList.Count; i++) sb.Append(ta.TextList[i]);
                    }
                    DataObject dao = new DataObject();
                    dao.SetText(sb.ToString());
                    System.Windows.Clipboard.Clear();
                    System.Windows.Clipboard.SetDataObject(dao);
                    return;
                }

                if (selectedList.Count == 0) return;
                
                if (!(TemplateEditMode || UseCustomTemplate))
                    return;
            
                StringBuilder save = new StringBuilder();

                // Selected items are joined with the separator and no header Canvas, so a later
                // paste keeps their positions unchanged.
                for (int i = 0; i < selectedList.Count; i++) {
                    if (i > 0) save.Append(COPY_DATA_SEPARATOR);
                    if (selectedList[i].GetType() == typeof(TextArea)) ((TextArea)selectedList[i]).AttrListToString();
                    BitmapSource bmpSource = null;
                    if (selectedList[i].GetType() == typeof(ImageRect) && ((ImageRect)selectedList[i]).Source != null) {
                        bmpSource = (BitmapSource)((ImageRect)selectedList[i]).Source;
                        ((ImageRect)selectedList[i]).Source = null;
                    }

                    string str = XamlWriter.Save(selectedList[i]);
                    if (bmpSource != null) ((ImageRect)selectedList[i]).Source = bmpSource;
                    save.Append(str);
                }
                DataObject dataObject = new DataObject();
                dataObject.SetText(save.ToString());

                System.Windows.Clipboard.Clear();
                System.Windows.Clipboard.SetDataObject(dataObject);
            }
            catch (Exception Err) {
                DispExceptionMessage(Err, null, "Copy_Click", "(アイテムのコピー)");
            }
        }
        #endregion ■▲■■ コピー/ペースト(複写貼り付け)制御 ■▲■■


        #region ■▼■■　アイテム ロック→非表示 ■▼■■

        /// <summary>
        /// ロック時に表示する鍵アイテムを追加する。
        /// </summary>
        /// <param name="strBaseName"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private Image addLockImage(string strBaseName, Double x, double y)
        {
            // Creates a half-transparent 16x16 lock icon on the handle layer at the given point.
            // It carries the right-click and hover handlers for locked items, and its name is the
            // item's name plus "_Image".
            var imgLock = new Image();

            imgLock.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Locked128.png", UriKind.RelativeOrAbsolute));
            imgLock.Width = imgLock.Height = 16;
            imgLock.Name = strBaseName + "_Image";
            Canvas.SetLeft(imgLock, x);
            Canvas.SetTop(imgLock, y);
            imgLock.MouseRightButtonDown += (LockArea_MouseRDown);

            imgLock.MouseEnter += (LockArea_MouseEnter);
            imgLock.MouseLeave += (LockArea_MouseLeave);

            imgLock.Opacity = 0.50;

            Canvas.SetZIndex(imgLock, LAYER_HANDLE);

            CanvasAreaX.Children.Add(imgLock);
            return imgLock;
        }

        // lockM
        private void lockM_Click(object sender, RoutedEventArgs e)
        {
            // Every kind of selected item is locked, and then the selection is reset, since a
            // locked item is disabled.
            try {
                if( selectedShape != null )
                    LockItemProcessCommon(selectedShape, false);
                if( selectedImage != null )
                    LockItemProcessCommon(selectedImage, false);
                if( selectedIllust != null )
                    LockItemProcessCommon(selectedIllust, false);
                if( selectedTA != null )
                    LockItemProcessCommon(selectedTA, false);
                resetSelectedItem();
            }
            catch (Exception Err) {
                DispExceptionMessage(Err, null, "lockM_Click", "(アイテムのロック)");
            }
        }
        /// <summary>
        /// Disables the item, places a lock icon at its top-left, or at its first endpoint for a
        /// line, and maps item to icon in dicLockedObjectList. A LOCK undo entry is added unless
        /// NoRegUndoInfo is true. Types are matched exactly, so a subclass of these types does
        /// nothing. An MShape that is neither a line, a box nor an ellipse gets its icon at (0, 0).
        /// </summary>
        public void LockItemProcessCommon(Object item, bool NoRegUndoInfo)
        {
            double x=0, y=0;
            if( item.GetType() == typeof(MShape) ) {
                ((MShape)item).IsEnabled = false;
                if( ((MShape)item).Type == MShape.ShapeType.Line ) {
                    MShape Shape = (MShape)item;
                    x = Shape.X1;
                    y = Shape.Y1;
                }
                else if( ((MShape)item).Type == MShape.ShapeType.Box || ((MShape)item).Type == MShape.ShapeType.Ellipse ) {
                    var Shape = ((Shape)item);
                    x = Canvas.GetLeft(Shape);
                    y = Canvas.GetTop(Shape);
                }
                var imgLock = addLockImage(((MShape)item).Name, x, y);
                if (NoRegUndoInfo == false) {
                    ((MShape)item).Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    AddToUndo((MShape)item, UndoManager.DataTypes.LOCK, -1, -1);
                }
                // The map from item to icon lets the icon be found again for that item.
                dicLockedObjectList.Add(item, imgLock);
            }
            if (item.GetType() == typeof(ImageRect)) {
                ((ImageRect)item).IsEnabled = false;
                var imgLock = addLockImage(((ImageRect)item).Name, Canvas.GetLeft((ImageRect)item), Canvas.GetTop((ImageRect)item));
                if (NoRegUndoInfo == false) {
                    ((ImageRect)item).Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    AddToUndo((ImageRect)item, UndoManager.DataTypes.LOCK, -1, -1);
                }
                dicLockedObjectList.Add(item, imgLock);
            }

            if (item.GetType() == typeof(TextArea)) {
                ((TextArea)item).IsEnabled = false;
                var imgLock = addLockImage(((TextArea)item).Name, Canvas.GetLeft((TextArea)item), Canvas.GetTop((TextArea)item));
                if (NoRegUndoInfo == false) {
                    ((TextArea)item).Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    AddToUndo((TextArea)item, UndoManager.DataTypes.LOCK, -1, -1);
                }
                dicLockedObjectList.Add(item, imgLock);
            }
        }
        #endregion ■▲■■　アイテム ロック→表示 ■▲■■
    }




}

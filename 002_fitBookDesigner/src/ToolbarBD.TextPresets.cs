/*
 * Stores selectable text-attribute presets 1 to 4 on the toolbar and applies them to text areas.
 * PresetRegist_Click captures the toolbar's current settings into a 13-entry TextArea.Attr list
 * whose positions are fixed, and every other method reads that list back by index.
 * GetPresetSelectIndex turns the chosen caption into 0 to 4, where 0 means no preset, and preset n
 * is stored at TextAttrPresets[n-1]. A preset can be applied to a text area's default attributes,
 * to a selected character range, or to the caret's typing attributes, with undo records of the
 * before and after attribute strings. It also refreshes the Japanese-support checkmark beside the
 * Western font combo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Windows.Media.Animation;
using C1.WPF;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Image = System.Windows.Controls.Image;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        //-----------------------------------------------------------------------------------------
        void SetPresetTextAttrListToScreen(List<TextArea.Attr> list)
        {
            // Draws a one-line text summary of the preset into an off-screen GDI+ bitmap of the
            // preview size. The list must follow the registration order: 0 Japanese font, 1
            // Western font, 2 bold, 3 italic, 4 underline, 5 outline, 6 size, 7 colour, 8 kerning,
            // 9 line spacing, 10 horizontal justify, 11 vertical justify, 12 auto kerning.
            Bitmap bmp = new Bitmap(PresetImageW, PresetImageH);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);

            System.Drawing.FontFamily fstyle = null;
            // A font name carrying a style suffix such as "Meiryo (Bold)" is cut before the space
            // that precedes "(": IndexOf('(') is 7, so Substring(0, 6) yields "Meiryo" for the
            // family lookup.
            string FontName = (string)list[0].value;
            if (FontName.IndexOf('(') != (-1))
                fstyle = GetDrawingFontByName(FontName.Substring(0, FontName.IndexOf('(') - 1));
            else
                fstyle = GetDrawingFontByName((string)list[0].value);

            // The style flags come from the preset's bold, italic and underline booleans (list[2]
            // to list[4]). A style suffix in the font name then forces bold or italic on, so that
            // face is drawn even when the flags are off.
            System.Drawing.FontStyle fsBold, fsItalic, fsOutline;
            fsBold = ((bool)list[2].value == true) ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
            fsItalic = ((bool)list[3].value == true) ? System.Drawing.FontStyle.Italic : System.Drawing.FontStyle.Regular;
            fsOutline = ((bool)list[4].value == true) ? System.Drawing.FontStyle.Underline : System.Drawing.FontStyle.Regular;
            if (FontName.Contains("(Bold)"))
                fsBold = System.Drawing.FontStyle.Bold;
            else if (FontName.Contains("(Italic)"))
                fsItalic = System.Drawing.FontStyle.Italic;
            else if (FontName.Contains("(Bold Italic)"))
            {
                fsBold = System.Drawing.FontStyle.Bold;
                fsItalic = System.Drawing.FontStyle.Italic;
            }
            // The preview always uses a fixed 10.5 pt size, whatever size the preset stores; the
            // stored size only appears in the text.
            System.Drawing.Font font = new System.Drawing.Font(fstyle.Name, 10.5F, fsBold | fsItalic | fsOutline);
            System.Drawing.Brush br = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            // Each enabled decoration adds a circled-letter marker, and the markers are joined and
            // shown in brackets after the size. With bold and outline on, "[ⒷⓄ]" is appended; with
            // none on, nothing is appended.
            string fBold = ((bool)list[2].value == true) ? "Ⓑ" : "";
            string fItalic = ((bool)list[3].value == true) ? "Ⓘ" : "";
            string fUnderL = ((bool)list[4].value == true) ? "Ⓤ" : "";
            string fOutline = ((bool)list[5].value == true) ? "Ⓞ" : "";
            string strF = fBold + fItalic + fUnderL + fOutline;
            string strText = string.Format("{0}, {1}, ({2}ﾎﾟ) {3}",
                (string)list[0].value,
                (string)list[1].value,
                ((double)list[6].value).ToString("F1"),
                (strF.Length == 0) ? "" : string.Format("[{0}]", strF));
            System.Drawing.RectangleF rect = new System.Drawing.RectangleF(0, 0, PresetImageW, PresetImageH);
            // Outline presets are drawn as a stroked glyph path instead of filled text.
            // GraphicsPath.AddString takes its size in device units, so 10.5 pt is converted with
            // the graphics DPI: at 96 DPI, 10.5 / 72 × 96 = 14.
            if ((bool)list[5].value == true)
            {
                System.Drawing.Drawing2D.GraphicsPath gr = new System.Drawing.Drawing2D.GraphicsPath();
                float size = (10.5F / 72.0F) * g.DpiX;
                gr.AddString(strText, fstyle, (int)(fsBold | fsItalic | fsOutline), size, rect, new System.Drawing.StringFormat());

                System.Drawing.Pen pen = new System.Drawing.Pen(br, 1.0F);
                g.DrawPath(pen, gr);
            }
            else
                g.DrawString(strText, font, br, rect);

            // GetHbitmap allocates a GDI bitmap handle that the garbage collector does not track.
            // After the WPF BitmapSource has been built from it, the handle is released with
            // DeleteObject and the GDI+ objects are disposed.
            IntPtr bmpPt = bmp.GetHbitmap();
            BitmapSource bitmapSource =
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmpPt,
                System.IntPtr.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            PresetTextImage.Source = bitmapSource;
            PresetTextImage.Width = PresetImageW;
            PresetTextImage.Height = PresetImageH;
            DeleteObject(bmpPt);

            bmp.Dispose();
            font.Dispose();
            g.Dispose();

            // The tooltip holds the attributes that the preview text leaves out: colour, line
            // spacing, the justification labels looked up by index, tracking and kerning. list[10]
            // and list[11] must be valid indexes into HorzJustifyLabels and VertJustifyLabels.
            string strToolTip = string.Format("文字色(CMYK)={0}, 行送り={1}%, 横揃え={2}, 縦揃え={3}, トラッキング(字送り)={4}(em), 文字ツメ(%)={5}",
                (string)list[7].value,
                (int)list[9].value,
                ToolbarBD.HorzJustifyLabels[(int)list[10].value],
                ToolbarBD.VertJustifyLabels[(int)list[11].value],
                ((double)list[12].value).ToString("F1"),
                (int)list[8].value);
            System.Windows.Controls.ToolTipService.SetToolTip(PresetTextImage, strToolTip);
        }

        /// <summary>
        /// Returns the preset number from the caption of the selected list item: "未選択" gives 0, and
        /// "プリセット・1" to "プリセット・4" give 1 to 4. With no selection or any other caption it returns 0.
        /// As a side effect it copies the caption into the combo header label, so calling it also
        /// keeps the header in sync.
        /// </summary>
        public int GetPresetSelectIndex()
        {
            C1ListBoxItem item = PresetSelectList.SelectedItem as C1ListBoxItem;
            int nIndex = 0;
            if (item != null)
            {
                string strHeader = (string)item.Content;
                if (strHeader != null)
                    ((Label)(PresetSelectCombo.Header)).Content = strHeader;
                if (strHeader == "未選択")
                    nIndex = 0;
                else if (strHeader == "プリセット・1")
                    nIndex = 1;
                else if (strHeader == "プリセット・2")
                    nIndex = 2;
                else if (strHeader == "プリセット・3")
                    nIndex = 3;
                else if (strHeader == "プリセット・4")
                    nIndex = 4;
            }
            return nIndex;
        }
        /// <summary>
        /// Refreshes the preview and button states whenever the preset list selection changes, and
        /// closes the drop-down once a choice is made.
        /// </summary>
        private void PresetSelectList_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                int nIndex = GetPresetSelectIndex();

                if (PresetSelectCombo.IsDropDownOpen)
                    PresetSelectCombo.IsDropDownOpen = false;
                SetPresetTextButtonsEnableState();
                // With no preset chosen, the preview is cleared and registering is disabled,
                // because there is no slot to write into.
                if (nIndex == 0)
                {
                    if (PresetTextImage != null && PresetTextImage.Source != null)
                        PresetTextImage.Source = null;
                    if (PresetRegist != null)
                        PresetRegist.IsEnabled = false;
                    return;
                }
                if (PresetRegist != null)
                {
                    // Registering is enabled only when no text is being edited or the edited text
                    // has no character selection (selectRangeBegin is -1). Otherwise the button
                    // keeps its previous state.
                    if (currentTA == null || currentTA.selectRangeBegin == -1)
                        PresetRegist.IsEnabled = true;
                }
                List<TextArea.Attr> list = TextAttrPresets[nIndex - 1];
                // An empty slot has never been registered. It shows the placeholder image and
                // tooltip and disables Apply, so later code never reads an empty list by index.
                if (list.Count == 0)
                {
                    PresetTextImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/RIBON_textpage_01_misettei.png", UriKind.RelativeOrAbsolute));
                    PresetTextImage.ToolTip = "まだ登録されてません";
                    PresetApplyButton.IsEnabled = false;
                    return;
                }
                PresetApplyButton.IsEnabled = true;
                SetPresetTextAttrListToScreen(list);
            }
            catch (Exception ex)
            { DispExceptionMessage(ex, null, "PresetSelectCombo_SelectionChanged", ""); }
        }

        /// <summary>
        /// Applies the chosen preset. A selected text area takes precedence and has its default
        /// attributes replaced. Otherwise the text area being edited gets the preset on its
        /// selected characters or at the caret. Nothing happens if no preset is chosen, the slot is
        /// empty, or there is no target.
        /// </summary>
        private void PresetApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GetPresetSelectIndex() <= 0 || (selectedTA == null && currentTA == null))
                    return;
                List<TextArea.Attr> list = TextAttrPresets[GetPresetSelectIndex() - 1];
                if (list.Count == 0)
                    return;

                // RegisterTimer4TextAttrSet is called before any attribute changes.
                RegisterTimer4TextAttrSet();
                UndoTextAttr undo = new UndoTextAttr();
                if (selectedTA != null)
                {
                    undo.Name = selectedTA.Name;
                    undo.IsDefault = true;
                    // The undo record keeps the whole default-attribute string before and after
                    // the change. AttrListToString runs before each copy so that DefAttrib
                    // reflects the current attribute list.
                    selectedTA.AttrListToString(); //TextAttrDataにDefaultAttribを移す(文字修飾属性)
                    undo.Attibutes = string.Copy(selectedTA.DefAttrib);

                    ApplyPresetTextAttributes(selectedTA, list);
                    selectedTA.InvalidateLayout = true;
                    selectedTA.InvalidateVisual();
                    SetTextAreaAttributesToScreen();

                    // The Uid is replaced with a new timestamp whenever the area's attributes
                    // change.
                    selectedTA.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    selectedTA.AttrListToString(); //TextAttrDataにDefaultAttribを移す(文字修飾属性)
                    undo.AfterAttr = string.Copy(selectedTA.DefAttrib);
                    AddToUndo(new object[] { undo }, UndoManager.DataTypes.TEXT_ATTR, CurrentPageIdx, -1);
                    return;
                }
                else if (currentTA != null)
                {
                    // Only a character selection gets an undo record. Attributes set at the caret
                    // with no selection are applied without one.
                    if (currentTA.selectRangeBegin != -1)
                    {
                        undo.Name = currentTA.Name;
                        undo.IsDefault = false;
                        currentTA.AttrListToString(); //TextAttrDataにDefaultAttribを移す(文字修飾属性)
                        undo.Attibutes = string.Copy(currentTA.Attrib);
                    }
                    ApplyPresetTextAttr2InputText(list);
                    if (currentTA.selectRangeBegin != -1)
                    {
                        currentTA.InvalidateLayout = true;
                        currentTA.InvalidateVisual();
                        currentTA.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        currentTA.AttrListToString(); //TextAttrDataにDefaultAttribを移す(文字修飾属性)
                        undo.AfterAttr = string.Copy(currentTA.Attrib);
                        AddToUndo(new object[] { undo }, UndoManager.DataTypes.TEXT_ATTR, CurrentPageIdx, -1);
                    }
                    return;
                }
            }
            catch (Exception ex)
            { DispExceptionMessage(ex); }
        }

        /// <summary>
        /// Applies the preset to the text area being edited, position by position over the
        /// selection, or to the caret's attributes when nothing is selected. The size is passed
        /// through CheckTextFontSize4OverFrame for that area and the returned value is used; the
        /// changed flag is ignored.
        /// </summary>
        private void ApplyPresetTextAttr2InputText(List<TextArea.Attr> list)
        {
            double tSize = (double)list[6].value;

            bool bChanged = false;
            tSize = CheckTextFontSize4OverFrame(currentTA, tSize, ref bChanged);

            //文字選択されている場合
            if (currentTA.selectRangeBegin != -1)
            {
                int Start = currentTA.selectRangeBegin;
                int End = currentTA.selectRangeEnd;
                // A selection made backwards has begin > end, so the bounds are swapped. End is
                // exclusive: begin 5 and end 2 update characters 2, 3 and 4.
                if (Start > End)
                {
                    Start = currentTA.selectRangeEnd;
                    End = currentTA.selectRangeBegin;
                }
                for (int i = Start; i < End; i++)
                {
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_FONT_J, list[0].value, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_FONT_E, list[1].value, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_BOLD, (bool)list[2].value == true, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_ITALIC, (bool)list[3].value == true, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, (bool)list[4].value == true, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_OUTLINE, (bool)list[5].value == true, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_SIZE, tSize, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_COLOR, list[7].value, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_KERNING, (int)list[8].value, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, (int)list[9].value, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, (int)list[10].value, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, (int)list[11].value, i);
                    currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, (double)list[12].value, i);
                    // When the Japanese and Western font names are equal, the FONTE_SAME_J flag is
                    // set. Otherwise an existing flag is removed so that a leftover flag does not
                    // override the new Western font. The Count check skips positions that have no
                    // attribute list entry.
                    if ((string)list[0].value == (string)list[1].value)
                        currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true, i);
                    else if (currentTA.AttrList.Count > i)
                    {
                        List<TextArea.Attr> l = currentTA.AttrList[i];
                        bool? b = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, l);
                        if (b.HasValue)
                            currentTA.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, i);
                    }
                }
            }
            else //文字列の入力箇所での設定
            {
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_FONT_J, list[0].value);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_FONT_E, list[1].value);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_BOLD, (bool)list[2].value == true);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_ITALIC, (bool)list[3].value == true);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, (bool)list[4].value == true);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_OUTLINE, (bool)list[5].value == true);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_SIZE, tSize);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_COLOR, list[7].value);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_KERNING, (int)list[8].value);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, (int)list[9].value);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, (int)list[10].value);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, (int)list[11].value);
                currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, (double)list[12].value);
                // The same same-font rule applies at the caret. The flag is set when the names
                // match and removed only if CurPosAttrs already holds it.
                if ((string)list[0].value == (string)list[1].value)
                    currentTA.SetAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
                else
                {
                    bool? b = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, currentTA.CurPosAttrs);
                    if (b.HasValue)
                        currentTA.RemoveAttributeForCurPos(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J);
                }
            }
        }

        //テキストに対して引数から見つけた属性の値を上書きする。
        private void ApplyPresetTextAttributes(TextArea text, List<TextArea.Attr> list)
        {
            // Uses the same entry order and the same size check as the character-level path, but
            // writes to the text area's default attributes, so the preset covers all text that has
            // no per-character override.
            double tSize = (double)list[6].value;

            bool bChanged = false;
            tSize = CheckTextFontSize4OverFrame(text, tSize, ref bChanged);

            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, list[0].value);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, list[1].value);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, (bool)list[2].value == true);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, (bool)list[3].value == true);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, (bool)list[4].value == true);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, (bool)list[5].value == true);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, tSize);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, list[7].value);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING, (int)list[8].value);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, (int)list[9].value);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, (int)list[10].value);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, (int)list[11].value);
            text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, (double)list[12].value);
            if ((string)list[0].value == (string)list[1].value)
                text.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
            else
            {
                // The same-font flag is dropped from the defaults when the two font names differ,
                // but only if it is present.
                bool? b = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, text.DefAttr);
                if (b.HasValue)
                    text.RemoveDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J);
            }
            text.InvalidateVisual();
        }

        /// <summary>
        /// Reports whether the "apply preset while typing" checkbox is ticked; a null
        /// (indeterminate) state counts as off.
        /// </summary>
        public bool IsNowPresetKeyInText()
        {
            return (PresetKeyInCHK.IsChecked == true);
        }

        /// <summary>
        /// Called for a newly typed character at the given index while the key-in checkbox is
        /// ticked and a preset is chosen. Each entry is written only where it differs from the
        /// area's defaults. String, double and int values go through the general comparison, and
        /// every other value is cast to bool. An empty slot writes nothing.
        /// </summary>
        public void ApplyPresetKeyInText(TextArea text, int index)
        {
            if (PresetKeyInCHK.IsChecked != true)
                return;
            if (GetPresetSelectIndex() <= 0)
                return;
            List<TextArea.Attr> list = TextAttrPresets[GetPresetSelectIndex() - 1];
            for (int j = 0; j < list.Count; j++)
            {
                TextArea.Attr attr = list[j];
                if (attr.value.GetType() == typeof(string) ||
                    attr.value.GetType() == typeof(double) ||
                    attr.value.GetType() == typeof(int))
                    ApplyTextAttrWhenNotEqualValue(text, attr.attr, attr.value, index);
                else
                    ApplyTextAttrWhenNotEqualBoolValue(text, attr.attr, (bool)attr.value, index);
            }
        }

        /// <summary>
        /// Sets the attribute at pos unless the area's default already holds an equal value, so
        /// characters that match the defaults get no redundant override. If the default is missing
        /// (null), the value is always written.
        /// </summary>
        private void ApplyTextAttrWhenNotEqualValue(TextArea text, TextArea.TEXTATTR AttrType, object value, int pos)
        {
            object attrVal = TextArea.GetObjectAttr(AttrType, text.DefAttr);
            if (attrVal != null)
            {
                if (attrVal.GetType() == typeof(string))
                {
                    if ((string)attrVal == (string)value)
                        return;
                }
                else if (attrVal.GetType() == typeof(double))
                {
                    // A preset size is checked against the frame first, so the comparison and the
                    // stored value both use the size that would actually be applied. For example,
                    // if the check reduced 24.0 to 18.0 and the default is 18.0, nothing is
                    // written.
                    if (AttrType == TextArea.TEXTATTR.TEXTATTR_SIZE)
                    {
                        bool bChanged = false;
                        value = CheckTextFontSize4OverFrame(text, (double)value, ref bChanged);
                    }
                    if ((double)attrVal == (double)value)
                        return;
                }
                else if (attrVal.GetType() == typeof(int))
                {
                    if ((int)attrVal == (int)value)
                        return;
                }
            }
            text.SetAttribute(AttrType, value, pos);
        }

        /// <summary>
        /// Boolean counterpart of the method above. The flag is written at pos unless the default
        /// has the same value; a missing default always leads to a write.
        /// </summary>
        private void ApplyTextAttrWhenNotEqualBoolValue(TextArea text, TextArea.TEXTATTR AttrType, bool value, int pos)
        {
            bool? b = TextArea.GetBooleanAttr(AttrType, text.DefAttr);
            if (b.HasValue)
            {
                bool v = (b == true);
                if (v == value)
                    return;
            }
            text.SetAttribute(AttrType, value, pos);
        }

        /// <summary>
        /// These three handlers only record the chosen scope in ApplyRange: one text area, the
        /// spread's pages, or all pages.
        /// </summary>
        void ApplyRangeReal1_Click(object sender, RoutedEventArgs e)
        {
            ApplyRange = ToolbarBD.ApplyRanges.One;
        }

        void ApplyRangeReal2_Click(object sender, RoutedEventArgs e)
        {
            ApplyRange = ToolbarBD.ApplyRanges.ForSpreadPages;
        }

        void ApplyRangeReal3_Click(object sender, RoutedEventArgs e)
        {
            ApplyRange = ToolbarBD.ApplyRanges.ForAllPages;
        }

        /// <summary>
        /// Applies the preset to the selected text area's defaults. The area is snapshotted with
        /// AddUndoDataForUpdation before the change, and its new state is stored with
        /// SetCurrentDataToUndoData afterwards, so the undo entry holds both states.
        /// </summary>
        private void ApplyRange1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GetPresetSelectIndex() == 0)
                    return;
                if (selectedTA != null)       //単一テキストエリアにカーソルがある場合
                {
                    AddUndoDataForUpdation(selectedTA);
                    List<TextArea.Attr> list = TextAttrPresets[GetPresetSelectIndex() - 1];
                    ApplyPresetTextAttributes(selectedTA, list);
                    SetCurrentDataToUndoData(selectedTA);
                    SetTextAreaAttributesToScreen();
                }
            }
            catch (Exception ex)
            { DispExceptionMessage(ex); }
        }

        private void ApplyRange2_Click(object sender, RoutedEventArgs e)
        {
            if (GetPresetSelectIndex() == 0)
                return;
        }

        /// <summary>
        /// Before an all-pages apply, asks for confirmation. The wording names the preset when a
        /// text area is selected and speaks of the selected attributes otherwise. Any answer except
        /// Yes returns at once.
        /// </summary>
        private void ApplyRange3_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GetPresetSelectIndex() == 0)
                    return;
                if (selectedTA != null)       //単一テキストエリアにカーソルがある場合
                {
                    string strMsg = "選択されているプリセット属性を全てのページのテキストに適用します。よろしいですか？";
                    MessageBoxResult result = MessageBox2.ShowYesNo(strMsg, "プリセット(全ページ)適用確認", "適用する(_Y)", "適用しない(_N)", MessageBoxImage.Question, false);
                    if (result != MessageBoxResult.Yes)
                        return;
                }
                else
                {
                    string strMsg = "選択されている属性を全てのページのテキストに適用します。よろしいですか？";
                    MessageBoxResult result = MessageBox2.ShowYesNo(strMsg, "(全ページ)適用確認", "適用する(_Y)", "適用しない(_N)", MessageBoxImage.Question, false);
                    if (result != MessageBoxResult.Yes)
                        return;
                }

            }
            catch (Exception ex)
            { DispExceptionMessage(ex); }
        }

        /// <summary>
        /// Overwrites the chosen slot with the toolbar's current settings. Entries are appended in
        /// the fixed order that every reader indexes, so adding or moving an entry here means
        /// changing every list[n] access in this class.
        /// </summary>
        private void PresetRegist_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GetPresetSelectIndex() == 0)
                    return;
                List<TextArea.Attr> slot = TextAttrPresets[GetPresetSelectIndex() - 1];
                List<TextArea.Attr> list = new List<TextArea.Attr>();
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_FONT_J, fontNameList[FontName.SelectedIndex], ref list);
                // Western-font item 0 means "same as the Japanese font", so the Japanese name is
                // stored. The other items are offset by one from fontNameListE, so item 3 stores
                // fontNameListE[2].
                if (FontNameE.SelectedIndex == 0)
                    AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_FONT_E, fontNameList[FontName.SelectedIndex], ref list);
                else
                    AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_FONT_E, fontNameListE[FontNameE.SelectedIndex - 1], ref list);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_BOLD, ToolbarTextBold.IsChecked == true, ref list);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_ITALIC, ToolbarTextItalic.IsChecked == true, ref list);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, ToolbarTextUnderline.IsChecked == true, ref list);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_OUTLINE, ToolbarTextOutline.IsChecked == true, ref list);
                // The size comes from the selected combo item, or from the typed text when nothing
                // is selected. Text that is not a number makes double.Parse throw; the catch shows
                // the error and the slot stays unchanged.
                double tSize = 0.0;
                ComboBoxItem cbItem = (ComboBoxItem)FontSizeCB.SelectedItem;
                if (cbItem != null)
                    tSize = double.Parse(cbItem.Content.ToString());
                else
                    tSize = double.Parse(FontSizeCB.Text);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_SIZE, tSize, ref list);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_COLOR, FontColor.GetSelectedCmykColor(), ref list);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_KERNING, (int)MojiTumeSpinner.Value, ref list);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, (int)LineSpacingSpinner.Value, ref list);
                int nJustify = GetJustifyNumFromButtons();
                int nJustifyV = GetJustifyNumVFromButtons();
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, nJustify, ref list);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, nJustifyV, ref list);
                cbItem = (ComboBoxItem)KernAutoCB.SelectedItem;
                // Auto-kerning falls back to 0.0 when the combo text cannot be parsed as a number.
                double Kern = 0.0;
                if (cbItem != null)
                    Kern = double.Parse(cbItem.Content.ToString());
                else if (double.TryParse(KernAutoCB.Text, out Kern))
                    Kern = double.Parse(KernAutoCB.Text);
                AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, Kern, ref list);
                // The slot list is refilled in place instead of being replaced, so the object
                // stored in TextAttrPresets stays the same and anything holding it sees the new
                // entries.
                slot.Clear();
                slot.AddRange(list);
                list = slot;
                SetPresetTextAttrListToScreen(list);
                SetPresetTextButtonsEnableState();
            }
            catch (Exception ex)
            { DispExceptionMessage(ex); }
        }

        /// <summary>
        /// Wraps an attribute and its value in a new TextArea.Attr and appends it to the list. The
        /// ref parameter is not reassigned, so the caller's list is only extended.
        /// </summary>
        public void AppendTextAttrToLocalList(TextArea.TEXTATTR attr, object value, ref List<TextArea.Attr> list)
        {
            TextArea.Attr attrlist = new TextArea.Attr();
            attrlist.attr = attr;
            attrlist.value = value;
            list.Add(attrlist);
        }

        /// <summary>
        /// Sends a Japanese font choice to the selected or edited text area. The update is skipped
        /// while CantUpdAttr2SelectText is true, and when no text area is active.
        /// </summary>
        private void FontName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText == true)
                    return;
                if (selectedTA != null || currentTA != null)
                {
                    SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_FONT_J, fontNameList[FontName.SelectedIndex]);
                }
            }
            catch (Exception ex)
            { DispExceptionMessage(ex); }
        }

        /// <summary>
        /// 欧文フォントcomboboxの日本語対応マーク確認
        /// </summary>
        public void CheckJapanFontOkNgState()
        { 
            // Only item 0 of the Western-font combo, "same as the Japanese font", carries the
            // mark. The item's StackPanel must have the mark image first. A second child is
            // shifted only if it is an Image, and a panel with a single child is left as it is.
            if (FontNameE.SelectedIndex == 0)
            {
                ComboBoxItem item = (ComboBoxItem)FontNameE.SelectedItem;
                StackPanel panel = (StackPanel)item.Content;
                if (panel.Children.Count == 1)
                    return;
                Image img1 = (Image)panel.Children[0];
                Image img2 = null;
                if (panel.Children[1].GetType() == typeof(Image))
                    img2 = (Image)panel.Children[1];

                // The mark is updated only when the Japanese combo's index lies inside
                // fontNameList, because UpdateFontCheckmark looks the name up by that index.
                if (fontNameList.Count > FontName.SelectedIndex)
                {
                    UpdateFontCheckmark(img1, img2);

                    // The annotation font combo in the template editor gets the same mark while
                    // that dock is shown (its items are copied in when template editing starts).
                    if (DockForTemplateEdit.DockMode != C1.WPF.Docking.DockMode.Hidden)
                    {
                        //for 注釈のフォントcb
                        ComboBoxItem item2 = (ComboBoxItem)FontNameE_TemplateEdit.Items[0];
                        // The template editor's copy has the same layout: the mark image first and
                        // an optional Image second.
                        StackPanel panel2 = (StackPanel)item2.Content;
                        Image img2_1 = (Image)panel2.Children[0];
                        Image img2_2 = null;
                        if (panel2.Children[1].GetType() == typeof(Image))
                            img2_2 = (Image)panel2.Children[1];
                        UpdateFontCheckmark(img2_1, img2_2);
                    }
                }
            }
        }

        /// <summary>
        /// 　この欧文フォントは日本語対応です　チェックイメージ表示
        /// </summary>
        private void UpdateFontCheckmark(Image img1, Image img2)
        {
            // The current Japanese font counts as supported when dicName2PdfAdjInfo holds its name
            // with "1" appended; for "Meiryo" the key is "Meiryo1". If so, the checkmark and its
            // tooltip are shown and the neighbouring image is moved 5 px right. If not, a
            // transparent image keeps the slot's size and the margin goes back to zero, so the
            // layout does not jump.
            string key = fontNameList[FontName.SelectedIndex];
            if (dicName2PdfAdjInfo.ContainsKey(key + "1"))
            {
                img1.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/font-checkmark.png", UriKind.RelativeOrAbsolute));
                SetFontCheckMarkToolTipTexts(img1);
               
                //レベル補正タブ
                if (img2 != null) img2.Margin = new Thickness(5,0,0,0);
            }
            else
            {
                img1.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Transparent16.png", UriKind.RelativeOrAbsolute));
                //レベル補正タブ
                if (img2 != null) img2.Margin = new Thickness(0, 0, 0, 0);
            }
        }
    }





}

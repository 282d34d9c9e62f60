/*
 * Event handlers for the toolbar's text-attribute controls: Japanese and alphanumeric font, font
 * size, manual and automatic kerning, letter tightening, superscript, subscript and paragraph
 * indents. Each handler checks and corrects its control's value, then passes it to
 * SetTextAreaAttribute. That method writes the attribute to the text area being edited
 * (currentTA), either over its selection or at its caret. When no area is being edited, it writes
 * the attribute into the defaults of the selected area (selectedTA). It also records undo data and
 * forces a relayout. The template-edit handlers only copy their own combo box's choice into the
 * main toolbar controls, so the main handlers do the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MyOpenDialogLibrary;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;
using System.Security.AccessControl;
using System.Security.Policy;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Builds the tooltip for the font check-mark image as a vertical stack of a bold heading,
        /// an empty spacer line and a wrapped notice. The notice warns that fonts without a check
        /// mark may place characters differently when printed.
        /// </summary>
        private void SetFontCheckMarkToolTipTexts(System.Windows.Controls.Image image)
        {
            StackPanel p = new StackPanel();
            p.Orientation = Orientation.Vertical;
            TextBlock t1 = new TextBlock();
            t1.TextWrapping = TextWrapping.Wrap;
            t1.FontWeight = System.Windows.FontWeights.Bold;
            t1.Text = "動作確認済みフォント";
            TextBlock t2 = new TextBlock();
            t2.TextWrapping = TextWrapping.Wrap;
            TextBlock t3 = new TextBlock();
            t3.TextWrapping = TextWrapping.Wrap;
            t3.Text = "チェックマークつきフォントは、動作確認済みフォントです。それ以外のフォントは、「印刷」時に、文字位置がずれる等の問題が起きる可能性があります。必ず「印刷」を行い、文字位置をご確認の上、ご自身の責においてご使用ください（印刷・製本時も、本ソフトの「印刷」と同じ位置に文字は印刷されます）";
            p.Children.Add(t1);
            p.Children.Add(t2);
            p.Children.Add(t3);
            image.ToolTip = p;
        }
        /// <summary>
        /// Applies the chosen Japanese font. When nothing is selected, an index at or beyond
        /// fontNameList.Count is not a real font, so the combo box reverts to the last valid index.
        /// </summary>
        private void FontName_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Every handler in this class starts with this guard, so control changes made
                // while CantUpdAttr2SelectText is set never reach the text.
                if (CantUpdAttr2SelectText) return;
                if (currentTA == null || currentTA.selectRangeBegin == -1)
                {
                    if (!(FontName.SelectedIndex < fontNameList.Count))
                    {
                        FontName.SelectedIndex = LastFontNameCBIndex;
                        FontName.InvalidateVisual();
                    }
                }
                // Remember this index so a later out-of-range pick can fall back to it.
                LastFontNameCBIndex = FontName.SelectedIndex;
                if (selectedTA != null || currentTA != null)
                {
                    // The count check keeps the fontNameList lookup in range, because the combo
                    // box can hold more items than the list.
                    if (fontNameList.Count > FontName.SelectedIndex)
                    {
                        SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_FONT_J, fontNameList[FontName.SelectedIndex]);
                        // Item 0 of FontNameE is the "same as Japanese font" entry. It is enabled
                        // here once a selection range exists in the edited area.
                        ComboBoxItem i = (ComboBoxItem)FontNameE.Items[0];
                        if (currentTA != null && currentTA.selectRangeBegin != -1 && !i.IsEnabled) i.IsEnabled = true;
                    }
                }
                // Runs after every accepted change so the check-mark state reflects the newly
                // chosen font.
                CheckJapanFontOkNgState();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FontName_SelectionChanged_1");
            }
        }

        /// <summary>
        /// Template-edit copy of the font combo box. It applies the same range fallback to itself,
        /// then sets FontName.SelectedIndex, which raises FontName's own SelectionChanged and
        /// applies the font there.
        /// </summary>
        private void FontName_SelectionChanged_TemplateEdit(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (currentTA == null || currentTA.selectRangeBegin == -1)
                {
                    if (!((sender as ComboBox).SelectedIndex < fontNameList.Count))
                    {
                        (sender as ComboBox).SelectedIndex = LastFontNameCBIndex;
                        (sender as ComboBox).InvalidateVisual();
                    }
                }
                FontName.SelectedIndex = (sender as ComboBox).SelectedIndex;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FontName_SelectionChanged_1_TemplateEdit");
            }
        }

        /// <summary>
        /// Applies the alphanumeric font. Index 0 means "follow the Japanese font" and sets
        /// TEXTATTR_FONTE_SAME_J. Any other index n maps to fontNameListE[n - 1]; for example,
        /// index 3 selects fontNameListE[2].
        /// </summary>
        private void FontNameE_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (currentTA == null || currentTA.selectRangeBegin == -1)
                {
                    // This check allows an index equal to fontNameListE.Count, because the list is
                    // offset by the leading index-0 entry.
                    if (!(FontNameE.SelectedIndex <= fontNameListE.Count))
                    {
                        FontNameE.SelectedIndex = LastFontNameCBIndexE;
                        FontNameE.InvalidateVisual();
                    }
                }
                LastFontNameCBIndexE = FontNameE.SelectedIndex;
                if (selectedTA != null || currentTA != null)
                {
                    if (fontNameListE.Count >= FontNameE.SelectedIndex)
                        if (FontNameE.SelectedIndex == 0)
                        {
                            // The check-mark state is recomputed here because the alphanumeric
                            // font now follows the Japanese one.
                            SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
                            CheckJapanFontOkNgState();
                        } else
                            SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_FONT_E, fontNameListE[FontNameE.SelectedIndex - 1]);
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FontNameE_SelectionChanged");
            }
        }

        /// <summary>
        /// Template-edit copy of the alphanumeric font combo box. It applies the same fallback and
        /// then forwards the index to FontNameE, whose handler applies it.
        /// </summary>
        private void FontNameE_SelectionChanged_TemplateEdit(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (currentTA == null || currentTA.selectRangeBegin == -1)
                {
                    if (!((sender as ComboBox).SelectedIndex <= fontNameListE.Count))
                    {
                        (sender as ComboBox).SelectedIndex = LastFontNameCBIndexE;
                        (sender as ComboBox).InvalidateVisual();
                    }
                }
                FontNameE.SelectedIndex = (sender as ComboBox).SelectedIndex;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FontNameE_SelectionChanged_TemplateEdit");
            }
        }

        /// <summary>
        /// Sets manual kerning. It only runs when an area is being edited and has no selection
        /// range, so the value goes to the caret position. A selected list item takes priority over
        /// typed text.
        /// </summary>
        private void KernManualCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (currentTA != null && currentTA.selectRangeBegin != -1) return;
                if (currentTA == null) return;
                double value = 0;
                ComboBoxItem genuineItem = (ComboBoxItem)KernManualCB.SelectedItem;
                if (KernManualCB.SelectedIndex != -1 && genuineItem != null)
                    value = double.Parse(genuineItem.Content.ToString());
                else if (KernManualCB.Text != null && KernManualCB.Text != "")
                {
                    // A failed parse leaves value at 0. A NaN result only comes from the literal
                    // text "NaN", which is reset to "0" without applying anything.
                    double.TryParse(KernManualCB.Text, out value);
                    if (double.IsNaN(value))
                    {
                        KernManualCB.Text = "0";
                        return;
                    }
                } else if (genuineItem != null)
                    value = double.Parse(genuineItem.Content.ToString());
                // A value of 0 later removes the manual-kerning attribute at the caret instead of
                // storing it.
                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL, value);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "KernManualCB_SelectionChanged");
            }
        }

        /// <summary>
        /// Text-entry path for manual kerning, with the same caret-only condition. Typed numbers
        /// outside -1000..1000 are replaced by 0 and shown as "0". For example, typing 1500 applies
        /// 0.
        /// </summary>
        private void KernManualCB_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (currentTA != null && currentTA.selectRangeBegin != -1) return;
                if (currentTA == null) return;
                double value = 0;
                ComboBoxItem genuineItem = (ComboBoxItem)KernManualCB.SelectedItem;
                if (KernManualCB.Text != null && KernManualCB.Text != "")
                {
                    double.TryParse(KernManualCB.Text, out value);
                    if (double.IsNaN(value))
                    {
                        KernManualCB.Text = "0";
                        return;
                    }
                    if (value < -1000 || value > 1000)
                        KernManualCB.Text = (value = 0).ToString("F0");
                } else if (genuineItem != null)
                    value = double.Parse(genuineItem.Content.ToString());
                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL, value);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "KernManualCB_TextChanged");
            }
        }

        /// <summary>
        /// Sets automatic kerning. Unlike manual kerning, this needs either a selected area, whose
        /// defaults change, or an edited area with a selection range. A caret alone is ignored.
        /// Out-of-range typed values become 0, as in the manual handler.
        /// </summary>
        private void KernAutoCB_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (selectedTA == null)
                {
                    if (currentTA == null || currentTA.selectRangeBegin == -1) return;
                }
                double value = 0;
                ComboBoxItem genuineItem = (ComboBoxItem)KernAutoCB.SelectedItem;
                if (KernAutoCB.Text != null && KernAutoCB.Text != "")
                {
                    double.TryParse(KernAutoCB.Text, out value);
                    if (double.IsNaN(value))
                    {
                        KernAutoCB.Text = "0";
                        return;
                    }
                    if (value < -1000 || value > 1000)
                        KernAutoCB.Text = (value = 0).ToString("F0");
                } else if (genuineItem != null)
                    value = double.Parse(genuineItem.Content.ToString());
                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, value);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "KernAutoCB_TextChanged");
            }
        }

        /// <summary>
        /// Selection path for automatic kerning. A picked list item is parsed directly. Otherwise
        /// the typed text is used, with the same NaN reset but no range clamp.
        /// </summary>
        private void KernAutoCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (selectedTA == null)
                {
                    if (currentTA == null || currentTA.selectRangeBegin == -1) return;
                }
                double value = 0;
                ComboBoxItem genuineItem = (ComboBoxItem)KernAutoCB.SelectedItem;
                if (KernAutoCB.SelectedIndex != -1 && genuineItem != null)
                    value = double.Parse(genuineItem.Content.ToString());
                else if (KernAutoCB.Text != null && KernAutoCB.Text != "")
                {
                    double.TryParse(KernAutoCB.Text, out value);
                    if (double.IsNaN(value))
                    {
                        KernAutoCB.Text = "0";
                        return;
                    }
                } else if (genuineItem != null)
                    value = double.Parse(genuineItem.Content.ToString());
                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, value);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "KernAutoCB_SelectionChanged");
            }
        }

        /// <summary>
        /// Applies letter tightening from the spinner. NaN or values outside 0..100 reset the
        /// spinner to 0 and return; the reset raises this handler again with 0. Accepted values are
        /// truncated to int, so 12.7 is applied as 12.
        /// </summary>
        private void MojiTumeSpinner_ValueChanged(object sender, object e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (selectedTA != null || currentTA != null)
                {
                    if (double.IsNaN(MojiTumeSpinner.Value))
                    {
                        MojiTumeSpinner.Value = 0;
                        return;
                    }
                    if (MojiTumeSpinner.Value < 0 || MojiTumeSpinner.Value > 100)
                    {
                        MojiTumeSpinner.Value = 0;
                        return;
                    }
                    SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_KERNING, (int)MojiTumeSpinner.Value);
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "MojiTumeSpinner_ValueChanged");
            }
        }

        /// <summary>
        /// Applies a typed or picked font size. A picked item's content wins over the text. A
        /// failed parse yields 0, and any size below minimumFontSize is raised to the minimum and
        /// written back as a whole number.
        /// </summary>
        private void FontSizeCB_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                ComboBoxItem genuineItem = (ComboBoxItem)FontSizeCB.SelectedItem;
                double size = 10;
                if (genuineItem != null)
                {
                    size = double.Parse(genuineItem.Content.ToString());
                }
                else
                    double.TryParse(FontSizeCB.Text, out size);
                if (size < minimumFontSize)
                {
                    size = minimumFontSize;
                    FontSizeCB.Text = size.ToString("F0");
                }

                // The size is checked against currentTA if one is being edited, otherwise against
                // selectedTA.
                TextArea ta = selectedTA;
                if (currentTA != null)
                    ta = currentTA;
                bool ChangeSize = false;
                double beforeChange = size;
                size = CheckTextFontSize4OverFrame(ta, size, ref ChangeSize);
                // A shrunken size is shown with one decimal, and a timer is registered.
                // SetFontSizeAfterTimer_Tick later passes SetFontSizeAfterTimeout to
                // SetFontSizeToScreen.
                if (beforeChange != size)
                {
                    RegisterTimer4TextAttrSet();
                    FontSizeCB.Text = size.ToString("F1");
                }
                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_SIZE, size);
                // The event is marked handled on both success and failure, so it does not route
                // further.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FontSizeCB_TextChanged");
                e.Handled = true;
            }
        }
        /// <summary>
        /// Template-edit copy of the font-size box. It applies the minimum-size correction to its
        /// own text and then copies that text into FontSizeCB for the main handler path.
        /// </summary>
        private void FontSizeCB_TextChanged_TemplateEdit(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                ComboBoxItem genuineItem = (ComboBoxItem)(sender as ComboBox).SelectedItem;
                double size = 10;
                if (genuineItem != null)
                {
                    size = double.Parse(genuineItem.Content.ToString());
                } else
                    double.TryParse(FontSizeCB.Text, out size);
                if (size < minimumFontSize)
                {
                    size = minimumFontSize;
                    (sender as ComboBox).Text = size.ToString("F0");
                }
                FontSizeCB.Text = (sender as ComboBox).Text;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FontSizeCB_TextChanged_TemplateEdit");
            }
        }

        /// <summary>
        /// Fires once. The timer is stopped and cleared before use, and any tick that arrives after
        /// the field is null does nothing.
        /// </summary>
        private void SetFontSizeAfterTimer_Tick(object sender, EventArgs e)
        {
            if (dispatcherTimerSFS != null)
            {
                dispatcherTimerSFS.Stop();
                dispatcherTimerSFS = null;
                SetFontSizeToScreen(SetFontSizeAfterTimeout);
            }
        }

        /// <summary>
        /// Returns the largest size in points that fits the area. When Dir is false, the point size
        /// converted by pointToScreen is compared with the area's Height; otherwise it is compared
        /// with the Width. On overflow, the dimension is converted at 96 per inch to 72 points per
        /// inch and truncated. For example, Height 120 gives 120 / 96 * 72 = 90 points. ChangeSize
        /// is set only on overflow, and the user is then warned with the new size.
        /// </summary>
        public double CheckTextFontSize4OverFrame(TextArea text, double point, ref bool ChangeSize)
        {
            // With no area to check, the requested size passes through unchanged.
            if (text == null)
                return point;
            double height = pointToScreen(point);
            double resize = point;
            bool retval = false;
            if (!text.Dir)
            {
                if (text.Height < height)
                {
                    ChangeSize = retval = true;
                    resize = (int)(text.Height / 96 * 72);
                }
            } else
            {
                if (text.Width < height)
                {
                    ChangeSize = retval = true;
                    resize = (int)(text.Width / 96 * 72);
                }
            }
            if (retval)
            {
                string mes = $"指定の文字サイズは大きすぎます。{resize.ToString("F0")}ポイントに変更して設定します。";
                MessageBox2.ShowOK(mes, "テキストへのフォントサイズ指定", "確認(_O)", MessageBoxImage.Warning);
            }
            return resize;
        }

        /// <summary>
        /// Only tracks the last selected index in PrevFontSizeSelectIndex. The size itself is
        /// applied through the TextChanged handler.
        /// </summary>
        private void FontSizeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (FontSizeCB != null && PrevFontSizeSelectIndex != FontSizeCB.SelectedIndex)
                {
                    PrevFontSizeSelectIndex = FontSizeCB.SelectedIndex;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FontSizeCB_SelectionChanged");
            }
        }
        /// <summary>
        /// Mirrors the template-edit size list's selection into FontSizeCB.
        /// </summary>
        private void FontSizeCB_SelectionChanged_TemplateEdit(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                FontSizeCB.SelectedIndex = FontSizeCB_TemplateEdit.SelectedIndex;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FontSizeCB_SelectionChanged_TemplateEdit");
            }
        }

        /// <summary>
        /// Superscript toggle, active only while an area is being edited. Unchecking calls the
        /// single-argument RemoveAttribute and relayouts. Checking applies superscript and unticks
        /// the subscript button, because the two are exclusive.
        /// </summary>
        private void ToolbarTextSuperScript_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (currentTA != null)
                {
                    if (ToolbarTextSuperScript.IsChecked != true)
                    {
                        currentTA.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT);
                        currentTA.InvalidateLayout = true;
                        currentTA.InvalidateVisual();
                    } else
                    {
                        SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT, true);
                        ToolbarTextSubScript.IsChecked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "ToolbarTextSuperScript_Click");
            }
        }

        /// <summary>
        /// Subscript toggle, the mirror of the superscript handler. Checking it unticks the
        /// superscript button.
        /// </summary>
        private void ToolbarTextSubScript_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (currentTA != null)
                {
                    if (ToolbarTextSubScript.IsChecked != true)
                    {
                        currentTA.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT);
                        currentTA.InvalidateLayout = true;
                        currentTA.InvalidateVisual();
                    } else
                    {
                        SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT, true);
                        ToolbarTextSuperScript.IsChecked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "ToolbarTextSubScript_Click");
            }
        }

        /// <summary>
        /// Central attribute writer for all handlers above. With an edited area, it applies the
        /// attribute over the selection range, or at the caret when there is no selection;
        /// direction changes always take the caret path. Without an edited area, it changes
        /// selectedTA's default attributes. Before-and-after attribute strings go into one
        /// UndoTextAttr. Selection edits record their undo through AddTextAndAttrToUndoData
        /// instead, and alreadyAdded stops a second record at the end.
        /// </summary>
        private void SetTextAreaAttribute(TextArea.TEXTATTR attrType, object value)
        {
            UndoTextAttr undo = new UndoTextAttr();
            TextArea mastertext = null;
            int selectRangeBegin, selectRangeEnd;
            bool alreadyAdded = false;
            if (currentTA != null)
            {
                undo.Name = currentTA.Name;
                undo.IsDefault = false;
                // AttrListToString refreshes Attrib, so the undo snapshot captures the attributes
                // as they were before this change.
                currentTA.AttrListToString();
                undo.Attibutes = string.Copy(currentTA.Attrib);
                bool indent = false;
                if (currentTA.selectRangeBegin != -1
                    && attrType != TextArea.TEXTATTR.TEXTATTR_DIR)
                {
                    AddTextAndAttrToUndoData(currentTA);
                    alreadyAdded = true;
                    List<TextArea> taList = new List<TextArea>();
                    // In all-select mode the edit goes to the origin area, or failing that the
                    // root area, with its whole TextList selected. That area is remembered in
                    // mastertext so its linked follower areas can be cleared afterwards.
                    if (currentTA.AllSelectMode)
                    {
                        if (currentTA.OriginTextArea != null)
                        {
                            taList.Add(mastertext = currentTA.OriginTextArea);
                            currentTA.OriginTextArea.selectRangeBegin = 0;
                            currentTA.OriginTextArea.selectRangeEnd = currentTA.OriginTextArea.TextList.Count;
                        } else if (currentTA.RootTextArea != null)
                        {
                            taList.Add(mastertext = currentTA.RootTextArea);
                            currentTA.RootTextArea.selectRangeBegin = 0;
                            currentTA.RootTextArea.selectRangeEnd = currentTA.RootTextArea.TextList.Count;
                        } else
                            taList.Add(currentTA);
                    } else
                        taList.Add(currentTA);
                    for (int i = 0; i < taList.Count; i++)
                    {
                        var obj = taList[i];
                        // The range is normalised so the loops below always run from the lower
                        // index to the higher one, whatever direction the user dragged.
                        if (obj.selectRangeBegin < obj.selectRangeEnd)
                        {
                            selectRangeBegin = obj.selectRangeBegin;
                            selectRangeEnd = obj.selectRangeEnd;
                        } else
                        {
                            selectRangeBegin = obj.selectRangeEnd;
                            selectRangeEnd = obj.selectRangeBegin;
                        }
                        // A linked area shows a slice of its root's text starting at
                        // LinkTextStringIndex. The range is shifted by that offset, and the root
                        // receives the attributes. For example, selection 2..5 with offset 10
                        // writes 12..15 in the root.
                        if (obj.LinkTextStringIndex != -1 && obj.RootTextArea != null)
                        {
                            selectRangeBegin += obj.LinkTextStringIndex;
                            selectRangeEnd += obj.LinkTextStringIndex;
                            obj = obj.RootTextArea;
                        }

                        // When the character just past the selection is a line break, the range is
                        // extended by one so the break gets the attribute too.
                        if (selectRangeEnd < obj.TextList.Count && obj.TextList[selectRangeEnd][0] == '\r') //改行の場合は、ちょっと工夫する
                            selectRangeEnd++;
                        // Automatic kerning is stored from the second selected position through
                        // selectRangeEnd inclusive. A value of 0 removes it instead of storing it.
                        if (attrType == TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO)
                            for (int j = selectRangeBegin + 1; !(j > selectRangeEnd); j++)
                                if ((double)value == 0)
                                    obj.RemoveAttribute(attrType, j);
                                else
                                    obj.SetAttribute(attrType, value, j);
                        else
                                  if (attrType == TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT)
                        {
                            // Horizontal-in-vertical runs are marked with a start flag (ST) on the
                            // first position and an end flag (EX) on the last. The start flag is
                            // set only if the first position is not already inside such a run.
                            if (selectRangeBegin < obj.AttrList.Count)
                            {
                                List<TextArea.Attr> attrList = obj.AttrList[selectRangeBegin];
                                if (!((TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT, attrList) == true)))
                                    obj.SetAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, value, selectRangeBegin);
                            } else
                                obj.SetAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, value, selectRangeBegin);
                            // Inner positions lose stray ST and EX flags, so the marked range
                            // stays one run, and each position without the flag gets HORZ_IN_VERT.
                            for (int j = selectRangeBegin; j < selectRangeEnd; j++)
                            {
                                if (j > selectRangeBegin)
                                    obj.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, j);
                                if (j < selectRangeEnd - 1)
                                    obj.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, j);
                                if (j < obj.AttrList.Count)
                                {
                                    List<TextArea.Attr> attrList = obj.AttrList[j];
                                    if (!((TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT, attrList) == true)))
                                        obj.SetAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT, value, j);
                                } else
                                    obj.SetAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT, value, j);
                            }
                            // A trailing line break is excluded before the end flag is placed on
                            // the last real character.
                            if (obj.TextList[selectRangeEnd - 1][0] == '\r') //改行の場合は、ちょっと工夫する
                                selectRangeEnd--;
                            obj.SetAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, value, selectRangeEnd - 1);
                        } else
                        {
                            // Paragraph attributes are spread across whole paragraphs by
                            // SetTextAttrForParagraph. Character attributes are set per position,
                            // with superscript and subscript clearing each other. A Japanese font
                            // change also sets FONTE_SAME_J while FontNameE shows its index-0
                            // entry.
                            for (int j = selectRangeBegin; j < selectRangeEnd; j++)
                                if (!SetTextAttrForParagraph(obj, attrType, value, j))
                                {
                                    //英数字を主文字と同じにするが、オンになっているときに、主文字を変更したら英数字も変更することにする
                                    if (attrType == TextArea.TEXTATTR.TEXTATTR_FONT_J)
                                        if (FontNameE.SelectedIndex == 0)
                                            obj.SetAttribute(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true, j);
                                    if (attrType == TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT)
                                        obj.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT, j);
                                    if (attrType == TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT)
                                        obj.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT, j);
                                    obj.SetAttribute(attrType, value, j);
                                }
                        }
                    }
                    // Second undo snapshot, taken after every range in taList has been changed.
                    AddTextAndAttrToUndoData(currentTA, true);
                } else
                {
                    // Caret path. It runs only when currentPos is at most TextList.Count, so the
                    // caret may also sit after the last character.
                    if (currentTA.currentPos <= currentTA.TextList.Count)
                    {
                        TextArea obj = currentTA;
                        int j = currentTA.currentPos;
                        if (obj.LinkTextStringIndex != -1 && obj.RootTextArea != null)
                        {
                            j += obj.LinkTextStringIndex;
                            obj = obj.RootTextArea;
                        }
                        if (!SetTextAttrForParagraph(obj, attrType, value, j))
                        {
                            // These character-style attributes go through SetAttributeForCurPos,
                            // which receives no explicit position.
                            if (attrType == TextArea.TEXTATTR.TEXTATTR_FONT_J || attrType == TextArea.TEXTATTR.TEXTATTR_FONT_E || attrType == TextArea.TEXTATTR.TEXTATTR_BOLD || attrType == TextArea.TEXTATTR.TEXTATTR_COLOR || attrType == TextArea.TEXTATTR.TEXTATTR_ITALIC || attrType == TextArea.TEXTATTR.TEXTATTR_OUTLINE || attrType == TextArea.TEXTATTR.TEXTATTR_BASELINE || attrType == TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT || attrType == TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT || attrType == TextArea.TEXTATTR.TEXTATTR_KERNING || attrType == TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO || attrType == TextArea.TEXTATTR.TEXTATTR_SIZE || attrType == TextArea.TEXTATTR.TEXTATTR_UNDERLINE)
                                obj.SetAttributeForCurPos(attrType, value);
                            else
                              if (attrType == TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL)
                                if ((double)value == 0)
                                    obj.RemoveAttribute(attrType, j);
                                else
                                    obj.SetAttribute(attrType, value, j);
                            else
                            {
                                obj.SetAttribute(attrType, value, j);
                                //英数字を主文字と同じにするのオンになっているときに、主文字を変更したら英数字も変更することにする
                                if (attrType == TextArea.TEXTATTR.TEXTATTR_FONT_J)
                                    if (FontNameE.SelectedIndex == 0)
                                        SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
                            }
                        } else
                        {
                            // Marks a paragraph-level change so the layout step below treats it
                            // like a selection edit.
                            indent = true;
                            if (attrType == TextArea.TEXTATTR.TEXTATTR_JUSTIFY || attrType == TextArea.TEXTATTR.TEXTATTR_INDENT_ST || attrType == TextArea.TEXTATTR.TEXTATTR_INDENT_EX)
                                obj.SetAttributeForCurPos(attrType, value);
                        }
                    }
                }
                // The Uid is restamped with the current time on every change to this area.
                currentTA.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                // For selection or paragraph edits on a linked area, PastTextArea is followed back
                // to the first area whose PastLinkName is empty. That area is then relaid out, so
                // the whole chain reflows from its start.
                if (currentTA.selectRangeBegin != -1 || indent)
                {
                    // When TextDispTuning is on and Dir is false, cached listFT entries are
                    // discarded so they are rebuilt with the new attributes.
                    if (actSettings.TextDispTuning && !currentTA.Dir)
                        currentTA.listFT.Clear();
                    if (currentTA.LinkTextStringIndex == -1)
                    {
                        currentTA.InvalidateLayout = true;
                        currentTA.InvalidateVisual();
                    } else
                    {
                        TextArea past = currentTA.PastTextArea;
                        while (true)
                        {
                            if (past.PastLinkName == "")
                            {
                                past.InvalidateLayout = true;
                                if (actSettings.TextDispTuning && !currentTA.Dir)
                                    past.listFT.Clear();
                                past.InvalidateVisual();
                                break;
                            }
                            past = past.PastTextArea;
                        }
                    }
                } else
                {
                    currentTA.InvalidateLayout = true;
                    if (actSettings.TextDispTuning && !currentTA.Dir)
                        currentTA.listFT.Clear();
                    currentTA.InvalidateVisual();
                }
                currentTA.AttrListToString();
                undo.AfterAttr = string.Copy(currentTA.Attrib);
                // After an all-select edit on mastertext, each following linked area has its text,
                // selection and listFT emptied, presumably so they refill when the chain reflows.
                if (mastertext != null && mastertext.NextTextArea != null)
                    for (TextArea d = mastertext.NextTextArea; d != null; d = d.NextTextArea)
                    {
                        d.TextList.Clear();
                        d.selectRangeBegin = d.selectRangeEnd = -1;
                        d.AllSelectMode = false;
                        d.listFT.Clear();
                    }
            } else if (selectedTA != null)
            {
                // Default-attribute path for a selected but not edited area. Its DefAttrib string
                // is snapshotted before and after the change for undo.
                undo.Name = selectedTA.Name;
                selectedTA.AttrListToString();
                undo.IsDefault = true;
                undo.Attibutes = string.Copy(selectedTA.DefAttrib);
                // Choosing an explicit alphanumeric font drops the "same as Japanese font" default
                // so the new font takes effect.
                if (attrType == TextArea.TEXTATTR.TEXTATTR_FONT_E && TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, selectedTA.DefAttr) != null)
                    selectedTA.RemoveDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J);
                selectedTA.SetDefaultAttr(attrType, value);
                selectedTA.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                selectedTA.AttrListToString();
                undo.AfterAttr = string.Copy(selectedTA.DefAttrib);

                selectedTA.listFT.Clear();
                selectedTA.InvalidateLayout = true;
                selectedTA.InvalidateVisual();
            }
            // An undo entry is added here only when an area exists, the canvas is loaded and no
            // selection-undo was already recorded.
            if ((selectedTA != null || currentTA != null) && IsCanvasAreaLoaded && !alreadyAdded)
                AddToUndo(new object[] { undo }, UndoManager.DataTypes.TEXT_ATTR, CurrentPageIdx);
            // Marks the page data as changed, but only after the menu has loaded and when no book
            // wizard is running.
            if (Already_Menu1_Loaded && bookWizard == null) PageDatas.SetTouchFlag();
        }

        /// <summary>
        /// Returns false for anything except line spacing, justification and the two indents. For
        /// those attributes it sets the value across the paragraph holding pos and returns true.
        /// The forward loop runs up to and including the first line break. The backward loop stops
        /// before the previous break. For example, TextList a,b,\r,c,d,\r with pos 4 sets positions
        /// 3, 4 and 5.
        /// </summary>
        private bool SetTextAttrForParagraph(TextArea text, TextArea.TEXTATTR attrType, object value, int pos)
        {
            if (attrType != TextArea.TEXTATTR.TEXTATTR_LINE_SPACING
                && attrType != TextArea.TEXTATTR.TEXTATTR_JUSTIFY
                && attrType != TextArea.TEXTATTR.TEXTATTR_INDENT_ST
                && attrType != TextArea.TEXTATTR.TEXTATTR_INDENT_EX)
                return false;
            for (int i = pos; i < text.TextList.Count; i++)
            {
                text.SetAttribute(attrType, value, i);
                if (text.TextList[i].Length > 0 && text.TextList[i][0] == '\r')
                {
                    break;
                }
            }
            for (int i = pos - 1; i >= 0; i--)
            {
                if (text.TextList.Count > i && text.TextList[i].Length > 0 && text.TextList[i][0] == '\r')
                {
                    break;
                }
                text.SetAttribute(attrType, value, i);
            }
            return true;
        }

        /// <summary>
        /// Start indent from the spinner in millimetres. NaN resets the spinner to 0. Zero bypasses
        /// mmToDot and is passed as exactly 0; other values are converted to dots.
        /// </summary>
        private void IndentStart_ValueChanged(object sender, object e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (double.IsNaN(IndentStart.Value))
                {
                    IndentStart.Value = 0;
                    return;
                }
                double value = IndentStart.Value == 0 ? 0 : mmToDot(IndentStart.Value);
                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, value);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "IndentStart_ValueChanged");
            }
        }

        /// <summary>
        /// End indent, handled the same way as the start indent and applied as TEXTATTR_INDENT_EX.
        /// </summary>
        private void IndentEnd_ValueChanged(object sender, object e)
        {
            try
            {
                if (CantUpdAttr2SelectText) return;
                if (double.IsNaN(IndentEnd.Value))
                {
                    IndentEnd.Value = 0;
                    return;
                }
                double value = IndentEnd.Value == 0 ? 0 : mmToDot(IndentEnd.Value);
                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, value);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "IndentEnd_ValueChanged");
            }
        }
    }
}

/*
 * Pushes the selected text area's default attributes into the toolbar, and swaps the justify and
 * alignment buttons between horizontal and vertical sets. It also handles mouse movement over text
 * areas: rubber-band drawing, item moves, cursor choice and focus. It draws the caret line on
 * whichever of three canvases holds the text area, and builds or refreshes a linked chain of
 * margin paragraph areas. Vertical justification is applied with an undo record. State is shared
 * through the fields selectedTA, currentTA, prevCursor and CurCustomCursor. Sizes are kept in
 * 96-per-inch screen dots and converted from points and millimetres here.
 */
namespace fit.BookDesigner
{
    using System;
    using System.IO;
    using System.Resources;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Shapes;

    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Reads selectedTA.DefAttr, so selectedTA must be set; CantUpdAttr2SelectText is held true
        /// from the start until the last control has been written at the end.
        /// </summary>
        public void SetTextAreaAttributesToScreen()
        {
            // Page number and page title areas count as special; outside template editing with no
            // custom template, they hide the justify, indent, sub/superscript,
            // horizontal-in-vertical and line spacing panels.
            bool bSelected = selectedTA.PageNumber || selectedTA.PageTitle;
            CantUpdAttr2SelectText = true;

            if (!TemplateEditMode && !(UseCustomTemplate))
            {
                CantUpdAttr2SelectText = true;
                TextJustifyHorz.Visibility = (bSelected == true) ? Visibility.Collapsed : Visibility.Visible;
                IndentStPanel.Visibility = (bSelected == true) ? Visibility.Collapsed : Visibility.Visible;
                IndentExPanel.Visibility = (bSelected == true) ? Visibility.Collapsed : Visibility.Visible;
                ToolbarTextSubScript.Visibility = (bSelected == true) ? Visibility.Collapsed : Visibility.Visible;
                ToolbarTextSuperScript.Visibility = (bSelected == true) ? Visibility.Collapsed : Visibility.Visible;
                HorzInVert.Visibility = (bSelected == true) ? Visibility.Collapsed : Visibility.Visible;
                LineSpacingPanel.Visibility = (bSelected == true) ? Visibility.Collapsed : Visibility.Visible;
            }

            // The four style buttons take the stored flags directly; GetBooleanAttr's result is
            // also compared with null below, so a missing attribute leaves the button in its
            // indeterminate state.
            ToolbarTextBold.IsChecked = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, selectedTA.DefAttr);
            ToolbarTextItalic.IsChecked = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, selectedTA.DefAttr);
            ToolbarTextUnderline.IsChecked = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, selectedTA.DefAttr);
            ToolbarTextOutline.IsChecked = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, selectedTA.DefAttr);

            string nameJ = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, selectedTA.DefAttr);
            // An index of -1 means the stored Japanese font is not in fontNameList; a substitute
            // index is then taken and the user is warned with both names.
            int idx = GetFontListIndexFromNameJ(nameJ);
            if (idx==-1)
            {
		        idx = GetSurrogateFontNameJ();
		        string dispStr = string.Format("入力済みテキストのフォント({0})がアンインストールされています。自動的に「{1}」に、置き換えられました。" + Environment.NewLine + Environment.NewLine, nameJ, fontNameList[idx]);
		        MessageBox2.ShowOK(dispStr, "フォント代替", "確認(_O)", MessageBoxImage.Warning, true, "https://support.example/howto/howto-225/", "support.exampleで解決方法を表示（ブラウザを開く）", 800);
		        nameJ = fontNameList[idx];
				// The substitute is written back into the text area, its cached list is cleared
				// and a relayout is forced, so the area renders with the font the combo now shows.
				selectedTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, nameJ);
				selectedTA.listFT.Clear();
				selectedTA.InvalidateLayout = true;	//次の描画時のレイアウト再計算を強制
				selectedTA.InvalidateVisual();	//再描画
	        }
			FontName.SelectedIndex = idx;
            // The template-edit copies of the controls are updated only while that dock is not
            // hidden; the same rule repeats for every _TemplateEdit control below except the
            // direction and grid buttons.
            if (DockForTemplateEdit.DockMode != C1.WPF.Docking.DockMode.Hidden) FontName_TemplateEdit.SelectedIndex = idx;
            ((ComboBoxItem)FontNameE.Items[0]).IsEnabled = true;
	        string nameE = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, selectedTA.DefAttr);
			// The same-as-Japanese flag counts as set whenever it is present, whatever its value;
			// entry 0 of FontNameE stands for it, so fontNameListE[i] sits at combo index i+1, and
			// a name found nowhere leaves the selection unchanged.
			if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, selectedTA.DefAttr) != null)
			{
                FontNameE.SelectedIndex = 0;
                if (DockForTemplateEdit.DockMode != C1.WPF.Docking.DockMode.Hidden) FontNameE_TemplateEdit.SelectedIndex = 0;
			}
			else
			{
				for (int i=0; i<fontNameListE.Count; i++) if (fontNameListE[i] == nameE)
				{
	                FontNameE.SelectedIndex = i+1;
                    if (DockForTemplateEdit.DockMode != C1.WPF.Docking.DockMode.Hidden) FontNameE_TemplateEdit.SelectedIndex = i + 1;
					break;
				}
			}
            CheckJapanFontOkNgState();
	        // Text that is chained to another area through LinkName or PastLinkName cannot change
	        // direction from the toolbar, except in template edit mode.
	        if ((selectedTA.LinkName!="" || selectedTA.PastLinkName!="") && !TemplateEditMode)
	        {
	            TextDirToggleBtn.IsEnabled = false;
	            TextDirToggleBtn_TemplateEdit.IsEnabled = false;
	        }
	        else
	        {
	            TextDirToggleBtn.IsEnabled = true;
	            TextDirToggleBtn_TemplateEdit.IsEnabled = true;
	        }

			// Colours are stored as CMYK strings such as "0,0,0,100"; the custom panel is rebuilt
			// before the original, displayed and CMYK values are set on it.
			string fontColor = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, selectedTA.DefAttr);
	        FontColor.RebuildCustomColorPanel();
            FontColor.SetOrgColor(fontColor);
			FontColor.SelectedColor = CmykStringToColor(fontColor);
            FontColor.SetSelectedCmyk(fontColor);

			// The size is stored in points.
			Double fontSize = (Double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, selectedTA.DefAttr);
			SetFontSizeToScreen(fontSize);
            TextGridDisp.IsChecked = selectedTA.GridDisp;
            TextGridDisp_TemplateEdit.IsChecked = selectedTA.GridDisp;
            TextDirToggleBtn.IsChecked = selectedTA.Dir;
            TextDirToggleBtn_TemplateEdit.IsChecked = selectedTA.Dir;
			// Must come after TextDirToggleBtn.IsChecked is set, because it reads that button to
			// choose the visible button set.
			ChangeTextJustifyToggleButtonVisibility();
			// Baseline and kerning are optional; when absent, their spinners keep whatever value
			// they showed before.
			if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_BASELINE, selectedTA.DefAttr) != null)
				BaselineSpinner.Value = (Double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_BASELINE, selectedTA.DefAttr);
			LineSpacingSpinner.Value = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, selectedTA.DefAttr);
            LineSpacingSpinner_TemplateEdit.Value = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, selectedTA.DefAttr);

			// Indents run along the text flow, so width is used for horizontal text and height for
			// vertical; a 378-dot-wide horizontal area is 100 mm, allowing indents up to 90 mm.
			double textAreaDotSize = (!selectedTA.Dir) ? DotToMM(selectedTA.Width) : DotToMM(selectedTA.Height);
	        IndentStart.Maximum = IndentEnd.Maximum = textAreaDotSize * 0.9;	//90パーセントまで許容しておく

			// Indents are stored in dots and shown in millimetres.
			IndentStart.Value = DotToMM((double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, selectedTA.DefAttr));
			IndentEnd.Value = DotToMM((double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, selectedTA.DefAttr));
			if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING, selectedTA.DefAttr) != null)
				MojiTumeSpinner.Value = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING, selectedTA.DefAttr);
			// A missing auto-kerning value counts as 0.0.
			Double val = 0.0;
			if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, selectedTA.DefAttr) != null)
				val = (Double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, selectedTA.DefAttr);
			bool found=false;
		    // Each preset's content is parsed as a number and compared exactly; with no match the
		    // value is typed into the editable combo with one decimal, so 2 shows as "2.0".
		    for (int i=0 ;i< KernAutoCB.Items.Count;i++)
            {
		        ComboBoxItem item = (ComboBoxItem)KernAutoCB.Items.GetItemAt(i);
		        double dVal = Double.Parse(item.Content.ToString());
		        if (dVal == val)
		        {
		            KernAutoCB.SelectedIndex = i;
		            found = true;
		            break;
		        }
            }
		    if (!found) KernAutoCB.Text = val.ToString("F1");
		    KernAutoCB.IsEnabled = true;
		    KernManualCB.IsEnabled = false;	//マニュアル文字詰めは、選択文字だけなのでインスペクタで変えられない→ツールバーからも変更不可に
		    KernManualCB.Text = "0";

			// Justify codes are 0 start, 1 end, 2 center, 3 last-line start, and anything else
			// fill. The buttons are mapped by direction, so Up stands in for Left in vertical
			// text.
			int justifyNum = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, selectedTA.DefAttr);
			if (!selectedTA.Dir)
			{
				if (justifyNum==0) TextJustifyLeft.IsChecked = true;
				else if (justifyNum==2) TextJustifyCenter.IsChecked = true;
				else if (justifyNum==1) TextJustifyRight.IsChecked = true;
				else if (justifyNum==3) TextJustifyLastLeft.IsChecked = true;
				else TextJustifyFill.IsChecked = true;
			}
			else
			{
				if (justifyNum==0) TextJustifyUp.IsChecked = true;
				else if (justifyNum==2) TextJustifyCenterV.IsChecked = true;
				else if (justifyNum==1) TextJustifyDown.IsChecked = true;
				else if (justifyNum==3) TextJustifyLastUp.IsChecked = true;
				else TextJustifyFillV.IsChecked = true;
			}
			// Cross-axis codes: 0 and 1 map to up and centre in horizontal text, or to right and
			// centre in vertical text, and any other value maps to down or left.
			int justifyNumV = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, selectedTA.DefAttr);
			if (!selectedTA.Dir)
			{
				if (justifyNumV==0) TextVertAlignUp.IsChecked = true;
				else if (justifyNumV==1) TextVertAlignCenter.IsChecked = true;
				else TextVertAlignDn.IsChecked = true;
			}
			else
			{
				if (justifyNumV==0) TextHorzAlignRight.IsChecked = true;
				else if (justifyNumV==1) TextHorzAlignCenter.IsChecked = true;
				else TextHorzAlignLeft.IsChecked = true;
			}
		    CantUpdAttr2SelectText = false;
		}
        /// <summary>
        /// TextDirToggleBtn checked means vertical text; it shows five flow-direction justify
        /// buttons and three cross-axis buttons for that direction and collapses the other eight,
        /// with an unset state treated as horizontal.
        /// </summary>
        public void ChangeTextJustifyToggleButtonVisibility()
        {
            if (TextDirToggleBtn.IsChecked == true)
            {
                TextJustifyLeft.Visibility = Visibility.Collapsed;
                TextJustifyCenter.Visibility = Visibility.Collapsed;
                TextJustifyRight.Visibility = Visibility.Collapsed;
                TextJustifyLastLeft.Visibility = Visibility.Collapsed;
                TextJustifyFill.Visibility = Visibility.Collapsed;
                TextJustifyUp.Visibility = Visibility.Visible;
                TextJustifyCenterV.Visibility = Visibility.Visible;
                TextJustifyDown.Visibility = Visibility.Visible;
                TextJustifyLastUp.Visibility = Visibility.Visible;
                TextJustifyFillV.Visibility = Visibility.Visible;
                TextVertAlignUp.Visibility = Visibility.Collapsed;
                TextVertAlignCenter.Visibility = Visibility.Collapsed;
                TextVertAlignDn.Visibility = Visibility.Collapsed;
                TextHorzAlignRight.Visibility = Visibility.Visible;
                TextHorzAlignCenter.Visibility = Visibility.Visible;
                TextHorzAlignLeft.Visibility = Visibility.Visible;
            }
            else
            {
                TextJustifyLeft.Visibility = Visibility.Visible;
                TextJustifyCenter.Visibility = Visibility.Visible;
                TextJustifyRight.Visibility = Visibility.Visible;
                TextJustifyLastLeft.Visibility = Visibility.Visible;
                TextJustifyFill.Visibility = Visibility.Visible;
                TextJustifyUp.Visibility = Visibility.Collapsed;
                TextJustifyCenterV.Visibility = Visibility.Collapsed;
                TextJustifyDown.Visibility = Visibility.Collapsed;
                TextJustifyLastUp.Visibility = Visibility.Collapsed;
                TextJustifyFillV.Visibility = Visibility.Collapsed;
                TextVertAlignUp.Visibility = Visibility.Visible;
                TextVertAlignCenter.Visibility = Visibility.Visible;
                TextVertAlignDn.Visibility = Visibility.Visible;
                TextHorzAlignRight.Visibility = Visibility.Collapsed;
                TextHorzAlignCenter.Visibility = Visibility.Collapsed;
                TextHorzAlignLeft.Visibility = Visibility.Collapsed;
            }
        }
        private void TextArea_MouseMove(object sender, MouseEventArgs e)
		{
			try
	        {
				// The gauge follows the pointer on every move, before any of the early returns
				// below.
				SetGaugePos(e);
				// A held right button, or a held left button in move mode outside template editing
				// with a custom template, ends handling here.
				if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed) return;
				else if (!TemplateEditMode && (UseCustomTemplate) && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_MOVE_OP) return;
				else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_NONE && UseCustomTemplate && RubberRect.Visibility == Visibility.Visible)
				{
		            // The rubber band rectangle is picked by the text area's parent canvas and
		            // spans startPoint to the pointer in any direction; start (100,50) and pointer
		            // (40,80) give left 40, top 50, width 60, height 30.
		            Rectangle target = RubberRect;
		            TextArea ta = (TextArea)sender;
		            if (ta.Parent == CanvasArea2) target = RubberRect2;
		            else if (ta.Parent == CanvasArea1R) target = RubberRect1R;
					Point posCanvas = e.GetPosition(CanvasAreaX);
					Double lx = Math.Min(posCanvas.X, startPoint.X);
					Double ty = Math.Min(posCanvas.Y, startPoint.Y);
					Double width = Math.Max(posCanvas.X, startPoint.X) - lx;
					Double height = Math.Max(posCanvas.Y, startPoint.Y) - ty;
					Canvas.SetTop(target, ty);
					Canvas.SetLeft(target, lx);
					target.Width = width;
					target.Height = height;
					return;
				}
				// moveItem runs only when the left button is down and the mode conditions hold; it
				// is called through the condition, and only a true result ends handling.
				if (TemplateEditMode && e.LeftButton == MouseButtonState.Pressed && moveItem(e, CanvasAreaX))
				{
					return;
				}
				else if (!TemplateEditMode && UseCustomTemplate && e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_NONE && moveItem(e, CanvasAreaX))
				{
					return;
				}
		        // The cursor is remembered only when it is not one of the text or hand cursors set
		        // here, so MouseLeave can restore the cursor that was in use before entering.
		        if (CanvasAreaX.Cursor != Cursors.Hand && CanvasAreaX.Cursor != Cursors.IBeam && CurCustomCursor != CustomCursors.IBeamVert) prevCursor = CanvasAreaX.Cursor;
		        // In text input mode the cursor follows the current area's direction;
		        // CurCustomCursor keeps the vertical I-beam from being loaded from resources again
		        // on every move.
		        if (drawMode == DRAW_MODE.DRAW_TEXT_INPUT)
				{
					if (currentTA != null && currentTA.Dir)
					{
				        if (CurCustomCursor != CustomCursors.IBeamVert)
				        {
					        //垂直方向カーソル
					        Stream reader = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/IBeamVert.cur")).Stream;
					        CanvasAreaX.Cursor = new Cursor(reader);
					        CurCustomCursor = CustomCursors.IBeamVert;
				        }
					}
					else
					{
				        CanvasAreaX.Cursor = Cursors.IBeam;	//水平方向カーソル
				        CurCustomCursor = CustomCursors.None;
					}
					return;
				}

		        // In template edit mode the hand cursor replaces any remembered one for as long as
		        // the pointer stays over the area.
		        if (TemplateEditMode) { CanvasAreaX.Cursor = Cursors.Hand; CurCustomCursor = CustomCursors.None; }

		        // mouseIsInside is set and a repaint requested only on the first move after
		        // entering, not on every move.
		        if (currentTA != null && !currentTA.mouseIsInside)
				{
					currentTA.mouseIsInside = true;
					currentTA.InvalidateVisual();
				}

				// The current area takes keyboard focus while its key input is unfinished, so
				// typing goes to it without a click.
				if (currentTA != null && !currentTA.keyInFinish && !(currentTA.IsKeyboardFocused))
					currentTA.Focus();

		        e.Handled = true;
			} catch (Exception ex)
			{
				// Any exception is reported with the event arguments and this handler's name
				// instead of propagating out of the event.
				DispExceptionMessage(ex, e, "TextArea_MouseMove", "");
			}
		}
		/// <summary>
		/// The first call caches the label's original content, so each call replaces the added text
		/// instead of appending to earlier additions.
		/// </summary>
		private void SetAdderText2TitleText4Debug(string str)
        {
		    if (strOrgTitle == null) strOrgTitle = (string)TitleLabel.Content;
		    TitleLabel.Content = strOrgTitle + str;
		}
        /// <summary>
        /// With the right button held nothing is restored; otherwise the cursor saved in
        /// TextArea_MouseMove returns, and the current area drops its inside flag and rubber band
        /// mode and repaints.
        /// </summary>
        private void TextArea_MouseLeave(object sender, MouseEventArgs e)
		{
			try
			{
				if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed) return;
				SetCanvasCursor(prevCursor);
		        CurCustomCursor = CustomCursors.None;
				if (currentTA!=null)
				{
					currentTA.mouseIsInside = false;
					currentTA.SetRubberBandMode(false);

					currentTA.InvalidateVisual();
				}
			} catch (Exception ex)
			{
				DispExceptionMessage(ex, null, "TextArea_MouseLeave", "");
			}
		}
        private void SetCanvasCursor(Cursor cursor)
        {
            CanvasAreaX.Cursor = cursor;
        }
		/// <summary>
		/// Each canvas has its own caret line; any parent other than CanvasArea1 or CanvasArea1R
		/// uses CaretLine2.
		/// </summary>
		public void SetCaretPos(TextArea textArea, double relPosX, double relPosY, bool IsVert, double point, double width, bool IsInsert)
		{
			if (textArea.Parent == CanvasArea1) SetCaretPosCommon(textArea, relPosX, relPosY, IsVert, point, width, IsInsert, CaretLine);
			else if (textArea.Parent == CanvasArea1R) SetCaretPosCommon(textArea, relPosX, relPosY, IsVert, point, width, IsInsert, CaretLine1R);
			else SetCaretPosCommon(textArea, relPosX, relPosY, IsVert, point, width, IsInsert, CaretLine2);
		}
        /// <summary>
        /// Positions are the text area's canvas left and top plus the relative offset; insert mode
        /// draws a thin opaque line whose stroke shrinks as zoomRatio grows (zoom 2 gives 0.5), and
        /// overwrite mode draws a translucent bar as thick as the character.
        /// </summary>
        private void SetCaretPosCommon(TextArea textArea, double relPosX, double relPosY, bool IsVert, double point, double width, bool IsInsert, Line caret)
		{
			Double posX = Canvas.GetLeft(textArea);
			Double posY = Canvas.GetTop(textArea);
			// Horizontal text: the caret is a vertical line point dots tall; in overwrite mode it
			// is centred on the character, so relPosX 40 and width 16 place it at left + 48.
			if (!IsVert)
			{
				caret.Y1 = posY + relPosY;
				caret.Y2 = caret.Y1 + point;
				if (IsInsert)
				{
					caret.Opacity = 1;
					caret.StrokeThickness = 1 / zoomRatio;
					caret.X1 = caret.X2 = posX + relPosX;
				}
				else
				{
					caret.Opacity = 0.3;
					caret.StrokeThickness = width;
					caret.X1 = caret.X2 = posX + relPosX + width / 2;
				}
			}
			else
			{
				// Vertical text: the caret spans leftward from the right edge by the font size, or
				// by the character width when the character at currentPos is set
				// horizontal-in-vertical; a position past the end of listHorzInVert uses the font
				// size.
				caret.X2 = posX + relPosX;
				if (textArea.listHorzInVert.Count > textArea.currentPos && textArea.listHorzInVert[textArea.currentPos]) caret.X1 = caret.X2 - width;
				else caret.X1 = caret.X2 - point;
				if (IsInsert)
				{
					caret.Opacity = 1;
					caret.StrokeThickness = 1 / zoomRatio;
					caret.Y1 = caret.Y2 = posY + relPosY;
				}
				else
				{
					caret.Opacity = 0.3;
					if (textArea.listHorzInVert.Count > textArea.currentPos && textArea.listHorzInVert[textArea.currentPos])
					{
						caret.StrokeThickness = point;
						caret.Y1 = caret.Y2 = posY + relPosY + point / 2;
					}
					else
					{
						caret.StrokeThickness = width;
						caret.Y1 = caret.Y2 = posY + relPosY + width / 2;
					}
				}
			}
			CaretInnerPos = new Point(relPosX, relPosY);	//内部的にRelative位置を持つのは、マウスでテキスト要求がきたときに位置を計算するため
		}
        public Point GetCaretInnerPos()
		{
			return CaretInnerPos;
		}
        /// <summary>
        /// Converts points to dots at 72 points and 96 dots per inch: 12 pt becomes 16.
        /// </summary>
        public double pointToScreen(double point)
		{
			return point / 72 * 96;
		}
        /// <summary>
        /// Creates paraCount linked margin paragraph areas for one page, or, when that page's list
        /// already holds areas, reapplies attributes, size and position to the first paraCount of
        /// them by index. paraCount must then not exceed the list's count.
        /// </summary>
        public void AddMarginParagraphArea
            (int paraCount, double blockWidth, double blockHeight, double Spacing, bool IsVert, double BlockOffX, double BlockOffY, bool RightPage, string fontName, double fontSize,
            int CharSpacing, int LineSpacing, string fontNameE)
		{
			// cc counts characters and lc counts lines that fit: each starts at 1 and grows while
			// one more step plus a full character still fits. 9 pt is 12 dots, so a 100-dot run
			// gives cc 8, and 150% spacing (18-dot pitch) in 60 dots gives lc 3.
			Double workPoint = pointToScreen(fontSize);
			int cc = 1;
			int lc = 1;
			var step = workPoint;
			var lineWidth = workPoint * LineSpacing / 100;
			// Vertical text runs characters down the height and lines across the width, the
			// reverse of horizontal.
			if (IsVert)
			{
				double check = 0;
				for(;;)
				{
		          	check += step;
		          	if ((check + workPoint) > blockHeight) break;
		          	cc++;
				}
				check = 0;
				for(;;)
				{
		          	check += lineWidth;
		          	if ((check + workPoint) > blockWidth) break;
		          	lc++;
				}
			}
			else
			{
				double check = 0;
				for(;;)
				{
		          	check += step;
		          	if ((check + workPoint) > blockWidth) break;
		          	cc++;
				}
				check = 0;
				for(;;)
				{
		          	check += lineWidth;
		          	if ((check + workPoint) > blockHeight) break;
		          	lc++;
				}
			}

			// startNum is parsed from the name of the last paragraph area in child order, after
			// the prefix and the two-character page tag, so "…L_3" gives 3.
			int startNum = 0;
			for(int i=0; i<CanvasAreaX.Children.Count; i++) {
				if (CanvasAreaX.Children[i].GetType() == typeof(TextArea))
				{
					if (((TextArea)CanvasAreaX.Children[i]).Name.StartsWith(PARAGRAPH_NAME))
					{
		                TextArea ta = (TextArea)CanvasAreaX.Children[i];
		                string str = ta.Name.Substring(PARAGRAPH_NAME.Length + 2);
						startNum = int.Parse(str);
					}
				}
			}

			bool alreadyCreated = false;
			if (!RightPage && MarginParaList.Count > 0) alreadyCreated = true;
			else if (RightPage && MarginParaList2.Count > 0) alreadyCreated = true;

			for(int i=0; i<paraCount; i++) {
				TextArea textArea = null;
				if (!alreadyCreated) textArea = new TextArea();
				else if (!RightPage) textArea = MarginParaList[i];
				else textArea = MarginParaList2[i];
				// New areas are numbered from startNum+1, and startNum grows per created area;
				// with startNum 3 the names run L_4, L_5, L_6.
				if (!alreadyCreated) textArea.Name = PARAGRAPH_NAME + ((!RightPage) ? "L_" : "R_") + (startNum+1).ToString();
				// Default attributes are reset on every call, reused areas included: justify 3 and
				// cross-axis 0, with black as the CMYK colour.
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, false);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, false);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, false);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, false);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, fontName);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, fontNameE);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, "0,0,0,100");
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_DIR, IsVert);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, fontSize);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BASELINE, 0.0);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, LineSpacing);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, 3);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, 0);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, 0.0);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, 0.0);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING, CharSpacing);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL, 0.0);
				textArea.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, 0.0);
				if (!alreadyCreated)
				{
	                // Each new area links forward to the next number and back to the previous one;
	                // the first gets no back link and the last no forward link, forming one chain.
	                if (i + 1 < paraCount) textArea.LinkName = PARAGRAPH_NAME + ((!RightPage) ? "L_" : "R_") + (startNum + 2).ToString();
	                if (i > 0) textArea.PastLinkName = PARAGRAPH_NAME + ((!RightPage) ? "L_" : "R_") + (startNum).ToString();
					// New margin areas start not focusable, with key input marked finished and
					// grid display off.
					textArea.myParent = this;
					textArea.Focusable = false;
					textArea.focusReady = false;
					textArea.keyInFinish = true;
					textArea.GridDisp = false;
				}

				textArea.CharCount = cc;
				textArea.LineCount = lc;
                // Right-page areas are shifted by the paper width, converted from millimetres to
                // dots.
                if (!RightPage) Canvas.SetLeft(textArea, BlockOffX);
                else Canvas.SetLeft(textArea, BlockOffX + mmToDot(PaperSizeX));
                Canvas.SetTop(textArea, BlockOffY);
				textArea.Width = blockWidth;
				textArea.Height = blockHeight;

				// Only newly created areas are added to the canvas at the text-box layer, stored
				// in the page's list and given mouse handlers; reused ones only repaint.
				if (!alreadyCreated)
				{
					Canvas.SetZIndex(textArea, LAYER_TEXT_BOX);
					CanvasAreaX.Children.Add(textArea);
				}

				if (!alreadyCreated)
				{
	                if (!RightPage) MarginParaList.Add(textArea);
	                else MarginParaList2.Add(textArea);
	                AddMouseEventHandler4TextArea(textArea);
	                startNum++;
				}
				else textArea.InvalidateVisual();

                // Horizontal text places the next block to the right, vertical text places it
                // below, each separated by Spacing.
                if (!IsVert) BlockOffX = BlockOffX + blockWidth + Spacing;
                else BlockOffY = BlockOffY + blockHeight + Spacing;
				textArea.UpdateToolTip();
                // The Uid is stamped with the current time in ITEM_UID_DATE_FORMAT.
                textArea.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
			}
		}
		/// <summary>
		/// 96 dots per 25.4 mm inch: 25.4 mm gives 96 dots.
		/// </summary>
		public double mmToDot(double mmPos)
		{
			return mmPos / 25.4 * 96;
		}
		/// <summary>
		/// The inverse of mmToDot, static so it can be used without an instance: 378 dots give 100
		/// mm.
		/// </summary>
		public static double DotToMM(double pos)
		{
			return pos / 96 * 25.4;
		}
		/// <summary>
		/// Per-character advance is the dot size scaled by charSpacing percent, and line pitch is
		/// scaled by lineSpacing percent. 10.5 pt (14 dots) at 100% with 20 characters, and 150%
		/// with 10 lines, gives 280 by 210; vertical text swaps this to 210 by 280.
		/// </summary>
		public Size GetTextFrameSize(bool IsVert, double fontSize, int charSpacing, int lineSpacing, int charCount, int lineCount)
		{
			Size size;
            if (!IsVert)
            {
                Double width = pointToScreen(fontSize) * charSpacing / 100 * charCount;	//文字間隔を適用した値（１文字あたりの占有幅）にして、文字数をかける
                Double height = pointToScreen(fontSize) * lineSpacing / 100 * lineCount;	//行間を適用した値（１行あたりの占有高さ）にして、行数をかける
                size = new Size(width, height);
            }
            else
            {
                Double width = pointToScreen(fontSize) * charSpacing / 100 * charCount;	//文字間隔を適用した値（１文字あたりの占有幅）にして、文字数をかける
                Double height = pointToScreen(fontSize) * lineSpacing / 100 * lineCount;	//行間を適用した値（１行あたりの占有高さ）にして、行数をかける
                size = new Size(height, width);
            }
			return size;
		}
        /// <summary>
        /// Prefers selectedTA as the target over currentTA; while it runs, a current area is moved
        /// into selectedTA and put back afterwards, and the vertical justify control is then
        /// disabled.
        /// </summary>
        private void TextJustifyV_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				int justifyNumV = GetJustifyNumVFromButtons();
		        UndoTextAttr undoText = new UndoTextAttr();
		        bool isMod = false;
		        TextArea targetTA = currentTA;
		        if (selectedTA != null) targetTA = selectedTA;
		        if (currentTA != null)
				{
					isMod = true;
					selectedTA = currentTA;
					currentTA = null;
				}
		        undoText.Name = targetTA.Name;
		        // DefAttrib is refreshed by AttrListToString before each copy, so the undo record
		        // holds the serialized defaults before and after the change.
		        targetTA.AttrListToString();
		        undoText.IsDefault = true;
		        undoText.Attibutes = string.Copy(targetTA.DefAttrib);

				targetTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, justifyNumV);
		        targetTA.InvalidateLayout = true;   //次の描画時のレイアウト再計算を強制
		        targetTA.InvalidateVisual();    //再描画
                targetTA.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

		        targetTA.AttrListToString();
		        undoText.AfterAttr = string.Copy(targetTA.DefAttrib);

				// The record is stored as a text attribute change on the current page, marked as a
				// default-attribute change so undo can restore the whole default set by the area's
				// name.
				AddToUndo(new object[]{undoText}, UndoManager.DataTypes.TEXT_ATTR, CurrentPageIdx, -1);
				if (isMod)
				{
					currentTA = selectedTA;
					selectedTA = null;
					TextJustifyVert.IsEnabled = false;
				}
			} catch (Exception ex)
			{
				DispExceptionMessage(ex, null, "TextJustifyV_Click", "縦の揃え");
			}
		}
	}
}

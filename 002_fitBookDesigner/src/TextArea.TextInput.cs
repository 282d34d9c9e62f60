/*
 * Handles caret blinking, typed character entry and selection clearing for a text area in the book
 * designer. OnTextInput filters the incoming composition, dropping control characters and holding
 * the first half of a surrogate pair. It then redirects focus when another area is active, records
 * undo data before and after the edit, replaces any selection through a synthetic Delete key, and
 * passes one text element to SetStringForInput. SetStringForInput copies attributes from the
 * cursor or a neighbouring character into new attribute slots and handles horizontal-in-vertical
 * run markers. It then inserts the text either into this area's lists or, for a linked area, into
 * the root or origin area at offset LinkTextStringIndex. Its return value tells OnTextInput which
 * area to invalidate.
 */
namespace fit.BookDesigner {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Media.Animation;
	using System.Windows.Shapes;
	using C1.WPF;
	using MyOpenDialogLibrary;
	using System.Globalization;

	public partial class TextArea : Control, IWeakEventListener,IServiceProvider, ItemExtendProperty {
		/// <summary>
		/// Turning off stops and discards the blink storyboard and collapses the caret line for
		/// this area's canvas. Turning on requires keyboard focus, shows the matching caret line
		/// and starts a new blink storyboard.
		/// </summary>
		public void SetCaretOnOff(bool turnOn)
		{
			// In print or order mode the caret is left exactly as it is.
			if (App.PrintModeFor32 || App.OrderModeFor32) return;
			if (!turnOn) {
				// A linked area also turns off the caret of the area it continues from.
				if (PastTextArea != null && LinkTextStringIndex != -1) PastTextArea.SetCaretOnOff(turnOn);
				if (storyCaret != null) {
					storyCaret.Stop();
					storyCaret.Remove();
					storyCaret = null;
				}
				// Each parent canvas has its own caret line; any parent other than CanvasArea1 or
				// CanvasArea1R falls through to CaretLine2.
				if (this.Parent == myParent.CanvasArea1) { myParent.CaretLine.Visibility = System.Windows.Visibility.Collapsed; }
				else if (this.Parent == myParent.CanvasArea1R) { myParent.CaretLine1R.Visibility = System.Windows.Visibility.Collapsed; }
				else { myParent.CaretLine2.Visibility = System.Windows.Visibility.Collapsed; }
			} else {
				if (!this.IsKeyboardFocused) {
					return;
				}
				// A caret that is already visible means blinking is running, so returning here
				// keeps the current blink phase instead of restarting it.
				if (this.Parent == myParent.CanvasArea1 && myParent.CaretLine.Visibility == System.Windows.Visibility.Visible) return;
				if (this.Parent == myParent.CanvasArea1R && myParent.CaretLine1R.Visibility == System.Windows.Visibility.Visible) return;
				if (this.Parent == myParent.CanvasArea2 && myParent.CaretLine2.Visibility == System.Windows.Visibility.Visible) return;

				Line caretLine;
				if (this.Parent == myParent.CanvasArea1) { (caretLine = myParent.CaretLine).Visibility = System.Windows.Visibility.Visible; }
				else if (this.Parent == myParent.CanvasArea1R) { (caretLine = myParent.CaretLine1R).Visibility = System.Windows.Visibility.Visible; }
				else { (caretLine = myParent.CaretLine2).Visibility = System.Windows.Visibility.Visible; }

				// キャレット点滅Story
				var da = new DoubleAnimationUsingKeyFrames();
				// Opacity is 1 from 0 ms and 0 from 200 ms. With a 400 ms duration and
				// AutoReverse, the caret shows for 200 ms and hides for 200 ms, then the reversed
				// pass mirrors this, repeating forever.
				da.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.0d, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))));
				da.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0d, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
				// The old storyboard is stopped before being replaced so that two animations never
				// drive the same line's opacity.
				if (storyCaret != null) {
					storyCaret.Stop();
					storyCaret.Remove();
				}
				storyCaret = new Storyboard() {
					Duration = TimeSpan.FromMilliseconds(400),
					RepeatBehavior = RepeatBehavior.Forever,
					AutoReverse = true
				};
				Storyboard.SetTarget(da, caretLine);
				Storyboard.SetTargetProperty(da, new PropertyPath(Line.OpacityProperty));
				storyCaret.Children.Add(da);
				storyCaret.Begin();
			}
		}

		/// <summary> ﾃｷｽﾄ入力ｷｰ </summary>
		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			// Any exception is shown through ToolbarBD and not rethrown, so a failed keystroke
			// leaves the control running.
			try {
				base.OnTextInput(e);
				if (myParent.UseCustomTemplate) { return; }
				if (StopTextInput) return;
				// When a different area is selected, this keystroke only starts input mode and
				// places the caret. No text is inserted, and Handled stays false so the event
				// keeps routing.
				if (myParent.selectedTA != null && this.Name != myParent.selectedTA.Name) {
					ForceFocus = false;
					myParent.TextInputModeStart();
					SetCaretPos();
					SetCaretOnOff(true);
					e.Handled = false;
					return;
				}
				if (myParent.currentTA != null && this.Name != myParent.currentTA.Name) {
					e.Handled = false;
					SetCaretPos();
					SetCaretOnOff(true);
					return;
				}
				// Characters below 0x20 are logged in hex. All of them except carriage return are
				// then dropped, so Tab (0x09) is logged and ignored while Enter is inserted as a
				// line break.
				if (e.Text.Length == 1 && e.Text[0] < 0x20) { Debug.WriteLine(string.Format("[OnTextInput] Ctrl Char=[{0}]", ((UInt16)e.Text[0]).ToString("X"))); }
				if (e.Text.Length == 1 && e.Text[0] != '\r' && e.Text[0] < 0x20) return;
				if (e.Text.Length == 0) { return; }
				// A lone surrogate is stored and returns without editing; the next input is
				// prefixed with it at the combining step below.
				if (!IsHoldSurrogate1stChar && char.IsSurrogate(e.Text[0])) {
					IsHoldSurrogate1stChar = true;
					HoldSurrogate1st = e.Text[0];
					return;
				}

				//-----------------------------------------------------
				// Undoﾃﾞｰﾀに原本を追加して保存 for TextArea::OnTextInput
				//-----------------------------------------------------
				myParent.AddTextAndAttrToUndoData(this, false);

				// With no current area, typing starts input mode here, the same way a click would.
				if (myParent.currentTA == null) {
					ForceFocus = false;
					myParent.TextInputModeStart();
					SetCaretPos();
					SetCaretOnOff(true);
				} else {
					// The caret may be collapsed while this area is current, so it is repositioned
					// and restarted before the edit.
					if ((this.Parent == myParent.CanvasArea1 && myParent.CaretLine.Visibility == System.Windows.Visibility.Collapsed) ||
						(this.Parent == myParent.CanvasArea1R && myParent.CaretLine1R.Visibility == System.Windows.Visibility.Collapsed) ||
						(this.Parent == myParent.CanvasArea2 && myParent.CaretLine2.Visibility == System.Windows.Visibility.Collapsed)
						){
						SetCaretPos();
						SetCaretOnOff(true);
					}
				}
				// Typing over a selection first deletes the selected range, so the new character
				// replaces it.
				RemoveSelectedRangeStrForReplaceText();

				// BeforeLineLastCh is cleared on Enter; SetStringForInput reads it when choosing
				// which character's attributes to inherit.
				if (e.Text[0] == '\r') BeforeLineLastCh = false;

				// SubstringByTextElements(0, 1) below takes only the first text element, so a
				// composition of "ab" inserts just "a". A held surrogate is joined first so the
				// pair forms one element.
				StringInfo si = new StringInfo(e.Text);
				if (!IsHoldSurrogate1stChar) si = new StringInfo(e.Text);
				else {
					string s = HoldSurrogate1st.ToString() + e.Text;
					si = new StringInfo(s);
					IsHoldSurrogate1stChar = false;
				}
				// True means the linked (master) path ran, so the continued-from area is redrawn
				// instead of this one.
				bool bInserted = SetStringForInput(si.SubstringByTextElements(0, 1));
				// Page-number areas re-apply their custom page attribute after every edit.
				if (PageNumber) SetDefaultAttr(TEXTATTR.TEXTATTR_CUSTOM_PG, true);
				UpdateToolTip();
				AttrListToString();

				//-----------------------------------------------------
				// Undoﾃﾞｰﾀに変更を追加して保存 for TextArea::OnTextInput
				//-----------------------------------------------------
				myParent.AddTextAndAttrToUndoData(this, true);
				
				if (!bInserted) {
					this.InvalidateLayout = true;
					this.InvalidateVisual();
				} else {
					this.PastTextArea.InvalidateLayout = true;
					this.PastTextArea.InvalidateVisual();
				}

			} catch (Exception ex) {
ToolbarBD.DispExceptionMessage(ex, null, "TextArea::OnTextInput", "");
			}
		}

		/// <summary>
		/// Moves the caret to the lower selection bound and replays a Delete key through
		/// ProcessOnKeyDown with true. A selectRangeBegin of -1 means there is nothing selected.
		/// </summary>
		public void RemoveSelectedRangeStrForReplaceText()
		{
			if (selectRangeBegin != -1) {
				if (selectRangeBegin < selectRangeEnd) currentPos = selectRangeBegin;
				else currentPos = selectRangeEnd;
				KeyEventArgs keyArg = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Delete);
				ProcessOnKeyDown(keyArg, true);
			}
		}

		public void OnTextInput2(object sender, TextCompositionEventArgs e)
		{
			System.Console.Out.WriteLine("");
		}

		/// <summary> ﾃｷｽﾄをｾｯﾄ </summary>
		/// <param name="TextContent">入力された文字</param>
		public bool SetStringForInput(string TextContent)
		{
			if (StopTextInput) return(false);

			// Link info is rebuilt first because the code below relies on LinkTextStringIndex,
			// RootTextArea and OriginTextArea.
			CheckAndRebuildLinkInfo();

			bool IsMasterTA = false;
			bool IsRemoveHerfKakko = false;
			bool IsHorzInVert = false;
			bool IsInsertTAAttrList = false;

			// A linked continuation area stores its text in the root or origin area; this flag is
			// also the return value.
			if (PastTextArea != null && LinkTextStringIndex != -1) IsMasterTA = true;

			StringInfo si = new StringInfo(TextContent);
			List<Attr> copyattrs;

			// Attribute inheritance is skipped while a preset key is being entered.
			if (!myParent.IsNowPresetKeyInText()) {
				//-カーソル位置にｱﾄﾘﾋﾞｭｰﾄが存在して、連続値入力中であれば、
				//              1文字入力後の文字に対してｱﾄﾘﾋﾞｭｰﾄｺﾋﾟｰを行う
				if (CurPosAttrs.Count > 0) {
					//-文字列入力
					for (int i = 0; i < si.LengthInTextElements; i++) {
						// In insert mode each element gets a fresh slot so copied attributes land
						// on the new character. IsInsertTAAttrList stops later steps from
						// inserting a second slot.
						if (this.insertMode) {
							AdjustAttrListArraySize(this.currentPos);
							copyattrs = new List<Attr>();
							AttrList.Insert(this.currentPos + i, copyattrs);
							IsInsertTAAttrList = true;
						}
						for (int j = 0; j < CurPosAttrs.Count; j++) {
							// Manual kerning and the horizontal-in-vertical markers are never
							// inherited by new characters.
							if (CurPosAttrs[j].attr == TEXTATTR.TEXTATTR_KERNING_MANUAL
							|| CurPosAttrs[j].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT
							|| CurPosAttrs[j].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX
							|| CurPosAttrs[j].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST
							) continue;
							SetAttribute(CurPosAttrs[j].attr, CurPosAttrs[j].value, this.currentPos + i);
						}
					}
				} else {
					//-LinkTextをﾊｯｷﾝｸﾞして最後の添え字の１文字後に属性をつける
					int srcPos = -1;

					// Positions in linked areas are offsets into the root text; for example,
					// LinkTextStringIndex 120 and currentPos 5 give 125.
					int LinktextPos = this.LinkTextStringIndex == -1 ? this.currentPos : this.LinkTextStringIndex + this.currentPos;
					List<List<Attr>> attrlists = this.LinkTextStringIndex == -1 ? this.AttrList : this.RootTextArea.AttrList;
					List<string> Textlists = this.LinkTextStringIndex == -1 ? this.TextList : this.RootTextArea.TextList;

					// At the start of a line (previous element '\r') the character at the cursor
					// supplies attributes. Otherwise the previous character does, or position 0
					// when the cursor is at 0.
					if (LinktextPos > 0 && Textlists.Count >= LinktextPos && Textlists[LinktextPos - 1][0] == '\r'
					&& attrlists.Count > LinktextPos && attrlists[LinktextPos].Count > 0 && attrlists[this.currentPos] != null
					)
						srcPos = LinktextPos;
					else if (LinktextPos > 0 && attrlists.Count > (LinktextPos - 1) && attrlists[LinktextPos - 1] != null && attrlists[LinktextPos - 1].Count > 0)
						srcPos = LinktextPos - 1;
					else if (LinktextPos == 0 && attrlists.Count > 0 && attrlists[0] != null && attrlists[0].Count > 0)
						srcPos = 0;

					// This second check overrides the first. At a line start it picks the cursor
					// position again. Otherwise, when BeforeLineLastCh is set, it picks the
					// previous character even if its list is empty. If neither case applies, the
					// earlier choice stands.
					if (LinktextPos > 0 && Textlists.Count >= LinktextPos && Textlists[LinktextPos - 1][0] == '\r'
					&& attrlists.Count > LinktextPos && attrlists[LinktextPos] != null && attrlists[LinktextPos].Count > 0
					)
						srcPos = LinktextPos;
					else if (LinktextPos > 0 && this.BeforeLineLastCh && attrlists.Count >= LinktextPos && attrlists[LinktextPos - 1] != null)
						srcPos = LinktextPos - 1;

					if (srcPos != -1) {
						//-文字列入力
						List<Attr> curAttrs = attrlists[srcPos];
						for (int i = 0; i < si.LengthInTextElements; i++) {
							if (this.insertMode) {
								RootTextArea.AdjustAttrListArraySize(LinktextPos);
								copyattrs = new List<Attr>();
								attrlists.Insert(LinktextPos + i, copyattrs);
								IsInsertTAAttrList = true;
							}
							for (int j = 0; j < curAttrs.Count; j++) {
								if (curAttrs[j].attr == TEXTATTR.TEXTATTR_KERNING_MANUAL
								|| curAttrs[j].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT
								|| curAttrs[j].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX
								|| curAttrs[j].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST
								) continue;
								RootTextArea.SetAttribute(curAttrs[j].attr, curAttrs[j].value, LinktextPos + i);
							}
						}
					}
				}
			}
			
			//-現在位置に飛び結びの属性が設定されていたらそれを剥がし、入力ｱﾄﾘﾋﾞｭｰﾄをつける
			if (Dir && insertMode && currentPos < AttrList.Count && currentPos > 0) {
				// In vertical insert mode after a horizontal-in-vertical character, Enter between
				// two such runs marks the end (EX) before and the start (ST) after. Other text
				// joins the run and takes over an EX mark from the previous character: with EX at
				// 9 and two elements inserted at 10, EX moves to 11.
				if (IsExistAttrType(AttrList[currentPos - 1], TEXTATTR.TEXTATTR_HORZ_IN_VERT)) {
					if (si.LengthInTextElements == 1 && TextContent[0] == '\r') {
						if (currentPos + 1 < AttrList.Count && IsExistAttrType(AttrList[currentPos + 1], TEXTATTR.TEXTATTR_HORZ_IN_VERT)) {
							SetAttribute(TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, true, currentPos - 1);
							SetAttribute(TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, true, currentPos + 1);
						}
					} else {
						IsHorzInVert = true;
						for (int i = 0; i < si.LengthInTextElements; i++) SetAttribute(TEXTATTR.TEXTATTR_HORZ_IN_VERT, true, currentPos + i);
						if (IsExistAttrType(AttrList[currentPos - 1], TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX)) {
							IsRemoveHerfKakko = true;
							RemoveAttribute(TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, currentPos - 1);
							SetAttribute(TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, true, currentPos + si.LengthInTextElements - 1);
						}
					}
				}
			}

			//-文字列入力
			copyattrs = null;
			// A single element and a multi-element string follow separate paths, each split into
			// local and linked insertion.
			if (si.LengthInTextElements == 1) {
				if (!IsMasterTA) {
					// currentPos is clamped to the text length so the insert below stays in range.
					if (TextList.Count < currentPos) currentPos = TextList.Count;
					if (this.insertMode) {
						TextList.Insert(currentPos, "");
						// A new line break gets its own slot holding a copy of the previous
						// character's attributes.
						if (currentPos > 0 && TextContent[0] == '\r' && AttrList.Count >= currentPos && !IsInsertTAAttrList) {
							copyattrs = new List<Attr>();
							AttrList.Insert(currentPos, copyattrs);
							CopyAttribute(currentPos - 1, currentPos);
						}
						else if (!IsInsertTAAttrList && currentPos < AttrList.Count) {
							copyattrs = new List<Attr>();
							AttrList.Insert(currentPos, copyattrs);
						}
						// Display caches are kept the same length as TextList by inserting a null
						// placeholder at the same index.
						if (!this.Dir && myParent.actSettings.TextDispTuning) {
							listFT.Insert(currentPos, null);
							if (Dir) listFTv.Insert(currentPos, null);
						}
						if (this.Dir && myParent.actSettings.TextDispTuningV) listTextGeom.Insert(currentPos, null);
					}
					// currentPos advances past the inserted character, leaving the caret after it.
					setText(si.SubstringByTextElements(0, 1), currentPos++);
				} else {
					// The root cursor is synced before inserting; OriginTextArea takes priority
					// over RootTextArea as the target.
					SetCursorPos4RootTA();
					TextArea tmp = RootTextArea;
					if (OriginTextArea != null) tmp = OriginTextArea;
					if (this.insertMode) {
						tmp.TextList.Insert(tmp.currentPos, "");
						if (currentPos > 0 && TextContent[0] == '\r' && AttrList.Count >= currentPos && LinkTextStringIndex == -1) {
							copyattrs = new List<Attr>();
							AttrList.Insert(currentPos, copyattrs);
							CopyAttribute(currentPos - 1, currentPos);
						} else if (!IsInsertTAAttrList && RootTextArea != null && LinkTextStringIndex != -1) {
							int pos = LinkTextStringIndex + currentPos;
							RootTextArea.AdjustAttrListArraySize(pos);
							copyattrs = new List<Attr>();
							RootTextArea.AttrList.Insert(pos, copyattrs);
						}
						if (!this.Dir && myParent.actSettings.TextDispTuning) {
							if (listFT.Count >= currentPos) listFT.Insert(currentPos, null);
							if (Dir && listFTv.Count >= currentPos) listFTv.Insert(currentPos, null);
						}
						if (this.Dir && myParent.actSettings.TextDispTuningV) tmp.listTextGeom.Insert(tmp.currentPos, null);
					}
					tmp.setText(si.SubstringByTextElements(0, 1), tmp.currentPos++);
					// The root position is converted back to a local one: root position 126 with
					// LinkTextStringIndex 120 gives 6.
					currentPos = tmp.currentPos - LinkTextStringIndex;
				}
			} else { 
				List<string> byTextElements = new List<string>();
				for (int i = 0; i < si.LengthInTextElements; i++) byTextElements.Add(si.SubstringByTextElements(i, 1));
				// settingpos keeps the starting position, so every '\r' in the batch copies
				// attributes from the character before the batch.
				int settingpos = currentPos;
				if (!IsMasterTA) {
					StopUpdateTextArray2String = true;
					for (int i = 0; i < si.LengthInTextElements; i++) {
						if (this.insertMode) {
							TextList.Insert(currentPos, "");
							if (currentPos > 0 && byTextElements[i] == "\r" && AttrList.Count >= currentPos && settingpos > 0 && !IsInsertTAAttrList) {
								copyattrs = new List<Attr>();
								AttrList.Insert(currentPos, copyattrs);
								CopyAttribute( settingpos - 1, currentPos);
							}	
							if (!IsInsertTAAttrList && currentPos < AttrList.Count) {
								copyattrs = new List<Attr>();
								AttrList.Insert(currentPos, copyattrs);
							}
							if (!this.Dir && myParent.actSettings.TextDispTuning) listFT.Insert(currentPos, null);
							if (this.Dir && myParent.actSettings.TextDispTuningV) listTextGeom.Insert(currentPos, null);
						}
						// The flag is cleared before the last text element is set, so the string
						// is rebuilt once at the end.
						if (i + 1 >= si.LengthInTextElements) StopUpdateTextArray2String = false;
						setText(si.SubstringByTextElements(i, 1), currentPos++);
					}
				} else {
					SetCursorPos4RootTA();
					TextArea tmp = RootTextArea;
					if (OriginTextArea != null) tmp = OriginTextArea;
					for (int i = 0; i < si.LengthInTextElements; i++) {
						if (this.insertMode) {
							tmp.TextList.Insert(tmp.currentPos, "");
							if (currentPos > 0 && byTextElements[i] == "\r" && AttrList.Count >= currentPos && !IsInsertTAAttrList) {
								copyattrs = new List<Attr>();
								AttrList.Insert(currentPos, copyattrs);
								CopyAttribute(settingpos - 1, currentPos);
							} else if (!IsInsertTAAttrList && RootTextArea != null && LinkTextStringIndex != -1) {
								int pos = LinkTextStringIndex + currentPos;
								RootTextArea.AdjustAttrListArraySize(pos);
								copyattrs = new List<Attr>();
								RootTextArea.AttrList.Insert(pos, copyattrs);
							}
							if (this.Dir && myParent.actSettings.TextDispTuningV) tmp.listTextGeom.Insert(tmp.currentPos, null);
						}

						tmp.setText(si.SubstringByTextElements(i, 1), tmp.currentPos++);
					}
					currentPos = tmp.currentPos - LinkTextStringIndex;
					// In this linked multi-element path the horizontal cache is cleared outright
					// instead of receiving placeholders.
					if (!this.Dir) listFT.Clear();
				}
			}

			// Page data is marked modified except while a template is being edited.
			if (!myParent.TemplateEditMode) myParent.PageDatas.SetTouchFlag();
			return (IsMasterTA);
		}

		/// <summary>
		/// Translates this area's cursor to an absolute root position. It does nothing when the
		/// target area is this area itself.
		/// </summary>
		private void SetCursorPos4RootTA()
		{
			if( OriginTextArea != null) {
				if(OriginTextArea != this) OriginTextArea.currentPos = LinkTextStringIndex + currentPos;
			} else {
				if (RootTextArea == null || RootTextArea == this) return;
				RootTextArea.currentPos = LinkTextStringIndex + currentPos;
			}
		}
		/// <summary> ﾃｷｽﾄ入力ｷｰ後の行動 </summary>
		/// <param name="e"></param>
		protected virtual void OnTextEntering(TextCompositionEventArgs e)
		{
		}

		/// <summary> 選択範囲ｽﾄｱを解除 </summary>
		private void resetSelectRange()
		{
			// Both bounds are reset to -1, then the caret, drawing, toolbar state and select modes
			// are refreshed.
			if (selectRangeBegin != -1) {
				selectRangeBegin = selectRangeEnd = -1;
				SetCaretOnOff(true);
				InvalidateVisual();
				SetSelectRangeState(false);
				ProcessAllSelectText(false, true);
				ClearAllSelectMode();
			}
		}

		/// <summary>
		/// Gives outside callers access to the protected OnKeyDown.
		/// </summary>
		public void CallOnKeyDown(KeyEventArgs e)
		{
			this.OnKeyDown(e);
		}
		/// <summary> 文字選択ﾓｰﾄﾞになっているか </summary>
		/// <param name="IsTurnOn"></param>
		private void SetSelectRangeState(bool IsTurnOn)
		{
			// Only vertical areas toggle the HorzInVert button, dimming it to half opacity when
			// disabled.
			if (Dir) {
				myParent.HorzInVert.IsEnabled = IsTurnOn;
				myParent.HorzInVert.Opacity   = IsTurnOn ? 1.0 : 0.50;
			}
		}

		/// <summary> ｷｰﾎﾞｰﾄﾞ入力ｷｰ </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Real key presses pass false here, where RemoveSelectedRangeStrForReplaceText passes
			// true for its synthetic Delete.
			ProcessOnKeyDown(e, false);
		}
	}
}

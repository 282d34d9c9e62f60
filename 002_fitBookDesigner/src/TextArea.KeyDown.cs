/*
 * Turns key presses in a text area into caret moves, Shift selections and Delete/Backspace edits
 * over a set of per-character lists that share TextList's indices, and keeps a chain of linked
 * text areas in step. ProcessOnKeyDown maps the key to a KeyType according to Dir, then one switch
 * branch updates currentPos and the pair selectRangeBegin/selectRangeEnd, where -1 means no
 * selection. Moving past either end of the text can hand focus to the previous or next linked area
 * through myParent.ChangeTextFocusAndViewAdjustment. Edits bracket the change with before and
 * after undo snapshots, some of them skipped for internal calls, and ClearToLinkedText then
 * empties the downstream areas that hold continued text. ClearAllSelectMode and
 * SetHinVattrChangeForRemoveChar are helpers called from these branches.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace fit.BookDesigner
{
	/// <summary>
	/// テキストエリア
	/// </summary>
	public partial class TextArea : System.Windows.Controls.Control, System.Windows.IWeakEventListener, IServiceProvider, ItemExtendProperty
	{
		/// <summary>
		/// キー押下時の処理
		/// </summary>
		/// <param name="e"></param>
		/// <param name="ForInternalCall">キーアクションの内部呼出の場合はtrue</param>
		public void ProcessOnKeyDown(KeyEventArgs e, bool ForInternalCall)
		{
			try
			{
				// Dir swaps the arrow keys: when Dir is false Left/Right move by character and
				// Up/Down by line; when true Up/Down move by character, Right goes to the previous
				// line and Left to the next. Keys not listed stay KEY_UNKNOWN and match no case of
				// the switch.
				KeyType key = KeyType.KEY_UNKNOWN;
				if (e.Key == Key.Escape) key = KeyType.KEY_ESCAPE;
				else if (e.Key == Key.Insert) key = KeyType.KEY_INSERT;
				else if ((e.Key == Key.Left && Dir == false) || (e.Key == Key.Up && Dir == true)) key = KeyType.KEY_BEFORE_CHAR;
				else if ((e.Key == Key.Right && Dir == false) || (e.Key == Key.Down && Dir == true)) key = KeyType.KEY_NEXT_CHAR;
				else if (e.Key == Key.Delete) key = KeyType.KEY_DELETE;
				else if (e.Key == Key.Back) key = KeyType.KEY_BACK;
				else if ((e.Key == Key.Right && Dir == true) || (e.Key == Key.Up && Dir == false)) key = KeyType.KEY_BEFORE_LINE;
				else if ((e.Key == Key.Left && Dir == true) || (e.Key == Key.Down && Dir == false)) key = KeyType.KEY_NEXT_LINE;
				else if (e.Key == Key.Home) key = KeyType.KEY_HOME;
				else if (e.Key == Key.End) key = KeyType.KEY_END;
				// Ctrl+X and Tab are consumed here and do nothing else, so they never reach
				// base.OnKeyDown.
				if (((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.X) || e.Key == Key.Tab)
				{
					e.Handled = true;
					return;
				}

				// Copies of the selection ends taken before any branch changes them; Delete and
				// Backspace swap them when the selection runs backwards so that begin <= end.
				int begin = selectRangeBegin;
				int end = selectRangeEnd;
				switch (key)
				{
					// Leaves text editing by moving focus to the canvas; the event is marked
					// handled only for paragraph areas, so for others an external call still
					// passes it to base.OnKeyDown.
					case KeyType.KEY_ESCAPE:
						CurPosAttrs.Clear();
						forFocusedDraw = false;
						SetCaretOnOff(false);
						keyInFinish = true;
						myParent.CanvasAreaX.Focus();
						if (IsParagraph) e.Handled = true;
						break;
					case KeyType.KEY_HOME:
						// With Shift and no selection, the old caret becomes the selection end and
						// the start is pinned to 0, selecting everything before the caret; with an
						// existing selection only its start moves to 0.
						if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
						{
							if (selectRangeBegin == -1)
							{
								selectRangeEnd = currentPos;
								SetSelectRangeState(true);
								SetCaretOnOff(false);
							}
							currentPos = selectRangeBegin = 0;
							BeforeLineLastCh = false;
							InvalidateVisual();
							SetCurrentPosAttrToScreen();
						}
						else
						{
							// The pending attributes for the caret position are dropped only when
							// the caret actually moves.
							if (currentPos != 0)
								CurPosAttrs.Clear();
							currentPos = 0;
							BeforeLineLastCh = false;
							SetCaretPos();
							resetSelectRange();
							SetCurrentPosAttrToScreen();
						}
						BeforeLineLastCh = false;
						e.Handled = true;
						break;
					case KeyType.KEY_END:
						int endIndex = TextList.Count;

						// The next linked box is looked up by LinkName and cached on first use.
						// endIndex, just before the index where that box's text begins, is not
						// read below: End stops at OverflowIndex, which marks the same place.
						if (LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName) != null && NextTextArea == null)
							NextTextArea = (TextArea)myParent.GetObjectFromCanvasByName(LinkName);
						if (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1)
							endIndex = NextTextArea.LinkTextStringIndex - 1;

						// Mirror of Shift+Home: the old caret becomes the selection start and the
						// end moves to the last reachable index, which is OverflowIndex when
						// OverflowArea is set, else TextList.Count, one past the last character.
						if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
						{
							if (selectRangeBegin == -1)
							{
								selectRangeBegin = currentPos;
								SetSelectRangeState(true);
								SetCaretOnOff(false);
							}
							if (OverflowArea)
								currentPos = selectRangeEnd = OverflowIndex;
							else
								currentPos = selectRangeEnd = TextList.Count;
							BeforeLineLastCh = false;
							InvalidateVisual();
							SetCurrentPosAttrToScreen();
						}
						else
						{
							if (currentPos != TextList.Count - 1)
								CurPosAttrs.Clear();
							if (OverflowArea)
								currentPos = OverflowIndex;
							else
								currentPos = TextList.Count;
							BeforeLineLastCh = false;
							SetCaretPos();
							resetSelectRange();
							SetCurrentPosAttrToScreen();
						}
						BeforeLineLastCh = false;
						e.Handled = true;
						break;
					case KeyType.KEY_BEFORE_CHAR:
					{
						e.Handled = true;
						// During Shift+Left the caret index stays fixed as the anchor and only the
						// selection ends move. If the end lies after the caret the selection
						// shrinks from the end, otherwise it grows at the start, and one step also
						// skips a '\r' element. Example: caret 5, no selection, TextList[4]
						// starting with '\r': begin and end start at 5, begin drops to 4 and then
						// 3, giving the range 3 to 5.
						if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
						{
							if (currentPos == 0 && selectRangeBegin == -1)
							{
								break;
							}
							if (selectRangeEnd == -1)
							{
								selectRangeEnd = selectRangeBegin = currentPos;
								SetCaretOnOff(false);
							}
							if (selectRangeEnd > currentPos)
							{
								--selectRangeEnd;
								if (selectRangeEnd > currentPos && TextList[selectRangeEnd][0] == '\r')
									--selectRangeEnd;
							}
							else if (selectRangeBegin > 0)
							{
								--selectRangeBegin;
								if (selectRangeBegin > 0 && TextList[selectRangeBegin][0] == '\r')
									--selectRangeBegin;
							}
							// A selection that has shrunk to nothing returns to the -1
							// no-selection state.
							if (selectRangeBegin == selectRangeEnd)
								selectRangeEnd = selectRangeBegin = -1;
							SetSelectRangeState(true);
							Debug.WriteLine("Left > [{0}] -> [{1}]", selectRangeBegin, selectRangeEnd);
							InvalidateVisual();
							SetCurrentPosAttrToScreen();
						}
						else
						{
							// Without Shift the caret moves one character back and select-all mode
							// is dropped; resetSelectRange below clears any range.
							if (currentPos > 0)
							{
								--currentPos;
								SetCaretPos();
								CurPosAttrs.Clear();
								ClearAllSelectMode();
							}
							// リンク先なら前のページへのリンクあるかを調べ、あればそこに飛ぶ
							else if (PastTextArea != null && LinkTextStringIndex != -1)
							{
								// At index 0 of an area that continues another one, focus moves to
								// the previous area with its caret index relative to that area's
								// own start: with this area starting at 120 and the previous one
								// at 50 the caret lands at 69; when the previous area has no
								// PastTextArea, at 119.
								if (PastTextArea.PastTextArea != null)
									PastTextArea.currentPos = LinkTextStringIndex - PastTextArea.LinkTextStringIndex - 1;
								else
									PastTextArea.currentPos = LinkTextStringIndex - 1;
								keyInFinish = true;
								myParent.ChangeTextFocusAndViewAdjustment(PastTextArea, PastTextArea.currentPos, this);
								InvalidateVisual();
							}
							// The caret is hidden when it sits past OverflowIndex in an
							// overflowing area.
							if (OverflowArea && currentPos > OverflowIndex)
								SetCaretOnOff(false);
							else
								SetCaretOnOff(true);
							resetSelectRange();
							SetCurrentPosAttrToScreen();
							// For a continuation area the previous area's currentPos is set to
							// LinkTextStringIndex plus this caret, e.g. 120 + 3 = 123.
							if (PastTextArea != null && LinkTextStringIndex != -1)
								PastTextArea.currentPos = LinkTextStringIndex + currentPos;
						}
						BeforeLineLastCh = false;
					}
					break;
					case KeyType.KEY_NEXT_CHAR:
					{
						e.Handled = true;
						// Movement is bounded by OverflowIndex when the area overflows and the
						// index is set, otherwise by the text length.
						int len = TextList.Count;
						if (OverflowArea && OverflowIndex != -1)
							len = OverflowIndex;
						if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
						{
							// Shift+Right mirrors Shift+Left: the caret stays as anchor, a new
							// selection first steps over a '\r' at the caret, then the selection
							// shrinks from its start if the start lies behind the caret, otherwise
							// grows at its end, again stepping over a '\r'.
							if (currentPos < len || (selectRangeBegin != -1 && currentPos > selectRangeBegin))
							{
								if (selectRangeBegin == -1)
								{
									if (currentPos < len && TextList[currentPos][0] == '\r')
										++currentPos;
									selectRangeEnd = selectRangeBegin = currentPos;
									SetSelectRangeState(true);
									SetCaretOnOff(false);
								}
								if (currentPos > selectRangeBegin)
								{
									selectRangeBegin++;
									if (currentPos > selectRangeBegin && TextList[selectRangeBegin][0] == '\r')
										selectRangeBegin++;
								}
								else if (selectRangeEnd < len)
								{
									selectRangeEnd++;
									if (selectRangeEnd < len && TextList[selectRangeEnd][0] == '\r')
										selectRangeEnd++;
								}
								if (selectRangeBegin == selectRangeEnd)
									selectRangeEnd = selectRangeBegin = -1;
								Debug.WriteLine("Right > [{0}] -> [{1}]", selectRangeBegin, selectRangeEnd);
								InvalidateVisual();
								SetCurrentPosAttrToScreen();
							}
						}
						else
						{
							if (currentPos < len)
							{
								++currentPos;
								SetCaretPos();
								CurPosAttrs.Clear();
								ClearAllSelectMode();
							}
							if (OverflowArea && currentPos > OverflowIndex)
								SetCaretOnOff(false);
							else
								SetCaretOnOff(true);
							resetSelectRange();
							SetCurrentPosAttrToScreen();
							SetCursorPos4RootTA();

							// The next linked area is looked up by LinkName and cached the first
							// time it is needed.
							if (LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName) != null && NextTextArea == null)
								NextTextArea = (TextArea)myParent.GetObjectFromCanvasByName(LinkName);
							if (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1)
							{
								// Expanded, focus passes to index 0 of the next area when its
								// LinkTextStringIndex has been reached by this caret (only when
								// RootTextArea is null), by OriginTextArea's caret, or by
								// RootTextArea's caret. Example: no root or origin, next area
								// starting at 80, caret moves to 80, so focus moves on.
								if (!((RootTextArea != null || NextTextArea.LinkTextStringIndex > currentPos) && (OriginTextArea == null || NextTextArea.LinkTextStringIndex > OriginTextArea.currentPos)) || (RootTextArea != null && NextTextArea.LinkTextStringIndex <= RootTextArea.currentPos))
								{
									keyInFinish = true;
									myParent.ChangeTextFocusAndViewAdjustment(NextTextArea, 0, this);
									InvalidateVisual();
								}
							}
						}
						BeforeLineLastCh = false;
					}
					break;
					case KeyType.KEY_BEFORE_LINE:
					{
						e.Handled = true;
						// Without Shift an existing selection is dropped first, so the line move
						// starts from the caret.
						if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 && selectRangeBegin != -1)
						{
							selectRangeEnd = selectRangeBegin = -1;
							resetSelectRange();
							InvalidateVisual();
							SetCurrentPosAttrToScreen();
							SetCaretOnOff(true);
						}

						// Nothing to do on the first character, or when the selection end already
						// sits at 0.
						if ((selectRangeBegin == -1 && currentPos <= 0) || (selectRangeBegin != -1 && selectRangeEnd <= 0))
							break;

						// beginPos gives the line to step away from, searchFrom the first
						// candidate index and refPos the character whose screen position is
						// matched; with a selection all three follow selectRangeEnd. A caret at
						// the end of the text uses the last character as reference.
						int pos = -1;
						int beginPos = selectRangeEnd == -1 ? currentPos : selectRangeEnd;
						int searchFrom = currentPos - 1;
						int refPos = currentPos > 0 && TextList.Count <= currentPos ? TextList.Count - 1 : currentPos;
						if (LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName) != null && NextTextArea == null)
							NextTextArea = (TextArea)myParent.GetObjectFromCanvasByName(LinkName);
						if (selectRangeEnd != -1)
						{
							refPos = selectRangeEnd;
							// A selection end that runs into the text of the next linked area is
							// pulled back to just before it, converted to this area's indices when
							// this area itself starts at LinkTextStringIndex.
							if (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1 && refPos >= NextTextArea.LinkTextStringIndex)
								if (LinkTextStringIndex == -1)
									refPos = beginPos = NextTextArea.LinkTextStringIndex - 1;
								else
									refPos = beginPos = NextTextArea.LinkTextStringIndex - LinkTextStringIndex - 1;
						}
						double distance = 9999.0;
						// These clamps keep beginPos, searchFrom and refPos valid indices into
						// LineIndexList.
						if (LineIndexList.Count <= currentPos)
							beginPos = LineIndexList.Count - 1;
						if (LineIndexList.Count <= beginPos)
							beginPos = LineIndexList.Count - 1;
						if (selectRangeEnd != -1)
							searchFrom = selectRangeEnd - 1;
						if (LineIndexList.Count <= searchFrom)
							searchFrom = LineIndexList.Count - 1;
						if (LineIndexList.Count <= refPos)
							refPos = LineIndexList.Count - 1;
						// Walks backwards over the previous line only (line number one less than
						// beginPos's) and stops on reaching an earlier line. It keeps the
						// candidate closest to refPos in X when Dir is false or in Y when true,
						// taking only candidates whose Y (Dir false) or X (Dir true) is smaller
						// than the reference's. Example: reference X 40, previous line at X 30,
						// 42, 55: the 42 character wins with distance 2.
						for (int index = searchFrom; index >= 0; index--)
						{
							if (LineIndexList[beginPos] - 1 > LineIndexList[index])
							{
								break;
							}
							if (LineIndexList[beginPos] - 1 == LineIndexList[index])
							{
								if (Dir == false && posList[refPos].Y > posList[index].Y && Math.Abs(posList[refPos].X - posList[index].X) < distance)
								{
									pos = index;
									distance = Math.Abs(posList[refPos].X - posList[index].X);
									continue;
								}
								else if (Dir == true && posList[refPos].X > posList[index].X && Math.Abs(posList[refPos].Y - posList[index].Y) < distance)
								{
									pos = index;
									distance = Math.Abs(posList[refPos].Y - posList[index].Y);
									continue;
								}
							}
						}

						// When no candidate exists, e.g. on the first line, nothing moves.
						if (pos != -1)
						{
							ClearAllSelectMode();
							// Shift extends from the caret as anchor: selectRangeEnd becomes the
							// found index and may end up below selectRangeBegin, a backwards range
							// that Delete and Backspace normalise.
							if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
							{
								if (selectRangeBegin == -1)
								{
									selectRangeEnd = selectRangeBegin = currentPos;
									SetSelectRangeState(true);
									SetCaretOnOff(false);
								}
								selectRangeEnd = pos;
								InvalidateVisual();
								SetCurrentPosAttrToScreen();
								break;
							}
							else
							{
								if (OverflowArea && currentPos > OverflowIndex)
									SetCaretOnOff(false);
								else
									SetCaretOnOff(true);
								resetSelectRange();
								currentPos = pos;
								BeforeLineLastCh = false;
								SetCaretPos();
								SetCurrentPosAttrToScreen();
								if (PastTextArea != null && LinkTextStringIndex != -1)
									PastTextArea.currentPos = LinkTextStringIndex + currentPos;
								CurPosAttrs.Clear();
							}
						}
						BeforeLineLastCh = false;
					}
					break;
					case KeyType.KEY_NEXT_LINE:
					{
						e.Handled = true;
						if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 && selectRangeBegin != -1)
						{
							selectRangeEnd = selectRangeBegin = -1;
							resetSelectRange();
							InvalidateVisual();
							SetCurrentPosAttrToScreen();
							SetCaretOnOff(true);
						}

						// With a selection whose end or caret already reaches the end of the text,
						// Shift+Down has nowhere to go.
						if (selectRangeBegin != -1 && (currentPos >= TextList.Count || selectRangeEnd >= TextList.Count))
							break;

						int pos = -1;
						int beginPos = selectRangeBegin == -1 ? currentPos : selectRangeEnd;
						int searchFrom = currentPos + 1;
						double distance = 9999.0;
						if (LineIndexList.Count <= currentPos)
							beginPos = LineIndexList.Count - 1;
						if (LineIndexList.Count <= beginPos)
							beginPos = LineIndexList.Count - 1;
						if (selectRangeEnd != -1)
							searchFrom = selectRangeEnd + 1;
						// The search stops before the text that belongs to the next linked area;
						// for a continuation area that start is converted to this area's indices
						// by subtracting LinkTextStringIndex.
						int len = TextList.Count;
						if (LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName) != null && NextTextArea == null)
							NextTextArea = (TextArea)myParent.GetObjectFromCanvasByName(LinkName);
						if (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1)
							if (LinkTextStringIndex == -1)
								len = NextTextArea.LinkTextStringIndex - 1;
							else
								len = NextTextArea.LinkTextStringIndex - LinkTextStringIndex - 1;

						// Same search as for the previous line, forwards over the following line
						// and matched against the caret's own position.
						for (int index = searchFrom; index < len; index++)
						{
							if (LineIndexList[beginPos] + 1 < LineIndexList[index])
							{
								break;
							}
							if (LineIndexList[beginPos] + 1 == LineIndexList[index])
							{
								if (Dir == false && posList[currentPos].Y < posList[index].Y && Math.Abs(posList[currentPos].X - posList[index].X) < distance)
								{
									pos = index;
									distance = Math.Abs(posList[currentPos].X - posList[index].X);
									continue;
								}
								else if (Dir == true && posList[currentPos].X < posList[index].X && Math.Abs(posList[currentPos].Y - posList[index].Y) < distance)
								{
									pos = index;
									distance = Math.Abs(posList[currentPos].Y - posList[index].Y);
									continue;
								}
							}
						}
						// On the last line no candidate is found, so the caret or selection end
						// goes to len, the end of this area's text; pos is never -1 after this.
						if (pos == -1)
							pos = len;

						if (pos != -1)
						{
							if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
							{
								if (selectRangeBegin == -1)
								{
									selectRangeEnd = selectRangeBegin = currentPos;
									SetSelectRangeState(true);
									SetCaretOnOff(false);
								}
								selectRangeEnd = pos;
								InvalidateVisual();
								SetCurrentPosAttrToScreen();
								break;
							}
							else
							{
								if (OverflowArea && currentPos > OverflowIndex)
									SetCaretOnOff(false);
								else
									SetCaretOnOff(true);
								resetSelectRange();
								currentPos = pos;
								BeforeLineLastCh = false;
								SetCaretPos();
								SetCurrentPosAttrToScreen();
								if (PastTextArea != null && LinkTextStringIndex != -1)
									PastTextArea.currentPos = LinkTextStringIndex + currentPos;
								CurPosAttrs.Clear();
								ClearAllSelectMode();
							}
						}
						BeforeLineLastCh = false;
					}
					break;
					case KeyType.KEY_DELETE:
					{
						// Deletion does nothing while the parent has no current text area.
						if (myParent.currentTA == null)
						{
							break;
						}
						// Page-number areas get TEXTATTR_CUSTOM_PG set as the default attribute
						// before editing.
						if (PageNumber) SetDefaultAttr(TEXTATTR.TEXTATTR_CUSTOM_PG, true);
						// canvas上のオブジェクト編集
						if (AllSelectMode)
						{
							// Whole-text delete: a before snapshot here and an after snapshot at
							// the end, both skipped for internal calls.
							if (!ForInternalCall)
							{
								// アンドゥ用データ登録
								myParent.AddTextAndAttrToUndoData(this, false);
							}
							ProcessAllSelectText(true, false);
							Clear();
							if (Dir == false && myParent.actSettings.TextDispTuning == true)
							{
								listFT.Clear();
								if (Dir == true)
									listFTv.Clear();
							}
							if (Dir == true && myParent.actSettings.TextDispTuningV)
								listTextGeom.Clear();
							// InvalidateLayout is set together with InvalidateVisual after every
							// structural change to the character lists.
							InvalidateLayout = true;
							InvalidateVisual();
							ClearAllSelectMode();
							resetSelectRange();
							TextListToStringText();
							if (!ForInternalCall)
								myParent.AddTextAndAttrToUndoData(this, true);
						}
						else if (selectRangeBegin != -1)
						{
							if (!ForInternalCall)
							{
								// アンドゥ用データ登録
								myParent.AddTextAndAttrToUndoData(this, false);
							}
							// Normalises a backwards selection. Example: begin 3, end 7 removes
							// index 3 four times, deleting characters 3 to 6.
							if (selectRangeEnd < selectRangeBegin)
							{
								begin = selectRangeEnd;
								end = selectRangeBegin;
							}
							int len = end - begin;
							// The linked-area handler is called first with the inclusive range
							// begin to end-1; only when it returns false is the text removed here.
							if (!SendInvalidateForLinkedText(begin, end - 1, ForInternalCall))
							{
								// Every per-character list is trimmed at the same index so all
								// stay aligned with TextList; AttrList and LineIndexList are
								// checked first because they may be shorter.
								// SetHinVattrChangeForRemoveChar runs before AttrList.RemoveAt,
								// since it reads the attribute of the character being removed.
								for (int x = 0; x < len; ++x)
								{
									TextList.RemoveAt(begin);
									posList.RemoveAt(begin);
									SetHinVattrChangeForRemoveChar(begin);
									if (AttrList.Count > begin)
										AttrList.RemoveAt(begin);
									if (LineIndexList.Count > begin)
										LineIndexList.RemoveAt(begin);
									if (Dir == false && myParent.actSettings.TextDispTuning == true)
									{
										listFT.RemoveAt(begin);
										if (Dir == true)
											listFTv.RemoveAt(begin);
									}
									if (Dir == true && myParent.actSettings.TextDispTuningV)
										listTextGeom.RemoveAt(begin);
									ExistMojiTsumeList.RemoveAt(begin);
									RBearingList.RemoveAt(begin);
									LBearingList.RemoveAt(begin);
								}
								// An empty text keeps no leftover attributes.
								if (TextList.Count == 0 && AttrList.Count > 0)
									AttrList.Clear();
								currentPos = begin;
								BeforeLineLastCh = false;
								InvalidateLayout = true;
								InvalidateVisual();
								ClearToLinkedText();
							}
							// External calls clear downstream linked text even when the handler
							// took over the delete.
							if (!ForInternalCall)
								ClearToLinkedText();
							resetSelectRange();
							TextListToStringText();
							if (!ForInternalCall)
								myParent.AddTextAndAttrToUndoData(this, true);
						}
						else if (currentPos < TextList.Count)
						{
							// Single-character Delete at the caret: the caret index stays and the
							// next character slides into it. These undo snapshots are taken even
							// on internal calls.
							if (!SendInvalidateForLinkedText(currentPos, currentPos))
							{
								// アンドゥ用データ登録
								myParent.AddTextAndAttrToUndoData(this, false);
								TextList.RemoveAt(currentPos);
								posList.RemoveAt(currentPos);
								SetHinVattrChangeForRemoveChar(currentPos);
								if (AttrList.Count > currentPos)
									AttrList.RemoveAt(currentPos);
								if (TextList.Count == 0 && AttrList.Count > 0)
									AttrList.Clear();
								if (LineIndexList.Count > currentPos)
									LineIndexList.RemoveAt(currentPos);
								if (Dir == false && myParent.actSettings.TextDispTuning == true)
								{
									listFT.RemoveAt(currentPos);
									if (Dir == true)
										listFTv.RemoveAt(currentPos);
								}
								ExistMojiTsumeList.RemoveAt(currentPos);
								RBearingList.RemoveAt(currentPos);
								LBearingList.RemoveAt(currentPos);
								if (Dir == true && myParent.actSettings.TextDispTuningV)
									listTextGeom.RemoveAt(currentPos);
								TextListToStringText();
								InvalidateLayout = true;
								InvalidateVisual();
								myParent.AddTextAndAttrToUndoData(this, true);
							}
							ClearToLinkedText();
						}
						SetCurrentPosAttrToScreen();
						// Internal calls leave the event unhandled.
						if (!ForInternalCall)
							e.Handled = true;
						UpdateToolTip();
						// Marks the page data as touched, except in template edit mode.
						if (!myParent.TemplateEditMode)
							myParent.PageDatas.SetTouchFlag();
					}
					break;
					case KeyType.KEY_BACK:
					{
						if (myParent.currentTA == null)
						{
							break;
						}
						if (PageNumber) SetDefaultAttr(TEXTATTR.TEXTATTR_CUSTOM_PG, true);
						// canvas上のオブジェクト編集
						if (AllSelectMode)
						{
							// アンドゥ用データ登録
							UndoTextUpdate data = new UndoTextUpdate();
							// Backspace on a fully selected text builds its undo entry by hand
							// from the name, text and attribute strings, calling AttrListToString
							// before Attrib is copied and storing the caret only when this area
							// has focus. After clearing, SetCurrentDataToUndoData is called with
							// the current area.
							data.Names = new string[] { string.Copy(Name) };
							AttrListToString();
							data.TextContents = new string[] { string.Copy(Text) };
							data.Attibutes = new string[] { string.Copy(Attrib) };
							if (myParent.currentTA == this)
								data.CursorPos = currentPos;
							myParent.AddToUndo(new object[] { data }, UndoManager.DataTypes.TEXT_UPDATE, myParent.CurrentPageIdx, -1);

							ProcessAllSelectText(true, false);
							Clear();
							if (Dir == false && myParent.actSettings.TextDispTuning == true)
							{
								listFT.Clear();
								if (Dir == true)
									listFTv.Clear();
							}
							if (Dir == true && myParent.actSettings.TextDispTuningV)
								listTextGeom.Clear();
							InvalidateLayout = true;
							InvalidateVisual();
							ClearAllSelectMode();
							resetSelectRange();
							TextListToStringText();
							myParent.SetCurrentDataToUndoData(myParent.currentTA);
						}
						else
						{
							// Range Backspace removes the characters locally first and then calls
							// the linked-area handler, the reverse of Delete; layout is only
							// invalidated here when the handler returns false.
							if (selectRangeBegin != -1)
							{
								// アンドゥ用データ登録
								myParent.AddTextAndAttrToUndoData(this, false);

								if (selectRangeEnd < selectRangeBegin)
								{
									begin = selectRangeEnd;
									end = selectRangeBegin;
								}
								int len = end - begin;
								for (int x = 0; x < len; ++x)
								{
									TextList.RemoveAt(begin);
									posList.RemoveAt(begin);
									SetHinVattrChangeForRemoveChar(begin);
									if (AttrList.Count > begin)
										AttrList.RemoveAt(begin);
									if (LineIndexList.Count > begin)
										LineIndexList.RemoveAt(begin);
									if (Dir == false && myParent.actSettings.TextDispTuning == true)
									{
										listFT.RemoveAt(begin);
										if (Dir == true)
											listFTv.RemoveAt(begin);
									}
									if (Dir == true && myParent.actSettings.TextDispTuningV)
										listTextGeom.RemoveAt(begin);
									ExistMojiTsumeList.RemoveAt(begin);
									RBearingList.RemoveAt(begin);
									LBearingList.RemoveAt(begin);
								}
								if (TextList.Count == 0 && AttrList.Count > 0)
									AttrList.Clear();
								currentPos = begin;
								BeforeLineLastCh = false;
								if (!SendInvalidateForLinkedText(begin, end - 1))
								{
									InvalidateLayout = true;
									InvalidateVisual();
								}
								ClearToLinkedText();
								resetSelectRange();
								TextListToStringText();
								myParent.AddTextAndAttrToUndoData(this, true);
							}
							else if (currentPos > 0)
							{
								// Removes the character before the caret; the caret steps back
								// even when the linked-area handler took the change.
								if (!SendInvalidateForLinkedText(currentPos - 1, currentPos - 1))
								{
									// アンドゥ用データ登録
									myParent.AddTextAndAttrToUndoData(this, false);

									TextList.RemoveAt(currentPos - 1);
									posList.RemoveAt(currentPos - 1);
									SetHinVattrChangeForRemoveChar(currentPos - 1);
									if (AttrList.Count > currentPos - 1)
										AttrList.RemoveAt(currentPos - 1);
									if (TextList.Count == 0 && AttrList.Count > 0)
										AttrList.Clear();
									if (LineIndexList.Count > currentPos - 1)
										LineIndexList.RemoveAt(currentPos - 1);
									if (Dir == false && myParent.actSettings.TextDispTuning == true)
									{
										listFT.RemoveAt(currentPos - 1);
										if (Dir == true)
											listFTv.RemoveAt(currentPos - 1);
									}
									if (Dir == true && myParent.actSettings.TextDispTuningV)
										listTextGeom.RemoveAt(currentPos - 1);
									ExistMojiTsumeList.RemoveAt(currentPos - 1);
									RBearingList.RemoveAt(currentPos - 1);
									LBearingList.RemoveAt(currentPos - 1);

									InvalidateLayout = true;
									InvalidateVisual();

									TextListToStringText();
									myParent.AddTextAndAttrToUndoData(this, true);
								}
								ClearToLinkedText();
								currentPos--;
							}
							else if (currentPos == 0)
							{
								// Backspace at index 0 of a continuation area detaches it from the
								// chain: the handler is called with -1, meaning no deletion, and
								// the area becomes its own root with empty text.
								if (LinkTextStringIndex != -1 && RootTextArea != null && RootTextArea != this)
								{
									SendInvalidateForLinkedText(-1, -1);
									LinkTextStringIndex = -1;
									PastTextArea = null;
									RootTextArea = this;
									TextList.Clear();
								}
							}
						}
						// Shared tail for every Backspace case: caret visibility follows the
						// overflow rule and the event is always marked handled.
						if (OverflowArea && currentPos > OverflowIndex)
							SetCaretOnOff(false);
						else
							SetCaretOnOff(true);
						SetCurrentPosAttrToScreen();
						e.Handled = true;
						UpdateToolTip();
						if (!myParent.TemplateEditMode)
							myParent.PageDatas.SetTouchFlag();
					}
					break;
				}
				// Only external, unhandled keys reach the base Control handler.
				if (!ForInternalCall && e.Handled == false)
					base.OnKeyDown(e);
			}
			catch (Exception ex)
			{
				// Any exception is reported through ToolbarBD and swallowed; changes made before
				// the throw stay in place.
				ToolbarBD.DispExceptionMessage(ex, null, "TextArea::OnKeyDown", "");
			}
		}

		/// <summary>
		/// 関連テキストエリアの文字列をクリアする
		/// </summary>
		public void ClearToLinkedText()
		{
			// Walks the LinkName chain from this area, emptying each area that holds continued
			// text and resetting its LinkTextStringIndex and OverflowArea. It stops at the first
			// area with LinkTextStringIndex -1, or whose LinkName is empty or names no canvas
			// object. Because cleared areas get -1, a chain that loops back ends on the second
			// visit.
			TextArea ta = null;
			if (LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName) != null)
				ta = ((TextArea)myParent.GetObjectFromCanvasByName(LinkName));
			while (ta != null)
			{
				if (ta.LinkTextStringIndex == -1)
					return;
				ta.TextList.Clear();
				ta.listFT.Clear();
				ta.LinkTextStringIndex = -1;
				ta.OverflowArea = false;
				ta.InvalidateVisual();
				if (ta.LinkName != "" && myParent.GetObjectFromCanvasByName(ta.LinkName) != null)
					ta = ((TextArea)myParent.GetObjectFromCanvasByName(ta.LinkName));
				else
					return;
			}
		}

		/// <summary>
		/// このページの全テキストエリアを一括全選択モードを解除する
		/// </summary>
		public void ClearAllSelectMode()
		{
			// Without a root only this area leaves select-all mode; otherwise every area from the
			// root along NextTextArea does, stopping at the first null link.
			if (RootTextArea == null)
				AllSelectMode = false;
			else
			{
				TextArea ta = RootTextArea;
				while (ta != null)
				{
					ta.AllSelectMode = false;
					ta = ta.NextTextArea;
				}
			}
		}

		/// <summary>
		/// 縦中横属性起点変更に伴う削除時の縦中横属性制御
		/// </summary>
		/// <param name="CharPos">削除文字位置</param>
		private void SetHinVattrChangeForRemoveChar(int CharPos)
		{
			// Keeps the horizontal-in-vertical run markers on a surviving character. Example: a
			// run over 4 to 6 with its start marker at 4; deleting 4 moves the start marker to 5.
			// An end marker moves to the previous character the same way. Characters without the
			// run attribute, or past AttrList, are left alone.
			if (CharPos >= AttrList.Count || !IsExistAttrType(AttrList[CharPos], TEXTATTR.TEXTATTR_HORZ_IN_VERT)) return;
			if (IsExistAttrType(AttrList[CharPos], TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST))
			{
				RemoveAttribute(TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, CharPos);
				if (CharPos + 1 < AttrList.Count && IsExistAttrType(AttrList[CharPos + 1], TEXTATTR.TEXTATTR_HORZ_IN_VERT))
					SetAttributePrimitive(AttrList[CharPos + 1], TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, true);
			}
			if (IsExistAttrType(AttrList[CharPos], TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX))
			{
				RemoveAttribute(TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, CharPos);
				if (CharPos > 0 && IsExistAttrType(AttrList[CharPos - 1], TEXTATTR.TEXTATTR_HORZ_IN_VERT))
					SetAttributePrimitive(AttrList[CharPos - 1], TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, true);
			}
		}

		/// <summary>
		/// 指定テキストエリアのフォーマットテキストを作り直す
		/// </summary>
		/// <param name="DeleteStPos">文字削除開始位置 -1の場合は削除なし</param>
		/// <param name="DeleteExPos">文字削除終了位置</param>
		private bool SendInvalidateForLinkedText(int DeleteStPos, int DeleteExPos)
		{
			// Forwards with false as the third argument, the value Delete passes for an external
			// call.
			return SendInvalidateForLinkedText(DeleteStPos, DeleteExPos, false);
		}
	}
}

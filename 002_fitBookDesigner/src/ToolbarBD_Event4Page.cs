/*
 * Moves pages of the book one slot, or one two-page spread, left or right, from the toolbar
 * buttons and from the thumbnail menu. The click handlers pick the direction, reversing it when
 * the thumbnail order is reversed. They pass it with the page index to PageThumbShiftCommon(bool,
 * int), which stores both in fields, makes that page current and opens a modal WaitAlertWin of
 * type PAGE_SHIFT. The parameterless PageThumbShiftCommon reads the stored direction, saves the
 * canvases and an undo snapshot, reorders PageDatas.PageDataList and the thumbnail images through
 * a permutation list, drops a blank page pair, then reloads and redraws the affected pages.
 * RebuildPageThumnailList lays the thumbnails back into PagePanel in groups of four slots, and a
 * timed popup warns about page order when the first pages are involved.
 */
using C1.WPF;
using Ionic.Zip;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace fit.BookDesigner
{
	/// <summary>
	/// ツールバー＋イベント処理のユーザ定義コントロール
	/// </summary>
	public partial class ToolbarBD : UserControl
	{
		/// <summary>
		/// Warning dialog shown instead of a shift that would move a two-page spread template from
		/// index 2 to the cover position; it asks the user to change that position to a non-spread
		/// template and retry.
		/// </summary>
		private void DispErrorMoveSpreadPageToTop()
		{
			MessageBox2.ShowOK("ページ位置「（表２）２・３」に「見開きテンプレート」がある場合、ページ移動を行って「表紙」と入れ替えることはできません。" + Environment.NewLine
			                 + "「（表２）２・３」を「見開きテンプレート」以外にしてから、再度実行してください。", "「表紙・裏表紙」への見開きテンプレート配置禁止", "了解(_O)", MessageBoxImage.Warning, 900);
		}

		/// <summary>
		/// ページ左シフトボタンイベント
		/// </summary>
		private void LeftShiftPage_Click(object sender, RoutedEventArgs e)
		{
			// Only checked when page movement is not restricted. From index 2 in normal order, or
			// index 1 in reversed order, a shift with a spread at index 2 puts that spread at
			// index 0 (traced through the permutation below). The ternary below reduces to
			// ShiftIsRight = PageThumbOpositeDir.
			if (!actSettings.RestrictPageMovement && ((!PageThumbOpositeDir && CurrentPageIdx == 2 && PageDatas.GetPageData(2).SpreadTwoPage)
			                                    || (PageThumbOpositeDir && CurrentPageIdx == 1 && PageDatas.GetPageData(2).SpreadTwoPage)))
			{
				DispErrorMoveSpreadPageToTop();
				return;
			}
			
			PageThumbShiftCommon(!PageThumbOpositeDir ? false : true, CurrentPageIdx);
		}

		/// <summary>
		/// ページ右シフトボタンイベント
		/// </summary>
		private void RightShiftPage_Click(object sender, RoutedEventArgs e)
		{
			// Mirror of the left button: the direction is !PageThumbOpositeDir, and the spread
			// check applies from index 1 in normal order or index 2 in reversed order.
			if (!actSettings.RestrictPageMovement && ((PageThumbOpositeDir && CurrentPageIdx == 2 && PageDatas.GetPageData(2).SpreadTwoPage)
			                                    || (!PageThumbOpositeDir && CurrentPageIdx == 1 && PageDatas.GetPageData(2).SpreadTwoPage)))
			{
				DispErrorMoveSpreadPageToTop();
				return;
			}
			
			PageThumbShiftCommon(PageThumbOpositeDir ? false : true, CurrentPageIdx);
		}

		/// <summary>
		/// サムネイルを右へ移動メニューイベント
		/// </summary>
		private void PageThumbRightMove_Click(object sender, RoutedEventArgs e)
		{
			// Thumbnail grid names are the prefix followed by a one-based number, so a name ending
			// in 3 gives index 2.
			int targetIndex = int.Parse(MouseEnteredPageGrid.Name.Substring(PAGE_THUMB_PREFIX.Length)) - 1;
			if (targetIndex == 0) return;	// フォーマット時のファイルのみは無視
			
			PageThumbShiftCommon(!PageThumbOpositeDir ? true : false, targetIndex);
		}

		/// <summary>
		/// サムネイルを左へ移動メニューイベント
		/// </summary>
		private void PageThumbLeftMove_Click(object sender, RoutedEventArgs e)
		{
			// Same parsing as the right-move item, with the opposite direction.
			int targetIndex = int.Parse(MouseEnteredPageGrid.Name.Substring(PAGE_THUMB_PREFIX.Length)) - 1;
			if (targetIndex == 0) return;	// フォーマット時のファイルのみは無視
			
			PageThumbShiftCommon(!PageThumbOpositeDir ? false : true, targetIndex);
		}

		/// <summary>
		/// ページシフトコモン
		/// </summary>
		private void PageThumbShiftCommon(bool ShiftIsRight, int selectIndex)
		{
			// The direction goes into a field because the parameterless PageThumbShiftCommon reads
			// ShiftIsRightCommon instead of taking arguments.
			ShiftIsRightCommon = ShiftIsRight;
			selectIndexForPageShift = selectIndex;
			// 移動処理はカレントページを動かすので、対象ページ（サムネイルのメニュー）へ先に切り替える
			if (selectIndexForPageShift != CurrentPageIdx)
				PageThumbnail_MouseLeftButtonDown(PageDatas.GetThumbnailGrid(selectIndexForPageShift), null);
			// The wait window receives this control and the PAGE_SHIFT type; ShowDialog does not
			// return until that window closes.
			WaitAlertWin wnd = new WaitAlertWin();
			wnd.toolbarBD = this;
			wnd.TypeOfProcess = WaitAlertWin.ProcessType.PAGE_SHIFT;
			wnd.ShowDialog();
		}

		/// <summary>
		/// ハイパーリンクオープン
		/// </summary>
		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			// Process.Start with the URI string lets the shell open it with its default handler,
			// such as the browser.
			Process.Start(e.Uri.ToString());
		}
		
		/// <summary>
		/// ページシャトル時の２っ目以後のページシフト警告表示
		/// </summary>
		private void PutPageShiftWarningToTooltip()
		{
			// Any earlier popup and timer are closed and stopped first; otherwise the old timer's
			// tick would close the new popup through the shared field before its seven seconds are
			// up.
			try
			{
				if (popupPageShiftWarning != null)
				{
					popupPageShiftWarning.IsOpen = false;
					popupPageShiftWarning = null;
				}
				if (dispatcherTimerTLT3 != null)
				{
					dispatcherTimerTLT3.Stop();
					dispatcherTimerTLT3 = null;
				}
				
				// White panel with a black one-pixel border, holding a wrapped note on page order
				// at binding and a link to the help page, placed relative to EditControlSPanel at
				// 450 right and 25 down.
				popupPageShiftWarning = new Popup();
				StackPanel PopupSPanel = new StackPanel() { Orientation = Orientation.Vertical, Margin = new Thickness(10),
				};
				Border burderPopup = new Border() {	Background = Brushes.White, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),	};
				burderPopup.Child = PopupSPanel;
				TextBlock TBMsg = new TextBlock() { TextWrapping = TextWrapping.Wrap, Text = "製本時の「ページ並び順」\n詳細は下記リンクへ\n（ブラウザが開きます）\n\n", };
				PopupSPanel.Children.Add(TBMsg);
				C1HyperlinkButton hyperlink = new C1HyperlinkButton() { NavigateUri = new Uri("https://manual.example/howto/howto-231/"), Content = "ページの並び順について",IsEnabled = true,};
				hyperlink.IsHitTestVisible = true;
				PopupSPanel.Children.Add(hyperlink);
				popupPageShiftWarning.Child = burderPopup;
				popupPageShiftWarning.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
				popupPageShiftWarning.PlacementTarget = EditControlSPanel;
				popupPageShiftWarning.HorizontalOffset = 450;
				popupPageShiftWarning.VerticalOffset = 25;
				popupPageShiftWarning.IsOpen = true;
				// Seven-second DispatcherTimer on the creating thread's dispatcher; its tick
				// closes the popup.
				dispatcherTimerTLT3 = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Normal);
				dispatcherTimerTLT3.Interval = new TimeSpan(0, 0, 7);
				dispatcherTimerTLT3.Tick += new EventHandler(ToolTipOffTimer3_Tick);
				dispatcherTimerTLT3.Start();
			}
			catch (Exception e)
			{
				DispExceptionMessage(e);
			}
		}
		/// <summary>
		/// One-shot: it stops and clears the timer field before closing the popup, so a tick
		/// arriving with the field already null does nothing.
		/// </summary>
		private void ToolTipOffTimer3_Tick(object sender, EventArgs e)
		{
			try
			{
				if (dispatcherTimerTLT3 != null)
				{
					dispatcherTimerTLT3.Stop();
					dispatcherTimerTLT3 = null;
					if (popupPageShiftWarning != null)
					{
						popupPageShiftWarning.IsOpen = false;
						popupPageShiftWarning = null;
					}
				}
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex);
			}
		}
		
		/// <summary>
		/// ページシフトコモン（別スレッド）
		/// </summary>
		public void PageThumbShiftCommon()
		{
			try
			{
				// NeedRedrawFrame forces a reload of the current page near the end;
				// SelectedPageChg records that a page was already loaded here, which suppresses
				// the 1-to-2 reload below.
				bool NeedRedrawFrame = false;
				bool SelectedPageChg = false;
				List<System.Windows.Controls.Image> ListPageThumbImage = new List<Image>();
				List<System.Windows.Controls.Image> ListPageThumbImageNew = new List<System.Windows.Controls.Image>();
				List<int> ListPageIndex = new List<int>();
				// In spread view with a non-spread current page, both pages of the visible pair
				// are saved through their own canvases, for index 5 pages 4 and 5. In reversed
				// order the left canvas is CanvasArea1R and the partner is saved only when not
				// blank.
				if (ViewSpreadTwoPage && !SpreadTwoPage)
				{
					Canvas CanvasAreaOld = CanvasAreaX;
					if (!PageThumbOpositeDir)
					{
						CanvasAreaX = CanvasArea1;
						SavePageContents((CurrentPageIdx / 2) * 2);
						// 見開き後左右ページ
						CanvasAreaX = CanvasArea2;
						SavePageContents((CurrentPageIdx / 2) * 2 + 1);
					}
					else
					{
						CanvasAreaX = CanvasArea1R;
						SavePageContents((CurrentPageIdx / 2) * 2);
						// 見開き後左右ページ
						if (!PageDatas.GetPageData((CurrentPageIdx / 2) * 2 + 1).IsEmptyPage)
						{
							CanvasAreaX = CanvasArea2;
							SavePageContents((CurrentPageIdx / 2) * 2 + 1);
						}
					}
					CanvasAreaX = CanvasAreaOld;
					NeedRedrawFrame = true;	// 枠線描画し直しのため
				}
				else	// 単ページ表示時はヌキ
					SavePageContents(CurrentPageIdx);
				
				// Whole-book snapshot taken before anything moves, named one past the current undo
				// index, and recorded in TempSaveFList and a TEMPLATE_CHG undo entry.
				string TempPageFN = AppDataDir + "\\" + TEMPCHG_SAVE_BOOK_FN + (UnDoMgr.UndoIndex + 1).ToString() + ".tmp";
				fileMgr.WriteBookData(TempPageFN, 1);
				TempSaveFList.Add(TempPageFN);
				
				UndoTemplateChg aTempTemplateChg = new UndoTemplateChg();
				aTempTemplateChg.DataFileName = TempPageFN;
				aTempTemplateChg.TemplateName = "";
				if (TemplateCategoryCB.SelectedItem != null && TemplateCategoryCB.SelectedItem is ComboBoxItem)
					aTempTemplateChg.TempCategoryName = (string)((ComboBoxItem)TemplateCategoryCB.SelectedItem).Content;
				AddToUndo(new [] {aTempTemplateChg}, UndoManager.DataTypes.TEMPLATE_CHG, CurrentPageIdx);

				// Detaches every thumbnail Image (unit grid, StackPanel, page StackPanel, Grid,
				// Image) into a list; a spread is followed by a null for its dummy second page so
				// list positions match page indices.
				int ii = 0;
				for (int i = 0 ; i < PagePanel.Children.Count ; i ++)
				{
					Grid aUnit4Grid = (Grid)PagePanel.Children[i];
					StackPanel ChildStackPanel = (StackPanel)aUnit4Grid.Children[0];
					for (int j = 0 ; j < ChildStackPanel.Children.Count ; j ++, ii ++)
					{
						StackPanel aPageSPanel = (StackPanel)ChildStackPanel.Children[j];
						
						ListPageThumbImage.Add((System.Windows.Controls.Image)((Grid)aPageSPanel.Children[0]).Children[0]);
						((Grid)aPageSPanel.Children[0]).Children.RemoveAt(0);
						if (PageDatas.GetPageData(ii).SpreadTwoPage)
						{
							ListPageThumbImage.Add(null);
							ii ++;	// ダミーページスキップのため
						}
					}
				}
				
				// リストでページデータのポインタの差し替えでシフトするように変更
				for (int i = 0 ; i < PageDatas.GetPageCount() ; i ++)
					ListPageIndex.Add(i);
				// ListPageIndex[i] is the old page that ends up at position i; NumToIncCurPageIdx
				// is how far the current page travels. The neighbouring indices written below are
				// not range-checked.
				int NumToIncCurPageIdx = 0;
				if (ShiftIsRightCommon)			// ページシフト右へ
				{
					// Current spread swaps its two slots with the next two: for index 4, positions
					// 4..7 take old pages 6,7,4,5 and the current page moves to 6.
					if (PageDatas.GetPageData(CurrentPageIdx).SpreadTwoPage)
					{	// カレントページが２ページ見開きの場合
						ListPageIndex[CurrentPageIdx + 2] = CurrentPageIdx;
						ListPageIndex[CurrentPageIdx + 3] = CurrentPageIdx + 1;
						ListPageIndex[CurrentPageIdx] = CurrentPageIdx + 2;
						ListPageIndex[CurrentPageIdx + 1] = CurrentPageIdx + 3;
						NumToIncCurPageIdx = 2;
					}
					else if (CurrentPageIdx + 1 < PageDatas.GetPageCount() && PageDatas.GetPageData(CurrentPageIdx + 1).SpreadTwoPage)
					{	// カレントページの次が２ページ見開きの場合
						ListPageIndex[CurrentPageIdx + 1] = CurrentPageIdx - 1;
						ListPageIndex[CurrentPageIdx + 2] = CurrentPageIdx;
						ListPageIndex[CurrentPageIdx - 1] = CurrentPageIdx + 1;
						ListPageIndex[CurrentPageIdx] = CurrentPageIdx + 2;
						NumToIncCurPageIdx = 2;
					}
					else
					{
						// Plain swap: for index 4, pages 4 and 5 trade places.
						ListPageIndex[CurrentPageIdx + 1] = CurrentPageIdx;
						ListPageIndex[CurrentPageIdx] = CurrentPageIdx + 1;
						NumToIncCurPageIdx = 1;
					}
				}
				else				// ページシフト左へ
				{
					// The two slots before the current page swap with the current slot and the one
					// after it: for index 6, positions 4..7 take old pages 6,7,4,5 and the current
					// index becomes 4.
					if (PageDatas.GetPageData(CurrentPageIdx - 1).SpreadTwoPage
					     || PageDatas.GetPageData(CurrentPageIdx).SpreadTwoPage)
					{	// カレントページの前が２ページ見開きの場合 or カレントページが２ページ見開きの場合
						ListPageIndex[CurrentPageIdx] = CurrentPageIdx - 2;
						ListPageIndex[CurrentPageIdx + 1] = CurrentPageIdx - 1;
						ListPageIndex[CurrentPageIdx - 2] = CurrentPageIdx;
						ListPageIndex[CurrentPageIdx - 1] = CurrentPageIdx + 1;
						NumToIncCurPageIdx = -2;
					}
					else
					{
						// Plain swap with the previous page.
						ListPageIndex[CurrentPageIdx] = CurrentPageIdx - 1;
						ListPageIndex[CurrentPageIdx - 1] = CurrentPageIdx;
						NumToIncCurPageIdx = -1;
					}
				}
				// Applies the permutation to pages and thumbnails; after the assignment
				// NewPageDataList is PageDatas.PageDataList, so the removals below change both.
				var NewPageDataList = new List<PageData>();
				for (int i = 0 ; i < PageDatas.GetPageCount() ; i ++)
				{
					NewPageDataList.Add(PageDatas.GetPageData(ListPageIndex[i]));
					ListPageThumbImageNew.Add(ListPageThumbImage[ListPageIndex[i]]);
				}
				PageDatas.PageDataList = NewPageDataList;

				RebuildPageThumnailList(ListPageThumbImageNew);
				
				// CurPageIdxOld keeps the pre-shift index for the cover and category checks; the
				// warning popup appears when either index is 0 or 1.
				int CurPageIdxOld = CurrentPageIdx;
				CurrentPageIdx = CurrentPageIdx + NumToIncCurPageIdx;
				if (CurrentPageIdx <= 1 || CurPageIdxOld <= 1)
					PutPageShiftWarningToTooltip();

				// Finds the first adjacent blank pair; it is removed only if a non-blank page
				// follows. If the pair ends the list or a third blank follows, nothing is removed.
				// Blanks at 4,5 with content at 6 give EmptyIdx 4.
				int EmptyIdx = -1;
				for (int i = 0 ; i < NewPageDataList.Count ; i ++)
				{
					// 空白ページ２つ並びを探す
					if (i + 1 < NewPageDataList.Count && NewPageDataList[i].IsEmptyPage
					    && NewPageDataList[i + 1].IsEmptyPage)
					{
						if ((i + 2 >= NewPageDataList.Count)
						    || (i + 2 < NewPageDataList.Count && NewPageDataList[i + 2].IsEmptyPage))
						{	// 空白ページの後、も空白ページだったら削除しない → 背表紙・表２・表３等と空白ページが重なるため
							break;
						}
						EmptyIdx = i;
						break;
					}
				}
				if (EmptyIdx != -1)
				{	// 空白ページ２つ並びがあったら、消す
					// Both removals use the same index because the first shifts the second blank
					// down into it; their thumbnail page panels leave the unit grids too.
					NewPageDataList.RemoveAt(EmptyIdx);
					NewPageDataList.RemoveAt(EmptyIdx);
					// 空白ページのサムネイルも外す
					StackPanel EmptyPageSPanel = (StackPanel)((Grid)ListPageThumbImageNew[EmptyIdx + 1].Parent).Parent;
					((StackPanel)EmptyPageSPanel.Parent).Children.Remove(EmptyPageSPanel);
					EmptyPageSPanel = (StackPanel)((Grid)ListPageThumbImageNew[EmptyIdx].Parent).Parent;
					((StackPanel)EmptyPageSPanel.Parent).Children.Remove(EmptyPageSPanel);
					
					// After rebuilding thumbnails and the last page, the current index drops by
					// two when the removed pair sat right before it. The current page's template
					// is then reread, or the spread flag cleared when it is blank or has no
					// template source.
					PageDatas.ReMakePageThumbnail();

					PageDatas.AdjustLastPage();
					
					// 空白ページ削除の位置がカレントページやカレントページの前なら、
					// カレントページはずれるので、補正してやる
					if (EmptyIdx == CurrentPageIdx - 2)
						CurrentPageIdx -= 2;
					// 左テンプレートだったら右テンプレートへ移動
					PageData PageDataNew = NewPageDataList[CurrentPageIdx];
					ChangeJustFitCanvas(PageDataNew.SpreadTwoPage, CurrentPageIdx);
					if (!PageDataNew.IsEmptyPage &&
						(File.Exists(PageDataNew.TemplateName) || PageDataNew.TemplateTextData != null))
						fileMgr.ReadTemplateFile(PageDataNew.TemplateName, null, false, PageDataNew, CurrentPageIdx);
					else
						SpreadTwoPage = false;
					NeedRedrawFrame = true;	// 枠線描画し直しのため
				}
				else
				{	// エンドページが最後の方で変更されていたら、最後を削除する
					// Without a blank pair, AdjustLastPage may still shrink the book; if the
					// current index is then past the end, the last page becomes current and is
					// loaded, setting SelectedPageChg.
					int ViewPageCountOld = PageDatas.GetPageCount();
					PageDatas.AdjustLastPage();
					if (ViewPageCountOld != PageDatas.GetPageCount() && CurrentPageIdx >= PageDatas.GetPageCount())
					{	// 最終ページが違うページを指していたら、背中テンプレートに移動してみる
						CurrentPageIdx = PageDatas.GetPageCount() - 1;
						PageData PageDataNew = PageDatas.GetPageData(CurrentPageIdx);
						ChangeJustFitCanvas(PageDataNew.SpreadTwoPage, CurrentPageIdx);
						if (File.Exists(PageDataNew.TemplateName) || PageDataNew.TemplateTextData != null)
							fileMgr.ReadTemplateFile(PageDataNew.TemplateName, null, false, PageDataNew,
							                         CurrentPageIdx);
		
						LoadPageContents(CurrentPageIdx);
						SelectedPageChg = true;
					}
				}
				PageDatas.ReNumberingPageLabel();
				SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), true);
				SetPageShiftButtonState();
				
				// In single-page view the facing page (next for even indices, previous for odd, so
				// 4 pairs with 5) is redrawn when it is non-spread, non-blank, with an OUTER or
				// USHAPED frame. CurrentPageIdx points at it only around LoadPageContents.
				if (!SpreadTwoPage)
				{	// 単ページ表示モードの場合
					PageData CurPageData = null;
					int CurPageIndex = 0;
					if (CurrentPageIdx % 2 == 0)
						CurPageData = PageDatas.GetPageData(CurPageIndex = CurrentPageIdx + 1);
					else
						CurPageData = PageDatas.GetPageData(CurPageIndex = CurrentPageIdx - 1);
					if (!CurPageData.SpreadTwoPage && !CurPageData.IsEmptyPage
					    && (CurPageData.FrameType == PageData.FrameTypes.OUTER || CurPageData.FrameType == PageData.FrameTypes.USHAPED))
					{	// 右ページが見開きページじゃない場合、次が左ページの場合、次も単ページ用枠線を描き直す
						ChangeJustFitCanvas(CurPageData.SpreadTwoPage, CurPageIndex);
						AllClearItemAndETC();
						if (File.Exists(CurPageData.TemplateName) || CurPageData.TemplateTextData != null)
								fileMgr.ReadTemplateFile(CurPageData.TemplateName,
								                         null, false, CurPageData, CurPageIndex);
						int CurPageIndexOld = CurrentPageIdx;
						CurrentPageIdx = CurPageIndex;
						LoadPageContents(CurPageIndex);
						CurrentPageIdx = CurPageIndexOld;
						WaitDrawFinishAndRemakePageThumb(CurPageIndex, true, false, null);
						NeedRedrawFrame = true;	// 枠線描画し直しのため
						SelectedPageChg = true;
					}
				}
				// 枠線描画が必要かどうか
				PageData PageDataCur = PageDatas.GetPageData(CurrentPageIdx);
				// Redraw when requested earlier, when the frame is OUTER in single-page view, or
				// whenever it is USHAPED, since the && binds only to the OUTER test.
				if (NeedRedrawFrame || (!SpreadTwoPage && (PageDataCur.FrameType == PageData.FrameTypes.OUTER))
					|| PageDataCur.FrameType == PageData.FrameTypes.USHAPED)
				{
					AllClearItemAndETC();
					if (File.Exists(PageDataCur.TemplateName) || PageDataCur.TemplateTextData != null)
						fileMgr.ReadTemplateFile(PageDataCur.TemplateName, 
						                         null, false, PageDataCur, CurrentPageIdx);
					LoadPageContents(CurrentPageIdx);
					WaitDrawFinishAndRemakePageThumb();
				}
				// Frames are redrawn from the lowest moved position onward, with CanvasAreaX saved
				// and restored. After a right shift that is one before the new index, or two when
				// the previous page is a spread above index 2: a plain swap ending at 5 starts at
				// 4.
				Canvas CanvasAreaOld2 = CanvasAreaX;
				// 全ページ枠線描き直し
				// フォントサイズがその場に適したサイズに調整し直されるため
				if (ShiftIsRightCommon)
				{
					int IdxStaPage2 = CurrentPageIdx;
					if (IdxStaPage2 > 2 && PageDatas.GetPageData(CurrentPageIdx - 1).SpreadTwoPage)
						IdxStaPage2 -= 2;
					else
						IdxStaPage2 --;
					ReDrawFrameDesignAfterAllPages(IdxStaPage2, true, true);
				}
				else
					ReDrawFrameDesignAfterAllPages(CurrentPageIdx, true, true);
				CanvasAreaX = CanvasAreaOld2;
				
				// In spread view the opposite canvas, selection line and canvas fit follow the new
				// pair.
				if (ViewSpreadTwoPage && !SpreadTwoPage)
				{	// 見開き表示の場合
					RedrawOpositeCanvasForViewSpread();
					SetViewSpreadTwoPageSelectLine();
					ChangeJustFitCanvas(PageDatas.GetPageData(CurrentPageIdx).SpreadTwoPage, CurrentPageIdx);
				}
				// Numbers are refreshed only from index 2: a non-blank page in single-page view
				// rebuilds numbers and titles, other cases redraw numbers on all canvases.
				if (CurrentPageIdx > 1)
				{
					if (!SpreadTwoPage && !ViewSpreadTwoPage && !PageDataCur.IsEmptyPage)
						RebuildPageNumbleAndTitle();
					else
						RedrawNumbleAllCanvas();	// ページ番号描き直し
				}
				// 裏表紙から表紙へループした場合
				// 裏表紙と表紙の背景が見開きテンプレートの場合はテンプレート再描画を行う
				// （この場合はフレームのページ番号リフレッシュシステムはスルーするため　裏表紙から表紙へのループ時は数字の初期化も行う）
				if ((CurrentPageIdx == 1 && CurPageIdxOld == 2)
				    || (CurrentPageIdx == 2 && CurPageIdxOld == 1 && !SelectedPageChg))
				{
					AllClearItemAndETC();
					if (File.Exists(PageDataCur.TemplateName) || PageDataCur.TemplateTextData != null)
						fileMgr.ReadTemplateFile(PageDataCur.TemplateName,
						                         null, false, PageDataCur, CurrentPageIdx);
					LoadPageContents(CurrentPageIdx);
				}
				CanvasAreaX.Focus();
				ControlPage3ButtonVisibility();
				ChangeItemAttrAreaVisibility();
				// The template category box is updated when the shift started at index 0 or 1, or
				// went from 2 to below 2.
				if ((CurPageIdxOld == 0 || CurPageIdxOld == 1) ||
				    (CurPageIdxOld == 2 && CurrentPageIdx < 2))
				{
					bool templateCategoryIsD = (CurrentPageIdx >= 2
					                            && !(CurPageIdxOld < 2));
					UpdateTemplateCategoryCB(templateCategoryIsD);
				}
			}
			catch (Exception e)
			{
				DispExceptionMessage(e);
			}
		}
		
		/// <summary>
		/// ページシフトでPagePanel.Childrenを差し替え
		/// </summary>
		public void RebuildPageThumnailList(List<Image> ListPageThumb)
		{
			// Null means a reorder rather than a shift, so the images are detached here the same
			// way, one entry per page index with nulls for spread dummies.
			if (ListPageThumb == null)
			{	// ページシフトでなく並び替えの場合（リスト入れ替えがあるので）
				ListPageThumb = new List<System.Windows.Controls.Image>();
				int ii = 0;
				for (int i = 0 ; i < PagePanel.Children.Count ; i ++)
				{
					Grid aUnit4Grid = (Grid)PagePanel.Children[i];
					StackPanel ChildStackPanel = (StackPanel)aUnit4Grid.Children[0];
					for (int j = 0 ; j < ChildStackPanel.Children.Count ; j ++, ii ++)
					{
						StackPanel aPageSPanel = (StackPanel)ChildStackPanel.Children[j];
						
						ListPageThumb.Add((Image)((Grid)aPageSPanel.Children[0]).Children[0]);
						((Grid)aPageSPanel.Children[0]).Children.RemoveAt(0);
						if (PageDatas.GetPageData(ii).SpreadTwoPage)
						{
							ListPageThumb.Add(null);
							ii ++;	// ダミーページスキップのため
						}
					}
				}
			}
			// PagePanel is refilled: a new unit grid starts whenever counter j2 is 0 and the page
			// goes into the last grid. A spread takes two slots and skips its dummy index, so the
			// null is never read; the counter wraps at 4. With a spread at 2, pages 0–2 fill one
			// grid and page 4 starts the next.
			PagePanel.Children.Clear();
			int j2 = 0;
			for (int i = 0 ; i < PageDatas.PageDataList.Count ; i ++)
			{
				if (j2 == 0)
					PageDatas.CreateUnit4Grid();
				int LastUnit4Page = PagePanel.Children.Count - 1;
				Grid Unit4Grid = (Grid)PagePanel.Children[LastUnit4Page];
				PageData PageDataNew = PageDatas.PageDataList[i];
				// An image still inside a Grid is removed first, since a WPF element can have only
				// one parent before AddCanvasPageImage takes it.
				if (ListPageThumb[i].Parent != null && ListPageThumb[i].Parent.GetType() == typeof(Grid))
					((Grid)ListPageThumb[i].Parent).Children.Remove(ListPageThumb[i]);
				// サムネイルを戻す
				AddCanvasPageImage(Unit4Grid, i, false, 0, PageDataNew.SpreadTwoPage, false,
				                   PageDataNew.SpreadTwoPage, ListPageThumb[i], false, true, PageDatas.PageDataList[i].SpreadTwoPage);
				j2 ++;
				if (PageDatas.PageDataList[i].SpreadTwoPage)
				{	// ２ページ見開きの場合、ダミーページスキップ
					i ++;
					j2 ++;
				}
				if (j2 >= 4)
					j2 = 0;	// 4個ごとで折り返し
			}
		}
	}
}

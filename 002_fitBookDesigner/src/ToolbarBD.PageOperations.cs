/*
 * Handles page navigation, page insertion, page addition and page deletion for the book designer
 * toolbar, along with keeping the template category combo box in step with the current page. Click
 * and menu handlers check the request, save the current page and store the target page or page
 * count in fields such as ChangeToPageIndex, RequiredInsertPageCnt and AddPageCountForAfterExe.
 * Each one then opens a modal WaitAlertWin tagged with the kind of operation. The matching public
 * Execute methods read those fields back and do the real work on PageDatas and the canvases. Those
 * fields, plus CurrentPageIdx and CanvasAreaX, are the shared state that ties each handler to its
 * Execute step.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace fit.BookDesigner
{
	/// <summary>
	/// Toolbarコントロールのカスタマイズ
	/// </summary>
	public partial class ToolbarBD : UserControl
	{
		#region グローバル変数
		#region publicメソッド
		/// <summary>
		/// ページ変更実行
		/// </summary>
		/// <param name="parameters">Parameter</param>
		public void ChangePageExecute(params object[] parameters)
		{
			// The target index and thumbnail grid come from fields that
			// PageThumbnail_MouseLeftButtonDown sets before it opens the wait window, not from the
			// parameters. Any exception, including a bad cast of parameters[0], is caught at the
			// end and shown to the user.
			try
			{
				int CPageIdx = ChangeToPageIndex;
				bool LoadProc = (parameters != null && parameters.Length > 0) ? (bool)parameters[0] : false;

				Grid ChgPageGrid = ChangePageGrid;
				// When both the old and the new index are 2 or higher, UpdateTemplateCategoryCB
				// skips rebuilding the category combo box and only re-syncs it. Moving to or from
				// index 0 or 1 always rebuilds it.
				bool PrevSameSpread = CurrentPageIdx >= 2 && CPageIdx >= 2;
				PageData CurPd = PageDatas.GetPageData(CurrentPageIdx);
				bool IsSpreadPage = PageDatas.IsSpreadTwoPage(ChgPageGrid);

				// Handles and the selection are cleared first, so that the save below does not
				// record a half-selected state.
				resetHandleChip();
				resetSelectedItem();

				PageData pd = PageDatas.GetPageData(CPageIdx);

				//今のページのコンテンツを記憶しておく
				if (!CurPd.IsEmptyPage)
				{
					// The page being left is saved, with its thumbnail redrawn, only if it is not
					// an empty page. Without this step, its edits would be lost when the canvases
					// are cleared below.
					WaitDrawFinishAndRemakePageThumb();
					SavePageContents(CurrentPageIdx);
				}

				// Fast path inside one spread: for example, from page index 4 to index 5 in
				// two-page view. Both halves are already drawn, so only the thumbnail selection
				// and the active canvas (right side, CanvasArea2) change, and nothing is reloaded.
				if (ViewSpreadTwoPage &&	//見開き表示、かつ
						!IsSpreadPage &&	//移動先ページが見開きテンプレートでない、かつ
						CPageIdx % 2 == 1 &&	//移動先が奇数ページ、かつ
						CurrentPageIdx + 1 == CPageIdx	//現在ページが移動先より１つ小さい
				   )						//ならば、見開き内で表示側のみ切り替える
				{
					SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), false);
					SetPageThumbnailState(ChgPageGrid, true);
					if (!CurPd.IsEmptyPage)
						WaitDrawFinishAndRemakePageThumb();
					else
						TemplateListBox.SelectedIndex = TemplateSelectIdx = -1;
					CurrentPageIdx = CPageIdx;
					// CurrentPageIdx already equals CPageIdx here, so this fires only when the
					// target is below 2, that is, the move from index 0 to index 1.
					if (CurrentPageIdx < 2 || CPageIdx < 2)
						TemplateCategoryCB_SelectionChanged(null, null);
					CanvasAreaX = CanvasArea2;
					SetViewSpreadTwoPageSelectLine();
					ChangeTemplateSelectionState();
					SetPageShiftButtonState();
					UpdateTemplateCategoryCB(PrevSameSpread);
					ControlPage3ButtonVisibility();
					ChangeItemAttrAreaVisibility();
					FrameInfoToScreen(PageDatas.GetPageData(CurrentPageIdx));
					return;
				}

				// Mirror of the previous fast path, for example from index 5 back to index 4. The
				// left canvas becomes active, and it is CanvasArea1R instead of CanvasArea1 when
				// thumbnails run in the reversed direction.
				if (ViewSpreadTwoPage &&	//見開き表示、かつ
						!IsSpreadPage &&	//移動先ページが見開きテンプレートでない、かつ
						CPageIdx % 2 == 0 &&	//移動先が偶数ページ、かつ
						CurrentPageIdx - 1 == CPageIdx	//現在ページが移動先より１つ大きい
				   )						//ならば、見開き内で表示側のみ切り替える
				{
					SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), false);
					SetPageThumbnailState(ChgPageGrid, true);
					if (!CurPd.IsEmptyPage)
						WaitDrawFinishAndRemakePageThumb();
					else
						TemplateListBox.SelectedIndex = TemplateSelectIdx = -1;
					CurrentPageIdx = CPageIdx;
					if (CurrentPageIdx < 2 || CPageIdx < 2)
						TemplateCategoryCB_SelectionChanged(null, null);
					if (!PageThumbOpositeDir)
						CanvasAreaX = CanvasArea1;
					else
						CanvasAreaX = CanvasArea1R;
					SetViewSpreadTwoPageSelectLine();
					ChangeTemplateSelectionState();
					SetPageShiftButtonState();
					UpdateTemplateCategoryCB(PrevSameSpread);
					ControlPage3ButtonVisibility();
					ChangeItemAttrAreaVisibility();
					FrameInfoToScreen(PageDatas.GetPageData(CurrentPageIdx));
					return;
				}

				//
				//見開きで、移動先が偶数ページの場合、
				//移動先Pageを右用キャンバスに表示する
				//
				Image firsti = null;
				Line firstl = null;
				// Picks the canvas for the target in two-page view. Even indexes go left
				// (CanvasArea1, or CanvasArea1R when reversed and the template is not a spread),
				// and odd indexes go right. The blank-page image and line on that canvas are shown
				// only when the target page is empty.
				if (ViewSpreadTwoPage)
				{
					if (CPageIdx % 2 == 0)
					{
						if (!PageThumbOpositeDir || IsSpreadPage)
							CanvasAreaX = CanvasArea1;
						else
						{
							CanvasAreaX = CanvasArea1R;
							CanvasArea1R.Visibility = Visibility.Visible;
						}
					}
					else
						CanvasAreaX = CanvasArea2;
					GetBlankPageImageAndLine(ref firstl, ref firsti, CanvasAreaX);
					if (pd.IsEmptyPage)
						firstl.Visibility = firsti.Visibility = Visibility.Visible;
					else
						firstl.Visibility = firsti.Visibility = Visibility.Hidden;
				}

				//
				//見開き表示で、移動先が見開きテンプレートでない場合
				//反対側のPageを表示する
				//
				if (ViewSpreadTwoPage &&
						!IsSpreadPage)
				{
					// Works out the other half of the target's pair. For target 7, evenp is true
					// and opos = 3*2+0 = 6, drawn on the left canvas. For target 6, evenp is false
					// and opos = 3*2+1 = 7, drawn on CanvasArea2.
					bool evenp = CPageIdx % 2 == 1;
					int opos = (CPageIdx / 2) * 2 + (evenp ? 0 : 1);

					pd = PageDatas.GetPageData(opos);
					Canvas cv = evenp ? CanvasArea1 : CanvasArea2;
					if (PageThumbOpositeDir && evenp) cv = CanvasArea1R;

					// The opposite canvas is fully cleared before its template and contents load.
					// A template is read only when the file exists or text data is held in memory.
					AllClearItemAndETC(cv);
					if (File.Exists(pd.TemplateName) || pd.TemplateTextData != null)
						fileMgr.ReadTemplateFile(pd.TemplateName, cv, false, pd, opos);
					LoadPageContents(opos, cv, false);
				}

				//
				//ページ移動先の、テンプレート及びコンテントロード
				//
				if (ViewSpreadTwoPage && !IsSpreadPage)
					pd = PageDatas.GetPageData(CPageIdx);
				// TempSkip records that a template was read. When no template exists, the spread
				// flag is taken straight from the page data, because no template read will set it.
				AllClearItemAndETC();       //既存アイテムのクリア
				bool TempSkip = false;
				if (File.Exists(pd.TemplateName) || pd.TemplateTextData != null)
				{
					fileMgr.ReadTemplateFile(pd.TemplateName, CanvasAreaX, false, pd, CPageIdx);
					TempSkip = true;
				}
				else
				{
					SpreadTwoPage = pd.SpreadTwoPage;
				}

				// In two-page view with a non-spread template, the contents are loaded here onto
				// the chosen canvas. The later LoadPageContents calls are then skipped for this
				// case.
				if (ViewSpreadTwoPage && !IsSpreadPage)	//見開き表示で、移動先が見開きテンプレートでない場合
					LoadPageContents(CPageIdx, CanvasAreaX, false);

				//移動先のサムネイルを選択状態、移動元のサムネイルを非選択状態にする
				SetPageThumbnailState(ChgPageGrid, true);
				// ChgPageGrid is reused to hold the old page's thumbnail, so after this line it no
				// longer refers to the target grid.
				if ((ChgPageGrid = PageDatas.GetThumbnailGrid(CurrentPageIdx)) != null)
					SetPageThumbnailState(ChgPageGrid, false);

				CurrentPageIdx = CPageIdx;      //移動先ページを保存

				//
				//見開き時、左右どちらかを表示させているとき
				//
				if (ViewSpreadTwoPage && !SpreadTwoPage)
					SetViewSpreadTwoPageSelectLine();
				else
					SetPageSelectLine();

				ChangeTemplateSelectionState();	//ページ切り替え時、選択状態をかえる

				//
				//指定ページの先頭にタイトル、最終に、全体のページ数をつける。
				//
				if (CurrentPageIdx >= 2)
				{
					if (ViewSpreadTwoPage && !IsSpreadPage)
					{
						if (!PageDatas.GetPageData(CurrentPageIdx / 2 * 2).IsEmptyPage)
							if (!PageThumbOpositeDir) 
								AddPageNumberAndPageTitle(CanvasArea1, CurrentPageIdx / 2 * 2);
							else
								AddPageNumberAndPageTitle(CanvasArea1R, CurrentPageIdx / 2 * 2);
						if (!PageDatas.GetPageData(CurrentPageIdx / 2 * 2 + 1).IsEmptyPage)
							AddPageNumberAndPageTitle(CanvasArea2, CurrentPageIdx / 2 * 2 + 1);
					}
					else
						AddPageNumberAndPageTitle(CanvasArea1, CurrentPageIdx);
				}

				//
				//４ページユニットGridを求める
				//
				if ((ChgPageGrid = PageDatas.GetThumbnailGrid(CurrentPageIdx)) != null)
					PageUnit4Grid = (Grid)((StackPanel)((StackPanel)ChgPageGrid.Parent).Parent).Parent;

				//
				//LoadProc=trueの場合ページ切り替え毎に、それぞれのページの内容を表示する。
				//
				if (TempSkip && (!ViewSpreadTwoPage || SpreadTwoPage))
					LoadPageContents(CurrentPageIdx, LoadProc);
				else if (pd.IsEmptyPage)
					LoadPageContents(CurrentPageIdx);

				UpdateTemplateCategoryCB(PrevSameSpread);

				ChangeItemAttrAreaVisibility();

				//空白ページならページ追加ボタンを非表示にする
				pd = PageDatas.GetPageData(CurrentPageIdx);
				// The add-page button is collapsed when the page is empty.
				Toolbar_AddPage2.Visibility = (pd.IsEmptyPage) ? Visibility.Collapsed : Visibility.Visible;

				//画像リスト、イラストリストが存在していたら、ファイルを読み直す
				CheckAndReDispImageAndIllustListBox();

				//ページ削除ボタン、ページ挿入ボタン制御
				ControlPage3ButtonVisibility();
				// Clears any in-progress selection state on the active canvas, just as a click on
				// empty canvas space would.
				SetPageShiftButtonState();

				//選択中の状態を行っている処理のあるとき解除
				CancelProcessByCanvasSpaceClick(CanvasAreaX, null);
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex);
			}
		}

		/// <summary>
		/// ページサムネイルクリックイベント
		/// </summary>
		/// <param name="sender">Grid</param>
		/// <param name="e">MouseButtonEvent</param>
		public void PageThumbnail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Stores the target page and opens the CHANGE_PAGE wait window, whose work
			// ChangePageExecute carries out. Clicking the current page is a no-op, except that a
			// repeat click on index 0 rebuilds the category combo box.
			try
			{
				Grid cPanel = (Grid)sender;
				// The page index is the number after PAGE_THUMB_PREFIX in the grid name, minus 1.
				// For example, a suffix of "3" gives index 2, and a suffix of "0" gives -1, which
				// is rejected below. A suffix that is not a number throws into the catch.
				int nIndex = Int32.Parse(cPanel.Name.Substring(PAGE_THUMB_PREFIX.Length)) - 1;
				if ((CurrentPageIdx) != nIndex)
					TemplateListBox.SelectedIndex = TemplateSelectIdx = -1;

				// Pending text input is committed before the page changes; otherwise the zoom is
				// put back to its original settings.
				if (currentTA != null)
					textInputFinish();
				else
					BackToOriginalZoomSettings();

				if (sender != null)
					SendMessageToServer(String.Format("MSG: ページ替え({0}/{1})が選択されました\n",
								nIndex + 1, PageDatas.GetPageCount()));

				PageData pd = PageDatas.GetPageData(CurrentPageIdx);
				bool IsSpreadPage = PageDatas.IsSpreadTwoPage(cPanel);
				bool PrevSameSpread = CurrentPageIdx >= 2 && nIndex >= 2;

				if (nIndex == -1 || CurrentPageIdx == nIndex)
				{
					if (nIndex == 0 && CurrentPageIdx == nIndex)
						ReMakeCategoryComboBox();
					return;
				}

				//マウスUPイベントが出ていない場合のためここでキャプチャーを解除
				if (selectedImage != null && selectedImage.IsMouseCaptured)
					selectedImage.ReleaseMouseCapture();
				if (drawMode == DRAW_MODE.MOVE_IMAGE_PRE)
					drawMode = DRAW_MODE.DRAW_NONE;

				// These two fields are the handoff to ChangePageExecute. ShowDialog blocks until
				// the wait window closes.
				ChangeToPageIndex = nIndex;
				ChangePageGrid = cPanel;
				WaitAlertWin wa = new WaitAlertWin();
				wa.TypeOfProcess = WaitAlertWin.ProcessType.CHANGE_PAGE;
				wa.toolbarBD = this;
				wa.ShowDialog();
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex);
			}
		}

		/// <summary>
		/// テンプレートコンボボックス、データの切り替え
		/// </summary>
		/// <param name="SameBodyPage"></param>
		public void UpdateTemplateCategoryCB(bool SameBodyPage)
		{
			// Rebuilding the category list can be slow, so the wait cursor is shown for the
			// duration and the previous override is then restored.
			if (!SameBodyPage)
			{
				Cursor BakCursor = Mouse.OverrideCursor;
				Mouse.OverrideCursor = Cursors.Wait;
				ReMakeCategoryComboBox();

				//ページ毎カテゴリー同期CBがオンならば、自動で選択状態にする
				ChangeIfSyncCategoryCB();

				ChangeTemplateSelectionState();
				Mouse.OverrideCursor = BakCursor;
			}
			else
				ChangeIfSyncCategoryCB();
		}
		#endregion

		#region privateメソッド
		/// <summary>
		/// With per-page sync checked and an existing template file, selects the category whose
		/// name equals the template's parent folder. For "...\\Magazine\\a.xml", that folder is
		/// "Magazine". The first match wins, and no match leaves the selection unchanged.
		/// </summary>
		private void ChangeIfSyncCategoryCB()
		{
			//"ページ毎同期"のチェック状態ならば、同一カテゴリーを選択する
			if (TemplateSyncCategory.IsChecked == true)
			{
				PageData pd = PageDatas.GetPageData(CurrentPageIdx);
				//空白ではないテンプレート名が設定されているか？
				if (File.Exists(pd.TemplateName))
				{
					string[] dirNames = pd.TemplateName.Split('\\');
					string szCat = dirNames[dirNames.Length - 2];
					//カテゴリーのインデックスを見つける
					for (int i = 0; i < RealCategoryList.Count; i++)
					{
						if (RealCategoryList[i] == szCat)
						{
							TemplateCategoryCB.SelectedIndex = i;
							break;
						}
					}
				}
			}
		}

		#region Windowからの動作指示処理
		/// <summary>
		/// Invoking an empty action at ContextIdle priority blocks until the dispatcher has
		/// processed all higher-priority work, including layout and rendering.
		/// </summary>
		public void WaitForDrawingFinish()
		{
			//待ち手段に、描画優先処理実施方法を見つけて使ってみた
			this.Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
		}
		#endregion

		//
		// ページの操作「左挿入」が押された
		//
		/// <summary>
		/// ページ左挿入メニュー
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void PageThumbInsert_Click(object sender, RoutedEventArgs e)
		{
			// The insert popup is closed and dropped before the menu is built. The label at index
			// 2 of the popup's first WrapPanel holds the template path, which decides whether the
			// template is a spread.
			try
			{
				TempInsertPopup.IsOpen = false;
				TempInsertPopup = null;

				//コンテキストメニューの生成
				ContextMenu ctx = new ContextMenu();
				PageInsertMenu = ctx;

				WrapPanel wp = (WrapPanel)TempInsertGrid.Children[0];
				Label lb = ((Label)wp.Children[2]);
				PaperInfo pinfo = fileMgr.GetPaperInfoFromTemplate((string)lb.Content);

				//
				//ページメニュー
				if (!pinfo.SpreadTwoPage)
				{
					// The one-page item is offered only for non-spread templates. Item names end
					// in the page count after '_', which InsertPageMenuClick parses. The "_X" item
					// asks for a count in a dialog instead.
					MenuItem item = new MenuItem();
					item.Header = "１ページ挿入(_1)";
					item.Name = "MenuAddPage_1";
					Image im = new Image();
					im.Source = new BitmapImage(
						new Uri("pack://application:,,,/Resources/PageSimple16.png", UriKind.RelativeOrAbsolute));
					double d;
					im.Width = im.Height = d = 16;
					item.Icon = im;
					item.Click += new RoutedEventHandler(InsertPageMenuClick);
					ctx.Items.Add(item);
				}

				MenuItem item2 = new MenuItem();
				item2.Header = "２ページ挿入(_2)";
				item2.Name = "MenuAddPage_2";
				Image im2 = new Image();
				im2.Source = new BitmapImage(
					new Uri("pack://application:,,,/Resources/Page2sides16.png", UriKind.RelativeOrAbsolute));
				double d2;
				im2.Width = im2.Height = d2 = 16;
				item2.Icon = im2;
				item2.Click += new RoutedEventHandler(InsertPageMenuClick);
				ctx.Items.Add(item2);

				MenuItem item3 = new MenuItem();
				item3.Header = "４ページ挿入(_4)";
				item3.Name = "MenuAddPage_4";
				Image im3 = new Image();
				im3.Source = new BitmapImage(
					new Uri("pack://application:,,,/Resources/Page4Sides16.png", UriKind.RelativeOrAbsolute));
				double d4;
				im3.Width = im3.Height = d4 = 16;
				item3.Icon = im3;
				item3.Click += new RoutedEventHandler(InsertPageMenuClick);
				ctx.Items.Add(item3);

				MenuItem item4 = new MenuItem();
				item4.Header = "指定ページ数を挿入...(_N)";
				item4.Name = "MenuAddPage_X";
				Image im4 = new Image();
				im4.Source = new BitmapImage(
					new Uri("pack://application:,,,/Resources/PageMultiple16.png", UriKind.RelativeOrAbsolute));
				double d3;
				im4.Width = im4.Height = d3 = 16;
				item4.Icon = im4;
				item4.Click += new RoutedEventHandler(InsertPageMenuClick);
				ctx.Items.Add(item4);

				ctx.Closed += new RoutedEventHandler(PageInsertMenu_Closed);
				ctx.IsOpen = true;
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex);
			}
		}

		/// <summary>
		/// Clearing the reference lets other code see that the insert menu is no longer open.
		/// </summary>
		private void PageInsertMenu_Closed(object sender, RoutedEventArgs e)
		{
			PageInsertMenu = null;
		}

		/// <summary>
		/// Returns true when the addition fits, despite its name. Empty pages after the current
		/// page are subtracted from the total. For example, with a limit of 20, 18 pages, 4 added
		/// and 2 empty pages afterwards: 18+4-2 = 20, which is allowed.
		/// </summary>
		private bool CheckLimitMaxPageCountOver(int AddPageCount)
		{
			bool retval = true;
			if (LimitMaxPage >= PageDatas.GetPageCount() + AddPageCount)
				return retval;

			//追加ページ数＋現在のページ数＞LimitMaxPageの場合に
			//追加部分の現在のページ数以降の空白ページ数をカウントして、
			//LimitMaxPage　＞＝　PageDatas.GetPageCount() + AddPageCount - 空白ページ数
			//ならば okにする
			//
			//現在ページ以降のページをサーチし、
			//空白ページをカウントする
			int cv = 0;
			for (int i = CurrentPageIdx + 1; i < PageDatas.GetPageCount(); i++)
			{
				//Book Data上から空白ページ数をカウント
				if (PageDatas.GetPageData(i).IsEmptyPage)
					cv++;
			}
			return (LimitMaxPage >= PageDatas.GetPageCount() + AddPageCount - cv);
		}

		//
		// ページの挿入系(Click)
		//
		private void InsertPageMenuClick(object sender, RoutedEventArgs e)
		{
			// A null sender means a repeat request, which reuses the stored RequiredInsertPageCnt
			// and records no undo snapshot. For "MenuAddPage_4", the text after '_' gives a count
			// of 4.
			try
			{
				PageInsertMenu = null;

				int PageCount = 0;
				if (sender != null)
				{
					MenuItem cmd = (MenuItem)sender;
					if (cmd.Name == "MenuAddPage_X")
					{
						AddPageWindow dlg = new AddPageWindow();
						if (dlg.ShowDialog() != true)
							return;
						PageCount = (int)dlg.PageCount.Value;
					}
					else
					{
						int off = cmd.Name.IndexOf('_');
						PageCount = int.Parse(cmd.Name.Substring(off + 1));
					}
					RequiredInsertPageCnt = PageCount;
					SendMessageToServer(string.Format(
						"MSG: ページ挿入({0}[P])が選択されました\n", PageCount));
				}
				else
					PageCount = RequiredInsertPageCnt;

				if (!CheckLimitMaxPageCountOver(PageCount))
				{
					string szMsg = string.Format("指定の追加ページ数({0})を追加すると最大ページ数({1})を越えてしまいます。", PageCount, LimitMaxPage);
					MessageBox2.ShowOK(szMsg, "ページ追加",
						"了解(_O)", MessageBoxImage.Error);
					return;
				}

				// The current page is deselected and saved before the book snapshot is written, so
				// the snapshot includes its latest edits.
				SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), false);
				WaitDrawFinishAndRemakePageThumb();
				SavePageContents(CurrentPageIdx);

				//
				//ページの挿入
				//
				WrapPanel wp = (WrapPanel)TempInsertGrid.Children[0];
				Label lb = ((Label)wp.Children[2]);
				PaperInfo pinfo = fileMgr.GetPaperInfoFromTemplate((string)lb.Content);

				if (sender != null)
				{
					// The whole book is written to a temp file named with the next undo index. The
					// file name is tracked in TempSaveFList and stored in an UndoInsertPage record
					// for the current page.
					String tempsfn = AppDataDir + "\\" + TEMPCHG_SAVE_BOOK_FN + (UnDoMgr.UndoIndex + 1).ToString() + ".tmp";
					fileMgr.WriteBookData(tempsfn, 1);
					TempSaveFList.Add(tempsfn);

					UndoInsertPage undo = new UndoInsertPage();
					undo.DataFileName = tempsfn;
					AddToUndo(new Object[] { (Object)undo }, UndoManager.DataTypes.INSERT_PAGE, CurrentPageIdx);
				}

				//見開きテンプレートを奇数ページに挿入する場合は、偶数ページ側へずらす
				if (pinfo.SpreadTwoPage && CurrentPageIdx % 2 == 1)
				{
					SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), false);
					CurrentPageIdx--;
				}

				//
				//ページ挿入処理の実行
				//
				WaitAlertWin wa = new WaitAlertWin();
				wa.toolbarBD = this;
				wa.TypeOfProcess = WaitAlertWin.ProcessType.PAGE_INSERT;
				wa.ShowDialog();
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex);
			}
		}

		//
		// ページの挿入
		//
		public void InsertPageExecute()
		{
			// Does the insertion that InsertPageMenuClick prepared, using RequiredInsertPageCnt
			// and the template in the insert popup.
			WrapPanel wp = (WrapPanel)TempInsertGrid.Children[0];
			Label lb = ((Label)wp.Children[2]);
			PaperInfo pinfo = fileMgr.GetPaperInfoFromTemplate((string)lb.Content);
			PageData pdt = new PageData(pinfo.SpreadTwoPage, (string)lb.Content, null, null, null, null);

			//挿入ページの位置調整
			CheckAndChangeVacant3PagesPos();

			Grid unitpanel = PageUnit4Grid;
			// At the start of a four-page unit, the unit used is PagePanel child (index-1)/4. For
			// example, index 8 uses child 1, since 7/4 = 1.
			if (CurrentPageIdx % 4 == 0)
				unitpanel = (Grid)PagePanel.Children[(CurrentPageIdx - 1) / 4];
			bool PrevSpreadF = PageDatas.GetPageData(CurrentPageIdx - 1).SpreadTwoPage;
			SpreadTwoPage = pinfo.SpreadTwoPage;

			// This is measured before AddPage. The old contents are reloaded afterwards only when
			// the page already used the inserted template.
			bool SameTemplateF = PageDatas.GetPageData(CurrentPageIdx).TemplateName == (string)lb.Content;

			// Insertion starts one page before the current one, or two pages before when the
			// previous page belongs to a spread, so the new pages are not placed inside a spread
			// pair.
			PageDatas.AddPage(CurrentPageIdx - (PrevSpreadF ? 2 : 1), RequiredInsertPageCnt,
						pdt, false, true, PageDatas.GetPageData(CurrentPageIdx), unitpanel, PrevSpreadF);

			// A spread landing on an odd index is snapped to the even start of its pair, and the
			// right canvas switches to the left one.
			if (SpreadTwoPage && CurrentPageIdx % 2 == 1)
			{
				CurrentPageIdx = CurrentPageIdx / 2 * 2;
				if (CanvasAreaX == CanvasArea2)
					CanvasAreaX = CanvasArea1;
			}

			AllClearItemAndETC();
			fileMgr.ReadTemplateFile((string)lb.Content, null, false, null, CurrentPageIdx);
			if (SameTemplateF)
				LoadPageContents(CurrentPageIdx);

			WaitDrawFinishAndRemakePageThumb();

			SetPageThumbnailState(
				PageDatas.GetThumbnailGrid(CurrentPageIdx), true);

			// Renumbering runs after the last page is adjusted, so the labels match the final page
			// list.
			PageDatas.AdjustLastPage();
			PageDatas.ReNumberingPageLabel();


			//画像リスト、イラストリストが存在していたら、ファイルを読み直す
			CheckAndReDispImageAndIllustListBox();

			SetPageShiftButtonState();

			//見開き状態ならば、見開き用の選択線をセットする
			if (ViewSpreadTwoPage && !SpreadTwoPage)
				SetViewSpreadTwoPageSelectLine();
			else
				SetPageSelectLine();
			// Marks the book data as changed, and the button states are then refreshed.
			PageDatas.SetTouchFlag();

			ControlPage3ButtonVisibility();
			SetPageShiftButtonState();

			ChangeItemAttrAreaVisibility();
		}

		//
		// 右側にページ追加
		//
		private void AddPageMenuClick(object sender, RoutedEventArgs e)
		{
			// A name starting with "MenuAddPageT_" sets OnePage2TwoPage, which AddPageExecute
			// passes to PageDatas.AddPage. The "_X" variants read the count from a dialog, and the
			// others parse the suffix.
			try
			{
				int PageCount = 0;
				MenuItem cmd = (MenuItem)sender;
				if (cmd.Name == "MenuAddPage_X")
				{
					AddPageWindow dlg = new AddPageWindow();
					dlg.ShowDialog();
					if (dlg.DialogResult != true)
						return;
					PageCount = (int)dlg.PageCount.Value;
				}
				else if (cmd.Name == "MenuAddPageT_X")
				{
					AddPageWindow dlg = new AddPageWindow();
					dlg.AddTitleLabel.Content = "(見開きページ) 指定ページ数を追加";
					dlg.ShowDialog();
					if (dlg.DialogResult != true)
						return;
					PageCount = (int)dlg.PageCount.Value;
				}
				else
				{
					int off = cmd.Name.IndexOf('_');
					PageCount = int.Parse(cmd.Name.Substring(off + 1));
				}

				OnePage2TwoPage = cmd.Name.StartsWith("MenuAddPageT_");

				if (!CheckLimitMaxPageCountOver(PageCount))
				{
					string szMsg = string.Format("指定の追加ページ数({0})を追加すると最大ページ数({1})を越えてしまいます。", PageCount, LimitMaxPage);
					MessageBox2.ShowOK(szMsg, "ページ追加",
						"了解(_O)", MessageBoxImage.Error);
					return;
				}

				SendMessageToServer(string.Format(
					"MSG: ページ追加({0}[P])が選択されました\n", PageCount));

				// Saves the current page and writes the undo snapshot before the wait window runs
				// the addition, as the insert path does.
				WaitDrawFinishAndRemakePageThumb();
				SavePageContents(CurrentPageIdx);

				//
				//ページの追加
				//
				if (sender != null)
				{
					String tempsfn = AppDataDir + "\\" + TEMPCHG_SAVE_BOOK_FN + (UnDoMgr.UndoIndex + 1).ToString() + ".tmp";
					fileMgr.WriteBookData(tempsfn, 1);
					TempSaveFList.Add(tempsfn);

					UndoInsertPage undo = new UndoInsertPage();
					undo.DataFileName = tempsfn;
					AddToUndo(new Object[] { (Object)undo }, UndoManager.DataTypes.INSERT_PAGE, CurrentPageIdx);
				}

				// This is the handoff field read by AddPageExecute.
				AddPageCountForAfterExe = PageCount;
				WaitAlertWin wa = new WaitAlertWin();
				wa.toolbarBD = this;
				wa.TypeOfProcess = WaitAlertWin.ProcessType.PAGE_ADD;
				wa.ShowDialog();
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex);
			}
		}

		/// <summary>
		/// ページ追加指定ページ数
		/// </summary>
		public void AddPageExecute()
		{
			// The new pages copy the current page's template name, its spread flag (SpreadTwoPage)
			// and any in-memory template text. With no current page, the template name is empty.
			PageData srcpd = PageDatas.GetPageData(CurrentPageIdx);
			string szTemplateCat = (srcpd == null) ? "" : srcpd.TemplateName;
			PageData pd = new PageData(SpreadTwoPage, szTemplateCat, null, null, null, null);
			//追加前に何も配置されていなかつたか？
			bool NoneContentsF = false;
			// Checked before AddPage. If no thumbnail unit existed, the first page is selected
			// afterwards and the category combo box is rebuilt and applied.
			if (PagePanel.Children.Count == 0)
				NoneContentsF = true;
			SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), false);
			if (srcpd != null && srcpd.TemplateTextData != null)
				pd.TemplateTextData = string.Copy(srcpd.TemplateTextData);
			PageDatas.AddPage(CurrentPageIdx, AddPageCountForAfterExe, pd, OnePage2TwoPage, null);
			SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), true);

			//1ページもコンテンツが無かった場合、カテゴリーを選択する
			if (NoneContentsF)
			{
				Grid firstgd = PageDatas.GetThumbnailGrid(CurrentPageIdx);
				SetPageThumbnailState(firstgd, true);

				ReMakeCategoryComboBox();
				TemplateCategoryCB_SelectionChanged(null, null);
			}

		}

		//
		// ページの削除メニューが押された
		//
		private void DeletePage_Click(object sender, RoutedEventArgs e)
		{
			// Deletes the current page, or two pages when it is a spread, after the user confirms
			// any text or image on it. The deletion itself runs in the PAGE_DELETE wait window.
			try
			{
				//テキストボックスの中に文字データがあるか？
				if (ExistValidTextOrImageInCurrentPage())
				{
					MessageBoxResult dlgResult = MessageBox2.ShowYesNo("ページを削除すると、テキストデータや画像データも一緒に削除されますが、良いですか？",
												"ページ削除確認",
												"はい(_Y)", "いいえ(_N)",
												MessageBoxImage.Question);
					if (dlgResult != MessageBoxResult.Yes)
						return;
				}

				// This returns early when there is no thumbnail unit or the first unit has no
				// pages, so there is nothing to delete.
				if (PagePanel.Children.Count == 0)
					return;

				Grid gd = (Grid)PagePanel.Children[0];
				if (((StackPanel)gd.Children[0]).Children.Count == 0)
					return;

				int delpage = 1;    //ページ数

				// The deletion is refused below the minimum page count. For example, with a
				// minimum of 8, 9 pages and a spread: 9-2 = 7, so it is refused.
				if (SpreadTwoPage)
					delpage = 2;
				//最低のページ数を下回る場合は、削除しない
				if (PageDatas.GetPageCount() - delpage < LimitMinPage)
				{
					string szMsg = string.Format("指定のページを削除({0}P)すると、最低ページ({1}P)未満となるため削除できません。", delpage, LimitMinPage);
					MessageBox2.ShowOK(szMsg, "ページ削除",
						"確認(_O)", MessageBoxImage.Exclamation);
					return;
				}

				SendMessageToServer("MSG: ページ削除が選択されました\n");
				WaitAlertWin wa = new WaitAlertWin();
				wa.toolbarBD = this;
				wa.TypeOfProcess = WaitAlertWin.ProcessType.PAGE_DELETE;
				wa.ShowDialog();

				ControlPage3ButtonVisibility();

				ChangeItemAttrAreaVisibility();

				//フォーカスを出力エリアへとばす
				CanvasAreaX.Focus();
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex);
			}
		}
		#endregion
		#endregion
	}
}

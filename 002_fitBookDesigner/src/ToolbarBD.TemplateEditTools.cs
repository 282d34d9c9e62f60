/*
 * Switches the designer's toolbar and canvas back from template editing to book editing, and
 * handles the template-edit toolbar buttons that open the layer-order menu or arm the image and
 * illustration drawing modes. It also records undo snapshots for edited canvas items, and fills
 * the image-effect and font combo boxes using cached font lookups. The drawing-mode handlers share
 * state through drawToggleBtn, drawMode, CurCustomCursor and the canvas cursor. Undo entries are
 * always taken before an item is changed.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WaterTrans.TypeLoader;
namespace fit.BookDesigner
{
	/// <summary>
	/// ToolbarBD.xaml の相互作用ロジック
	/// </summary>
	public partial class ToolbarBD : UserControl
	{
        private void SetButtonStateForTemplateEditEnd()
		{
			// Clears the handle chips and the current selection first, so no template item stays
			// selected when the book-edit UI returns.
			resetHandleChip(); resetSelectedItem(); UseCustomTemplate = false;
			new C1.WPF.C1MenuItem[] { NewBook, Menu_BookOpen, Menu_Print, Menu_Order }.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			new System.Windows.Controls.Button[] { LeftShiftPage, RightShiftPage }.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			new C1.WPF.C1Separator[] { MarginSetSepa }.ToList().ForEach(i => i.Visibility = Visibility.Collapsed);
			new C1.WPF.C1MenuItem[] { Menu_ParaSet2, Menu_NewGuide2 }.ToList().ForEach(i => i.Visibility = Visibility.Collapsed);
			BookEditBtn.Visibility = Visibility.Collapsed; TempEditBtn.Visibility = Visibility.Visible; ToggleThumbnailBtn.Visibility = Visibility.Visible;
			Menu_Temp_GG2.Visibility = Visibility.Collapsed; PageView2.Visibility = Visibility.Visible;
            TextDirStrip.Margin = new System.Windows.Thickness(0, 0, 0, 0);

			AddOrRemoveItemMouseEvent(true); AddOrRemoveItemMouseEvent(false);
			ToolbarTab_BookEdit.Visibility = Visibility.Visible;
            // Restores the page-strip height saved in saveScrollViewPageH.
            ScrollViewPage.Visibility = Visibility.Visible; ScrollViewPage.Height = saveScrollViewPageH;
			DocToPageSplitter.Visibility = Visibility.Visible; SetGridUnit.Visibility = Visibility.Collapsed;
			// Row 0 gets 8* and a 2* row is appended; with those two rows the height splits 8:2,
			// so 800px gives 640px and 160px.
			RowDefinition rowDef = new RowDefinition(); rowDef.Height = new GridLength(8, GridUnitType.Star);
			GridCanvas.RowDefinitions[0] = rowDef;
			RowDefinition rowDef2 = new RowDefinition(); rowDef2.Height = new GridLength(2, GridUnitType.Star);
			GridCanvas.RowDefinitions.Add(rowDef2);
			docs.Visibility = CCornerRPanel.Visibility = Visibility.Visible;
			ToolbarTab_Attribute.Visibility = Visibility.Visible;

            ToolbarTab_BookEdit.Visibility = Visibility.Visible; docs2.CanUserDock = false;
			// Puts back the dock widths saved in saveRightDocWidth and saveLeftDocWidth.
			docs2.DockWidth = saveRightDocWidth; docs.DockWidth = saveLeftDocWidth;
			SetZoomRatio4JustFitToInnerScrollViewer();
			new UIElement[] { ToolbarGroup_PresetDetail, TextJustifyHorz, ToolbarGroup_TextStyle4, ToolbarGroup_TextStyle6 }.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			StackPanel[] stackp = { FontColorPanel }; stackp.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			new C1.WPF.Toolbar.C1ToolbarStrip[] { FontDecorationPanel, TextJustifyVert }.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			new C1.WPF.Toolbar.C1ToolbarGroup[] { ToolbarGroup_TextStyle2 }.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			stackp = new StackPanel[] { TextBaselinePanel }; stackp.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			new C1.WPF.Toolbar.C1ToolbarStrip[] { TextJustifyVert }.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			new C1.WPF.Toolbar.C1ToolbarToggleButton[] { AutoTextZoom }.ToList().ForEach(i => i.Visibility = Visibility.Visible);
			TextGridDispAll.Visibility = Visibility.Collapsed;
			// Hides user guide lines of either prefix. For each child listed in
			// dicLockedObjectList, it re-enables the element and removes the paired element stored
			// under it from the canvas.
			for (int i = 0; i < CanvasAreaX.Children.Count; i++)
			{
				// The GetType() comparison matches only MShape itself, not subclasses.
				if (CanvasAreaX.Children[i].GetType() == typeof(MShape) && ((MShape)CanvasAreaX.Children[i]).Name.StartsWith(GUIDE_LINE_USR_PREFIX))
					((MShape)CanvasAreaX.Children[i]).Visibility = Visibility.Collapsed;
				if (CanvasAreaX.Children[i].GetType() == typeof(MShape) && ((MShape)CanvasAreaX.Children[i]).Name.StartsWith(PGUIDE_LINE_USR_PREFIX))
					((MShape)CanvasAreaX.Children[i]).Visibility = Visibility.Collapsed;
                //要素のロック対象が元に戻ればロック解除
                if (dicLockedObjectList.ContainsKey(CanvasAreaX.Children[i]))
                {
                    ((FrameworkElement)CanvasAreaX.Children[i]).IsEnabled = true;
                    CanvasAreaX.Children.Remove(dicLockedObjectList[CanvasAreaX.Children[i]]);
                }
            }
			//マージン表示枠を消去
			if (MarginRect != null)
			{
				CanvasAreaX.Children.Remove(MarginRect); MarginRect = null;
			}
			if (MarginRect2 != null)
			{
				CanvasAreaX.Children.Remove(MarginRect2); MarginRect2 = null;
			}
			// Runs the ruler-off handler directly with null sender and args, to reuse its logic.
			RulerOff_Click(null, null);
			DoGuideToSnap = false;
			SetGridUnit.IsChecked = false;

			// Restores the attention-area checkbox from DispAttentionAreaSv, then runs its click
			// handler so the display follows the restored value.
			AttentionDispCHK.IsChecked = DispAttentionAreaSv;
			AttentionDispCHK_Click(null, null);
            CanvasAreaX.Cursor = System.Windows.Input.Cursors.Arrow;
			CurCustomCursor = CustomCursors.None;
			drawMode = DRAW_MODE.DRAW_NONE;
			CImageLineTypeCombo = ImageLineTypeCombo; ToolbarTab_TextAttribute.Visibility = Visibility.Visible;
            // Hides the template-edit dock and docks the normal left panel again.
            DockForTemplateEdit.DockMode = C1.WPF.Docking.DockMode.Hidden; docs.DockMode = C1.WPF.Docking.DockMode.Docked;
        }
		private void Toolbar_TE_Layer_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Nothing is shown unless an image, text area or shape is selected.
				if (selectedImage == null && selectedTA == null && selectedShape == null) return;
				ContextMenu CanvasContextMenu = new ContextMenu();
				string[] strHeaders = { "最背面へ移動(_B)", "背面へ移動(_L)", "前面へ移動(_R)", "最前面へ移動(_F)" };
				string[] strIcons = { "Back16", "Lower16", "Raise16", "Front16" };
				// Index i ties the header, the icon and the item name together. For example, i = 2
				// gives the bring-forward header, OrderRaise16.png and the name Context_Layer2.
				for (int i = 0; i < 4; i++)
				{
					MenuItem menuItem = new MenuItem();
					System.Windows.Controls.Image icon = new System.Windows.Controls.Image();
					menuItem.Height = 24; menuItem.FontFamily = new System.Windows.Media.FontFamily(CONTEXT_MENU_FONT);
					menuItem.Header = strHeaders[i];
					string strIcon = string.Format("pack://application:,,,/Resources/Order{0}.png", strIcons[i]);
					icon.Source = new BitmapImage(new Uri(strIcon, UriKind.RelativeOrAbsolute));
					menuItem.Icon = icon; menuItem.Name = string.Format("Context_Layer{0}", i); menuItem.Click += LayerMove_Click;
					CanvasContextMenu.Items.Add(menuItem);
				}
				// Hooks Closed before the menu opens, and stores the menu in ItemRButtonMenu.
				CanvasContextMenu.Closed += ItemRButtonMenu_Closed;
				ItemRButtonMenu = CanvasContextMenu;
				CanvasContextMenu.IsOpen = true;
				// Marks the event handled so the click does not route further.
				e.Handled = true;
			}
			catch (Exception Exp)
			{
				DispExceptionMessage(Exp, e, "Toolbar_TE_Layer_Click");
			}
		}
		private void Toolbar_TE_ImageArea_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				C1.WPF.Toolbar.C1ToolbarToggleButton tgbtn = (C1.WPF.Toolbar.C1ToolbarToggleButton)sender;
				// Unchecking the toggle returns to template selection mode, resets the attribute
				// area for this button and stops the gauge label without arming any drawing mode.
				if (tgbtn.IsChecked == false)
				{
					Toolbar_TE_SelMode.IsChecked = true;
					resetAttrArea(tgbtn);
					StopGaugeLabel();
					return;
				}
				// Remembers which toggle armed the drawing mode before the attribute area is reset
				// for it.
				drawToggleBtn = tgbtn;
				resetAttrArea(tgbtn);

                // Loads the add-image cursor from the application resources; the cursor value,
                // CurCustomCursor and drawMode are set together.
                Stream cursorStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addImage.cur")).Stream;
				CanvasAreaX.Cursor = new Cursor(cursorStream);
				CurCustomCursor = CustomCursors.AddImage;
				drawMode = DRAW_MODE.DRAW_IMAGE_AREA;
				ChangeViaSelectionMode(false);
				ChangeItemAttrAreaVisibility();
				// Disables the C-prefixed arrow panels when they exist, otherwise the default
				// ones.
				if (CArrowStPanel != null)
					CArrowStPanel.IsEnabled = CArrowExPanel.IsEnabled = false;
				else
					ArrowStPanel.IsEnabled = ArrowExPanel.IsEnabled = false;
				CCornerRPanel.Visibility = Visibility.Visible;
				StartGaugeLabel();
			}
			catch (Exception Exp)
			{
				DispExceptionMessage(Exp, null, "Toolbar_TE_ImageArea_Click");
			}
		}
		private void ToolbarImageArea_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				C1.WPF.Toolbar.C1ToolbarToggleButton tgbtn = (C1.WPF.Toolbar.C1ToolbarToggleButton)sender;
				if (tgbtn.IsChecked == false)
				{
					// Which selection button is re-checked depends on the mode: Toolbar_SelMode2
					// in template edit mode, otherwise Toolbar_TE_SelMode when a custom template
					// is in use, otherwise none.
					if (TemplateEditMode) Toolbar_SelMode2.IsChecked = true;
					else if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
					resetAttrArea(tgbtn);
					StopGaugeLabel();
					return;
				}
				drawToggleBtn = tgbtn;
				resetAttrArea(tgbtn);

				Stream cursorStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addImage.cur")).Stream;
				CanvasAreaX.Cursor = new Cursor(cursorStream);
				CurCustomCursor = CustomCursors.AddImage;
				drawMode = DRAW_MODE.DRAW_IMAGE_AREA;
				ChangeViaSelectionMode(false);
				ChangeItemAttrAreaVisibility();
				if (CArrowStPanel != null)
					CArrowStPanel.IsEnabled = CArrowExPanel.IsEnabled = false;
				else
					ArrowStPanel.IsEnabled = ArrowExPanel.IsEnabled = false;
				CCornerRPanel.Visibility = Visibility.Visible;
				StartGaugeLabel();
			}
			catch (Exception Exp)
			{
				DispExceptionMessage(Exp, null, "ToolbarImageArea_Click");
			}
		}
		/// <summary>
		/// Works like the image-area handler, but uses the illustration cursor and DRAW_ILLUST and
		/// does not show the corner-radius panel.
		/// </summary>
		private void ToolbarIllustArea_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				C1.WPF.Toolbar.C1ToolbarToggleButton tgbtn = (C1.WPF.Toolbar.C1ToolbarToggleButton)sender;
				if (tgbtn.IsChecked == false)
				{
					// Unchecking always falls back to Toolbar_SelMode2, whatever the mode.
					Toolbar_SelMode2.IsChecked = true;
					resetAttrArea(tgbtn);
					StopGaugeLabel();
					return;
				}
				drawToggleBtn = tgbtn;
				resetAttrArea(tgbtn);

				Stream cursorStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/addIllust.cur")).Stream;

				CanvasAreaX.Cursor = new Cursor(cursorStream);
				CurCustomCursor = CustomCursors.AddIllust;
				drawMode = DRAW_MODE.DRAW_ILLUST;
				ChangeViaSelectionMode(false);
				ChangeItemAttrAreaVisibility();
				if (CArrowStPanel != null)
					CArrowStPanel.IsEnabled = CArrowExPanel.IsEnabled = false;
				else
					ArrowStPanel.IsEnabled = ArrowExPanel.IsEnabled = false;
				StartGaugeLabel();
			}
			catch (Exception Exp)
			{
				DispExceptionMessage(Exp, null, "ToolbarIllustArea_Click");
			}
		}
		private void LineColor_SelectedColorChanged(Color obj)
		{
			try
			{
				// The picked colour becomes the default line colour only while line drawing is
				// active.
				if (drawMode == DRAW_MODE.DRAW_LINE) lineColor = obj;
				if (selectedShape != null && selectedShape.GetType() == typeof(MShape))
				{
					// Snapshots the shape before the stroke changes, then stores the changed state
					// in the same undo entry; reversing the order would record the new colour as
					// the "before" state.
					AddUndoDataForUpdation(selectedShape);
					((MShape)selectedShape).Stroke = new SolidColorBrush(obj); SetCurrentDataToUndoData(selectedShape);
				}
			}
			catch (Exception Exp)
			{
				DispExceptionMessage(Exp, null, "LineColor_SelectedColorChanged");
			}
		}

		/// <summary>
		/// Undoキューへの以下のデータ登録
		/// </summary>
		/// <param name="item"></param>
		private void AddUndoDataForUpdation(FrameworkElement item)
		{
			// Each overload below ends in the four-argument version, with UPDATE, no-reload false
			// and reason UNKNOWN as defaults.
			AddUndoDataForUpdation(item, UndoManager.DataTypes.UPDATE);
		}
		private void AddUndoDataForUpdation(FrameworkElement item, UndoManager.UndoReason reason)
		{
			AddUndoDataForUpdation(item, UndoManager.DataTypes.UPDATE, false, reason);
		}
		private void AddUndoDataForUpdation(FrameworkElement item, bool NoReLoadImage)
		{
			AddUndoDataForUpdation(item, UndoManager.DataTypes.UPDATE, NoReLoadImage, UndoManager.UndoReason.UNKNOWN);
		}
		private void AddUndoDataForUpdation(FrameworkElement item, UndoManager.DataTypes Type)
		{
			AddUndoDataForUpdation(item, Type, false, UndoManager.UndoReason.UNKNOWN);
		}
		private void AddUndoDataForUpdation(FrameworkElement item, UndoManager.DataTypes Type, bool NoReLoadImage, UndoManager.UndoReason reason)
		{
			int ItemIndex = -1;
			// Finds the live canvas object by the item's Name and gets its child index through the
			// ref argument.
			object referedItem = GetObjectFromCanvasByName(item.Name, true, ref ItemIndex);
			// An item not found on the canvas adds no undo entry.
			if (referedItem == null) return;
			// Tags the entry with the current page index so undo can find the page again.
			AddToUndo(referedItem, Type, CurrentPageIdx, ItemIndex, reason);
		}
		private void AddUndoDatasForUpdation(FrameworkElement[] items)
		{
			AddUndoDatasForUpdation(items, UndoManager.DataTypes.UPDATE);
		}
		private void AddUndoDatasForUpdation(FrameworkElement[] items, UndoManager.DataTypes Type)
		{
			// One index variable serves every lookup, so AddToUndo gets the index set by the last
			// lookup.
			int ItemIndex = -1;
			object[] referedItems = new object[items.Length];
			for (int i = 0; i < items.Length; i++)
				referedItems[i] = GetObjectFromCanvasByName(items[i].Name, true, ref ItemIndex);
			AddToUndo(referedItems, Type, CurrentPageIdx, ItemIndex);
		}
		private void Monochrome_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{

				string[] msg = { "元の画像", "モノクロ", "セピア", "セピア(黄系)", "赤色", "緑色", "青色", "水色", "紫色", "黄色" };

				// Loaded can fire more than once; this guard keeps items from being added twice.
				if (Monochrome.Items.Count > 0) return;
				// Only the first three labels are used; their icons are ImageChg01.png to
				// ImageChg03.png through the {0:00} format.
				for (int i = 0; i < 3; i++)
				{
					ComboBoxItem newitem = new ComboBoxItem();
					StackPanel sp = new StackPanel();
					System.Windows.Controls.Image img = new System.Windows.Controls.Image();
					string strIcon = string.Format("pack://application:,,,/Resources/ImageChg{0:00}.png", i + 1);
					img.Source = new BitmapImage(new Uri(strIcon, UriKind.RelativeOrAbsolute));
					sp.Orientation = Orientation.Horizontal; sp.HorizontalAlignment = HorizontalAlignment.Left; sp.VerticalAlignment = VerticalAlignment.Center;
					sp.Children.Add(img);
					Label lbl = new Label(); lbl.Content = msg[i]; lbl.Margin = new Thickness(5, 0, 0, 0);
					sp.Children.Add(lbl); newitem.Content = sp;
					Monochrome.Items.Add(newitem);
				}
				Monochrome.SelectedIndex = 0;
			}
			catch (Exception Exp)
			{
				DispExceptionMessage(Exp, null, "Monochrome_Loaded");
			}
		}
		public void ConvertRotateImage(ImageRect image)
		{
			if (image.RotateAngle == 0) return;
		}

		private void FontName_Loaded(object sender, RoutedEventArgs e)
		{
			// Fills the font combo with IsJapanese set to true.
			InitializeFontName(FontName, true);
		}
		public System.Drawing.FontFamily GetFontFamilyFromFontName(string FontName)
		{
			// Caches GDI+ font families by name, so each name is built only once.
			if (dicFontName2Family.ContainsKey(FontName)) return dicFontName2Family[FontName];
			else
			{
				// If the font name is unknown, the GDI+ constructor throws and nothing is cached.
				System.Drawing.FontFamily ret = new System.Drawing.FontFamily(FontName);
				dicFontName2Family.Add(FontName, ret);
				return ret;
			}
		}
		private bool IsCantUseFont(string strFontName)
		{
			// An exact key match marks the font as unusable.
			if (dicCantUseFontNames.ContainsKey(strFontName)) return true;
			else
			{
				foreach (string k in dicCantUseFontNames.Keys)
				{
					// A key containing '*' acts as a prefix pattern: only the text before the
					// first '*' is compared, so "Abc*" matches "AbcGothic", and any text after the
					// '*' is ignored.
					if (k.Contains('*'))
					{
						int idx = k.IndexOf('*');
						string str = k.Substring(0, idx);
						if (strFontName.StartsWith(str)) return true;
					}
				}
			}
			return false;
		}
		public void InitializeFontName(System.Windows.Controls.ComboBox fontComboBox, bool IsJapanese)
		{
			// Passes false for the third flag of the three-argument overload.
			InitializeFontName(fontComboBox, IsJapanese, false);
		}
	}
}

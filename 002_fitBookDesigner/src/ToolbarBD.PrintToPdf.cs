/*
 * Renders every non-empty page of the book into one PDF through PDFLibrary. For each page, the
 * template, the saved contents and the background illustration are loaded onto a WPF Canvas, and
 * the canvas children are sorted into display order. Each shape, frame path, text area and image
 * is then translated into PDFBox, PDFLine, PDFText or PDFImage objects and appended to a PDFPage.
 * Text is written one character at a time from the layout lists each TextArea already holds,
 * adding per-character attributes only when they differ from the running state. The method shows a
 * progress dialog, honours its stop flag, keeps DuringPrintToPDF set while pages are built and,
 * unless PrintModeFor32 is set, rebuilds page thumbnails afterwards. In margin-create mode no
 * dialog is created, pages 0 and 1 are not swapped, and no PDFLibrary callbacks are attached.
 */
#nullable disable
#pragma warning disable 108, 1591

using fit.PDFLib;
using MyOpenDialogLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace fit.BookDesigner
{
	public partial class ToolbarBD : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Returns true when output fails or pDialog is null, and otherwise the dialog's stop flag.
		/// Top/Left/Right/Bottom become the trim values and the Tombo flags with TomboLW control
		/// crop marks. forOrder and PdfX1a together decide whether the ForLbpPrint draft path and
		/// the data protection text are used.
		/// </summary>
		public bool PrintToPDF(bool forOrder, string strFileName, double Top, double Left, double Right, double Bottom,
											bool OuterTombo, bool InnerTombo, double TomboLW, GlobalVariables.CenterTombo center, bool WithColorBar,
											bool PdfX1a, string strIccProfile, string strIccFileName, string strIccReference, bool ImageIsZip, string Version,
											bool PrintColorBar, bool PrintPageInfo, bool PrintTextGrid)
		{
			// Called first so that adjustment state is in place before any page is rendered.
			PdfAdjInfoInitialize();
			if (!App.PdfMarginCreateMode)
			{
				// Opened with Show, so this method keeps running; the loops call DoEvents so the
				// dialog can repaint and its stop request can be seen through ToBeStop.
				pDialog = new PrintDialog();
				pDialog.myParent = this;
				if (!App.PrintModeFor32) pDialog.Owner = GetMyParentWindow();
				pDialog.Show();
			}
			// Empty pages get no PDF page, so the progress maximum is the count of non-empty
			// pages; for example, 12 pages with 2 empty give a maximum of 10.
			int emptyPageCount = 0;
			for (int i = 0; i < PageDatas.GetPageCount(); i++) if (PageDatas.GetPageData(i).IsEmptyPage) emptyPageCount++;
			if (!App.PdfMarginCreateMode)
			{
				pDialog.ProgressPageOut.Maximum = (double)(PageDatas.GetPageCount() - emptyPageCount);
				DoEvents();
			}

			// The page being edited is saved back to its page data first, because the loop below
			// reloads every page from PageDatas and would otherwise miss the latest on-screen
			// edits.
			PageData pageOldInfo = PageDatas.GetPageData(CurrentPageIdx);
			if (!pageOldInfo.IsEmptyPage && !App.PdfMarginCreateMode && !App.PrintModeFor32) //pdf製版中は動くと怖いので
			{
				WaitDrawFinishAndRemakePageThumb();
				SavePageContents(CurrentPageIdx); //印刷直前に現在のデータを保存しておく
			}
			PDFLibrary pdf = new PDFLibrary();
			// The default ICC profile is loaded from the ICC folder under AppDataDir; the caller's
			// ICC file name, profile and reference are set separately on pdf.global below.
			pdf.init(strFileName, AppDataDir + @"\ICC\" + DefaultIccFile);
			// pdfXtype starts at None and is raised only by the two exact version strings checked
			// below.
			pdf.global.pdfXtype = GlobalVariables.PDFX_TYPE.None;
			pdf.global.TrimLeft = Left;
			pdf.global.TrimTop = Top;
			pdf.global.TrimRight = Right;
			pdf.global.TrimBottom = Bottom;
			pdf.global.PutOuterTombo = OuterTombo;
			pdf.global.PutInnerTombo = InnerTombo;
			pdf.global.TomboWidth = TomboLW;
			pdf.global.centerTombo = center;
			pdf.global.WithColorBar = WithColorBar;
			pdf.global.centerTombo = center;
			pdf.global.OutlineWidthPer = actSettings.OutlineLineWidth;

			// UseTombo turns on when any crop mark or the colour bar is requested; the character
			// loop reads it to choose a 13 mm rather than a 3 mm offset.
			if ((OuterTombo || InnerTombo || center != GlobalVariables.CenterTombo.NONE) || WithColorBar) pdf.global.UseTombo = true;

			// usePDFX and pdfXtype are set independently, so PdfX1a can be true while an
			// unrecognised Version leaves pdfXtype at None.
			pdf.global.usePDFX = PdfX1a;
			// Any other version string leaves pdfXtype at None.
			if (Version == "PDF/X-1a:2001") pdf.global.pdfXtype = GlobalVariables.PDFX_TYPE.PDFX_1_2001;
			else if (Version == "PDF/X-1a:2003") pdf.global.pdfXtype = GlobalVariables.PDFX_TYPE.PDFX_1_2003;

			pdf.global.PDFXVersionStr = Version;

			pdf.global.ColorMode = GlobalVariables.ColorModes.IccProfile;
			pdf.global.IccFileName = strIccFileName;
			pdf.global.IccProfile = strIccProfile;
			pdf.global.IccReference = strIccReference;
			pdf.UseImageMerge = actSettings.UseImageMerge;
			// ImageIsZip forces Zip image compression; otherwise Auto is passed to the library.
			pdf.global.ImageFormat = ImageIsZip ? GlobalVariables.ImageFormats.Zip : GlobalVariables.ImageFormats.Auto;
			pdf.global.PrintColorBar = PrintColorBar;
			pdf.global.PrintPageInfo = PrintPageInfo;
			pdf.global.PrintTextGrid = PrintTextGrid;

			pdf.RegisterDoubleLineWidths(DoubleLineWidths);

			//ここではマージンに置くオブジェクトの数を数えているだけなので余計な物はcallbackしない
			if (!App.PdfMarginCreateMode)
			{
				pdf.CallbackImageReadEvent += new PDFLibrary.CallbackImageRead(pdf_CallbackImageReadEvent);
				pdf.ToBeOutputIsStopEvent += new PDFLibrary.ToBeOutputIsStop(pdf_ToBeOutputIsStopEvent);
				pdf.CallbackFileWriteEvent += new PDFLibrary.CallbackFileWrite(pdf_CallbackFileWriteEvent);
				pdf.CallbackPDFTextWriteEvent += new PDFLibrary.CallbackPDFTextWrite(CallbackGetErrorFontName);
			}
			// ErrorFontName is read after output() to build the failure message, so it is cleared
			// before any page is built.
			ErrorFontName = "";
			// listIllust and listIllustImage are parallel lists: entry i of the second is the
			// Source that entry i of the first had when it was rendered, so the sources can be put
			// back after output.
			List<ImageRect> listIllust = new List<ImageRect>();
			List<System.Windows.Media.Imaging.BitmapSource> listIllustImage = new List<System.Windows.Media.Imaging.BitmapSource>();
			// Holds loaded and recoloured illustrations keyed by file name plus colour string, so
			// an illustration repeated across pages is loaded and recoloured only once per run.
			Dictionary<string, System.Windows.Media.Imaging.BitmapImage> dicPdfIllustImageCash =
				new Dictionary<string, System.Windows.Media.Imaging.BitmapImage>();
			// The canvas lives across iterations because the odd page of a spread reuses the
			// canvas built for the even page before it.
			System.Windows.Controls.Canvas canvas = null;
			// Output that is neither for an order nor PDF/X takes the ForLbpPrint path, with a
			// draft resolution chosen from the 32-bit or 64-bit setting.
			if (!forOrder && !PdfX1a)
			{
				pdf.ForLbpPrint = true;
				if (Is32BitOs) pdf.DraftPrintResol = actSettings.PdfDraftResol32;
				else pdf.DraftPrintResol = actSettings.PdfDraftResol64;
			}
			// Stays true while the pages are built and output; it is set back to false after
			// output and cleanup, before the thumbnails are rebuilt.
			DuringPrintToPDF = true;
			//各ページループ
			for (int pageIndex = 0; pageIndex < PageDatas.GetPageCount(); pageIndex++)
			{
				System.Diagnostics.Debug.WriteLine("-------------------------------------------------------- PAGE --- (" + (pageIndex + 1).ToString() + "/" + PageDatas.GetPageCount().ToString() + ")");
				// Outside margin-create mode the first two pages are visited in swapped order:
				// pageIndex 0 renders page data 1 and pageIndex 1 renders page data 0. From
				// pageIndex 2 on, nPage equals pageIndex.
				int nPage = pageIndex;
				if (!App.PdfMarginCreateMode)
				{
					if (pageIndex == 0) nPage = 1;
					else if (pageIndex == 1) nPage = 0;
				}

				// pageInfoBK is the page whose frame settings are used; for the odd page of a
				// spread it is replaced below with the even page before it.
				PageData pageInfo = PageDatas.GetPageData(nPage);
				PageData pageInfoBK = pageInfo;

				// Empty pages produce no PDF page at all.
				if (pageInfo.IsEmptyPage) continue;

				// These fields expose the page being printed to the helpers that are called while
				// this page is rendered.
				PageInfo4Print = pageInfo;
				PrintPageIndex = nPage;
				PrintSpreadTwoPage = pageInfo.SpreadTwoPage;
				//ページの作成
				PDFPage pdfPage = pdf.createPage();
				// A canvas left over from the previous iteration is dropped for single pages and
				// for page 0; for other spread pages it is kept, so an odd page can reuse what its
				// even partner loaded.
				if (canvas != null && (!pageInfo.SpreadTwoPage || (pageInfo.SpreadTwoPage && nPage == 0)))
				{
					canvas.Children.Clear();
					canvas = null;
				}
				// The background illustrations are kept in locals and cleared on the page data
				// before the canvas is built. img is then placed explicitly through
				// SetNewIllustDataCommon: once for a single page, and at positions 1 and 2 for a
				// spread.
				ImageRect img = pageInfo.BackIllust;
				ImageRect img2 = pageInfo.BackIllust2;
				pageInfo.BackIllust = pageInfo.BackIllust2 = null;
				// A fresh canvas is built for single pages, for even pages and for pageIndex 0
				// (page 1, which has no partner loaded yet). For example, on a spread, page 4
				// builds the canvas and page 5 skips this block and sorts the items of the canvas
				// built for page 4.
				if (!pageInfo.SpreadTwoPage || nPage % 2 == 0 || pageIndex == 0)
				{
					canvas = new System.Windows.Controls.Canvas();
					// The template is read when its file exists or when its text is already held
					// in TemplateTextData.
					if (System.IO.File.Exists(pageInfo.TemplateName) || pageInfo.TemplateTextData != null)
						fileMgr.ReadTemplateFile(pageInfo.TemplateName, canvas, ReadForPrint: true, pageInfo, nPage);

					// Page numbers and titles are added only from page 2 onward.
					if (nPage >= 2) AddPageNumberAndPageTitle(canvas, nPage, true, pageInfo);

					if (img != null)
					{
						SetNewIllustDataCommon(pageInfo, 1, img.FileName, img.OrgColor, img.OrgColor != "", canvas);
						if (pageInfo.SpreadTwoPage) SetNewIllustDataCommon(pageInfo, 2, img.FileName, img.OrgColor, img.OrgColor != "", canvas);
					}

					LoadPageContents(nPage, canvas, illustPrintOK: true);
				}
				// For the odd page of a spread, the frame settings come from the even page before
				// it; for example, page 7 uses page 6.
				if (pageInfo.SpreadTwoPage && (nPage % 2) == 1) pageInfoBK = PageDatas.GetPageData(nPage - 1);

				// FrameOffset stays 0 in this method; it is added to text anchors and passed to
				// OutputTextGrid.
				double FrameOffset = 0.0;
				// With normal direction, the odd page of a spread is the right page; with
				// PageThumbOpositeDir it is the even page. Single pages are never marked right
				// here.
				if ((PageThumbOpositeDir == false && (pageInfo.SpreadTwoPage && (nPage % 2 == 1))) ||
						(PageThumbOpositeDir == true && pageInfo.SpreadTwoPage && (nPage % 2 == 0)))
				{
					pdfPage.IsRightPage = true;
				}
				//ページの色を背景の最下位にもってくる
				string backColorStr = pageInfo.BackColor;
				// The odd page of a spread takes the colour of its even partner: (nPage / 2) * 2
				// turns 5 into 4 through integer division.
				if (pageInfo.SpreadTwoPage && (nPage % 2) == 1) backColorStr = PageDatas.GetPageData((nPage / 2) * 2).BackColor;
				if (backColorStr != "" && backColorStr != "0,0,0,0") //白は印刷しない
				{
					// The colour box starts at minus PaperOuter and minus PaperTop and spans paper
					// plus margins, so it reaches past the trim; for a spread its width includes a
					// second PaperSizeX. All sizes are millimetres converted with mmToDot.
					PDFBox pdfBox = new PDFBox(-mmToDot(PaperOuter), -mmToDot(PaperTop),
						mmToDot(PaperSizeX + (pageInfo.SpreadTwoPage ? PaperSizeX : 0.0) + PaperOuter + PaperCenter), mmToDot(PaperSizeY + PaperTop + PaperBottom),
						-1, 0, "0,0,0,0", 1, backColorStr, 0);
					pdfPage.append(pdfBox);
				}

				//表示順にソートする
				ItemSortData[] items = SortItemData(canvas);

				// Data protection text is added only to non-order, non-PDF/X output, with one call
				// passing true and one passing false, into the already sorted item array.
				if (!forOrder && !PdfX1a)
				{
					AddDataProtectionText(ref items, true);
					AddDataProtectionText(ref items, false);
				}

				// illustIndex counts the non-Image illustrations met on this page, so the spread
				// filter below can tell the first one from later ones.
				int illustIndex = 0;
				int nItems = 0;
				int itemMax = items.Length;
				{
					while (nItems < itemMax)
					{
						// A stop request ends the item loop for this page only; the page loop goes
						// on, and each later page that has items hits this check again at its
						// first item.
						if (pDialog != null && pDialog.ToBeStop)
						{
							break;
						}
						// The dispatch compares exact runtime types, so an item whose type is a
						// subclass of these types matches no branch and is skipped.
						Type itsType = items[nItems].data.GetType();
						if (itsType == typeof(MShape))
						{
							MShape mi = (MShape)items[nItems].data;
							// Shapes other than Line, Box and Ellipse produce no output.
							if (mi.Type == MShape.ShapeType.Line) OutputLine(pdfPage, mi);
							else if (mi.Type == MShape.ShapeType.Box) OutputBox(pdfPage, mi);
							else if (mi.Type == MShape.ShapeType.Ellipse) OutputEllipse(pdfPage, mi);
						}
						else if (itsType == typeof(System.Windows.Shapes.Path))
						{
							// Any Path item is treated as the page frame. Only rounded-corner
							// frames are redrawn, as stroked boxes built from the frame settings;
							// square-cornered frames produce nothing in this branch.
							if ((pageInfoBK.FrameType == PageData.FrameTypes.AROUND && pageInfoBK.FrameIsRoundCorner) ||
									(pageInfoBK.FrameType == PageData.FrameTypes.USHAPED && pageInfoBK.FrameIsRoundCorner && pageInfo.SpreadTwoPage))
							{
								// The corner radius adds the stroke width to FrameDesignR; both
								// values are millimetres converted with mmToDot.
								MShape mshape = new MShape
								{
									Fill = null,
									Type = MShape.ShapeType.Box,
									StrokeColor = pageInfoBK.FrameColor,
									Stroke = new System.Windows.Media.SolidColorBrush(CmykStringToColor(pageInfoBK.FrameColor)),
									StrokeThickness = mmToDot(FrameDesignWidthMM),
									RadiusY = mmToDot(FrameDesignR + FrameDesignWidthMM),
									RadiusX = mmToDot(FrameDesignR + FrameDesignWidthMM)
								};
								System.Windows.Controls.Canvas.SetLeft(mshape, -mmToDot(PaperOuter)); //描画時のマージンを戻す
								System.Windows.Controls.Canvas.SetTop(mshape, -mmToDot(PaperTop));
								mshape.Height = mmToDot(PaperSizeY + PaperTop + PaperBottom);
								// A spread box is two paper widths plus two outer margins wide; a
								// single page uses one paper width plus the outer and centre
								// margins.
								if (pageInfo.SpreadTwoPage) mshape.Width = mmToDot(PaperSizeX * 2 + PaperOuter * 2);
								else mshape.Width = mmToDot(PaperSizeX + PaperOuter + PaperCenter);
								OutputBox(pdfPage, mshape);
							}
							// A U-shaped rounded frame on a single page is drawn as boxes two
							// pages wide, positioned so that only one half falls on this page;
							// isLeft decides which half.
							if ((pageInfo.FrameType == PageData.FrameTypes.USHAPED && pageInfo.FrameIsRoundCorner && !pageInfo.SpreadTwoPage))
							{
								double mShapeLeft = -mmToDot(PaperOuter);
								double mShapeTop = -mmToDot(PaperTop);
								//左
								MShape mshape = new MShape
								{
									Fill = null,
									Type = MShape.ShapeType.Box,
									StrokeColor = pageInfo.FrameColor,
									Stroke = new System.Windows.Media.SolidColorBrush(CmykStringToColor(pageInfo.FrameColor)),
									StrokeThickness = mmToDot(FrameDesignWidthMM),
								};
								// With normal direction, even pages are left pages, and
								// PageThumbOpositeDir flips this. A right page moves the boxes a
								// further PaperSizeX to the left, so their right half lands on the
								// page.
								bool isLeft = PageThumbOpositeDir == false ? ((nPage % 2) == 0) : ((nPage % 2) != 0);
								if (isLeft) System.Windows.Controls.Canvas.SetLeft(mshape, mShapeLeft); //描画時のマージンを戻す
								else System.Windows.Controls.Canvas.SetLeft(mshape, -mmToDot(PaperOuter + PaperSizeX));
								System.Windows.Controls.Canvas.SetTop(mshape, mShapeTop);
								mshape.Height = mmToDot(PaperSizeY + PaperTop + PaperBottom);
								mshape.Width = mmToDot(PaperSizeX * 2 + PaperOuter * 2);
								// The first box has no corner radius and the second has the
								// rounded one; both use the same position and size.
								OutputBox(pdfPage, mshape);
								//右
								mshape = new MShape
								{
									Fill = null,
									Type = MShape.ShapeType.Box,
									StrokeColor = pageInfo.FrameColor,
									Stroke = new System.Windows.Media.SolidColorBrush(CmykStringToColor(pageInfo.FrameColor)),
									StrokeThickness = mmToDot(FrameDesignWidthMM),
									RadiusY = mmToDot(FrameDesignR + FrameDesignWidthMM),
									RadiusX = mmToDot(FrameDesignR + FrameDesignWidthMM)
								};
								if (isLeft) System.Windows.Controls.Canvas.SetLeft(mshape, mShapeLeft); //描画時のマージンを戻す
								else System.Windows.Controls.Canvas.SetLeft(mshape, -mmToDot(PaperOuter + PaperSizeX));
								System.Windows.Controls.Canvas.SetTop(mshape, mShapeTop);
								mshape.Height = mmToDot(PaperSizeY + PaperTop + PaperBottom);
								mshape.Width = mmToDot(PaperSizeX * 2 + PaperOuter * 2);
								OutputBox(pdfPage, mshape);
							}
						}
						else if (itsType == typeof(TextArea))
						{
							// Each text area becomes one PDFText: a base attribute set comes from
							// DefAttr, and then each character is appended with only the
							// attributes that change.
							TextArea textArea = (TextArea)items[nItems].data;
							List<PDFTextAttr> attrs = new List<PDFTextAttr>();
							bool bold = false, italic = false, under = false, outline = false, fontiSameJ = false;
							bool curBold, curItalic, curOutline;
							string fontNameJ = "", fontNameJ_1, fontNameE = "", fontNameE_1;
							double size = 0.0, curSize;
							bool dir = false;
							string col = "", col1;
							// GetBooleanAttr is compared with true, so a missing attribute counts
							// as false.
							bold = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, textArea.DefAttr) == true;
							italic = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, textArea.DefAttr) == true;
							under = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, textArea.DefAttr) == true;
							outline = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, textArea.DefAttr) == true;
							fontiSameJ = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, textArea.DefAttr) == true;
							fontNameJ = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, textArea.DefAttr);
							fontNameJ_1 = "";
							fontNameE = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, textArea.DefAttr);
							fontNameE_1 = "";
							// The size is cast to double without a check, so DefAttr must hold a
							// size value.
							size = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, textArea.DefAttr);
							dir = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_DIR, textArea.DefAttr) == true;
							col = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, textArea.DefAttr);
							// In margin-create mode, the sample texts "X" and "あ" are forced into
							// App.FontName for both the Japanese and the Latin font.
							if (App.PdfMarginCreateMode)
							{
								if (textArea.Text == "X" || textArea.Text == "あ")
								{
									fontiSameJ = true;
									fontNameJ = fontNameE = App.FontName;
								}
							}
							// A name containing '(' is used whole as the key into
							// dicFontName2FileName, while the name passed to the PDF is the text
							// before the bracket minus one more character; for example, "Abc
							// (Def)" loads the file for "Abc (Def)" and is named "Abc".
							if (fontNameJ.Contains('('))
							{
								fontNameJ_1 = fontNameJ;
								// With the same-as-Japanese flag, the Latin font takes the full
								// bracketed name, which the Latin step below strips in turn.
								fontNameE = fontiSameJ ? fontNameJ_1 : fontNameE;
								fontNameJ = fontNameJ.Substring(0, fontNameJ.IndexOf('(') - 1);
								attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_J, dicFontName2FileName[fontNameJ_1]));
							}
							else
							{
								// Without a bracket, the name is looked up with the indexer, so it
								// must be a key of dicFontName2FileName; a load name is added only
								// when the file path contains .TTF or .TTC in any letter case.
								if (dicFontName2FileName[fontNameJ].ToUpper().Contains(".TTF")) attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_J, dicFontName2FileName[fontNameJ]));
								else if (dicFontName2FileName[fontNameJ].ToUpper().Contains(".TTC")) attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_J, dicFontName2FileName[fontNameJ]));
								fontNameE = fontiSameJ ? fontNameJ : fontNameE;
							}
							// The Latin font gets a load name from its bracketed key, or when it
							// is listed in fontNameListE and known, or when it copies the Japanese
							// font and is known; otherwise only its name is passed.
							if (fontNameE.Contains('('))
							{
								fontNameE_1 = fontNameE;
								fontNameE = fontNameE.Substring(0, fontNameE.IndexOf('(') - 1);
								attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_E, dicFontName2FileName[fontNameE_1]));
							}
							else if (fontNameListE.Contains(fontNameE) && dicFontName2FileName.ContainsKey(fontNameE))
								attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_E, dicFontName2FileName[fontNameE]));
							else if (fontiSameJ && dicFontName2FileName.ContainsKey(fontNameE))
								attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_E, dicFontName2FileName[fontNameE]));

							// curBold, curItalic, curOutline, curSize and col1 start equal to the
							// base values, and the character loop compares against them so that
							// only changes are emitted.
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontName_J, fontNameJ));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontName_E, fontNameE));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Bold, curBold = bold));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Italic, curItalic = italic));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Underline, under));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Outline, curOutline = outline));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontSize, curSize = size));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Dir, dir));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Horz, true));
							attrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Color, col1 = col));
							PDFText pdfText = new PDFText(attrs);
							pdfText.AllText = textArea.Text;
							// AnchorX is fixed for the whole area; AnchorY is recomputed per
							// character below from the vertical correction settings, while
							// AnchorY2 keeps the plain canvas top for horizontal underlines.
							double AnchorX = System.Windows.Controls.Canvas.GetLeft(textArea) + FrameOffset;
							double AnchorY = System.Windows.Controls.Canvas.GetTop(textArea);
							double AnchorY2 = System.Windows.Controls.Canvas.GetTop(textArea);
							//背景枠の出力
							if (PrintTextGrid) OutputTextGrid(textArea, pdfPage, FrameOffset);
							// The outline box, 0.3 wide in strGridColor, is drawn when text frames
							// are enabled in the settings or when the grid is printed.
							if ((actSettings.OutputTextFrame) || PrintTextGrid)
							{
								PDFBox pdfBox = new PDFBox(AnchorX, AnchorY, textArea.Width, textArea.Height, 0, 0.3, strGridColor, 0, "0,0,0,0", 0);
								pdfPage.append(pdfBox);
							}

							//1文字ごとの出力
							int lineIdx = -1;
							// A limittedCount of -1 means no limit, so every entry of TextList is
							// emitted.
							int limittedCount = (textArea.limittedCount != -1) ? textArea.limittedCount : textArea.TextList.Count;
							int underStart = -1;
							int underLast = -1;
							int qualityMarkShift = 0;
							System.Windows.Point underStartPos = new System.Windows.Point();
							System.Windows.Point underStartPosEx = new System.Windows.Point();
							string listUnderlineColor = "";
							string listTextColor = "";
							double lineSpaceOnTopRatio = 0; //上側行間の広さ
							bool underHorzDrawing = false;
							List<double> listMulticolumStartY = null;
							for (int i = 0; i < limittedCount; i++)
							{
								// Control characters (below 0x20, such as '\r') produce no glyph
								// and reset the underline state.
								if (textArea.TextList[i][0] < 0x20)
								{
									underHorzDrawing = false;
									underStart = -1;
									underStartPosEx = new System.Windows.Point();
									continue;
								}
								// lineSpaceOnTopRatio is refreshed once per line from
								// GetMaxFontSizeOnThisLine; it is used for the underline position
								// and to centre smaller glyphs in the line.
								if (lineIdx != textArea.LineIndexList[i])
								{
									lineSpaceOnTopRatio = textArea.GetMaxFontSizeOnThisLine(i, false, false);
									lineIdx = textArea.LineIndexList[i];
								}

								//次のエリアへ流れる文字は出力しない
								if (textArea.NextTextArea != null && textArea.NextTextArea.LinkTextStringIndex != -1)
								{
									// When this area is itself a continuation, i is a local index
									// and LinkTextStringIndex is this area's offset in the shared
									// string, so the offset is added before comparing. For
									// example, an own offset of 100 with a next-area index of 150
									// stops at i = 50; an area with no predecessor stops at i =
									// 150.
									if (textArea.PastTextArea != null && textArea.LinkTextStringIndex != -1)
									{
										if (textArea.NextTextArea != null && textArea.NextTextArea.LinkTextStringIndex != -1 &&
												(textArea.NextTextArea.LinkTextStringIndex <= i + textArea.LinkTextStringIndex))
											break;
									}
									else if (textArea.NextTextArea != null && textArea.NextTextArea.LinkTextStringIndex != -1 &&
											textArea.NextTextArea.LinkTextStringIndex <= i)
										break;
								}

								// Both offsets are 13 mm with crop marks and 3 mm without,
								// converted with mmToDot; they are reset for each character
								// because the branches below adjust them per glyph.
								double TomboWidths = mmToDot(pdf.global.UseTombo ? 13 : 3);
								double TomboWidthBunma = mmToDot(pdf.global.UseTombo ? 13 : 3);
								// The per-character font names start from the area's base fonts
								// and change only through per-character attributes.
								string fontNameJ_2 = fontNameJ;
								string fontNameE_2 = fontNameE;

								// itemAttrs carries only changes. An explicit per-character value
								// is emitted and becomes current; when a character's entry lacks
								// that attribute but the current value differs from the base, the
								// base is emitted to revert. For example, bold only on character 3
								// gives Bold=true at 3 and Bold=false at 4.
								List<PDFTextAttr> itemAttrs = new List<PDFTextAttr>();
								//属性
								if (textArea.AttrList != null && textArea.AttrList.Count > i)
								{
									//ボールド
									if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, textArea.AttrList[i]) != null)
									{
										curBold = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, textArea.AttrList[i]) == true;
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Bold, curBold));
									}
									else if (curBold != bold)
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Bold, (curBold = bold)));
									//イタリック
									if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, textArea.AttrList[i]) != null)
									{
										curItalic = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, textArea.AttrList[i]) == true;
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Italic, curItalic));
									}
									else if (curItalic != italic)
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Italic, (curItalic = italic)));
									//アウトライン
									if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, textArea.AttrList[i]) != null)
									{
										curOutline = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, textArea.AttrList[i]) == true;
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Outline, curOutline));
									}
									else if (curOutline != outline)
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Outline, (curOutline = outline)));
									//サイズ
									if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, textArea.AttrList[i]) != null)
									{
										curSize = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, textArea.AttrList[i]);
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontSize, curSize));
									}
									else if (curSize != size)
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontSize, (curSize = size)));
									//フォント
									if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, textArea.AttrList[i]) != null)
									{
										// The Japanese font is emitted only for characters that
										// name one; there is no revert to the base font here.
										fontNameJ_2 = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, textArea.AttrList[i]);
										if (fontNameJ_2.Contains('('))
										{
											itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_J, dicFontName2FileName[fontNameJ_2]));
											fontNameJ_2 = fontNameJ_2.Substring(0, fontNameJ_2.IndexOf('(') - 1);
										}
										else if (dicFontName2FileName[fontNameJ_2].ToUpper().Contains(".TTF"))
											itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_J, dicFontName2FileName[fontNameJ_2]));
										else if (dicFontName2FileName[fontNameJ_2].ToUpper().Contains(".TTC"))
											itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_J, dicFontName2FileName[fontNameJ_2]));
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontName_J, fontNameJ_2));
									}
									bool fontNameE_1islatin = false;
									// Only the presence of FONTE_SAME_J in DefAttr is tested, not
									// its value; when it is present, the Latin font becomes the
									// base Japanese font and fontNameE_1islatin allows a load name
									// for it.
									if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, textArea.DefAttr) != null)
									{
										fontNameE_2 = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, textArea.DefAttr);
										fontNameE_1islatin = true;
									}
									//個別設定分
									if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, textArea.AttrList[i]) != null)
									{
										// A per-character FONTE_SAME_J takes the character's own
										// Japanese font, or the base one if it names none;
										// otherwise a per-character Latin font is used when
										// present.
										if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, textArea.AttrList[i]) != null)
											fontNameE_2 = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, textArea.AttrList[i]);
										else fontNameE_2 = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, textArea.DefAttr);
									}
									else if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, textArea.AttrList[i]) != null)
										fontNameE_2 = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, textArea.AttrList[i]);
									// A FontName_E attribute is appended whenever the resolved
									// Latin name is non-empty, even if it equals the current one.
									if (fontNameE_2 != "")
									{
										if (fontNameE_2.Contains('('))
										{
											itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_E, dicFontName2FileName[fontNameE_2]));
											fontNameE_2 = fontNameE_2.Substring(0, fontNameE_2.IndexOf('(') - 1);
										}
										else if (fontNameListE.Contains(fontNameE_2) && dicFontName2FileName.ContainsKey(fontNameE_2))
											itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_E, dicFontName2FileName[fontNameE_2]));
										else if (fontNameE_1islatin && dicFontName2FileName.ContainsKey(fontNameE_2))
											itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_E, dicFontName2FileName[fontNameE_2]));
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.FontName_E, fontNameE_2));
									}
									//色
									if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, textArea.AttrList[i]) != null)
									{
										string s = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, textArea.AttrList[i]);
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Color, s));
										col1 = s;
									}
									else if (col != col1)
									{
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Color, col));
										col1 = col;
									}
								}
								else
								{
									// A character without an attribute entry only has col1 reset
									// to the base colour; no Color attribute is appended for it.
									if ((string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, textArea.DefAttr) != col1) col1 = col;
								}

								//下線
								bool preUnder = false;
								bool postUnder = false;
								// Underlines are separate PDFLine objects, drawn per underlined
								// character in the current colour col1.
								if (textArea.listUnderline[i])
								{
									listUnderlineColor = string.Copy(col1);
									PDFLine pdfUnderLine = null;
									if (!dir)
									{
										double curX, curY;
										// listMulticolumStartY holds one Y per line index and is
										// built on first use with -1 meaning unset. The first
										// underlined character of a line records its Y and later
										// ones reuse it, so the rule stays straight across mixed
										// sizes.
										if (listMulticolumStartY == null)
										{
											int maxLineIdx = 0;
											for (int k = 0; k < textArea.LineIndexList.Count; k++) if (maxLineIdx < textArea.LineIndexList[k]) maxLineIdx = textArea.LineIndexList[k];
											listMulticolumStartY = new List<double>();
											for (int k = 0; k <= maxLineIdx; k++) listMulticolumStartY.Add(-1);
										}
										curX = textArea.cursorPosList[i].X;
										curY = textArea.cursorPosList[i].Y;

										//行頭のY位置に揃える
										if (listMulticolumStartY[textArea.LineIndexList[i]] == -1)
											listMulticolumStartY[textArea.LineIndexList[i]] = curY;
										else curY = listMulticolumStartY[textArea.LineIndexList[i]];
										// The segment ends at the glyph's own width, less the
										// bracket shift and, when ExistMojiTsumeList is set, the
										// right bearing. This happens when there is no next
										// character, the next is '\r', or the next sits further
										// left (a wrap); otherwise the rule runs to the next
										// cursor X so neighbouring segments meet. The
										// short-circuit keeps posList[i + 1] from being read past
										// the end.
										if (!(textArea.TextList.Count > (i + 1) && textArea.TextList[i + 1][0] != '\r') || curX > textArea.posList[i + 1].X)
										{
											double RightAttarimodosi = textArea.ExistMojiTsumeList[i] == true ? textArea.RBearingList[i] : 0;
											pdfUnderLine = new PDFLine(AnchorX + curX, AnchorY2 + curY + lineSpaceOnTopRatio,
												AnchorX + curX + textArea.widthList[i] - textArea.listBracketShiftEx[i] - RightAttarimodosi,
												AnchorY2 + curY + lineSpaceOnTopRatio, 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
										}
										else
										{
											pdfUnderLine = new PDFLine(AnchorX + curX, AnchorY2 + curY + lineSpaceOnTopRatio,
												AnchorX + textArea.cursorPosList[i + 1].X, AnchorY2 + curY + lineSpaceOnTopRatio,
												0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
										}
										pdfPage.append(pdfUnderLine);
									}
									else if (!textArea.listHorzInVert[i])
									{
										// In vertical text, characters laid horizontally in the
										// column get no underline; the others get a vertical rule
										// at X = Width - posList.X, because columns are positioned
										// from the right edge. Upright Latin letters run to the
										// next character's top when it lies further down the
										// column, and otherwise run one em.
										if (textArea.listAlphabet[i] && textArea.AutoHtoV && !textArea.listForceR270[i])
										{
											double offsetY = textArea.Width - textArea.posList[i].X;
											double offsetX = textArea.posList[i].Y - textArea.widthList[i];
											if (i + 1 < textArea.TextList.Count && textArea.posList[i].Y < textArea.posList[i + 1].Y)
											{
												if (textArea.listAlphabet[i + 1] && !textArea.listForceR270[i + 1])
													pdfUnderLine = new PDFLine(AnchorX + offsetY, AnchorY + offsetX, AnchorX + offsetY, AnchorY + textArea.posList[i + 1].Y -
														textArea.widthList[i + 1], 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
												else
													pdfUnderLine = new PDFLine(AnchorX + offsetY, AnchorY + offsetX, AnchorX + offsetY, AnchorY + textArea.posList[i + 1].Y -
														textArea.listFontSizeEm[i + 1], 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
											}
											else
												pdfUnderLine = new PDFLine(AnchorX + offsetY, AnchorY + offsetX, AnchorX + offsetY, AnchorY + offsetX + textArea.listFontSizeEm[i], 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
										}
										else if (textArea.listAlphabet[i])
										{
											// Rotated Latin letters: the rule spans the glyph
											// width, or half an em for a space, unless the next
											// character is a Latin letter further down, in which
											// case it runs to that character's cursor Y.
											System.Windows.Point pos = textArea.posList[i];
											double shift = textArea.listShift[i];
											shift += textArea.listFontSizeEm[i];
											pos.X += (lineSpaceOnTopRatio - textArea.listFontSizeEm[i]) / 2.0;

											double newX = textArea.Width - pos.X - textArea.listFontSizeEm[i] + pointToScreen(textArea.listShift[i]);
											double newY = pos.Y - textArea.listFontSizeEm[i];

											double curX = newX;
											double curY = textArea.cursorPosList[i].Y;
											if (!(textArea.TextList.Count > (i + 1) && textArea.TextList[i + 1][0] != '\r') || textArea.posList[i].Y > textArea.posList[i + 1].Y)
											{
												double hgt = textArea.TextList[i][0] == ' ' ? textArea.listFontSizeEm[i] / 2 : (double)textArea.widthList[i];
												pdfUnderLine = new PDFLine(AnchorX + curX, AnchorY + curY, AnchorX + curX, AnchorY + curY + hgt - textArea.listBracketShiftEx[i], 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
											}
											else
											{
												bool nextIsAlphabet;
												if (i + 1 < textArea.TextList.Count && textArea.posList[i].Y < textArea.posList[i + 1].Y) nextIsAlphabet = textArea.listAlphabet[i + 1]; else nextIsAlphabet = false;
												if (nextIsAlphabet)
												{
													pdfUnderLine = new PDFLine(AnchorX + curX, AnchorY + curY, AnchorX + curX, AnchorY + textArea.cursorPosList[i + 1].Y, 0
														, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
												}
												else
												{
													double hgt = textArea.TextList[i][0] == ' ' ? textArea.listFontSizeEm[i] / 2 : (double)textArea.widthList[i];
													pdfUnderLine = new PDFLine(AnchorX + curX, AnchorY + curY, AnchorX + curX, AnchorY + curY + hgt, 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
												}
											}
										}
										else
										{
											// Full-width characters: the end of the rule depends
											// on what follows, whether that is the line end,
											// another full-width character, a rotated Latin letter
											// or nothing.
											double offsetY = textArea.Width - textArea.posList[i].X;
											double offsetX = textArea.posList[i].Y;
											double curY = textArea.cursorPosList[i].Y;

											// The rule starts right after a rotated Latin
											// predecessor on the same line, so the two rules join.
											if (i > 0 && textArea.listAlphabet[i - 1] && !textArea.AutoHtoV && !textArea.listForceR270[i - 1] && textArea.LineIndexList[i] == textArea.LineIndexList[i - 1])
											{
												double hgt = textArea.TextList[i - 1][0] == ' ' ? textArea.listFontSizeEm[i - 1] / 2 : (double)textArea.widthList[i - 1];
												curY = (textArea.posList[i - 1].Y + hgt);
											}

											// When the next character starts a new line further
											// down, the end is moved to one em above that
											// character.
											if (textArea.TextList.Count > (i + 1) && textArea.TextList[i + 1][0] != '\r' && !textArea.listHorzInVert[i + 1]
												&& (!textArea.listAlphabet[i + 1] || textArea.listAlphabet[i + 1] && !textArea.AutoHtoV))
												if (offsetX < textArea.posList[i + 1].Y && textArea.LineIndexList[i] != textArea.LineIndexList[i + 1])
													offsetX = (double)textArea.posList[i + 1].Y - textArea.listFontSizeEm[i + 1];
											if (i + 1 < textArea.TextList.Count && (textArea.TextList[i + 1][0] == '\r' || textArea.LineIndexList[i] != textArea.LineIndexList[i + 1]))
											{
												pdfUnderLine = new PDFLine(AnchorX + offsetY, AnchorY + curY, AnchorX + offsetY, AnchorY + offsetX - textArea.listBracketShiftEx[i], 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
											}
											else if (i + 1 < textArea.TextList.Count && !textArea.listAlphabet[i + 1] && !textArea.listHorzInVert[i + 1] && textArea.LineIndexList[i] == textArea.LineIndexList[i + 1])
											{
												pdfUnderLine = new PDFLine(AnchorX + offsetY, AnchorY + curY, AnchorX + offsetY,
													AnchorY + textArea.cursorPosList[i + 1].Y, 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
											}
											else if (i + 1 < textArea.TextList.Count && textArea.listAlphabet[i + 1] && !textArea.AutoHtoV && !textArea.listHorzInVert[i + 1])
											{
												pdfUnderLine = new PDFLine(AnchorX + offsetY, AnchorY + curY, AnchorX + offsetY, AnchorY + textArea.posList[i + 1].Y - textArea.listBracketShiftEx[i], 0,
													textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
											}
											else
											{
												pdfUnderLine = new PDFLine(AnchorX + offsetY, AnchorY + curY, AnchorX + offsetY, AnchorY + offsetX - textArea.listBracketShiftEx[i], 0, textArea.GetUnderlineWidth(lineSpaceOnTopRatio), 0, 0, listUnderlineColor);
											}
										}
										if (pdfUnderLine != null)
											pdfPage.append(pdfUnderLine);
									}
								}
								else if (underStart != -1)
								{
									preUnder = true;
									underStartPosEx = textArea.posList[i];
								}
								if (textArea.Dir)
									underHorzDrawing = textArea.listAlphabet[i] && !textArea.listHorzInVert[i] && (!textArea.AutoHtoV || textArea.listForceR270[i]);

								// For super- and subscripts, fontSizeAdjust scales the em back up
								// by the percentage setting; with SuperScriptSize 50, an em of 8
								// gives 16.
								double fontSizeAdjust = textArea.listFontSizeEm[i];
								if (textArea.ListSuperScript[i]) fontSizeAdjust = textArea.listFontSizeEm[i] * (100.0 / SuperScriptSize);
								else if (textArea.ListSubScript[i]) fontSizeAdjust = textArea.listFontSizeEm[i] * (100.0 / SubScriptSize);

								double nInTateVAdj = 0, nInTateHAdj = 0, nTateVAdj = 0, nTateHAdj = 0;
								double nInTateVAdj_Out = 0, nTateVAdj_Out = 0;
								string useFontNameE; //和文半角の場合は和文のフォント情報から調整量を知る
								// The adjustment key is the font name plus "1" for Latin
								// characters and half-width katakana, and plus "0" for other
								// characters. A bracketed name is cut before the bracket, which
								// also drops the suffix; for example, a Latin character in "Abc"
								// looks up "Abc1", and one in "Abc (Def)" looks up "Abc".
								useFontNameE = typeSetting.IsLatin(textArea.TextList[i][0]) ? (fontNameE_2 + "1") : (fontNameJ_2 + "0");
								string fontNameForAdjInfo = typeSetting.IsLatin(textArea.TextList[i][0]) ? fontNameE_2 : fontNameJ_2;
								if (typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, textArea.TextList[i][0])) useFontNameE = (fontNameJ_2 + "1");
								string adjustName = useFontNameE;
								if (adjustName.Contains('(')) adjustName = adjustName.Substring(0, adjustName.IndexOf('(') - 1);
								// Fonts without an entry keep all four adjustments at 0. The
								// nInTate values scale with fontSizeAdjust and the _Out values
								// with the plain em; an em of 16 with AdjustPercentageY 5 gives
								// 0.8.
								if (dicName2PdfAdjInfo.ContainsKey(adjustName))
								{
									PdfAdjustInfo pdfAdjustInfo = dicName2PdfAdjInfo[adjustName];
									nInTateVAdj = fontSizeAdjust * pdfAdjustInfo.AdjustPercentageY / 100.0;
									nInTateHAdj = fontSizeAdjust * pdfAdjustInfo.AdjustPercentageT / 100.0;
									nInTateVAdj_Out = textArea.listFontSizeEm[i] * pdfAdjustInfo.AdjustPercentageT / 100.0;
									nTateVAdj_Out = textArea.listFontSizeEm[i] * pdfAdjustInfo.AdjustPercentageY / 100.0;
								}

								//印刷テキストはdot(96DPI)から変換して描画する
								if (dir)
								{
									// Vertical text: glyphs smaller than the line's largest size
									// are centred in the column by half the difference, so a line
									// size of 20 with an em of 16 moves TomboWidths by 2.
									TomboWidths -= (lineSpaceOnTopRatio - textArea.listFontSizeEm[i]) / 2.0;
									bool alignAutoHtoV = textArea.AutoHtoV;
									// This writes back into textArea.listAlphabet, so
									// horizontal-in-vertical characters stay marked as Latin in
									// the TextArea's list after this point.
									if (textArea.listHorzInVert[i] && !textArea.listAlphabet[i]) textArea.listAlphabet[i] = true;

									// Dir=false lays the glyph horizontally. This applies to
									// horizontal-in-vertical characters and to upright Latin
									// letters, except opening and closing brackets, which stay
									// vertical and lose the upright centring through
									// alignAutoHtoV.
									if (textArea.listHorzInVert[i])
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Dir, false));
									else if (textArea.listAlphabet[i] && textArea.AutoHtoV)
									{
										TypeSetting.CharTypes[] CharTypes;
										if (textArea.Text.Length > i) CharTypes = typeSetting.GetCharTypes(textArea.Text[i]);
										else CharTypes = typeSetting.GetCharTypes(textArea.TextList[i][0]);
										if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracketH, CharTypes) || typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracketH, CharTypes))
										{
											itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Dir, true));
											alignAutoHtoV = false;
										}
										else
											itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Dir, false));
										if (textArea.listHorzInVert[i]) TomboWidths -= (textArea.listFontSizeEm[i]) / 2;
									}
									else
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Dir, true));

									// Rotation marks Latin letters that are turned sideways in the
									// column: either AutoHtoV is off or listForceR270 forces the
									// turn.
									if (textArea.listAlphabet[i] && (!textArea.AutoHtoV || textArea.listForceR270[i]) && !textArea.listHorzInVert[i])
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Rotation, true));
									else
										itemAttrs.Add(new PDFTextAttr(PDFTextAttr.Attribute.Rotation, false));

									string ch = textArea.TextList[i];
									//横組文字を縦変換
									if (ConvertToDoubleMute == true && typeSetting.dicHorzToVertChar.ContainsKey(ch[0]))
									{
										// With ConvertToDoubleMute, characters in
										// dicHorzToVertChar are swapped for their vertical forms,
										// while each of the four arrows is turned a quarter turn
										// counter-clockwise (← becomes ↓ and → becomes ↑).
										char c;
										if (ch == "←") c = '↓';
										else if (ch == "↑") c = '←';
										else if (ch == "→") c = '↑';
										else if (ch == "↓") c = '→';
										else c = typeSetting.dicHorzToVertChar[ch[0]];
										ch = c.ToString();
									}
									// Super- and subscripts get an explicit size: the em in 96-DPI
									// dots times 72/96 gives points, so an em of 16 becomes 12.
									if (textArea.ListSuperScript[i])
									{
										ReplaceOrAddPdfTextAttr(ref itemAttrs, PDFTextAttr.Attribute.FontSize, textArea.listFontSizeEm[i] / 96 * 72);
									}
									else if (textArea.ListSubScript[i])
									{
										ReplaceOrAddPdfTextAttr(ref itemAttrs, PDFTextAttr.Attribute.FontSize, textArea.listFontSizeEm[i] / 96 * 72);
									}

									// listShift is in points; pointToScreen turns it into dots,
									// which move the glyph across the column.
									if (textArea.listShift[i] != 0) TomboWidths += pointToScreen(textArea.listShift[i]);

									// The adjustment depends on the character class. Latin under
									// AutoHtoV with a position entry uses the nInTate vertical
									// value. Rotated Latin shifts by half of GetAdjustVertPos, or
									// by the nInTate horizontal value for half-width katakana.
									// Full-width characters use ZenkakuVAdjustY, and
									// horizontal-in-vertical characters use GetAdjustVertPos.
									double PdfAdjustVart = 0.0, PdfAdjustHorzInVert = 0.0; //位置調整量
									if ((textArea.listHorzInVert[i] && !textArea.listAlphabet[i] || textArea.listAlphabet[i] && textArea.AutoHtoV && !textArea.listHorzInVert[i])
										&& textArea.listAlphabet[i] && dicName2FontPosInfo.ContainsKey(textArea.listFontNameE[i]))
									{
										nTateHAdj = nInTateVAdj;
									}
									else if (textArea.listAlphabet[i] && (!textArea.AutoHtoV || textArea.listForceR270[i]) && !textArea.listHorzInVert[i])
									{
										if (!typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, textArea.TextList[i][0]))
											TomboWidths += textArea.GetAdjustVertPos(textArea.listFontNameE[i], true, textArea.listFontSizeEm[i], false) / 2;
										else
											TomboWidths += nInTateHAdj;
										nTateVAdj = nInTateHAdj;
										if (textArea.ListSuperScript[i] || textArea.ListSubScript[i])
											nTateVAdj = nInTateVAdj_Out;
									}
									else if (!textArea.listAlphabet[i] && dicName2FontPosInfo.ContainsKey(textArea.listFontName[i]))
										PdfAdjustVart = textArea.listFontSizeEm[i] * dicName2FontPosInfo[textArea.listFontName[i]].ZenkakuVAdjustY / 100;
									else if (textArea.listHorzInVert[i])
									{
										PdfAdjustHorzInVert = textArea.GetAdjustVertPos(textArea.listFontNameE[i], true, textArea.listFontSizeEm[i], false);
										nTateHAdj = nTateVAdj_Out;
									}
									if (textArea.listAlphabet[i] && textArea.AutoHtoV && !textArea.listForceR270[i] && !textArea.listHorzInVert[i])
									{
										PdfAdjustVart = textArea.GetAdjustVertPos(fontNameForAdjInfo, true, textArea.listFontSizeEm[i], false);
									}

									if (!textArea.listAlphabet[i] && !textArea.listHorzInVert[i])
										nTateHAdj = nInTateHAdj;

									//縦位置補正
									if (textArea.listAlphabet[i]) AnchorY = System.Windows.Controls.Canvas.GetTop(textArea) - actSettings.PdfAdjustV_Han;
									else AnchorY = System.Windows.Controls.Canvas.GetTop(textArea) - actSettings.PdfAdjustV_Zen;

									// AnchorY has just been raised by PdfAdjustV_Han for Latin
									// characters or by PdfAdjustV_Zen for others; '〟' is raised a
									// further em.
									if (ch[0] == '〟') AnchorY -= textArea.listFontSizeEm[i];
									double x, y;
									// Upright Latin glyphs are centred across the column using the
									// average of the em and the glyph width, while other glyphs
									// sit one em in from the mirrored X. Both add TomboWidths to X
									// and subtract TomboWidthBunma from Y.
									if (textArea.listAlphabet[i] & alignAutoHtoV && !textArea.listHorzInVert[i])
									{
										nTateHAdj = nInTateVAdj;
										pdfText.Append(ch
											, x = (textArea.Width - textArea.posList[i].X - (textArea.listFontSizeEm[i] + textArea.widthList[i]) / 2.0 + AnchorX + TomboWidths)
											, y = (textArea.posList[i].Y - textArea.widthList[i] + AnchorY - TomboWidthBunma + PdfAdjustVart / 2.0 - nTateHAdj)
											, itemAttrs);
									}
									else
										pdfText.Append(ch
											, x = (textArea.Width - textArea.posList[i].X - textArea.listFontSizeEm[i] + AnchorX + TomboWidths - nTateVAdj)
											, y = (textArea.posList[i].Y - textArea.listFontSizeEm[i] + AnchorY - TomboWidthBunma + -nTateHAdj + PdfAdjustHorzInVert / 2)
											, itemAttrs);
								}
								else
								{
									// Horizontal text: glyphs smaller than the line's largest size
									// are lowered by half the difference; the value is negated
									// below and then subtracted, so a line size of 20 with an em
									// of 16 adds 2 to Y.
									double listFontSizeEm_half = (lineSpaceOnTopRatio - textArea.listFontSizeEm[i]) / 2d;
									double adj = 0.0;
									// adj is a per-font percentage of the em: HankakuAdjustY
									// applies to Latin characters other than half-width katakana,
									// using the Latin font, and ZenkakuAdjustY to the rest, using
									// the Japanese font. Half of adj is added to Y.
									if (typeSetting.IsLatin(textArea.TextList[i][0]) && dicName2FontPosInfo.ContainsKey(textArea.listFontNameE[i]) &&
											!typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, textArea.TextList[i][0]))
										adj = textArea.listFontSizeEm[i] * dicName2FontPosInfo[textArea.listFontNameE[i]].HankakuAdjustY / 100;
									else if ((!typeSetting.IsLatin(textArea.TextList[i][0]) || typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, textArea.TextList[i][0])) &&
													 dicName2FontPosInfo.ContainsKey(textArea.listFontName[i]))
										adj = textArea.listFontSizeEm[i] * dicName2FontPosInfo[textArea.listFontName[i]].ZenkakuAdjustY / 100;
									if (textArea.ListSuperScript[i])
									{
										ReplaceOrAddPdfTextAttr(ref itemAttrs, PDFTextAttr.Attribute.FontSize, textArea.listFontSizeEm[i] / 96 * 72);
									}
									else if (textArea.ListSubScript[i])
									{
										ReplaceOrAddPdfTextAttr(ref itemAttrs, PDFTextAttr.Attribute.FontSize, textArea.listFontSizeEm[i] / 96 * 72);
									}
									// A listShift in points becomes dots and raises the glyph,
									// because TomboWidthBunma is subtracted from Y.
									if (textArea.listShift[i] != 0) TomboWidthBunma += pointToScreen(textArea.listShift[i]);
									listFontSizeEm_half *= -1.0;
									//縦位置補正
									if (typeSetting.IsLatin(textArea.TextList[i][0])) AnchorY = System.Windows.Controls.Canvas.GetTop(textArea) - actSettings.PdfAdjustH_Han;
									else AnchorY = System.Windows.Controls.Canvas.GetTop(textArea) - actSettings.PdfAdjustH_Zen;

									// AnchorY was just reset with PdfAdjustH_Han or
									// PdfAdjustH_Zen. Super- and subscripts subtract the unscaled
									// nTateVAdj_Out, and other glyphs subtract the scaled
									// nInTateVAdj.
									if (textArea.ListSuperScript[i] || textArea.ListSubScript[i])
										pdfText.Append(textArea.TextList[i], textArea.posList[i].X + AnchorX + TomboWidths, textArea.posList[i].Y + AnchorY - TomboWidthBunma - listFontSizeEm_half + adj / 2.0 - nTateVAdj_Out, itemAttrs);
									else
										pdfText.Append(textArea.TextList[i], textArea.posList[i].X + AnchorX + TomboWidths, textArea.posList[i].Y + AnchorY - TomboWidthBunma - listFontSizeEm_half + adj / 2.0 - nInTateVAdj, itemAttrs);
								}
							}
							// Areas marked ForProtection flag the whole PDFText before it is
							// appended.
							if (textArea.ForProtection) pdfText.SetForProtection();
							pdfPage.append(pdfText);
						}
						else if (itsType == typeof(ImageRect))
						{
							ImageRect img1 = (ImageRect)items[nItems].data;
							// Images whose file name is empty, or whose file is not on disk, are
							// left out without any message.
							if (img1.FileName != "" && System.IO.File.Exists(img1.FileName))
							{
								PDFImage pdfImage = pdf.CreateImageInstance();
								pdfImage.X = System.Windows.Controls.Canvas.GetLeft(img1);
								pdfImage.Y = System.Windows.Controls.Canvas.GetTop(img1);
								pdfImage.Width = img1.Width;
								pdfImage.Height = img1.Height;
								pdfImage.FileName = img1.FileName;
								pdfImage.Monochrome = img1.Monochrome;
								pdfImage.Rotation = img1.RotateAngle;
								// Only illustrations of a type other than Image go through the
								// spread filter and the bitmap cache.
								if (img1.ImageType == ImageRect.ImageTypes.Illust && img1.IllustType != ImageRect.IllustTypes.Image)
								{
									// On a spread, one page keeps the first illustration and the
									// other page keeps the later ones. With normal direction, an
									// even pageIndex keeps only the first and an odd one keeps the
									// rest; PageThumbOpositeDir swaps this. The test uses
									// pageIndex, not nPage.
									illustIndex++;
									//見開きで出力対象外のイラストは飛ばす
									if (pageInfo.SpreadTwoPage && ((PageThumbOpositeDir == false && (pageIndex % 2) == 0 && illustIndex > 1)
										|| (PageThumbOpositeDir == false && (pageIndex % 2) == 1 && illustIndex == 1)
										|| (PageThumbOpositeDir == true && (pageIndex % 2) == 0 && illustIndex == 1)
										|| (PageThumbOpositeDir == true && (pageIndex % 2) == 1 && illustIndex > 1)))
									{
										// nItems is advanced here because continue skips the
										// increment at the bottom of the loop; without it, the
										// same item would be examined forever.
										nItems++;
										continue;
									}
									// The key joins file name and colour, so the same file in two
									// colours is loaded and cached twice, once per colour.
									string targetName = img1.FileName + "," + img1.OrgColor;
									if (dicPdfIllustImageCash.ContainsKey(targetName))
										pdfImage.source = dicPdfIllustImageCash[targetName];
									else
									{
										pdfImage.source = LoadIllustFileToBitmap(img1.FileName, true, img1, true);
										bool change = img1.OrgColor != "";
										if (change)
										{
											// Recolouring happens only when OrgColor is non-empty
											// and uses BackSpuitColor; the recoloured result is
											// what gets cached.
											pdfImage.source = ChangeColorForImage(pdfImage.source, img1.OrgColor, BackSpuitColor);
										}
										dicPdfIllustImageCash.Add(targetName, pdfImage.source);
									}
									// The bitmap's pixel size is written both to the PDF image and
									// back into img1, so the later copies from img1 carry the same
									// values.
									pdfImage.OriginalW = pdfImage.RealPixelWidth = img1.RealPixelWidth = pdfImage.source.PixelWidth;
									pdfImage.OriginalH = pdfImage.RealPixelHeight = img1.RealPixelHeight = pdfImage.source.PixelHeight;
									pdfImage.IsBackIllust = true;
									pdfImage.ChangeColor4Illust = img1.OrgColor;
									pdfImage.SpreadTwoPage = pageInfo.SpreadTwoPage;
								}
								// Every appended image, illustration or not, is recorded with its
								// current Source, so it can be restored after output and counted
								// for image progress.
								listIllust.Add(img1);

								listIllustImage.Add((System.Windows.Media.Imaging.BitmapSource)img1.Source);
								pdfImage.IsIllust = img1.ImageType == ImageRect.ImageTypes.Illust ? true : false;
								pdfImage.ImageResizeX = img1.ImageResizeX;
								pdfImage.ImageResizeY = img1.ImageResizeY;
								pdfImage.RealPixelWidth = img1.RealPixelWidth;
								pdfImage.RealPixelHeight = img1.RealPixelHeight;
								pdfImage.SetMovePos = img1.SetMovePos;
								pdfImage.JustifyMode = img1.JustifyMode;
								pdfImage.MovePos = img1.MovePos;
								pdfImage.DrawMode = (PDFImage.DrawModes)img1.DrawMode;
								pdfImage.CornerR = img1.Frame.RadiusX;
								// The handler is attached per image for the library to call.
								pdfImage.GetImageFunction += new PDFImage.GetImageByteArray(GetImageFromFileForPDF);

								// The visible frame is the part of the resized image inside the
								// item: the right and bottom edges are clipped to the item size,
								// and left and top to 0. Width 100, ImageResizeX 120 and MovePos.X
								// -30 give right 90, left 0 and a frame width of 90; MovePos.X 20
								// with ImageResizeX 50 gives 70 - 20 = 50. A non-positive result
								// keeps the full item width.
								double ImageFrameWidth = img1.Width;
								double ImageFrameHeight = img1.Height;
								double relativeRight = img1.ImageResizeX + img1.MovePos.X;
								double relativeBottom = img1.ImageResizeY + img1.MovePos.Y;
								double relativeLeft = img1.MovePos.X < 0 ? 0 : img1.MovePos.X;
								double relativeTop = img1.MovePos.Y < 0 ? 0 : img1.MovePos.Y;
								if ((relativeRight > img1.Width ? img1.Width : relativeRight) - relativeLeft > 0)
									ImageFrameWidth = (relativeRight > img1.Width ? img1.Width : relativeRight) - relativeLeft;
								if ((relativeBottom > img1.Height ? img1.Height : relativeBottom) - relativeTop > 0)
									ImageFrameHeight = (relativeBottom > img1.Height ? img1.Height : relativeBottom) - relativeTop;

								pdfImage.ImageFrameWidth = ImageFrameWidth;
								pdfImage.ImageFrameHeight = ImageFrameHeight;
								// The image border is a PDFBox over the visible frame, with the
								// corner radius reduced by half the stroke; RadiusX 10 with
								// thickness 2 gives 9.
								if (img1.Frame != null && img1.Frame.Stroke != null)
								{
									MShape img1Box = img1.Frame;
									double cornerR = img1Box.RadiusX > 0 ? img1Box.RadiusX - (img1Box.StrokeThickness) / 2 : 0;
									pdfImage.Frame = new PDFBox(pdfImage.X + relativeLeft, pdfImage.Y + relativeTop, ImageFrameWidth, ImageFrameHeight,
										img1Box.SType, img1Box.StrokeThickness, img1Box.StrokeColor, 0, "", cornerR);
								}
								pdfPage.append(pdfImage);
							}
						}
						nItems++;
					}
				}
				// OutputWasteNumble runs only when outer or inner crop marks are requested.
				if (OuterTombo | InnerTombo) OutputWasteNumble(pdfPage, nPage, pageInfo, pdf);
				int pageCount = PageDatas.GetPageCount() - emptyPageCount;
				if (pDialog != null)
				{
					// DoEvents lets the dialog repaint and process a stop request between pages.
					pDialog.ProgressPageOut.Value = (double)(pageIndex + 1);
					pDialog.TextPageOut.Text = string.Format("{0}%", ((double)(pageIndex + 1) * 100 / pageCount).ToString("F1"));
					DoEvents();
				}
			}
			if (pDialog != null)
			{
				// When no image was recorded, the image-read line shows "(データ無し)" (no data)
				// instead of getting a maximum.
				if (listIllust.Count == 0) pDialog.TextImageRead.Text = "(データ無し)";
				else
				{
					// The image total is set before output() is called.
					OutToPdfImageTotal = listIllust.Count;
					pDialog.ProgressImageRead.Maximum = (double)listIllust.Count;
				}
			}
			pdf.global.JpegQualityLevel = actSettings.JpegQualityLevel;
			// output() writes the file, and a non-zero result is treated as failure; close()
			// follows whatever the result.
			int ret = pdf.output();
			pdf.close();
			if (ret != 0)
			{
				// The failure message adds ErrorFontName when it was set during output; otherwise
				// it gives only the file name.
				if (ErrorFontName != "") MessageBox2.ShowOK($"ＰＤＦファイル({strFileName})の作成に失敗しました。{Environment.NewLine}※" + $" {ErrorFontName} 】"
					, "ＰＤＦ作成エラー", "確認(_O)", MessageBoxImage.Error);
				else MessageBox2.ShowOK(string.Format("ＰＤＦファイル({0})の作成に失敗しました", strFileName), "ＰＤＦ作成エラー", "確認(_O)", MessageBoxImage.Error);
			}

			// A stopped dialog is not closed here.
			if (pDialog != null && !pDialog.ToBeStop) pDialog.Close();
			// With CacheImage, each recorded image gets back the Source it had when it was
			// rendered, pairing the two lists by index.
			if (actSettings.CacheImage)
				for (int i = 0; i < listIllust.Count; i++)
				{
					ImageRect img2 = listIllust[i];
					img2.Source = listIllustImage[i];
				}

			OutToPdfImageCount = 0;
			pdf = null;
			// After a stop, the partially written file is deleted; a failing delete is ignored so
			// the method still resets its state.
			if (pDialog != null && pDialog.ToBeStop)
			{
				if (System.IO.File.Exists(strFileName))
				{
					try
					{
						System.IO.File.Delete(strFileName);
					}
					catch (Exception)
					{
					}
				}
			}
			DuringPrintToPDF = false;
			// Outside PrintModeFor32, the thumbnails and the ready-made page number and title
			// items are rebuilt.
			if (!App.PrintModeFor32)
			{
				WaitDrawFinishAndRemakePageThumb();
				LoadPageNumbleAndTitleToReadyMadeItems();
			}
			// Output failure returns true before the dialog is consulted, so false means a
			// successful run with a dialog that was not stopped.
			if (ret != 0) return true;
			if (pDialog == null) return true;
			else return pDialog.ToBeStop;

		}
	}
}

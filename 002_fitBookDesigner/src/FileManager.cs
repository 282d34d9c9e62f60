/*
 * Loads and saves the designer's page templates and whole book files, and clears the editing
 * canvases between loads. Template XML is deserialized into TemplateData and rebuilt as shapes,
 * images, paths and text areas on a canvas; WriteTemplateFile walks a canvas the other way and
 * adds rendered thumbnail images. Book files hold per-page data, with each page's template XML
 * embedded as Base64. WriteBookData may rebuild a page on a scratch canvas with ReadTemplateFile
 * and then capture it with WriteTemplateFile, and ReadBookData loads every page and then calls
 * ReadTemplateFile for the current one. All shared state (canvases, name counters,
 * TemplateItemList, page data) lives on toolbarBD, and the Clear methods spare only children whose
 * names RegisterOrgItemList has recorded.
 */
using fit.BookDesigner;
using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.Serialization;

namespace fit.BookDesigner
{
    /// <summary>
    /// Owns no canvases or page data itself: almost every member reads or writes through toolbarBD,
    /// so that field must be set before any method here runs, or the first dereference throws.
    /// </summary>
    public class FileManager
    {
        public ToolbarBD toolbarBD;
        /// <summary>
        /// Font names collected while reading an order book. ReadBookData creates a new list only
        /// when the book has ForOrder set, so for other books it stays null or keeps its earlier
        /// contents. AddFontListForUploadedBook checks for null before adding, and
        /// DispOrderedBookFontList returns early when it is null or empty.
        /// </summary>
        private List<string> listFontNamesForReadUploadedBook;

        //-------------------------------------------------------------------------
        // 機能：印刷シミュレート・キャンパスオブジェクトの記録
        //-------------------------------------------------------------------------
        private Dictionary<string, string> OriginalItemList = new Dictionary<string, string>();
        /// <summary>
        /// Like OriginalItemList, these map names to an empty string and serve as name sets:
        /// OriginalItemList2 for CanvasArea2 and OriginalItemListR for CanvasArea1R. A name in any
        /// of the three sets protects a child on every canvas the Clear methods visit.
        /// </summary>
        private Dictionary<string, string> OriginalItemList2 = new Dictionary<string, string>();
        private Dictionary<string, string> OriginalItemListR = new Dictionary<string, string>();
        /// <summary>
        /// Child counts of the three canvases, taken at the end of each RegisterOrgItemList call.
        /// They include children that are not FrameworkElements, which the name sets skip.
        /// </summary>
        public int C2ChildrenCnt1st = 0;
        public int C1RChildrenCnt1st = 0;
        public int C1XChildrenCnt1st = 0;
        /// <summary>
        /// Incremented at the start of every call to the full ReadBookData overload, including
        /// undo, merge and image-check reads.
        /// </summary>
        public int BookOpenCounter = 0;
        /// <summary>
        /// After an upload write, holds the folder that received the book file, copied images and
        /// copied fonts.
        /// </summary>
        public string strOrderBookFolder = "";
        public string strOrderBookZipFile = "";
        /// <summary>
        /// ToolTipOffTimer_Tick closes and detaches the file-menu tooltip only while this timer is
        /// non-null, and it sets the field back to null when it does.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dispatcherTimerTLT = null;
        /// <summary>
        /// An upload write resets these to the book file alone (count 1, its byte length) and adds
        /// one file and its length for each copied image and font. Example: a 40,000-byte book, two
        /// images of 100,000 bytes and one 2,000,000-byte font give a count of 4 and a total of
        /// 2,240,000.
        /// </summary>
        public int UploadBookDataFileCount = 0;
        public long UploadBookDataTotalSize = 0;
        /// <summary>
        /// Filled only by upload writes: the book file first, then the copied images in NameDic
        /// order, then the copied font files.
        /// </summary>
        public List<string> UploadBookFileNames = new List<string>();
        /// <summary>
        /// Both flags are set to false by every ReadBookData call that is not image-check-only, and
        /// are set from the book only when it has ForOrder set.
        /// </summary>
        public bool LatestBookIsFor32Bit = false;
        public bool LatestBookIsForUpload = false;
        /// <summary>
        /// Set by each read that is not an undo read, even when the version check has just failed.
        /// </summary>
        public string LastReadBookFileName = null;

        /// <summary>
        /// Records the names of the FrameworkElement children now on CanvasAreaX, CanvasArea2 and
        /// CanvasArea1R into the three name sets, skipping names that are already present. Repeated
        /// calls only ever add names, so anything registered once is spared by every later Clear
        /// call. Children with an empty Name all collapse to one empty-string entry.
        /// </summary>
        public void RegisterOrgItemList()
        {
            for (int intIdx = 0; intIdx < toolbarBD.CanvasAreaX.Children.Count; intIdx++)
            {
                if (toolbarBD.CanvasAreaX.Children[intIdx] is FrameworkElement)
                {
                    if (!OriginalItemList.ContainsKey(((FrameworkElement)toolbarBD.CanvasAreaX.Children[intIdx]).Name))
                        OriginalItemList.Add(((FrameworkElement)toolbarBD.CanvasAreaX.Children[intIdx]).Name, "");
                }
            }
            for (int intIdx = 0; intIdx < toolbarBD.CanvasArea2.Children.Count; intIdx++)
            {
                if (toolbarBD.CanvasArea2.Children[intIdx] is FrameworkElement)
                {
                    if (!OriginalItemList2.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea2.Children[intIdx]).Name))
                        OriginalItemList2.Add(((FrameworkElement)toolbarBD.CanvasArea2.Children[intIdx]).Name, "");
                }
            }
            for (int intIdx = 0; intIdx < toolbarBD.CanvasArea1R.Children.Count; intIdx++)
            {
                if (toolbarBD.CanvasArea1R.Children[intIdx] is FrameworkElement)
                {
                    if (!OriginalItemListR.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea1R.Children[intIdx]).Name))
                        OriginalItemListR.Add(((FrameworkElement)toolbarBD.CanvasArea1R.Children[intIdx]).Name, "");
                }
            }
            // These counts are taken after the name sets are filled and count every child, not
            // only FrameworkElements.
            C1XChildrenCnt1st = toolbarBD.CanvasAreaX.Children.Count;
            C2ChildrenCnt1st = toolbarBD.CanvasArea2.Children.Count;
            C1RChildrenCnt1st = toolbarBD.CanvasArea1R.Children.Count;
        }

        /// <summary>
        /// Chooses the clearing rule by comparing CanvasAreaX by reference with CanvasArea2 and
        /// CanvasArea1R. Any other canvas, including CanvasArea1, falls through to the general loop
        /// below.
        /// </summary>
        public void ClearCanvasArea()
        {
            if (toolbarBD.CanvasAreaX == toolbarBD.CanvasArea2)
            {
                ClearCanvasArea2();
            }
            else if (toolbarBD.CanvasAreaX == toolbarBD.CanvasArea1R)
            {
                ClearCanvasArea1R();
            }
            else
            {
                // The general rule leaves the first four children alone whatever their names. In
                // template edit mode every child is a candidate for removal, as the existing
                // comment notes.
                int intChildrenCnt = 4;
                if (toolbarBD.TemplateEditMode)
                    intChildrenCnt = 0;     // テンプレ編集の時は、「ガイドなど」を含む全要素を削除する
                // Walks backward so that RemoveAt never shifts a child the loop has not checked
                // yet. Example: with 10 children, indexes 9 down to 4 are tested and 0 to 3 are
                // left alone, or 9 down to 0 in template edit mode.
                for (int intIdx = toolbarBD.CanvasAreaX.Children.Count - 1; intIdx >= intChildrenCnt; intIdx--)
                {
                    if (toolbarBD.CanvasAreaX.Children[intIdx] is FrameworkElement)
                    {
                        // A child survives if its name appears in any of the three sets, not only
                        // the set recorded from this canvas. Children that are not
                        // FrameworkElements are never removed.
                        if (!OriginalItemList.ContainsKey(((FrameworkElement)toolbarBD.CanvasAreaX.Children[intIdx]).Name) &&
                                !OriginalItemList2.ContainsKey(((FrameworkElement)toolbarBD.CanvasAreaX.Children[intIdx]).Name) &&
                                !OriginalItemListR.ContainsKey(((FrameworkElement)toolbarBD.CanvasAreaX.Children[intIdx]).Name))
                            toolbarBD.CanvasAreaX.Children.RemoveAt(intIdx);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same survival rule to CanvasArea1, always sparing its first four children.
        /// </summary>
        public void ClearCanvasArea1()
        {
            for (int intIdx = toolbarBD.CanvasArea1.Children.Count - 1; intIdx >= 4; intIdx--)
            {
                if (toolbarBD.CanvasArea1.Children[intIdx] is FrameworkElement)
                {
                    if (!OriginalItemList.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea1.Children[intIdx]).Name) &&
                            !OriginalItemList2.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea1.Children[intIdx]).Name) &&
                            !OriginalItemListR.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea1.Children[intIdx]).Name))
                        toolbarBD.CanvasArea1.Children.RemoveAt(intIdx);
                }
            }
        }

        /// <summary>
        /// Applies the same survival rule to CanvasArea1R, always sparing its first four children.
        /// ClearCanvasArea calls this when CanvasAreaX is CanvasArea1R.
        /// </summary>
        public void ClearCanvasArea1R()
        {
            for (int intIdx = toolbarBD.CanvasArea1R.Children.Count - 1; intIdx >= 4; intIdx--)
            {
                if (toolbarBD.CanvasArea1R.Children[intIdx] is FrameworkElement)
                {
                    if (!OriginalItemList.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea1R.Children[intIdx]).Name) &&
                            !OriginalItemList2.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea1R.Children[intIdx]).Name) &&
                            !OriginalItemListR.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea1R.Children[intIdx]).Name))
                        toolbarBD.CanvasArea1R.Children.RemoveAt(intIdx);
                }
            }
        }

        /// <summary>
        /// Unlike the other Clear methods, this one checks from index 0, so on CanvasArea2 an
        /// unregistered child is removed whatever its position.
        /// </summary>
        public void ClearCanvasArea2()
        {
            for (int intIdx = toolbarBD.CanvasArea2.Children.Count - 1; intIdx >= 0; intIdx--)
            {
                if (toolbarBD.CanvasArea2.Children[intIdx] is FrameworkElement)
                {
                    if (!OriginalItemList.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea2.Children[intIdx]).Name) &&
                            !OriginalItemList2.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea2.Children[intIdx]).Name) &&
                            !OriginalItemListR.ContainsKey(((FrameworkElement)toolbarBD.CanvasArea2.Children[intIdx]).Name))
                        toolbarBD.CanvasArea2.Children.RemoveAt(intIdx);
                }
            }
        }

        /// <summary>
        /// Deserializes the whole template file but returns only its Paper section. A missing file
        /// or XML that is not TemplateData makes the constructor or Deserialize throw to the
        /// caller.
        /// </summary>
        public PaperInfo GetPaperInfoFromTemplate(string strFileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(TemplateData));
            StreamReader reader = new StreamReader(strFileName, new UTF8Encoding(false));
            TemplateData tpdata = (TemplateData)serializer.Deserialize(reader);
            reader.Close();
            return tpdata.Paper;
        }

        /// <summary>
        /// Parses everything after the prefix as an integer and raises MaxNum to it when larger.
        /// Example: with a five-character prefix and the name made of that prefix followed by 12,
        /// MaxNum goes from 7 to 12, and a later call with 9 leaves it at 12. A suffix that is not
        /// a plain integer makes int.Parse throw.
        /// </summary>
        private void SetMaxIndex(string strPrefix, ref int MaxNum, string Name)
        {
            int intDgt = int.Parse(Name.Substring(strPrefix.Length));
            if (MaxNum < intDgt) MaxNum = intDgt;
        }

        /// <summary>
        /// Returns true and leaves Name unchanged when Name is not yet in TemplateItemList.
        /// Otherwise it rewrites Name to the first free form "part_n", counting up from the old
        /// number plus one, and returns false so callers know to rename the element. If 10,000
        /// tries all collide, it returns true with Name set to the last candidate.
        /// </summary>
        private bool CheckAndResetItemName(ref string Name)
        {
            if (!toolbarBD.TemplateItemList.ContainsKey(Name)) return true;     // オリジナル名のため
                                                                    // ０オリジ＋１に変更（ひとケタくりあがってしまうため）
            string[] strNames = Name.Split('_');
            // The name must have its number right after the first underscore, and only the part
            // before that underscore is kept. Example: for a taken "RECT_3", numb starts at 4; if
            // "RECT_4" is also taken the loop tries "RECT_5", returns false, and Name becomes
            // "RECT_5". A name with no underscore, or with text after the number, throws here.
            int numb = int.Parse(strNames[1]) + 1;

            for (int j = 0; j < 10000; j++, numb++)
            {
                Name = strNames[0] + "_" + numb.ToString();
                if (!toolbarBD.TemplateItemList.ContainsKey(Name)) return false;
            }
            return true;
        }

        //------------------------------------------
        //       テンプレートの読み込み
        //------------------------------------------
        //=======================================================================
        // 機能：テンプレ情報を読み込む（表示関係）
        //=======================================================================
        //  Argument  String FileName
        //  Return    none
        //-----------------------------------------------------------------------
        //  Caution   none
        //=======================================================================
        public bool ReadTemplateFile(string strFileName)
        {
            // Every overload ends in the seven-argument form. A page index of -1 means no stored
            // page is looked up, so the file on disk is read unless a template string is passed.
            return ReadTemplateFile(strFileName, null, false, null, -1);
        }

        public bool ReadTemplateFile(string strFileName, PageData page)
        {
            return ReadTemplateFile(strFileName, null, false, page, -1);
        }

        public bool ReadTemplateFile(string strFileName, Canvas SpecificCanvas, bool ReadForPrint, PageData page, int pageIndex)
        {
            return ReadTemplateFile(strFileName, SpecificCanvas, ReadForPrint, page, pageIndex, null);
        }

        public bool ReadTemplateFile(string strFileName, Canvas SpecificCanvas, bool ReadForPrint, PageData page, int pageIndex, string strSpecificTempData)
        {
            return ReadTemplateFile(strFileName, SpecificCanvas, ReadForPrint, page, pageIndex, strSpecificTempData, false);
        }

        /// <summary>
        /// Rebuilds a template onto a canvas: it picks the XML source, applies paper, margin and
        /// background settings unless reading for print, adds guide lines, recreates each item with
        /// a unique registered name, restores groups in edit mode, cleans text links, and adds page
        /// number and title items. ReadForDummy builds onto a scratch canvas without mouse handlers
        /// or some registrations. It always returns true; any read or parse failure throws to the
        /// caller.
        /// </summary>
        public bool ReadTemplateFile(string strFileName, Canvas SpecificCanvas, bool ReadForPrint, PageData page, int pageIndex, string strSpecificTempData, bool ReadForDummy)
        {
            PageData pgData = null;
            // When a page index is given, that page's embedded template XML (TemplateTextData) is
            // used in place of the file on disk.
            if (pageIndex != -1) pgData = toolbarBD.PageDatas.GetPageData(pageIndex);

            XmlSerializer serializer = new XmlSerializer(typeof(TemplateData));

            StreamReader reader = null;
            TemplateData tpdata = null;
            bool boolUseSpecificXml = false;

            // Source order: an explicit strSpecificTempData string wins, then the page's embedded
            // XML, and only when neither exists is strFileName opened. Print, PDF and undo reads
            // rely on the in-memory sources.
            if ((pgData == null || pgData.TemplateTextData == null) && strSpecificTempData == null)
            {
                // テンプレファイルからテンプレ情報を取得（その１）
                reader = new StreamReader(strFileName, new UTF8Encoding(false));
                tpdata = (TemplateData)serializer.Deserialize(reader);
                reader.Close();
            }
            else
            {
                // テンプレファイルからテンプレ情報を取得（その２） for pdf print, for undo
                UTF8Encoding encode = new UTF8Encoding();
                byte[] byteArray = null;
                if (strSpecificTempData == null)
                    byteArray = encode.GetBytes(pgData.TemplateTextData);
                else
                    byteArray = encode.GetBytes(strSpecificTempData);
                using (var memoryStream = new MemoryStream(byteArray))
                {
                    var serializer2 = new XmlSerializer(typeof(TemplateData));
                    using (var sr = new StreamReader(memoryStream, System.Text.Encoding.UTF8))
                    {
                        tpdata = (TemplateData)serializer2.Deserialize(sr);
                        // This flag is set only for in-memory XML, and it gates the loading of
                        // user guide lines below, so user guides never come from a plain template
                        // file.
                        boolUseSpecificXml = true;
                    }
                }
            }

            Dictionary<string, TextArea> dicNameToText = null;

            bool NotEditMode = (toolbarBD.TemplateEditMode ? false : true);

            // Snapshot of six name counters, restored at the end of a print read so that
            // rebuilding pages for printing leaves the numbering used for new items unchanged.
            // IllustBoxMaxNum and groupMaxNum are not in the snapshot.
            int lineMaxNum = toolbarBD.lineMaxNum;
            int rectMaxNum = toolbarBD.rectMaxNum;
            int ellipseMaxNum = toolbarBD.ellipseMaxNum;
            int imageMaxNum = toolbarBD.imageMaxNum;
            int textMaxNum = toolbarBD.textMaxNum;
            int pathMaxNum = toolbarBD.pathMaxNum;
            // Items and backgrounds go to Cx, which is SpecificCanvas when given; the guide line
            // lengths below still come from CanvasAreaX.
            Canvas Cx = toolbarBD.CanvasAreaX;
            if (SpecificCanvas != null) Cx = SpecificCanvas;

            // TemplateItemList is the registry that CheckAndResetItemName tests against. Clearing
            // it here means names are made unique only among items added during this read.
            toolbarBD.TemplateItemList.Clear();

            //------------------------------------------
            //       テンプレートの情報
            //------------------------------------------
            bool boolReNamed = false;
            // A print read skips all paper, margin, background, category and guide handling and
            // goes straight to rebuilding the items.
            if (ReadForPrint)
            {
                // 印刷時なら、規定の罫線、紙サイズセットの処理を通らない
            }
            else
            {
                toolbarBD.TemplateSize = (ToolbarBD.PAPER_TYPES)tpdata.Paper.PaperType;
                toolbarBD.PaperTop = tpdata.Paper.PaperTop;
                toolbarBD.PaperOuter = tpdata.Paper.PaperOuter;
                toolbarBD.PaperCenter = tpdata.Paper.PaperCenter;
                toolbarBD.PaperBottom = tpdata.Paper.PaperBottom;
                toolbarBD.PaperSizeX = ToolbarBD.PaperSizeXs[tpdata.Paper.PaperType];
                toolbarBD.PaperSizeY = ToolbarBD.PaperSizeYs[tpdata.Paper.PaperType];
                toolbarBD.SpreadTwoPage = tpdata.Paper.SpreadTwoPage;

                toolbarBD.PageAttrib = tpdata.Paper.PageAttrib;

                // CategoryName is the second-to-last path segment, that is, the template's folder.
                // Example: "C:\T\A4\Cat\x.xml" gives "Cat". A name with no backslash yields one
                // segment, so index -1 throws.
                string[] strNames = strFileName.Split('\\');
                toolbarBD.CategoryName = strNames[strNames.Length - 2];

                //------------------------------------------
                //       保存文字の情報
                //------------------------------------------
                toolbarBD.MarginTop = tpdata.Paper.MarginTop;
                toolbarBD.MarginOuter = tpdata.Paper.MarginOuter;
                toolbarBD.MarginCenter = tpdata.Paper.MarginCenter;
                toolbarBD.MarginBottom = tpdata.Paper.MarginBottom;
                toolbarBD.MarginSpacing = tpdata.MarginSpacing;
                toolbarBD.MarginSame4 = tpdata.MarginSame4;
                toolbarBD.MarginIsVert = tpdata.MarginIsVert;
                toolbarBD.MarginSetRange = tpdata.MarginSetRange;
                toolbarBD.MarginParaCount = tpdata.MarginParaCount;

                // Canvas resizing for the new paper is skipped in 32-bit print mode and on dummy
                // reads, so a scratch canvas keeps the size its creator gave it.
                if (!toolbarBD.PrintModeFor32BitOs && !ReadForDummy) toolbarBD.SetCanvasSettingOnChangePaper();

                //------------------------------------------
                //       余白（マージン）の情報
                //------------------------------------------
                if (tpdata.MarginExist1 && !NotEditMode || toolbarBD.UseCustomTemplate)
                {
                    double X = toolbarBD.mmToDot(toolbarBD.MarginTop);
                    double Center = toolbarBD.mmToDot(toolbarBD.MarginCenter);
                    double Outer = toolbarBD.mmToDot(toolbarBD.MarginOuter);
                    double Bottom = toolbarBD.mmToDot(toolbarBD.MarginBottom);
                    toolbarBD.SetMarginRect(X, Outer, Center, Bottom);
                }

                // Paragraph boxes are added only in template edit mode and only when the stored
                // paragraph count is positive.
                if (toolbarBD.MarginParaCount > 0 && toolbarBD.TemplateEditMode)
                {
                    double paraSpace = toolbarBD.mmToDot(toolbarBD.MarginSpacing);
                    toolbarBD.AddMarginParagraphBox(toolbarBD.MarginIsVert, paraSpace, toolbarBD.MarginParaCount, toolbarBD.MarginSetRange);
                }

                toolbarBD.PageColor = tpdata.PageColor;
                // PageColor is kept as a CMYK string; the brush is rebuilt from it for display.
                Cx.Background = new SolidColorBrush(ToolbarBD.CmykStringToColor(toolbarBD.PageColor));

                //---------------------------------
                //   ガイドラインの取得（横線）
                //---------------------------------
                if (toolbarBD.TemplateEditMode || toolbarBD.UseCustomTemplate)       // エディットモード またはカスタムテンプレートの時だけ読み込む
                {
                    for (int Idx = 0; Idx < tpdata.GuideList.Count; Idx++)
                    {
                        BasicLine guide = tpdata.GuideList[Idx];

                        if (guide.Y1 == guide.Y2)
                        {
                            MShape Line01 = (MShape)toolbarBD.DeepCopy(toolbarBD.GuideHorzLine1);
                            // GuideLineCount is a counter on toolbarBD that persists across reads,
                            // so each new guide name carries a higher number than any guide
                            // created earlier.
                            Line01.Name = ToolbarBD.GUIDE_LINE_PREFIX + (++toolbarBD.GuideLineCount);
                            Line01.X1 = 0;
                            Line01.X2 = toolbarBD.CanvasAreaX.Width;
                            Line01.Y2 = Line01.Y1 = guide.Y1;
                            // The tooltip shows the position converted from dots to mm with two
                            // decimals and trailing zeros removed by GetZeroSuppressedNum.
                            Panel.SetZIndex(Line01, toolbarBD.LAYER_GRID_FORE);
                            Line01.Visibility = Visibility.Visible;
                            Line01.ToolTip = string.Format("ガイド(横) {0} mm", toolbarBD.GetZeroSuppressedNum(ToolbarBD.DotToMM(Line01.Y1).ToString("F2")));
                            if (!ReadForDummy) toolbarBD.AddMouseEvent4GuideLineH(Line01);
                            Panel.SetZIndex(Line01, toolbarBD.LAYER_GRID_FORE);
                            Cx.Children.Add(Line01);
                            string oldName = Line01.Name;
                            // If the numbered name is already registered, the guide takes the free
                            // name that CheckAndResetItemName found and boolReNamed is set. The
                            // registration below would throw on a duplicate key, so this renaming
                            // must run before it.
                            if (!CheckAndResetItemName(ref oldName))
                            {
                                Line01.Name = oldName;
                                boolReNamed = true;
                            }
                            toolbarBD.TemplateItemList.Add(Line01.Name, "");

                        }
                        else
                        {
                            MShape Line03 = (MShape)toolbarBD.DeepCopy(toolbarBD.GuideVertLine1);
                            Line03.Name = ToolbarBD.GUIDE_LINE_PREFIX + (++toolbarBD.GuideLineCount);
                            Line03.Y1 = 0;
                            Line03.Y2 = toolbarBD.CanvasAreaX.Height;
                            Line03.X2 = Line03.X1 = guide.X1;
                            Panel.SetZIndex(Line03, toolbarBD.LAYER_GRID_FORE);
                            Line03.Visibility = Visibility.Visible;
                            Line03.ToolTip = string.Format("ガイド(縦) {0} mm", toolbarBD.GetZeroSuppressedNum(ToolbarBD.DotToMM(Line03.X1).ToString("F2")));
                            toolbarBD.AddMouseEvent4GuideLineV(Line03);
                            Panel.SetZIndex(Line03, toolbarBD.LAYER_GRID_FORE);
                            Cx.Children.Add(Line03);
                            string oldName = Line03.Name;
                            if (!CheckAndResetItemName(ref oldName))
                            {
                                Line03.Name = oldName;
                                boolReNamed = true;
                            }
                            toolbarBD.TemplateItemList.Add(Line03.Name, "");
                        }
                    }
                }

                //---------------------------------
                //   ユーザーガイドラインの取得
                //---------------------------------
                if (boolUseSpecificXml)
                {
                    for (int Idx = 0; Idx < tpdata.GuideUsrList.Count; Idx++)
                    {
                        BasicLine guide = tpdata.GuideUsrList[Idx];

                        if (guide.Y1 == guide.Y2)
                        {
                            MShape Line01 = (MShape)toolbarBD.DeepCopy(toolbarBD.GuideHorzLine1);
                            Line01.Name = ToolbarBD.GUIDE_LINE_USR_PREFIX + (++toolbarBD.GuideUsrLineCount);
                            Line01.X1 = 0;
                            Line01.X2 = toolbarBD.CanvasAreaX.Width;
                            Line01.Y2 = Line01.Y1 = guide.Y1;
                            Panel.SetZIndex(Line01, toolbarBD.LAYER_GRID_FORE);
                            Line01.Visibility = Visibility.Visible;
                            Line01.ToolTip = string.Format("ガイド(横) {0} mm", toolbarBD.GetZeroSuppressedNum(ToolbarBD.DotToMM(Line01.Y1).ToString("F2")));
                            if (!ReadForDummy) toolbarBD.AddMouseEvent4GuideLineH(Line01);
                            Panel.SetZIndex(Line01, toolbarBD.LAYER_GRID_FORE);
                            if (!toolbarBD.UseCustomTemplate) Line01.Visibility = Visibility.Collapsed;
                            Cx.Children.Add(Line01);
                            if (!ReadForDummy)
                            {
                                string oldName = Line01.Name;
                                if (!CheckAndResetItemName(ref oldName))
                                {
                                    Line01.Name = oldName;
                                    boolReNamed = true;
                                }
                                toolbarBD.TemplateItemList.Add(Line01.Name, "");
                            }
                        }
                        else
                        {
                            MShape Line03 = (MShape)toolbarBD.DeepCopy(toolbarBD.GuideVertLine1);
                            Line03.Name = ToolbarBD.GUIDE_LINE_USR_PREFIX + (++toolbarBD.GuideUsrLineCount);
                            Line03.Y1 = 0;
                            Line03.Y2 = toolbarBD.CanvasAreaX.Height;
                            Line03.X2 = Line03.X1 = guide.X1;
                            Panel.SetZIndex(Line03, toolbarBD.LAYER_GRID_FORE);
                            Line03.Visibility = Visibility.Visible;
                            Line03.ToolTip = string.Format("ガイド(縦) {0} mm", toolbarBD.GetZeroSuppressedNum(ToolbarBD.DotToMM(Line03.X1).ToString("F2")));
                            if (!ReadForDummy) toolbarBD.AddMouseEvent4GuideLineV(Line03);
                            Panel.SetZIndex(Line03, toolbarBD.LAYER_GRID_FORE);
                            if (!toolbarBD.UseCustomTemplate) Line03.Visibility = Visibility.Collapsed;
                            Cx.Children.Add(Line03);
                            if (!ReadForDummy)
                            {
                                string oldName = Line03.Name;
                                if (!CheckAndResetItemName(ref oldName))
                                {
                                    Line03.Name = oldName;
                                    boolReNamed = true;
                                }
                                toolbarBD.TemplateItemList.Add(Line03.Name, "");
                            }
                        }
                    }
                }


            }
            // The text-name map is created only outside template edit mode; both the
            // duplicate-name handling for text and the link cleanup below read it only under that
            // same condition.
            if (!toolbarBD.TemplateEditMode)
                dicNameToText = new Dictionary<string, TextArea>();

            //------------------------------------------
            // テンプレートの各品目（図形、文章など）を再構成
            //------------------------------------------
            for (int Idx = 0; Idx < tpdata.ItemList.Count; Idx++)
            {
                //------------------------------------------
                //   線を再構成
                //------------------------------------------
                if (tpdata.ItemList[Idx].GetType() == typeof(LineData))
                {
                    MShape newShape = new MShape();
                    LineData line = (LineData)tpdata.ItemList[Idx];

                    newShape.X1 = line.X1;
                    newShape.Y1 = line.Y1;
                    newShape.X2 = line.X2;
                    newShape.Y2 = line.Y2;
                    newShape.Type = MShape.ShapeType.Line;

                    // An unnamed line gets the next number from lineMaxNum. A named line keeps its
                    // name and raises lineMaxNum to its number through SetMaxIndex, which needs
                    // the name to be the prefix followed by digits.
                    if (line.Name == null || line.Name == "")
                    {
                        newShape.Name = ToolbarBD.LINE_NAME_PREFIX + (++toolbarBD.lineMaxNum);
                    }
                    else
                    {
                        newShape.Name = line.Name;
                        SetMaxIndex(ToolbarBD.LINE_NAME_PREFIX, ref toolbarBD.lineMaxNum, line.Name);
                    }
                    {
                        string oldName = newShape.Name;
                        if (!CheckAndResetItemName(ref oldName))
                        {
                            newShape.Name = oldName;
                            boolReNamed = true;
                        }
                    }
                    newShape.StrokeColor = line.strColor;
                    newShape.Stroke = new SolidColorBrush(ToolbarBD.CmykStringToColor(line.strColor));
                    // Outside edit mode the page's stored colour for this item name overrides the
                    // template colour. If the page stores none, the template colour is recorded in
                    // the page, so later reads and saves keep it. The else pairs with the inner
                    // if, so nothing is recorded when page is null.
                    if (!toolbarBD.TemplateEditMode && page != null)
                        if (page.GetItemColor(newShape.Name, new object[] { newShape.StrokeColor }) != "")
                        {
                            newShape.StrokeColor = page.GetItemColor(newShape.Name, new object[] { newShape.StrokeColor });
                            newShape.Stroke = new SolidColorBrush(ToolbarBD.CmykStringToColor(newShape.StrokeColor));
                        }
                        else
                        {
                            page.SetItemColor(newShape.Name, line.strColor);
                        }
                    newShape.StrokeThickness = line.Thickness;
                    newShape.StartArrow = line.ArrowStType;
                    newShape.EndArrow = line.ArrowExType;
                    toolbarBD.SetLineDashArray(newShape, line.type);
                    newShape.SType = line.type;
                    newShape.toolbarBD = toolbarBD;
                    newShape.Transparent = line.Transparent;
                    newShape.UpdateToolTip();

                    // The stored layer number becomes the ZIndex, which keeps the original
                    // stacking order no matter which order the children are added in.
                    Canvas.SetZIndex(newShape, line.layerNum);

                    // In edit mode the stored enabled state is restored, and disabled items are
                    // locked through the shared lock routine.
                    if (toolbarBD.TemplateEditMode)
                    {
                        newShape.IsEnabled = line.IsEnabled;
                        if (!newShape.IsEnabled) toolbarBD.LockItemProcessCommon(newShape, true);
                    }

                    if (!ReadForPrint)
                    {
                        toolbarBD.AddMouseEventHandler4ShapeItem(newShape);
                    }

                    // Lines are registered and added to the canvas on every kind of read,
                    // including print and dummy reads, unlike most of the other item kinds.
                    toolbarBD.TemplateItemList.Add(newShape.Name, "");

                    Cx.Children.Add(newShape);
                }
                //------------------------------------------
                //   四角を再構成
                //------------------------------------------
                else if (tpdata.ItemList[Idx].GetType() == typeof(RectData))
                {
                    MShape newShape = new MShape();
                    RectData rect = (RectData)tpdata.ItemList[Idx];
                    // Boxes are placed through the Canvas attached Left and Top properties and
                    // sized directly; the corner radius is applied to both axes.
                    Canvas.SetLeft(newShape, rect.X);
                    Canvas.SetTop(newShape, rect.Y);
                    newShape.Width = rect.Width;
                    newShape.Height = rect.Height;
                    newShape.Type = MShape.ShapeType.Box;
                    newShape.toolbarBD = toolbarBD;
                    newShape.RadiusY = newShape.RadiusX = rect.Radius;

                    if (rect.Name == null || rect.Name == "")
                    {
                        newShape.Name = ToolbarBD.RECT_NAME_PREFIX + (++toolbarBD.rectMaxNum);
                    }
                    else
                    {
                        newShape.Name = rect.Name;
                        SetMaxIndex(ToolbarBD.RECT_NAME_PREFIX, ref toolbarBD.rectMaxNum, rect.Name);
                    }
                    {
                        string oldName = newShape.Name;
                        if (!CheckAndResetItemName(ref oldName))
                        {
                            newShape.Name = oldName;
                            boolReNamed = true;
                        }
                    }
                    // A box whose stored stroke is flagged absent gets no stroke brush, and then
                    // its StrokeColor, thickness and dash type are not set from the data.
                    if (!rect.Stroke.Existing)
                        newShape.Stroke = null;
                    else
                    {
                        newShape.StrokeColor = rect.Stroke.Color;
                        newShape.Stroke = new SolidColorBrush(ToolbarBD.CmykStringToColor(rect.Stroke.Color));
                        if (!toolbarBD.TemplateEditMode && page != null)
                            if (page.GetItemColor(newShape.Name) != "")
                            {
                                newShape.StrokeColor = page.GetItemColor(newShape.Name);
                                newShape.Stroke = new SolidColorBrush(ToolbarBD.CmykStringToColor(newShape.StrokeColor));
                            }
                            else
                            {
                                page.SetItemColor(newShape.Name, rect.Stroke.Color);
                            }
                        newShape.StrokeThickness = rect.Stroke.Thickness;
                        toolbarBD.SetLineDashArray(newShape, rect.Stroke.Type);
                        newShape.SType = rect.Stroke.Type;
                    }
                    newShape.FillColor = rect.Fill.Color;
                    newShape.Fill = SetShapeFillFromFillData(rect.Fill);
                    // A box with neither stroke nor fill would be invisible, so it is given a
                    // solid fill from a fixed CMYK string and that string is also stored as
                    // FillColor.
                    if (newShape.Stroke == null && newShape.Fill == null)
                    {
                        newShape.Fill = new SolidColorBrush(ToolbarBD.CmykStringToColor(newShape.FillColor = "0,0,0,100"));
                    }

                    newShape.Transparent = rect.Transparent;
                    // Fill overrides apply only to solid-colour fills. The page colour is looked
                    // up by the same item name as the stroke colour, so one stored colour can
                    // drive both. A fill colour is recorded only if the page has no entry for the
                    // name yet.
                    if (!toolbarBD.TemplateEditMode && page != null)
                    {
                        if (page.GetItemColor(newShape.Name) != "" && newShape.Fill != null && newShape.Fill.GetType() == typeof(SolidColorBrush))
                        {
                            newShape.FillColor = page.GetItemColor(newShape.Name);
                            newShape.Fill = new SolidColorBrush(ToolbarBD.CmykStringToColor(page.GetItemColor(newShape.Name)));
                        }
                        else if (newShape.Fill != null && newShape.Fill.GetType() == typeof(SolidColorBrush))
                        {
                            if (!page.IsExistItemColor(newShape.Name))
                                page.SetItemColor(newShape.Name, newShape.FillColor);
                        }
                    }

                    Canvas.SetZIndex(newShape, rect.layerNum);

                    if (!ReadForPrint)
                    {
                        newShape.UpdateToolTip();
                        if (!ReadForDummy) toolbarBD.AddMouseEventHandler4ShapeItem(newShape);
                    }
                    // On dummy reads the box is not registered, so scratch-canvas rebuilds don't
                    // add to TemplateItemList.
                    if (!ReadForDummy) toolbarBD.TemplateItemList.Add(newShape.Name, "");

                    if (toolbarBD.TemplateEditMode)
                    {
                        newShape.IsEnabled = rect.IsEnabled;
                        if (!newShape.IsEnabled) toolbarBD.LockItemProcessCommon(newShape, true);
                    }

                    // The box is reported and left off the canvas when its width is zero, or when
                    // its height is zero and the template came from an explicit string or the
                    // page's embedded XML. Otherwise it is added. The message asks the user to
                    // save over the file so the dropped box is not read again.
                    if (rect.Width == 0 || rect.Height == 0 && (strSpecificTempData != null || (page != null && page.TemplateTextData != null)))
                    {
                        // 無効なBOXデータ（非表示の不正データ）が存在したため削除
                        MessageBox2.ShowOK("選択ページにデータ上「無効なBOXデータ（非表示の不正データ）」が存在したため、" + Environment.NewLine +
                                            "内部的に削除しました。正しいデータを保存するため、" + Environment.NewLine +
                                            "ダイアログの「確認」ボタンを押した後に、必ず「上書き保存」を実行してから作業を続行してください" + Environment.NewLine +
                                            "（「上書き保存」を行わないとこの警告は、再び表示されます）", "無効なBOXデータ", "確認(O)", MessageBoxImage.Asterisk, 1024);
                    }
                    else
                        Cx.Children.Add(newShape);
                }
                //------------------------------------------
                //   楕円を再構成
                //------------------------------------------
                else if (tpdata.ItemList[Idx].GetType() == typeof(CircleData))
                {
                    // Ellipses follow the box rules for naming, stroke, fill and page colours, but
                    // have no corner radius and no fallback fill.
                    MShape newShape = new MShape();
                    CircleData circle = (CircleData)tpdata.ItemList[Idx];
                    Canvas.SetLeft(newShape, circle.X);
                    Canvas.SetTop(newShape, circle.Y);
                    newShape.Width = circle.Width;
                    newShape.Height = circle.Height;
                    newShape.Type = MShape.ShapeType.Ellipse;
                    newShape.toolbarBD = toolbarBD;
                    if (circle.Name == null || circle.Name == "")
                    {
                        newShape.Name = ToolbarBD.CIRCLE_NAME_PREFIX + (++toolbarBD.ellipseMaxNum);
                    }
                    else
                    {
                        newShape.Name = circle.Name;
                        SetMaxIndex(ToolbarBD.CIRCLE_NAME_PREFIX, ref toolbarBD.ellipseMaxNum, circle.Name);
                    }
                    {
                        string oldName = newShape.Name;
                        if (!CheckAndResetItemName(ref oldName))
                        {
                            newShape.Name = oldName;
                            boolReNamed = true;
                        }
                    }
                    if (!circle.Stroke.Existing)
                        newShape.Stroke = null;
                    else
                    {
                        newShape.StrokeColor = circle.Stroke.Color;
                        newShape.Stroke = new SolidColorBrush(ToolbarBD.CmykStringToColor(circle.Stroke.Color));
                        if (!toolbarBD.TemplateEditMode && page != null)
                            if (page.GetItemColor(newShape.Name) != "")
                            {
                                newShape.StrokeColor = page.GetItemColor(newShape.Name);
                                newShape.Stroke = new SolidColorBrush(ToolbarBD.CmykStringToColor(newShape.StrokeColor));
                            }
                            else
                            {
                                page.SetItemColor(newShape.Name, circle.Stroke.Color);
                            }
                        newShape.StrokeThickness = circle.Stroke.Thickness;
                        toolbarBD.SetLineDashArray(newShape, circle.Stroke.Type);
                        newShape.SType = circle.Stroke.Type;
                    }
                    newShape.FillColor = circle.Fill.Color;
                    newShape.Fill = SetShapeFillFromFillData(circle.Fill);
                    newShape.Transparent = circle.Transparent;
                    if (!toolbarBD.TemplateEditMode && page != null)
                    {
                        if (page.GetItemColor(newShape.Name) != "" && newShape.Fill != null && newShape.Fill.GetType() == typeof(SolidColorBrush))
                        {
                            newShape.FillColor = page.GetItemColor(newShape.Name);
                            newShape.Fill = new SolidColorBrush(ToolbarBD.CmykStringToColor(page.GetItemColor(newShape.Name)));
                        }
                        else if (newShape.Fill != null && newShape.Fill.GetType() == typeof(SolidColorBrush))
                        {
                            if (!page.IsExistItemColor(newShape.Name))
                                page.SetItemColor(newShape.Name, circle.Fill.Color);
                        }
                    }

                    Canvas.SetZIndex(newShape, circle.layerNum);

                    // Mouse handlers and name registration happen only outside print reads, and
                    // never on dummy reads.
                    if (!ReadForPrint)
                    {
                        if (!ReadForDummy) toolbarBD.AddMouseEventHandler4ShapeItem(newShape);
                        if (!ReadForDummy) toolbarBD.TemplateItemList.Add(newShape.Name, "");
                    }
                    if (toolbarBD.TemplateEditMode)
                    {
                        newShape.IsEnabled = circle.IsEnabled;
                    }
                    // This lock check runs outside edit mode too, so it depends on whatever
                    // IsEnabled the new shape already has when the template value was not applied.
                    if (!newShape.IsEnabled) toolbarBD.LockItemProcessCommon(newShape, true);

                    Cx.Children.Add(newShape);
                }
                //------------------------------------------
                //   画像を再構成
                //------------------------------------------
                else if (tpdata.ItemList[Idx].GetType() == typeof(ImageData))
                {
                    // Images become ImageRect controls; the outer control and its Frame get the
                    // same stored size.
                    ImageRect newShape = new ImageRect();

                    ImageData image = (ImageData)tpdata.ItemList[Idx];
                    Canvas.SetLeft(newShape, image.X);
                    Canvas.SetTop(newShape, image.Y);
                    newShape.Frame.Width = newShape.Width = image.Width;
                    newShape.Frame.Height = newShape.Height = image.Height;

                    // Copies the frame stroke, rotation, placement, resize and monochrome
                    // settings; UniqueID comes from the data as stored.
                    SetImageDataToImageRect4BookEdit(image, ref newShape);

                    newShape.ImageResizeX = image.ResizeX;
                    newShape.ImageResizeY = image.ResizeY;

                    // Every image starts at opacity 0.2 and accepts drops.
                    newShape.Opacity = 0.2;
                    newShape.AllowDrop = true;
                    newShape.myParent = toolbarBD;


                    // Photo boxes and illustration boxes share ImageData but use separate name
                    // prefixes and counters. Only illustrations load an image file here and carry
                    // a list of available names.
                    if (!image.IsIllust)
                    {
                        if (image.Name == null || image.Name == "")
                        {
                            newShape.Name = ToolbarBD.IMAGE_NAME_PREFIX + (++toolbarBD.imageMaxNum);
                            string oldName = newShape.Name;
                            if (!CheckAndResetItemName(ref oldName))
                            {
                                newShape.Name = oldName;
                                boolReNamed = true;
                            }
                        }
                        else
                        {
                            string oldName = newShape.Name;
                            if (!CheckAndResetItemName(ref oldName))
                            {
                                newShape.Name = oldName;
                                boolReNamed = true;
                            }
                            newShape.Name = image.Name;
                            SetMaxIndex(ToolbarBD.IMAGE_NAME_PREFIX, ref toolbarBD.imageMaxNum, image.Name);
                        }
                        newShape.GrayIndex = image.GrayIndex;

                        if (!ReadForDummy) toolbarBD.AddMouseEventHandler4ImageRect(newShape);
                    }
                    else
                    {
                        if (image.Name == null || image.Name == "")
                        {
                            newShape.Name = ToolbarBD.ILLUST_NAME_PREFIX + (++toolbarBD.IllustBoxMaxNum);
                            string oldName = newShape.Name;
                            if (!CheckAndResetItemName(ref oldName))
                            {
                                newShape.Name = oldName;
                                boolReNamed = true;
                            }
                        }
                        else
                        {
                            string oldName = newShape.Name;
                            if (!CheckAndResetItemName(ref oldName))
                            {
                                newShape.Name = oldName;
                                boolReNamed = true;
                            }
                            newShape.Name = image.Name;
                            SetMaxIndex(ToolbarBD.ILLUST_NAME_PREFIX, ref toolbarBD.IllustBoxMaxNum, image.Name);
                        }
                        newShape.AvailableNames = image.AvailableList;
                        if (newShape.AvailableNames.Count > 0) newShape.AvailableNameListToStr();
                        newShape.ImageType = ImageRect.ImageTypes.Illust;
                        // An illustration path with an "\Illust\" segment anywhere but the start
                        // is re-rooted at the app data folder. Example: "D:\old\Illust\a\b.png"
                        // becomes AppDataDir + "\Illust\a\b.png". A path that already starts with
                        // "\Illust\" is left as it is.
                        if (image.FileName != null)
                        {
                            newShape.FileName = image.FileName;
                            if (newShape.FileName.Contains(@"\Illust\") && newShape.FileName.IndexOf(@"\Illust\") != 0)
                                newShape.FileName = toolbarBD.AppDataDir + newShape.FileName.Substring(newShape.FileName.IndexOf(@"\Illust\"));
                        }
                        if (newShape.FileName != "")
                            toolbarBD.LoadIllustImage(newShape, newShape.FileName);

                        if (!ReadForDummy) toolbarBD.AddMouseEventHandler4IllustBox(newShape);
                    }

                    if (!ReadForPrint) newShape.UpdateToolTip();

                    Canvas.SetZIndex(newShape, image.layerNum);

                    if (toolbarBD.TemplateEditMode)
                    {
                        newShape.IsEnabled = image.IsEnabled;
                        if (!newShape.IsEnabled) toolbarBD.LockItemProcessCommon(newShape, true);
                    }

                    Cx.Children.Add(newShape);

                    // SetOwnDummyColor and registration are skipped when reading for print.
                    if (!ReadForPrint)
                    {
                        newShape.SetOwnDummyColor();
                        toolbarBD.TemplateItemList.Add(newShape.Name, "");
                    }
                }
                //------------------------------------------
                //   fill回線を再構成
                //------------------------------------------
                else if (tpdata.ItemList[Idx].GetType() == typeof(PathData))
                {
                    // Paths are rebuilt as a single PathGeometry with one PathFigure, and their
                    // corners use mitre joins.
                    System.Windows.Shapes.Path newShape = new System.Windows.Shapes.Path();
                    PathData path = (PathData)tpdata.ItemList[Idx];
                    System.Windows.Media.PathGeometry pathg = new PathGeometry();
                    newShape.Data = pathg;
                    newShape.StrokeLineJoin = PenLineJoin.Miter;

                    //======================================
                    // PathはPathFigureGroupで実装
                    //======================================
                    pathg.Figures = new PathFigureCollection();
                    System.Windows.Media.PathFigure pathFig = new System.Windows.Media.PathFigure();
                    pathg.Figures.Add(pathFig);

                    QuadraticBezierSegment q = null;

                    // Point type codes: 0 sets the start point, 1 appends a straight segment, 2
                    // starts a quadratic curve and stores its end in Point2, and 3 sets the
                    // control point Point1 and appends the curve. A type 3 entry therefore relies
                    // on the type 2 entry just before it; WriteTemplateFile emits them in that
                    // pair order.
                    for (int ptIdx = 0; ptIdx < path.Points.Count; ptIdx++)
                    {
                        PointData pd = path.Points[ptIdx];
                        if (pd.Type == 0)
                            pathFig.StartPoint = new System.Windows.Point(pd.X, pd.Y);
                        else if (pd.Type == 1)
                        {
                            LineSegment pointLine = new LineSegment(new System.Windows.Point(pd.X, pd.Y), true);
                            pathFig.Segments.Add(pointLine);
                        }
                        else if (pd.Type == 2)
                        {
                            q = new QuadraticBezierSegment();
                            q.Point2 = new System.Windows.Point(pd.X, pd.Y);
                        }
                        else if (pd.Type == 3)
                        {
                            q.Point1 = new System.Windows.Point(pd.X, pd.Y);
                            pathFig.Segments.Add(q);
                        }
                    }
                    newShape.Fill = SetShapeFillFromFillData(path.Fill);
                    pathFig.IsClosed = path.IsClosed;
                    if (!path.Stroke.Existing)
                        newShape.Stroke = null;
                    else
                    {
                        // Path stroke colours are parsed with StringToColor rather than the CMYK
                        // parser, matching SetStrokeData, which stores a path's colour through
                        // ColorToString.
                        newShape.Stroke = new SolidColorBrush(ToolbarBD.StringToColor(path.Stroke.Color));
                        newShape.StrokeThickness = path.Stroke.Thickness;
                        toolbarBD.SetLineDashArray(newShape, path.Stroke.Type);
                    }

                    // Stored path names are ignored: every rebuilt path takes a fresh number from
                    // pathMaxNum, so saving and reloading renumbers paths.
                    newShape.Name = ToolbarBD.PATH_NAME_PREFIX + (++toolbarBD.pathMaxNum);
                    Canvas.SetZIndex(newShape, path.layerNum);

                    if (!ReadForPrint)
                    {
                        toolbarBD.AddMouseEventHandler4ShapeItem(newShape);
                        toolbarBD.TemplateItemList.Add(newShape.Name, "");
                    }

                    Cx.Children.Add(newShape);
                }
                //------------------------------------------
                //   文章を再構成
                //------------------------------------------
                else if (tpdata.ItemList[Idx].GetType() == typeof(TextData))
                {
                    TextData text = (TextData)tpdata.ItemList[Idx];
                    TextArea Tx = ConvertTextItemToTextArea(text);

                    // 不正データの修正（英文フォント、日本語と同じフォント　と設定してあったものを英文フォントを設定していたものに合わせる)
                    string FontJ = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, Tx.DefAttr);
                    string FontE = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, Tx.DefAttr);
                    // When the Japanese and Western fonts are equal and the same-font flag is
                    // absent, the flag is set to true, so later font checks treat the Western font
                    // as following the Japanese one.
                    if (FontJ == FontE)
                        if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, Tx.DefAttr) == null)
                            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);

                    if (!ReadForPrint) toolbarBD.AddMouseEventHandler4TextArea(Tx);

                    if (toolbarBD.TemplateEditMode)
                    {
                        Tx.IsEnabled = text.IsEnabled;
                        if (!Tx.IsEnabled) toolbarBD.LockItemProcessCommon(Tx, true);
                    }
                    else
                    {
                        // Outside edit mode a duplicate text name is replaced by the lowest free
                        // TEXT_n before it is added to the map, because the map's Add would throw
                        // on a duplicate key.
                        if (dicNameToText.ContainsKey(Tx.Name))
                            Tx.Name = ReNumberTextNameUniqNum(Tx.Name, dicNameToText);
                        dicNameToText.Add(Tx.Name, Tx);
                    }

                    if (ReadForPrint) Tx.ForPrint = true;
                    Cx.Children.Add(Tx);
                    // textMaxNum is raised to the number in any TEXT_-prefixed name; a suffix that
                    // is not an integer makes int.Parse throw.
                    if (Tx.Name.StartsWith(ToolbarBD.TEXT_NAME_PREFIX))
                    {
                        int dgt = int.Parse(Tx.Name.Substring(ToolbarBD.TEXT_NAME_PREFIX.Length));
                        if (toolbarBD.textMaxNum < dgt) toolbarBD.textMaxNum = dgt;
                    }
                    if (!ReadForPrint) toolbarBD.TemplateItemList.Add(Tx.Name, "");

                }
            }

            //---------------------------------
            //   グループの取得
            //---------------------------------
            if (toolbarBD.TemplateEditMode)
            {
                for (int gIdx = 0; gIdx < tpdata.GroupList.Count; gIdx++)
                {
                    GroupInfo gInfo = new GroupInfo();
                    GroupData gData = tpdata.GroupList[gIdx];
                    gInfo.strGroupName = gData.GroupName;
                    for (int itmIdx = 0; itmIdx < gData.Items.Count; itmIdx++)
                        gInfo.list.Add(toolbarBD.GetObjectFromCanvasByName(gData.Items[itmIdx]));
                    gInfo.strGroupName = "GROUP_" + (++toolbarBD.groupMaxNum);
                    gInfo.selectRect = toolbarBD.AddRectGroup(
                                                gData.rect.X,
                                                gData.rect.Y,
                                                gData.rect.Width,
                                                gData.rect.Height,
                                                gInfo.strGroupName,
                                                false);
                    toolbarBD.groupList.Add(gInfo);
                }
            }
            // 地図リンクの修正（存在しないリンク先を消去）
            if (!toolbarBD.TemplateEditMode && dicNameToText.Count > 0)
            {
                foreach (TextArea tx in dicNameToText.Values)
                {
                    if (tx.LinkName != "" && !dicNameToText.ContainsKey(tx.LinkName))
                        tx.LinkName = "";
                    if (tx.PastLinkName != "" && !dicNameToText.ContainsKey(tx.PastLinkName))
                        tx.PastLinkName = "";
                }
            }

            // Page number and title items are added only outside edit and print reads, and only
            // for page indexes of 2 or higher.
            if (!toolbarBD.TemplateEditMode && pageIndex >= 2 && !ReadForPrint) toolbarBD.AddPageNumberAndPageTitle(Cx, pageIndex);

            // After a print read, the six counters go back to their saved values. After a
            // custom-template read, the text-number display is unchecked when that toggle is
            // visible.
            if (ReadForPrint)
            {
                toolbarBD.lineMaxNum = lineMaxNum;
                toolbarBD.rectMaxNum = rectMaxNum;
                toolbarBD.pathMaxNum = pathMaxNum;
                toolbarBD.textMaxNum = textMaxNum;
                toolbarBD.imageMaxNum = imageMaxNum;
                toolbarBD.ellipseMaxNum = ellipseMaxNum;
            }
            else if (toolbarBD.UseCustomTemplate)
            {
                if (toolbarBD.DispTextNum.Visibility == Visibility.Visible)
                    toolbarBD.DispTextNum.IsChecked = false;
            }

            return true;
        }

        /// <summary>
        /// Returns the lowest "TEXT_n" with n starting at 1 that is not a key in the map, scanning
        /// every key for each candidate. Example: with keys TEXT_1, TEXT_2 and TEXT_4 it returns
        /// TEXT_3. The result does not depend on the number in strName.
        /// </summary>
        private string ReNumberTextNameUniqNum(string strName, Dictionary<string, TextArea> dicNameToText)
        {
            string strNewName = "";
            int NumIdx = 1;

            for (; ; )
            {
                bool boolExist = false;
                foreach (KeyValuePair<string, TextArea> prt in dicNameToText)
                {
                    if (prt.Key == "TEXT_" + NumIdx.ToString())
                    {
                        boolExist = true;
                        break;
                    }
                }
                if (!boolExist)
                {
                    strNewName = "TEXT_" + NumIdx.ToString();
                    break;
                }
                NumIdx++;
            }

            return strNewName;
        }

        /// <summary>
        /// Fill type 0 gives no brush, type 1 a solid brush from the CMYK colour, and any other
        /// type also gives null.
        /// </summary>
        private Brush SetShapeFillFromFillData(FillData fill)
        {
            Brush b = null;

            if (fill.Type == 0) return null;
            if (fill.Type == 1)
                b = new SolidColorBrush(ToolbarBD.CmykStringToColor(fill.Color));

            return b;
        }

        /// <summary>
        /// Builds a detached TextArea from stored text data; the caller adds it to a canvas.
        /// Default attributes come from the data, except superscript and subscript size and
        /// position, which come from the current toolbar settings. The area is created unfocused
        /// and marked as having finished key input.
        /// </summary>
        private TextArea ConvertTextItemToTextArea(TextData text)
        {
            TextArea Tx = new TextArea();
            Canvas.SetLeft(Tx, text.X);
            Canvas.SetTop(Tx, text.Y);
            Tx.Width = text.Width;
            Tx.Height = text.Height;
            Tx.IsParagraph = text.IsParagraph;
            Tx.CharCount = text.CharCount;
            Tx.LineCount = text.LineCount;
            Tx.Dir = text.IsVert;
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_DIR, text.IsVert);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, text.FontSize);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, text.FontName);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, text.FontNameE);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, text.IsBold);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, text.IsItalic);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, text.IsUnderline);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, text.IsOutline);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BASELINE, text.BaselineShift);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, text.FontColor);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, text.LineSpacing);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, text.IndentSt);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, text.IndentEx);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, text.Justify);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, text.JustifyV);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING, text.MojiTume);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL, text.KernManual);
            // 欧文フォントが日本語フォントと同じ場合
            if (text.FontName == text.FontNameE || text.SameFontJ || App.ReplaceSameFontJ)
                Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT_SIZE, toolbarBD.SuperScriptSize);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT_POS, toolbarBD.SuperScriptPos);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT_SIZE, toolbarBD.SubScriptSize);
            Tx.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT_POS, toolbarBD.SubScriptPos);
            Tx.Name = text.Name;
            Tx.LinkName = text.LinkName;
            Tx.PastLinkName = text.PastLinkName;
            Tx.PageNumber = text.PageNumber;
            Tx.PageTitle = text.PageTitle;
            Tx.myParent = toolbarBD;
            Tx.focusReady = false;
            Tx.keyInFinish = true;
            Tx.AllowDrop = true;
            Tx.Focusable = true;
            Tx.GridDisp = text.GridDisp;
            Tx.AutoHtoV = text.AutoHinV;
            Tx.UpdateToolTip();
            Canvas.SetZIndex(Tx, text.layerNum);
            return Tx;
        }

        /// <summary>
        /// Reads the ready-made item file that matches the spread setting from the app data folder
        /// and turns only its text entries into TextArea objects. A name containing TEXT_NUMBLE
        /// sets PageNumber, and otherwise one containing TEXT_TITLE sets PageTitle.
        /// </summary>
        public FrameworkElement[] ReadReadyMadeItems(bool IsSpreadTwoPage)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ReadyMadeData));
            string strFileName = IsSpreadTwoPage ? "ReadyMadeTwo.xml" : "ReadyMadeSingle.xml";
            StreamReader reader = new StreamReader(toolbarBD.AppDataDir + "\\" + strFileName, new UTF8Encoding(false));
            ReadyMadeData rmData = (ReadyMadeData)serializer.Deserialize(reader);
            reader.Close();

            List<FrameworkElement> listItems = new List<FrameworkElement>();
            for (int Idx = 0; Idx < rmData.ItemList.Count; Idx++)
            {
                if (rmData.ItemList[Idx].GetType() != typeof(TextData)) continue;

                TextArea Tx = ConvertTextItemToTextArea((TextData)rmData.ItemList[Idx]);
                if (Tx.Name.Contains("TEXT_NUMBLE"))
                    Tx.PageNumber = true;
                else if (Tx.Name.Contains("TEXT_TITLE"))
                    Tx.PageTitle = true;
                listItems.Add(Tx);
            }
            return listItems.ToArray();
        }

        /// <summary>
        /// Converts a WPF path into the illustration path model, one Figure4Path per figure.
        /// Straight segments store one point and cubic Bezier segments store three; any other
        /// segment kind still adds a point with its default fields. The CMYK colour string travels
        /// in the path's Uid. Data must be a PathGeometry or the cast throws.
        /// </summary>
        public Path4Illust ConvertPathToPath4Illust(System.Windows.Shapes.Path path)
        {
            Path4Illust illustPath = new Path4Illust();
            PathGeometry pathg = (PathGeometry)path.Data;
            for (int figIdx = 0; figIdx < pathg.Figures.Count; figIdx++)
            {
                PathFigure pathFig = pathg.Figures[figIdx];
                Figure4Path figure = new Figure4Path();
                figure.StartX = pathFig.StartPoint.X;
                figure.StartY = pathFig.StartPoint.Y;
                for (int segIdx = 0; segIdx < pathFig.Segments.Count; segIdx++)
                {
                    Point4Path point = new Point4Path();
                    if (pathFig.Segments[segIdx].GetType() == typeof(LineSegment))
                    {
                        LineSegment line = (LineSegment)pathFig.Segments[segIdx];
                        point.X1 = line.Point.X;
                        point.Y1 = line.Point.Y;
                        point.type = PathTypes.LINE_TO;
                    }
                    else if (pathFig.Segments[segIdx].GetType() == typeof(BezierSegment))
                    {
                        BezierSegment bezier = (BezierSegment)pathFig.Segments[segIdx];
                        point.X1 = bezier.Point1.X;
                        point.Y1 = bezier.Point1.Y;
                        point.X2 = bezier.Point2.X;
                        point.Y2 = bezier.Point2.Y;
                        point.X3 = bezier.Point3.X;
                        point.Y3 = bezier.Point3.Y;
                        point.type = PathTypes.CURVE_TO;
                    }
                    figure.Points.Add(point);
                }
                figure.IsClosed = pathFig.IsClosed;
                illustPath.Figures.Add(figure);
            }
            illustPath.strCmyk = path.Uid;
            return illustPath;
        }

        /// <summary>
        /// Builds a WPF path from the illustration model, the reverse of ConvertPathToPath4Illust.
        /// Fill and stroke share one brush made from the CMYK string, which is also put back into
        /// Uid. The path is placed on the back-illustration layer and given the shape mouse
        /// handlers.
        /// </summary>
        public System.Windows.Shapes.Path ConvertPath4IllustToPath(Path4Illust path)
        {
            System.Windows.Shapes.Path newPath = new System.Windows.Shapes.Path();
            PathGeometry pathg = new PathGeometry();
            for (int figIdx = 0; figIdx < path.Figures.Count; figIdx++)
            {
                var figure = path.Figures[figIdx];
                PathFigure pathFig = new PathFigure();
                pathFig.StartPoint = new System.Windows.Point(figure.StartX, figure.StartY);
                for (int ptIdx = 0; ptIdx < figure.Points.Count; ptIdx++)
                {
                    var point = figure.Points[ptIdx];
                    if (point.type == PathTypes.LINE_TO)
                    {
                        LineSegment line = new LineSegment();
                        line.Point = new System.Windows.Point(point.X1, point.Y1);
                        pathFig.Segments.Add(line);
                    }
                    else if (point.type == PathTypes.CURVE_TO)
                    {
                        BezierSegment bezier = new BezierSegment();
                        bezier.Point1 = new System.Windows.Point(point.X1, point.Y1);
                        bezier.Point2 = new System.Windows.Point(point.X2, point.Y2);
                        bezier.Point3 = new System.Windows.Point(point.X3, point.Y3);
                        pathFig.Segments.Add(bezier);
                    }
                }
                pathFig.IsClosed = figure.IsClosed;
                pathg.Figures.Add(pathFig);
            }
            newPath.Data = pathg;
            newPath.Uid = path.strCmyk;
            Brush brush = new SolidColorBrush(ToolbarBD.CmykStringToColor(newPath.Uid));
            newPath.Fill = brush;
            newPath.StrokeLineJoin = PenLineJoin.Miter;
            newPath.Stroke = brush;
            Canvas.SetZIndex(newPath, toolbarBD.LAYER_BACK_ILLUSTP);
            toolbarBD.AddMouseEventHandler4ShapeItem(newPath);
            return newPath;
        }

        /// <summary>
        /// Copies the stored display settings onto an existing ImageRect. Position, size, name and
        /// source file are left to the caller.
        /// </summary>
        public void SetImageDataToImageRect4BookEdit(ImageData image, ref ImageRect addImage)
        {
            addImage.Frame.RadiusX = addImage.Frame.RadiusY = image.Radius;
            addImage.RotateAngle = image.RotateAngle;
            addImage.SetMovePos = image.SetMovePos;
            addImage.MovePos = image.MovePos;
            addImage.JustifyMode = image.JustifyMode;
            addImage.DrawMode = image.DrawMode;
            addImage.ImageResizeX = image.ResizeX;
            addImage.ImageResizeY = image.ResizeY;
            addImage.Monochrome = image.Monochrome;
            addImage.GrayIndex = image.GrayIndex;
            addImage.UniqueID = image.UniqueID;
            addImage.RealPixelWidth = image.RealPixelWidth;
            addImage.RealPixelHeight = image.RealPixelHeight;
            addImage.SourceIsMono = image.SourceIsMono;

            // With no stored stroke the frame gets no brush but still keeps a fixed CMYK
            // StrokeColor string, so later colour reads find a value.
            if (!image.Stroke.Existing)
            {
                addImage.Frame.Stroke = null;
                addImage.Frame.StrokeColor = "100,0,0,0";
            }
            else
            {
                // A colour string that fails to convert is swallowed here and leaves the frame's
                // previous brush and colour. Thickness, dash pattern, box type and stroke type are
                // still applied.
                try
                {
                    addImage.Frame.Stroke = new SolidColorBrush(ToolbarBD.CmykStringToColor(image.Stroke.Color));
                    addImage.Frame.StrokeColor = image.Stroke.Color;
                }
                catch (Exception)
                {
                    System.Diagnostics.Debug.WriteLine("");
                }
                addImage.Frame.StrokeThickness = image.Stroke.Thickness;
                toolbarBD.SetLineDashArray(addImage.Frame, image.Stroke.Type);
                addImage.Frame.Type = MShape.ShapeType.Box;
                addImage.Frame.SType = image.Stroke.Type;
            }
        }

        /// <summary>
        /// Returns the deserialized template, or null when reading or parsing fails, after writing
        /// the exception details to the debug output. The explicit "TemplateData" root name must
        /// match the file's root element.
        /// </summary>
        public TemplateData ReadImageFromTemplateFile(string strFileName)
        {
            TemplateData tpdata = null;

            try
            {

                XmlSerializer serializer = new XmlSerializer(typeof(TemplateData), new XmlRootAttribute("TemplateData"));
                StreamReader reader = new StreamReader(strFileName, new UTF8Encoding(false));
                tpdata = (TemplateData)serializer.Deserialize(reader);
                reader.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.StackTrace);
                Debug.WriteLine(ex.InnerException);
                if (ex.InnerException != null)
                    Debug.WriteLine(ex.InnerException.StackTrace);
                return null;
            }
            finally
            {
            }
            return tpdata;
        }

        //=======================================================================
        // 機能：新しいフォーマットのテンプレ情報を書き込む
        //=======================================================================
        //  Argument  String FileName
        //=======================================================================
        public bool WriteTemplateFile(string strFileName)
        {
            return WriteTemplateFile(strFileName, null, false);
        }

        public bool WriteTemplateFile(string strFileName, PageData pageData)
        {
            return WriteTemplateFile(strFileName, pageData, false);
        }

        /// <summary>
        /// Captures CanvasAreaX as TemplateData: paper, margins, guide lines, visible items, groups
        /// and two rendered images. With no pageData the XML is written to strFileName. With
        /// pageData it is stored in pageData.TemplateTextData, and strFileName is used only for an
        /// optional thumbnail. Returns true; failures throw.
        /// </summary>
        public bool WriteTemplateFile(string strFileName, PageData pageData, bool ForWriteBookData)
        {
            //------------------------------------------
            // テンプレートの用紙情報を書き込む
            //------------------------------------------
            TemplateData tpdata = new TemplateData();
            tpdata.Paper.PaperType = (int)toolbarBD.TemplateSize;
            tpdata.Paper.PaperTop = toolbarBD.PaperTop;
            tpdata.Paper.PaperOuter = toolbarBD.PaperOuter;
            tpdata.Paper.PaperCenter = toolbarBD.PaperCenter;
            tpdata.Paper.PaperBottom = toolbarBD.PaperBottom;
            // When writing book data, the page's own spread setting is stored instead of the
            // toolbar's current one, since the page may be on a scratch canvas.
            tpdata.Paper.SpreadTwoPage = ForWriteBookData ? pageData.SpreadTwoPage : toolbarBD.SpreadTwoPage;

            tpdata.Paper.PageAttrib = toolbarBD.PageAttrib;

            //------------------------------------------
            // テンプレートのマージン情報を書き込む
            //------------------------------------------
            tpdata.Paper.MarginTop = toolbarBD.MarginTop;
            tpdata.Paper.MarginOuter = toolbarBD.MarginOuter;
            tpdata.Paper.MarginCenter = toolbarBD.MarginCenter;
            tpdata.Paper.MarginBottom = toolbarBD.MarginBottom;
            tpdata.MarginSpacing = toolbarBD.MarginSpacing;
            tpdata.MarginSame4 = toolbarBD.MarginSame4;
            tpdata.MarginIsVert = toolbarBD.MarginIsVert;
            tpdata.MarginParaCount = toolbarBD.MarginParaCount;
            tpdata.MarginSetRange = toolbarBD.MarginSetRange;

            tpdata.PageColor = toolbarBD.PageColor;
            // Stamps the full version string of the running assembly; CheckVersion later compares
            // only its first three parts.
            tpdata.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            //------------------------------------------
            //       余白（マージン）の情報
            //------------------------------------------
            if (toolbarBD.MarginRect != null)
            {
                tpdata.Margin1 = new Rect(
                                        Canvas.GetLeft(toolbarBD.MarginRect),
                                        Canvas.GetTop(toolbarBD.MarginRect),
                                        toolbarBD.MarginRect.Width,
                                        toolbarBD.MarginRect.Height);
                tpdata.MarginExist1 = true;
            }

            if (toolbarBD.SpreadTwoPage && toolbarBD.MarginRect2 != null)
            {
                tpdata.Margin2 = new Rect(
                                        Canvas.GetLeft(toolbarBD.MarginRect2),
                                        Canvas.GetTop(toolbarBD.MarginRect2),
                                        toolbarBD.MarginRect2.Width,
                                        toolbarBD.MarginRect2.Height);
                tpdata.MarginExist2 = true;
            }

            //------------------------------------------
            // テンプレートの品目情報を書き込む
            //------------------------------------------
            for (int idx = 0; idx < toolbarBD.CanvasAreaX.Children.Count; idx++)
            {
                if (toolbarBD.CanvasAreaX.Children[idx].GetType() == typeof(MShape))
                {
                    MShape shape = (MShape)toolbarBD.CanvasAreaX.Children[idx];
                    if (shape.Name.StartsWith(ToolbarBD.GUIDE_LINE_PREFIX) ||
                            shape.Name.StartsWith(ToolbarBD.PGUIDE_LINE_PREFIX))
                    {
                        BasicLine Line = new BasicLine();
                        Line.X1 = shape.X1;
                        Line.Y1 = shape.Y1;
                        Line.X2 = shape.X2;
                        Line.Y2 = shape.Y2;
                        tpdata.GuideList.Add(Line);
                    }
                    else if (shape.Name.StartsWith(ToolbarBD.GUIDE_LINE_USR_PREFIX) ||
                                shape.Name.StartsWith(ToolbarBD.PGUIDE_LINE_USR_PREFIX))
                    {
                        BasicLine Line = new BasicLine();
                        Line.X1 = shape.X1;
                        Line.Y1 = shape.Y1;
                        Line.X2 = shape.X2;
                        Line.Y2 = shape.Y2;
                        tpdata.GuideUsrList.Add(Line);
                    }
                }
            }

            // Items are written only when visible, so hidden items are dropped from the template.
            for (int idx = 0; idx < toolbarBD.CanvasAreaX.Children.Count; idx++)
            {
                if (toolbarBD.CanvasAreaX.Children[idx].Visibility != Visibility.Visible) continue;

                Type ObjectType = toolbarBD.CanvasAreaX.Children[idx].GetType();
                //---------
                //   線
                //---------
                if (ObjectType == typeof(MShape) && ((MShape)toolbarBD.CanvasAreaX.Children[idx]).Type == MShape.ShapeType.Line)
                {
                    MShape shape = (MShape)toolbarBD.CanvasAreaX.Children[idx];
                    if (shape.Name.StartsWith(ToolbarBD.GUIDE_LINE_PREFIX) ||
                            shape.Name.StartsWith(ToolbarBD.PGUIDE_LINE_PREFIX))   // ガイド
                    {
                        continue;
                    }
                    else if (shape.Name.StartsWith("LINE_"))
                    {
                        LineData line = new LineData();
                        line.X1 = shape.X1;
                        line.Y1 = shape.Y1;
                        line.X2 = shape.X2;
                        line.Y2 = shape.Y2;
                        line.ArrowStType = shape.StartArrow;
                        line.ArrowExType = shape.EndArrow;
                        line.strColor = shape.StrokeColor;
                        line.layerNum = Canvas.GetZIndex(shape);
                        // → UNDO領域（worddata.backinfo）から取得した場合、鎖線に変更してUNDOした場合、
                        //　  UNDO領域から取得した線の情報により、直線に固定化されてしまっていたため、修正
                        if (shape.StrokeDashArray == null)
                            line.type = shape.SType; // 両方存在したら、直線以外は、鎖線でもなく点線でもないはずなので、空白にして良い
                        else
                            line.type = GetStrokeTypeFromDashArray(shape.StrokeDashArray);
                        line.Thickness = shape.StrokeThickness;
                        line.Name = shape.Name;
                        line.IsEnabled = shape.IsEnabled;
                        line.Transparent = shape.Transparent;
                        tpdata.ItemList.Add(line);
                    }
                }
                //---------
                //   四角
                //---------
                else if (ObjectType == typeof(MShape) && ((MShape)toolbarBD.CanvasAreaX.Children[idx]).Type == MShape.ShapeType.Box)
                {
                    MShape shape = (MShape)toolbarBD.CanvasAreaX.Children[idx];
                    // Boxes are saved only with the RECT_ prefix, with their corner radius taken
                    // from RadiusX alone.
                    if (shape.Name.StartsWith("RECT_"))
                    {
                        RectData rect = new RectData();
                        rect.X = Canvas.GetLeft(shape);
                        rect.Y = Canvas.GetTop(shape);
                        rect.Width = shape.Width;
                        rect.Height = shape.Height;
                        rect.Radius = shape.RadiusX;
                        SetStrokeData(shape, ref rect.Stroke, shape);
                        SetFillData(ref rect.Fill, shape);
                        rect.layerNum = Canvas.GetZIndex(shape);
                        rect.Name = shape.Name;
                        rect.IsEnabled = shape.IsEnabled;
                        rect.Transparent = shape.Transparent;
                        tpdata.ItemList.Add(rect);
                    }
                }
                //---------
                //   円
                //---------
                else if (ObjectType == typeof(MShape) && ((MShape)toolbarBD.CanvasAreaX.Children[idx]).Type == MShape.ShapeType.Ellipse)
                {
                    MShape shape = (MShape)toolbarBD.CanvasAreaX.Children[idx];
                    if (shape.Name.StartsWith(ToolbarBD.CIRCLE_NAME_PREFIX))
                    {
                        CircleData circle = new CircleData();
                        circle.X = Canvas.GetLeft(shape);
                        circle.Y = Canvas.GetTop(shape);
                        circle.Width = shape.Width;
                        circle.Height = shape.Height;
                        SetStrokeData(shape, ref circle.Stroke, shape);
                        SetFillData(ref circle.Fill, shape);
                        circle.layerNum = Canvas.GetZIndex(shape);
                        circle.Name = shape.Name;
                        circle.IsEnabled = shape.IsEnabled;
                        circle.Transparent = shape.Transparent;
                        tpdata.ItemList.Add(circle);
                    }
                }
                //---------
                //   画像
                //---------
                else if (ObjectType == typeof(ImageRect))
                {
                    ImageRect image = (ImageRect)toolbarBD.CanvasAreaX.Children[idx];
                    if (image.Name.StartsWith(ToolbarBD.IMAGE_NAME_PREFIX) || image.Name.StartsWith(ToolbarBD.ILLUST_NAME_PREFIX))
                    {
                        ImageData imageData = GetImageDataFromImageRect(image);
                        // The illustration file name is written only in template edit mode;
                        // elsewhere the image data carries no file name.
                        if (imageData.IsIllust && toolbarBD.TemplateEditMode)
                            imageData.FileName = image.FileName;

                        imageData.IsEnabled = image.IsEnabled;
                        tpdata.ItemList.Add(imageData);
                    }
                }
                //------------
                //   Fill線
                //------------
                else if (ObjectType == typeof(System.Windows.Shapes.Path))
                {
                    System.Windows.Shapes.Path shape = (System.Windows.Shapes.Path)toolbarBD.CanvasAreaX.Children[idx];
                    // Only the first figure is saved. Each quadratic curve is written as a type 2
                    // entry for Point2 and then a type 3 entry for Point1, the order
                    // ReadTemplateFile expects. Other segment kinds are dropped.
                    if (!shape.Name.StartsWith(ToolbarBD.PATH_NAME_PREFIX)) continue;
                    //======================================
                    // PathはPathFigureGroupで実装
                    //======================================
                    PathGeometry pathg = (PathGeometry)shape.Data;
                    PathFigureCollection pathFigs = pathg.Figures;
                    PathFigure pathFig = pathFigs[0];

                    PathData path = new PathData();
                    path.Points.Add(new PointData(pathFig.StartPoint.X, pathFig.StartPoint.Y, 0));
                    path.IsClosed = pathFig.IsClosed;
                    for (int pntIdx = 0; pntIdx < pathFig.Segments.Count; pntIdx++)
                    {
                        if (pathFig.Segments[pntIdx].GetType() == typeof(LineSegment))
                        {
                            LineSegment line = (LineSegment)pathFig.Segments[pntIdx];
                            path.Points.Add(new PointData(line.Point.X, line.Point.Y, 1));
                        }
                        else if (pathFig.Segments[pntIdx].GetType() == typeof(QuadraticBezierSegment))
                        {
                            QuadraticBezierSegment q = (QuadraticBezierSegment)pathFig.Segments[pntIdx];
                            path.Points.Add(new PointData(q.Point2.X, q.Point2.Y, 2));
                            path.Points.Add(new PointData(q.Point1.X, q.Point1.Y, 3));
                        }
                    }
                    path.IsClosed = pathFig.IsClosed;
                    path.layerNum = Canvas.GetZIndex(shape);

                    SetStrokeData(shape, ref path.Stroke, null);
                    SetFillData(ref path.Fill, shape);
                    path.Name = shape.Name;
                    tpdata.ItemList.Add((ItemBaseProperty)path);
                }
                //---------
                //   文章
                //---------
                else if (ObjectType == typeof(TextArea))
                {
                    TextArea textArea = (TextArea)toolbarBD.CanvasAreaX.Children[idx];
                    // Text areas are saved if their name carries the text prefix or the paragraph
                    // name.
                    if (textArea.Name.StartsWith(ToolbarBD.TEXT_NAME_PREFIX) || textArea.Name.StartsWith(ToolbarBD.PARAGRAPH_NAME))
                    {
                        TextData text = ConvertTextAreaToTextData(textArea);
                        tpdata.ItemList.Add(text);
                    }
                }
            }

            //------------------------------------------
            // テンプレートのグループ情報を書き込む
            //------------------------------------------
            for (int Idx = 0; Idx < toolbarBD.groupList.Count; Idx++)
            {
                GroupInfo gInfo = toolbarBD.groupList[Idx];
                if (gInfo.invalid) continue;

                GroupData gData = new GroupData();
                gData.rect = new Rect(Canvas.GetLeft(gInfo.selectRect), Canvas.GetTop(gInfo.selectRect), gInfo.selectRect.Width, gInfo.selectRect.Height);
                for (int itm = 0; itm < gInfo.list.Count; itm++)
                    gData.Items.Add(((FrameworkElement)gInfo.list[itm]).Name);
                gData.GroupName = gInfo.strGroupName;
                tpdata.GroupList.Add(gData);

            }

            //---------------------------------
            // サムネイル画像の作成
            //---------------------------------
            List<TextArea> listTxa = new List<TextArea>();
            // For a file save, text areas switch to thumbnail rendering and the method waits for
            // drawing to finish, so the captured images show the thumbnail look. They are switched
            // back after both images are taken.
            if (pageData == null)
            {
                for (int i = 0; i < toolbarBD.CanvasAreaX.Children.Count; i++)
                    if (toolbarBD.CanvasAreaX.Children[i].GetType() == typeof(TextArea))
                    {
                        TextArea txa = (TextArea)toolbarBD.CanvasAreaX.Children[i];
                        txa.IsForThumbnail = true;
                        txa.InvalidateVisual();
                        listTxa.Add(txa);
                    }
                if (listTxa.Count > 0)
                    toolbarBD.WaitForDrawingFinish();
            }

            {
                // CanvasImage is rendered while guides and margin boxes are still visible.
                tpdata.CanvasImage = GetCanvasImage();
            }
            // Writes a separate thumbnail file named after the template's base name with the
            // configured extension. When pageData is given, a new temp file name supplies that
            // base name, and the temp file itself is deleted before the XML goes to memory.
            if (toolbarBD.SaveTemplateThumb)
            {
                if (pageData != null) strFileName = System.IO.Path.GetTempFileName();
                string strExtName = toolbarBD.TemplateImageExt;
                string strBaseName = System.IO.Path.GetDirectoryName(strFileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(strFileName);
                int resol = toolbarBD.TemplateImageResol;
                // The bitmap size is the canvas size scaled from 96 dpi to the configured
                // resolution. Example: an 800 by 1100 canvas at 150 dpi gives 1250 by 1718 pixels,
                // since the cast truncates 1718.75.
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)(toolbarBD.CanvasAreaX.Width * resol / 96.0), (int)(toolbarBD.CanvasAreaX.Height * resol / 96.0), resol, resol, PixelFormats.Pbgra32);
                // Measure and Arrange lay out the canvas at its own size before rendering, which a
                // scratch canvas that was never shown would otherwise lack.
                toolbarBD.CanvasAreaX.Measure(new Size((int)toolbarBD.CanvasAreaX.Width, (int)toolbarBD.CanvasAreaX.Height));
                toolbarBD.CanvasAreaX.Arrange(new Rect(new Size((int)toolbarBD.CanvasAreaX.Width, (int)toolbarBD.CanvasAreaX.Height)));
                bmp.Render(toolbarBD.CanvasAreaX);
                if (toolbarBD.TemplateImageExt.ToUpper() == "PNG")
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    FileStream fs = new FileStream(strBaseName + "." + strExtName, FileMode.Create);
                    encoder.Save(fs);
                    fs.Close();
                }
                else
                {
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    FileStream fs = new FileStream(strBaseName + "." + strExtName, FileMode.Create);
                    encoder.Save(fs);
                    fs.Close();
                }
            }

            //**********************************************************
            //**********************************************************
            //              ブック印刷用テンプレートのキャンバスイメージ作成
            //**********************************************************
            //**********************************************************
            List<FrameworkElement> listVisible = new List<FrameworkElement>();
            // 余白は元々、画面上に表示していない
            if (toolbarBD.MarginRect != null)
                AddVisibleChangeItem(toolbarBD.MarginRect, ref listVisible);
            if (toolbarBD.SpreadTwoPage && toolbarBD.MarginRect2 != null)
                AddVisibleChangeItem(toolbarBD.MarginRect2, ref listVisible);
            // サイズ枠線など
            for (int idx = 0; idx < toolbarBD.CanvasAreaX.Children.Count; idx++)
            {
                if (toolbarBD.CanvasAreaX.Children[idx].GetType() == typeof(MShape))
                {
                    MShape shape = (MShape)toolbarBD.CanvasAreaX.Children[idx];
                    if (shape.Name.StartsWith(ToolbarBD.GUIDE_LINE_PREFIX) ||
                            shape.Name.StartsWith(ToolbarBD.PGUIDE_LINE_PREFIX))
                        AddVisibleChangeItem(shape, ref listVisible);
                }
                if (toolbarBD.CanvasAreaX.Children[idx].GetType() == typeof(System.Windows.Shapes.Rectangle))
                {
                    System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)toolbarBD.CanvasAreaX.Children[idx];
                    if (rect.Name.StartsWith("MARGIN_BOX_"))
                        AddVisibleChangeItem(rect, ref listVisible);
                }
            }

            toolbarBD.WaitForDrawingFinish();
            tpdata.CanvasImg4Book = GetCanvasImage();

            for (int idx = 0; idx < listVisible.Count; idx++)
                listVisible[idx].Visibility = Visibility.Visible;

            //**********************************************************
            //**********************************************************
            //              ブック印刷用テンプレートキャンバスイメージ作成 終り
            //**********************************************************
            //**********************************************************


            if (listTxa.Count > 0)
            {
                for (int i = 0; i < listTxa.Count; i++)
                {
                    listTxa[i].IsForThumbnail = false;
                    listTxa[i].InvalidateVisual();
                }
                toolbarBD.WaitForDrawingFinish();
            }

            XmlSerializer serializer = new XmlSerializer(typeof(TemplateData));
            StreamWriter writer = null;
            XmlTextWriter writer2 = null;
            // The file path writes UTF-8 without a byte-order mark. The memory path serializes
            // through an XmlTextWriter with null encoding, which writes UTF-8, rewinds the stream,
            // and reads the XML back into the page as a string.
            if (pageData == null)
            {
                writer = new StreamWriter(strFileName, false, new UTF8Encoding(false));
                serializer.Serialize(writer, tpdata);
                writer.Close();
            }
            else
            {
                if (toolbarBD.SaveTemplateThumb) System.IO.File.Delete(strFileName);
                MemoryStream mem = new MemoryStream();
                writer2 = new XmlTextWriter(mem, null);
                serializer.Serialize(writer2, tpdata);
                mem.Position = 0;
                pageData.TemplateTextData = new StreamReader(mem).ReadToEnd();
                mem.Close();
            }
            return true;
        }

        /// <summary>
        /// Reverses ConvertTextItemToTextArea for saving. Each value is cast straight from DefAttr,
        /// so a missing or wrongly typed attribute throws. Boolean flags compare with true, so an
        /// unset flag is saved as false.
        /// </summary>
        public TextData ConvertTextAreaToTextData(TextArea text)
        {
            TextData td = new TextData();
            td.X = Canvas.GetLeft(text);
            td.Y = Canvas.GetTop(text);
            td.Width = text.Width;
            td.Height = text.Height;
            td.IsParagraph = text.IsParagraph;
            td.IsVert = text.Dir;
            td.CharCount = text.CharCount;
            td.LineCount = text.LineCount;
            td.GridDisp = text.GridDisp;
            td.PageNumber = text.PageNumber;
            td.PageTitle = text.PageTitle;
            td.Name = text.Name;
            td.LinkName = text.LinkName;
            td.PastLinkName = text.PastLinkName;

            td.FontName = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, text.DefAttr);
            td.FontNameE = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, text.DefAttr);
            td.LineSpacing = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, text.DefAttr);
            td.FontSize = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, text.DefAttr);
            td.FontColor = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, text.DefAttr);
            td.IsBold = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, text.DefAttr) == true;
            td.IsItalic = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, text.DefAttr) == true;
            td.IsOutline = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE, text.DefAttr) == true;
            td.IsUnderline = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, text.DefAttr) == true;
            td.SameFontJ = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, text.DefAttr) == true;
            td.BaselineShift = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_BASELINE, text.DefAttr);
            td.IndentSt = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, text.DefAttr);
            td.IndentEx = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, text.DefAttr);
            td.Justify = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, text.DefAttr);
            td.JustifyV = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, text.DefAttr);
            td.MojiTume = (int)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING, text.DefAttr);
            td.KernManual = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL, text.DefAttr);
            td.AutoHinV = text.AutoHtoV;
            td.layerNum = Canvas.GetZIndex(text);
            td.IsEnabled = text.IsEnabled;

            return td;
        }


        /// <summary>
        /// Renders CanvasAreaX at the configured resolution and returns the encoded bytes. The
        /// format is PNG when the extension setting is "PNG" in any case, and JPEG for any other
        /// value.
        /// </summary>
        private byte[] GetCanvasImage()
        {
            int resol = toolbarBD.TemplateImageResol;
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)(toolbarBD.CanvasAreaX.Width * resol / 96.0), (int)(toolbarBD.CanvasAreaX.Height * resol / 96.0), resol, resol, PixelFormats.Pbgra32);
            toolbarBD.CanvasAreaX.Measure(new Size((int)toolbarBD.CanvasAreaX.Width, (int)toolbarBD.CanvasAreaX.Height));
            toolbarBD.CanvasAreaX.Arrange(new Rect(new Size((int)toolbarBD.CanvasAreaX.Width, (int)toolbarBD.CanvasAreaX.Height)));
            bmp.Render(toolbarBD.CanvasAreaX);

            MemoryStream ms = new MemoryStream();
            if (toolbarBD.TemplateImageExt.ToUpper() == "PNG")
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(ms);
            }
            else
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(ms);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Adds the item to the list and hides it. The caller makes everything in the list Visible
        /// again after rendering.
        /// </summary>
        private void AddVisibleChangeItem(FrameworkElement item, ref List<FrameworkElement> ItemList)
        {
            ItemList.Add(item);
            item.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Builds the stored form of an image box: position, size, layer, display settings and
        /// frame stroke. The illustration file name is left for the caller to set.
        /// </summary>
        public ImageData GetImageDataFromImageRect(ImageRect image)
        {
            ImageData newImage = new ImageData();
            newImage.X = Canvas.GetLeft(image);
            newImage.Y = Canvas.GetTop(image);
            newImage.Width = image.Width;
            newImage.Height = image.Height;
            newImage.layerNum = Canvas.GetZIndex(image);
            newImage.RotateAngle = image.RotateAngle;
            newImage.Radius = image.Frame.RadiusX;
            newImage.DrawMode = image.DrawMode;
            newImage.JustifyMode = image.JustifyMode;
            newImage.MovePos = image.MovePos;
            newImage.SetMovePos = image.SetMovePos;
            newImage.ResizeX = image.ImageResizeX;
            newImage.ResizeY = image.ImageResizeY;
            newImage.Monochrome = image.Monochrome;
            newImage.GrayIndex = image.GrayIndex;
            newImage.UniqueID = image.UniqueID;
            newImage.RealPixelWidth = image.RealPixelWidth;
            newImage.RealPixelHeight = image.RealPixelHeight;
            newImage.IsIllust = image.ImageType == ImageRect.ImageTypes.Illust;
            if (image.ImageType == ImageRect.ImageTypes.Illust)
                newImage.AvailableList = image.AvailableNames;
            SetStrokeData(image.Frame, ref newImage.Stroke, image.Frame);

            newImage.Name = image.Name;
            newImage.SourceIsMono = image.SourceIsMono;

            return newImage;
        }

        /// <summary>
        /// Reads one attribute string, as a single default list or as serialized per-run lists, and
        /// adds each Japanese or Western font name missing from listStdFonts to listUndefFont.
        /// Western fonts are skipped when the same-font flag is present. It returns true when any
        /// font name was read, not only when one was missing; an empty string returns false.
        /// </summary>
        private bool IsNotExistStdFontList(string strAttr, List<string> listStdFonts, bool ForDefault, List<string> listUndefFont)
        {
            bool Existing = false;
            if (strAttr == null || strAttr == "") return Existing;
            string getStrF = "";
            string getStrE = "";

            List<List<TextArea.Attr>> atListList1 = new List<List<TextArea.Attr>>();

            if (ForDefault)
            {
                // Def Attr
                List<TextArea.Attr> atListA1 = new List<TextArea.Attr>();
                atListA1 = (List<TextArea.Attr>)TextArea.StringToAttrList(strAttr, atListA1);
                atListList1.Add(atListA1);
            }
            else
            {
                // Local Attr
                using (var memStream = new MemoryStream(TextArea.StringToByteArrayUtf8(strAttr)))
                {
                    var atListListA2 = new List<List<TextArea.Attr>>();
                    var serializer2 = new XmlSerializer(atListListA2.GetType());
                    using (var sr = new StreamReader(memStream, System.Text.Encoding.UTF8))
                    {
                        atListList1 = (List<List<TextArea.Attr>>)serializer2.Deserialize(sr);
                    }
                }
            }

            for (int i = 0; i < atListList1.Count; i++)
            {
                if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, atListList1[i]) != null)
                {
                    if (!listStdFonts.Contains(getStrF = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, atListList1[i])))
                        listUndefFont.Add(getStrF);
                }

                if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, atListList1[i]) != null)
                {
                }
                else if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, atListList1[i]) != null)
                    if (!listStdFonts.Contains(getStrE = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, atListList1[i])))
                        listUndefFont.Add(getStrE);
            }

            return (getStrE != "" || getStrF != "");
        }

        /// <summary>
        /// Copies an existing book file into the documents folder as "title~~n.xbml", with n from 1
        /// to 10. While fewer than ten matching backups exist, n is one more than their count;
        /// otherwise the slot with the oldest last-write time is overwritten. Example: three
        /// backups give "title~~4.xbml". Any open menu tooltip is closed first, and a notice
        /// tooltip is shown afterwards.
        /// </summary>
        private void BackupBookFile(string strFileName)
        {
            if (!File.Exists(strFileName)) return;
            if (toolbarBD.Menu_File1.ToolTip != null)
                ToolTipOffTimer_Tick(null, null);

            string title = System.IO.Path.GetFileNameWithoutExtension(strFileName);
            string[] strFiles = Directory.GetFiles(toolbarBD.strDocFolder, title + "~~*.xbml", System.IO.SearchOption.AllDirectories);
            int PageIdx = 1;
            if (strFiles == null || strFiles.Length == 0)
                PageIdx = 1;
            else if (strFiles.Length < 10)
                PageIdx = strFiles.Length + 1;
            else
            {
                // The far-future start value makes the first slot checked become the oldest so
                // far; each older slot then replaces it.
                DateTime MinDateTime = new DateTime(2099, 12, 31);
                for (int idx = 0; idx < 10; idx++)
                {
                    string fileX = System.IO.Path.Combine(toolbarBD.strDocFolder, title + @"~~" + (idx + 1).ToString() + @".xbml");
                    DateTime dateTime = System.IO.File.GetLastWriteTime(fileX);
                    if (MinDateTime.Subtract(dateTime).TotalSeconds > 0)
                    {
                        PageIdx = idx + 1;
                        MinDateTime = dateTime;
                    }
                }
            }
            File.Copy(strFileName, System.IO.Path.Combine(toolbarBD.strDocFolder, title + @"~~" + PageIdx.ToString() + @".xbml"), true);

            toolbarBD.displayToolTipWithLink("バックアップデータ", "パソコンの「ドキュメント」フォルダ内に\nバックアップデータを保存しました。詳細\nは以下のリンクへ\n", "https://lantera.com/howto/howto-224/", "バックアップデータの利用方法", 3);
        }

        /// <summary>
        /// Stops and clears the tooltip timer and closes and detaches the file-menu tooltip; it
        /// does nothing when no timer is set.
        /// </summary>
        private void ToolTipOffTimer_Tick(object sender, EventArgs e)
        {
            if (dispatcherTimerTLT != null)
            {
                dispatcherTimerTLT.Stop();
                dispatcherTimerTLT = null;
                ToolTip tp = (ToolTip)toolbarBD.Menu_File1.ToolTip;
                tp.IsOpen = false;
                tp.StaysOpen = false;
                toolbarBD.Menu_File1.ToolTip = null;
            }
        }

        //=======================================================================
        // 機能：ブックファイル（書店データ）を書き込む
        //=======================================================================
        //  Argument  String FileName
        //  Return    none
        //-----------------------------------------------------------------------
        //  Caution   none
        //-----------------------------------------------------------------------
        //  History   2007/1/10  
        //            2008/10/12 1.0  ver.1.0に対応
        //----------------------------------------------------------------------
        public void WriteBookData(string strFileName)
        {
            WriteBookData(strFileName, false);
        }

        /// <summary>
        /// The int argument only selects this overload; it writes with ForUnDO set to true.
        /// </summary>
        public void WriteBookData(string strFileName, int OneIsForUnDO)
        {
            WriteBookData(strFileName, false, null, null, false, true);
        }

        public void WriteBookData(string strFileName, bool ForUpload)
        {
            WriteBookData(strFileName, ForUpload, null, null, false);
        }

        public void WriteBookData(string strFileName, bool ForUpload, List<string> listFonts, string strBookName, bool ForBackup)
        {
            WriteBookData(strFileName, ForUpload, listFonts, strBookName, ForBackup, false);
        }

        /// <summary>
        /// Writes all pages to a book file. A plain save backs up the old file first. Each page can
        /// embed its template XML as Base64, and for uploads image files are renamed to numbers and
        /// copied next to the book together with any needed font files. Undo is signalled by
        /// ForUnDO or by any optional argument; the two are checked separately below.
        /// </summary>
        public void WriteBookData(string strFileName, bool ForUpload, List<string> listFonts, string strBookName, bool ForBackup, bool ForUnDO, params object[] optionals)
        {
            // for undo
            bool boolForUndo = false;
            // Any non-empty optionals array switches on the undo handling, which skips the backup,
            // the current-page save and thumbnail creation, and keeps the working directory on
            // upload.
            if (optionals != null && optionals.Length != 0) boolForUndo = true;

            if (!ForUpload && !ForBackup && !ForUnDO && !boolForUndo)
                BackupBookFile(strFileName);

            Dictionary<string, string> NameDic = new Dictionary<string, string>();
            string strTempFolderName = "";
            string strRealFileName = strFileName;
            // Passing a font list turns on 32-bit font mode: fonts not in the standard font list
            // are collected into listFonts, and for uploads their files are copied.
            bool Forfnt32Mode = (listFonts != null);
            List<string> StdFnts = null;
            if (Forfnt32Mode)
            {
                XmlSerializer fnt32s = new XmlSerializer(typeof(List<string>));
                StreamReader fnt32r = new StreamReader(toolbarBD.AppDataDir + @"\StdFontNames.xml", new UTF8Encoding(true));
                StdFnts = (List<string>)fnt32s.Deserialize(fnt32r);
                fnt32r.Close();
            }
            // A non-32-bit upload writes into a new temp folder whose name is built from the
            // current year, month, day, hour, minute and second, each part after the year padded
            // to two digits, plus "_Book". strFileName is then joined to that folder, so it is
            // expected to be a bare file name.
            if (ForUpload && !Forfnt32Mode)
            {
                string strImgPath = System.IO.Path.GetTempPath();
                DateTime dtNow = DateTime.Now;
                strTempFolderName = strImgPath + string.Format( "{0}{1:00}{2:00}{3:00}{4:00}{5:00}_Book", dtNow.Year, dtNow.Month, dtNow.Day, dtNow.Hour, dtNow.Minute, dtNow.Second );
                Directory.CreateDirectory( strTempFolderName );
                strFileName = string.Format( @"{0}\{1}", strTempFolderName, strFileName );
            }

            //------------------------------------------
            // 書店ファイルに書き込む要素をセット
            //------------------------------------------
            BookData bookData = new BookData();
            bookData.PageCount = toolbarBD.PageDatas.GetPageCount();
            bookData.PaperType = (int)toolbarBD.TemplateSize;
            bookData.PageDatas = new List<BookPageData>();
            bookData.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            bookData.ThemeName = toolbarBD.BookThemeName;
            bookData.IsUploaded = toolbarBD.IsUploaded;
            // 元のブック名を保存する（アップロード済みのブックを開いて上書き保存しても上書き保存にならず、
            //　　32ビット用と64ビット用から選ばせる）
            bookData.BookName = System.IO.Path.GetFileName(strBookName == null ? strFileName : strBookName);
            if (toolbarBD.strOriginalBookName != null && toolbarBD.strOriginalBookName != "")
                bookData.OriginalBookName = toolbarBD.strOriginalBookName;

            if (ForUpload)
                bookData.For32BitOS = Forfnt32Mode;

            // The current page's edits are saved into PageDatas first, so the loop below reads
            // them; this step is skipped in 32-bit order mode and for undo.
            if (!App.OrderModeFor32 && !boolForUndo) toolbarBD.SavePageContents(toolbarBD.CurrentPageIdx);   // for Undo Clutd
            int ImageFileIndex = 1;
            for (int pgIdx = 0; pgIdx < bookData.PageCount; pgIdx++)
            {
                PageData pgData = toolbarBD.PageDatas.GetPageData(pgIdx);
                BookPageData bookPage = new BookPageData();

                bookPage.ImageDataList = pgData.ImageDataList;
                bookPage.ImageFileList = pgData.ImageFileList;
                bookPage.IllustFileList = pgData.IllustFileList;
                bookPage.IllustDataList = pgData.IllustDataList;
                bookPage.TemplateName = pgData.TemplateName;
                bookPage.TextAttrList = pgData.TextAttrList;
                bookPage.TextNameList = pgData.TextItemNameList;
                bookPage.TextSpaceList = pgData.TextSpaceValList;
                bookPage.FrameColor = pgData.FrameColor;
                bookPage.FrameIsRoundCorner = pgData.FrameIsRoundCorner;
                bookPage.FrameType = (int)pgData.FrameType;
                bookPage.SpreadTwoPage = pgData.SpreadTwoPage;

                // True for the odd-indexed half of a two-page spread, which shares its template
                // with the page before it.
                bool LastPageForThisTemplateUsed = (pgData.SpreadTwoPage && pgIdx % 2 == 1);

                // When a page has a template name but no embedded XML, the template is captured
                // into the page before writing, except for undo writes and the second half of a
                // spread. A page other than the current one is first rebuilt on a fresh canvas of
                // the same size with a dummy read; the real canvas is put back afterwards.
                if (pgData.TemplateTextData == null && pgData.TemplateName != "" && !ForUnDO && (!LastPageForThisTemplateUsed || !pgData.SpreadTwoPage))
                {
                    // ページ情報にテンプレートのXMLが埋め込まれていない 場合は、従来の方法（テンプレートを別途持っていく）
                    Canvas orgCanvas = null;
                    if (pgIdx != toolbarBD.CurrentPageIdx)
                    {
                        orgCanvas = toolbarBD.CanvasAreaX;
                        toolbarBD.CanvasAreaX = new Canvas();
                        toolbarBD.CanvasAreaX.Width = orgCanvas.Width;
                        toolbarBD.CanvasAreaX.Height = orgCanvas.Height;
                        ReadTemplateFile(pgData.TemplateName, null, false, pgData, pgIdx, null, true);
                    }
                    WriteTemplateFile(pgData.TemplateName, pgData, true);
                    if (orgCanvas != null)
                    {
                        toolbarBD.CanvasAreaX = orgCanvas;
                    }
                }
                // ページ情報にテンプレートのXMLを埋め込むように
                if (pgData.TemplateTextData == null)
                    bookPage.TemplateTextData64 = "";
                else
                {
                    byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(pgData.TemplateTextData);
                    bookPage.TemplateTextData64 = Convert.ToBase64String(byteArray);
                }

                //---------------------------------
                // 画像ファイル名の変換（アップロード時）
                //---------------------------------
                if (ForUpload)
                {
                    if (pgData.ImageFileList != null && pgData.ImageFileList.Count > 0)
                    {
                        bookPage.ImageOrgFileList = pgData.ImageFileList;
                        bookPage.ImageFileList = new List<string>();
                        for (int idx = 0; idx < pgData.ImageFileList.Count; idx++)
                        {
                            if (pgData.ImageFileList[idx] == null || pgData.ImageFileList[idx] == "")
                            {
                                bookPage.ImageFileList.Add(pgData.ImageFileList[idx]);
                                continue;
                            }

                            if (NameDic.ContainsKey(pgData.ImageFileList[idx]))
                            {
                                bookPage.ImageFileList.Add(NameDic[pgData.ImageFileList[idx]]);
                            }
                            else
                            {
                                string strExt = System.IO.Path.GetExtension(pgData.ImageFileList[idx]);
                                bookPage.ImageFileList.Add(string.Format("{0}{1}", ImageFileIndex.ToString(), strExt));
                                NameDic.Add(pgData.ImageFileList[idx], bookPage.ImageFileList[idx]);
                                ImageFileIndex++;
                            }
                        }
                    }
                }

                // Each text string is stored as its UTF-8 bytes; ReadBookData decodes them the
                // same way.
                bookPage.TextDataBinList = new List<byte[]>();
                if (pgData.TextDataList.Count > 0)
                {
                    for (int i = 0; i < pgData.TextDataList.Count; i++)
                    {
                        byte[] bytesArray = System.Text.Encoding.UTF8.GetBytes(pgData.TextDataList[i]);
                        bookPage.TextDataBinList.Add(bytesArray);
                    }
                }

                // bookPage shares the page's ImageDataList object, so resetting UniqueID to -1
                // here also resets it in the in-memory page.
                for (int i = 0; i < bookPage.ImageDataList.Count; i++)
                    if (bookPage.ImageDataList[i].UniqueID != -1)
                        bookPage.ImageDataList[i].UniqueID = -1;

                bookPage.TextDefAttrList = pgData.TextDefAttrList;
                bookPage.SpreadTwoPage = pgData.SpreadTwoPage;
                bookPage.IsEmptyPage = pgData.IsEmptyPage;

                bookPage.BackColor = pgData.BackColor;

                bookPage.DesignItemNames = pgData.DesignItemNames;
                bookPage.DesignItemColors = pgData.DesignItemColors;
                bookPage.DesignItemOpacities = pgData.DesignItemOpacities;

                //------------------------------------------
                // フォント情報を取得し、書店ファイルに書き込む要素にコピー
                //------------------------------------------
                if (ForUpload && Forfnt32Mode)
                {
                    // 64ビット専用フォント一覧
                    List<string> listFontsX = new List<string>();
                    for (int attrIdx = 0; attrIdx < bookPage.TextDefAttrList.Count; attrIdx++)
                        IsNotExistStdFontList(bookPage.TextDefAttrList[attrIdx], StdFnts, true, listFontsX);
                    for (int attrIdx = 0; attrIdx < bookPage.TextAttrList.Count; attrIdx++)
                        IsNotExistStdFontList(bookPage.TextAttrList[attrIdx], StdFnts, false, listFontsX);
                    for (int i = 0; i < listFontsX.Count; i++)
                        if (!listFonts.Contains(listFontsX[i]))
                            listFonts.Add(listFontsX[i]);
                }

                // 背景データ
                if (pgData.BackIllust != null)
                {
                    bookPage.BackIllustName = pgData.BackIllust.FileName;
                    bookPage.BeforeChgColor = pgData.BackIllust.OrgColor;
                    bookPage.ChangeColor = pgData.BackIllust.ChangeColor;
                }

                // for ORDER
                // サムネイル画像が存在しない場合は、キャンバスの状態から読み取る
                if (pgData.ThumbnailImage == null && (!toolbarBD.Is32BitOs || !App.OrderModeFor32) && !boolForUndo)
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    Grid pvGrid = toolbarBD.PageDatas.GetThumbnailGrid(pgIdx);
                    Image image = (Image)pvGrid.Children[0];
                    encoder.Frames.Add(BitmapFrame.Create((BitmapSource)image.Source));
                    MemoryStream ms = new MemoryStream();
                    encoder.Save(ms);
                    bookPage.ThumbnailImage = new byte[ms.Length];
                    ms.Seek(0, SeekOrigin.Begin);
                    ms.Read(bookPage.ThumbnailImage, 0, (int)ms.Length);
                    ms.Close();
                }
                else bookPage.ThumbnailImage = pgData.ThumbnailImage;

                if (pgData.AdditionalData != null)
                    bookPage.AddtionalData = (List<PageAdditionalData>)pgData.AdditionalData;
                //----------------------

                bookData.PageDatas.Add(bookPage);
            }

            // Each of the four text presets is stored as thirteen strings in a fixed order, and an
            // empty preset as an empty list. ReadBookData parses them back by position, so the two
            // orders must stay the same.
            List<List<string>> PresetProp = new List<List<string>>();

            for (int i = 0; i < 4; i++)
            {
                List<TextArea.Attr> PAttrList = toolbarBD.TextAttrPresets[i];
                PresetProp.Add(new List<string>());
                if (PAttrList.Count == 0) continue;
                PresetProp[i].Add((string)PAttrList[0].value);
                PresetProp[i].Add((string)PAttrList[1].value);
                PresetProp[i].Add(((bool)PAttrList[2].value).ToString());
                PresetProp[i].Add(((bool)PAttrList[3].value).ToString());
                PresetProp[i].Add(((bool)PAttrList[4].value).ToString());
                PresetProp[i].Add(((bool)PAttrList[5].value).ToString());
                PresetProp[i].Add(((double)PAttrList[6].value).ToString());
                PresetProp[i].Add((string)PAttrList[7].value);
                PresetProp[i].Add(((int)PAttrList[8].value).ToString());
                PresetProp[i].Add(((int)PAttrList[9].value).ToString());
                PresetProp[i].Add(((int)PAttrList[10].value).ToString());
                PresetProp[i].Add(((int)PAttrList[11].value).ToString());
                PresetProp[i].Add(((double)PAttrList[12].value).ToString());
            }

            bookData.PresetData = PresetProp;
            if (ForUpload)
                bookData.ForOrder = true;

            // The book is written as UTF-8 with a byte-order mark; CheckVersion and ReadBookData
            // open it with the same encoding.
            XmlSerializer serializer = new XmlSerializer(typeof(BookData));
            StreamWriter writer = new StreamWriter(strFileName, false, new UTF8Encoding(true));
            serializer.Serialize(writer, bookData);
            writer.Close();

            //------------------------------------------
            // アップロードデータが指定されていた場合の処理
            //------------------------------------------
            if (ForUpload)
            {
                // The working directory is switched to the folder holding the book and put back at
                // the end, except for undo writes. A bare file name means the current directory is
                // the folder used.
                string strDirStackCurrent = System.IO.Directory.GetCurrentDirectory();
                if (strFileName.Contains('\\'))
                {
                    strTempFolderName = System.IO.Path.GetDirectoryName(strFileName);
                    Directory.SetCurrentDirectory(strTempFolderName);
                }
                else
                    strTempFolderName = strDirStackCurrent;
                UploadBookFileNames = new List<string>();
                UploadBookFileNames.Add(strFileName);
                UploadBookDataTotalSize = new FileInfo(strFileName).Length;
                UploadBookDataFileCount = 1;
                // ブックファイルをコピー
                foreach (KeyValuePair<string, string> kp in NameDic)
                {
                    string strTmpFile = "";
                    UploadBookFileNames.Add(strTmpFile = strTempFolderName + "\\" + kp.Value);
                    if (File.Exists(strTmpFile))
                    {
                        File.SetAttributes(strTmpFile, FileAttributes.Normal);
                        File.Delete(strTmpFile);
                    }
                    File.Copy(kp.Key, strTmpFile, true);
                    UploadBookDataTotalSize += new FileInfo(strTmpFile).Length;
                    UploadBookDataFileCount++;
                }

                // フォントファイルをコピー
                if (!ForBackup && Forfnt32Mode)
                {
                    string strFontFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                    List<string> listAppendedFont = new List<string>();
                    for (int i = 0; i < listFonts.Count; i++)
                    {
                        string strCopyFile = "";
                        if (toolbarBD.dicFontName2FileName.ContainsKey(listFonts[i]))
                            strCopyFile = toolbarBD.dicFontName2FileName[listFonts[i]];
                        // A font file path ending in "#" followed by one character is treated as a
                        // collection entry and trimmed to the file itself. Example: "X.TTC#1"
                        // becomes "X.TTC". Each font file is copied once, and only if it is not
                        // already in the folder.
                        if (strCopyFile.ToUpper().Contains(".TTC") &&
                                strCopyFile[strCopyFile.Length - 2] == '#')
                            strCopyFile = strCopyFile.Substring(0, strCopyFile.Length - 2);
                        if (strCopyFile != "" && !listAppendedFont.Contains(strCopyFile))
                        {
                            listAppendedFont.Add(strCopyFile);
                            string strCopyFile2nd = "";
                            UploadBookFileNames.Add(strCopyFile2nd = strTempFolderName + "\\" + System.IO.Path.GetFileName(strCopyFile));

                            if (!File.Exists(strCopyFile2nd))
                                File.Copy(strCopyFile, strCopyFile2nd, true);

                            UploadBookDataTotalSize += new FileInfo(strCopyFile2nd).Length;
                            UploadBookDataFileCount++;
                        }
                    }
                }
                // strOrderBookFolder records where the upload files were gathered.
                strOrderBookFolder = strTempFolderName;
                if (!boolForUndo) Directory.SetCurrentDirectory(strDirStackCurrent);
            }
        }

        /// <summary>
        /// Builds the relative template folder for the current paper size; paper sizes without a
        /// case give just "\Template\".
        /// </summary>
        public string GetTemplateBaseFolderName()
        {
            string strBaseFolderName = @"\Template\";

            switch (toolbarBD.TemplateSize)
            {
                case ToolbarBD.PAPER_TYPES.A4:
                    strBaseFolderName += "A4";
                    break;
                case ToolbarBD.PAPER_TYPES.B5:
                    strBaseFolderName += "B5";
                    break;
                case ToolbarBD.PAPER_TYPES.A6:
                    strBaseFolderName += "A6";
                    break;
            }
            return strBaseFolderName;
        }

        /// <summary>
        /// Relative illustration folder, with the Background subfolder added for background
        /// illustrations.
        /// </summary>
        public string GetIllustBaseFolderName(bool ForBackground)
        {
            return @"\Illust\" + (ForBackground ? @"Background\" : "");
        }

        /// <summary>
        /// Adds the Japanese and Western font names from one attribute string to the uploaded-book
        /// font list, skipping names already present. ForDefault reads a single default list;
        /// otherwise the string is the XML of per-run attribute lists. A Western font is added only
        /// when the same-font flag is absent, and in the default form only when a Japanese font is
        /// set.
        /// </summary>
        private void AddFontListForUploadedBook(string strAttrib, bool ForDefault)
        {
            string FontName = "";

            if (ForDefault)
            {
                List<TextArea.Attr> listAttrD = new List<TextArea.Attr>();
                listAttrD = (List<TextArea.Attr>)TextArea.StringToAttrList(strAttrib, listAttrD);
                if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, listAttrD) != null)
                {
                    FontName = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, listAttrD);
                    if (listFontNamesForReadUploadedBook != null)
                        if (!listFontNamesForReadUploadedBook.Contains(FontName))
                            listFontNamesForReadUploadedBook.Add(FontName);
                    if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, listAttrD) == null)
                        if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, listAttrD) != null)
                        {
                            FontName = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, listAttrD);
                            if (listFontNamesForReadUploadedBook != null)
                                if (!listFontNamesForReadUploadedBook.Contains(FontName))
                                    listFontNamesForReadUploadedBook.Add(FontName);
                        }
                }
            }
            else
            {
                using (var memStream = new MemoryStream(TextArea.StringToByteArrayUtf8(strAttrib)))
                {
                    var atListList = new List<List<TextArea.Attr>>();
                    var serializer = new XmlSerializer(atListList.GetType());
                    using (var sr = new StreamReader(memStream, System.Text.Encoding.UTF8))
                    {
                        atListList = (List<List<TextArea.Attr>>)serializer.Deserialize(sr);
                        for (int i = 0; i < atListList.Count; i++)
                        {
                            List<TextArea.Attr> listAttrL = atListList[i];
                            if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, listAttrL) != null)
                            {
                                FontName = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, listAttrL);
                                if (listFontNamesForReadUploadedBook != null)
                                    if (!listFontNamesForReadUploadedBook.Contains(FontName))
                                        listFontNamesForReadUploadedBook.Add(FontName);
                            }
                            if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, listAttrL) == null)
                                if (TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, listAttrL) != null)
                                {
                                    FontName = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, listAttrL);
                                    if (listFontNamesForReadUploadedBook != null)
                                        if (!listFontNamesForReadUploadedBook.Contains(FontName))
                                            listFontNamesForReadUploadedBook.Add(FontName);
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes one label per collected font name: black when the font name is in
        /// dicFontName2FileName, red otherwise.
        /// </summary>
        private List<Label> GetFontLabelListForUploadedBookRead()
        {
            List<Label> listLabels = new List<Label>();
            for (int i = 0; i < listFontNamesForReadUploadedBook.Count; i++)
            {
                Label lbl = new Label();
                lbl.Content = listFontNamesForReadUploadedBook[i];
                bool Exist = false;
                if (toolbarBD.dicFontName2FileName.ContainsKey(listFontNamesForReadUploadedBook[i]))
                    Exist = true;
                lbl.Foreground = Exist ? Brushes.Black : Brushes.Red;
                listLabels.Add(lbl);
            }
            return listLabels;
        }

        /// <summary>
        /// Compares the first three dotted parts of the book's stored Version with minVersion, part
        /// by part, and returns false when the book is older. Example: a book at 3.1.4 against a
        /// minimum of {3, 2, 0} fails on the second part. A part above 255, or fewer than three
        /// parts, throws while parsing.
        /// </summary>
        public bool CheckVersion(string strFileName, byte[] minVersion, bool DispError)
        {
            XmlSerializer serializer2 = new XmlSerializer(typeof(BookData));
            StreamReader reader = new StreamReader(strFileName, new UTF8Encoding(true));
            BookData bookData2 = (BookData)serializer2.Deserialize(reader);
            reader.Close();
            string[] SplVer = bookData2.Version.Split('.');
            byte[] bkVer = new byte[] { byte.Parse(SplVer[0]), byte.Parse(SplVer[1]), byte.Parse(SplVer[2]) };
            bool Failed = false;

            if (bkVer[0] < minVersion[0])
                Failed = true;
            else if (bkVer[0] == minVersion[0])
                if (bkVer[1] < minVersion[1])
                    Failed = true;
                else if (bkVer[1] == minVersion[1])
                    if (bkVer[2] < minVersion[2])
                        Failed = true;
            if (DispError && Failed)
                DispVersionError();
            return !Failed;
        }

        /// <summary>
        /// Shows the fixed version error text in a modal OK box.
        /// </summary>
        private void DispVersionError()
        {
            string strText = "最新版bookuma（Ver2.0以降）では、全面的なテンプレート改良を行いました。" + Environment.NewLine +
                             "そのため旧bookuma（Ver1.0～）で作成したブックデータは開けません。" + Environment.NewLine +
                             "Ver1.0台で作成した旧ブックデータでデザイン作成を行いたい場合は、" + Environment.NewLine +
                             "Ver2.0をアンインストールした後に、「LanteRaダウンロードページ」から" + Environment.NewLine +
                             "Ver1.07をダウンロード・インストールしてご使用願います。";
            MessageBox2.ShowOK(strText, "バージョン エラー", "確認(_O)", System.Windows.MessageBoxImage.Hand, 800);
        }

        //=======================================================================
        // 機能：ブックファイル（書店データ）を読み込む
        //=======================================================================
        //  Argument  String FileName
        //  Return    none
        //-----------------------------------------------------------------------
        //  Caution   none
        //-----------------------------------------------------------------------
        //  History   2007/1/10  
        //----------------------------------------------------------------------
        public BookData ReadBookData(string strFileName, bool ifErrorThenABEnd)
        {
            return ReadBookData(strFileName, false, ifErrorThenABEnd, false);
        }

        public BookData ReadBookData(string strFileName, bool ForUnDO, bool ifErrorThenABEnd, bool ForReadForTempEdit)
        {
            return ReadBookData(strFileName, ForUnDO, ifErrorThenABEnd, ForReadForTempEdit, false);
        }

        public BookData ReadBookData(string strFileName, bool ForUnDO, bool ifErrorThenABEnd, bool ForReadForTempEdit, bool ForBookMerge)
        {
            int aaa = 0;
            int bbb = 0;
            return ReadBookData(strFileName, ForUnDO, ifErrorThenABEnd, ForReadForTempEdit, false, ref aaa, ref bbb, ForBookMerge);
        }

        public BookData ReadBookData(string strFileName, bool ForUnDO, bool ifErrorThenABEnd, bool ForReadForTempEdit,
                                    bool ForCheckImageOnly, ref int ImageValidCount, ref int ImageNotFoundCount)
        {
            return ReadBookData(strFileName, ForUnDO, ifErrorThenABEnd, ForReadForTempEdit, ForCheckImageOnly, ref ImageValidCount, ref ImageNotFoundCount, false);
        }

        /// <summary>
        /// Reads a book file into PageDatas, page by page, then restores the text presets, loads
        /// the current page's template and contents, and reports font replacements.
        /// ForCheckImageOnly only counts image references and returns early. ForUnDO skips version,
        /// font and image-path checks. ForBookMerge skips loading the current page and keeps no
        /// presets. Parse failures throw.
        /// </summary>
        public BookData ReadBookData(string strFileName, bool ForUnDO, bool ifErrorThenABEnd, bool ForReadForTempEdit, bool ForCheckImageOnly, ref int ImageValidCount, ref int ImageNotFoundCount, bool ForBookMerge)
        {
            BookOpenCounter++;

            // Outside undo, a book older than the fixed minimum shows the version error. Running
            // processes with the name looked up below are killed only when ifErrorThenABEnd is
            // set; otherwise reading goes on.
            if (!ForUnDO)
            {
                if (!CheckVersion(strFileName, new byte[] { 2, 0, 0 }, false))
                {
                    DispVersionError();
                    if (ifErrorThenABEnd)
                    {
                        Process[] ps = Process.GetProcessesByName("BookEditor");
                        if (ps == null || ps.Length == 0) ps = Process.GetProcessesByName("BookEditor.vshost");
                        foreach (Process proc in ps) proc.Kill();
                    }
                }
                LastReadBookFileName = strFileName;
            }

            XmlSerializer serializer2 = new XmlSerializer(typeof(BookData));
            StreamReader reader = new StreamReader(strFileName, new UTF8Encoding(true));
            BookData bookData2 = (BookData)serializer2.Deserialize(reader);
            reader.Close();


            //------------------------------------------
            // 書店ファイルの説明データを読み込む
            //------------------------------------------
            if (!ForCheckImageOnly)
            {
                toolbarBD.TemplateSize = (ToolbarBD.PAPER_TYPES)bookData2.PaperType;
                toolbarBD.BookThemeName = bookData2.ThemeName;
                toolbarBD.IsUploaded = bookData2.IsUploaded;
                toolbarBD.SetOpositeDir(bookData2.ThemeName);
                toolbarBD.strOriginalBookName = "";
                LatestBookIsFor32Bit = LatestBookIsForUpload = false;
                // The original book name is set from BookName for 32-bit order books, or on a
                // 32-bit OS for other books. An explicit OriginalBookName in the file overrides
                // both.
                if (bookData2.ForOrder)
                {
                    listFontNamesForReadUploadedBook = new List<string>();
                    if (bookData2.For32BitOS)
                        toolbarBD.strOriginalBookName = bookData2.BookName;
                    LatestBookIsForUpload = true;
                    LatestBookIsFor32Bit = bookData2.For32BitOS;
                }
                else if (toolbarBD.Is32BitOs)
                    toolbarBD.strOriginalBookName = bookData2.BookName;
                if (bookData2.OriginalBookName != null && bookData2.OriginalBookName != "")
                    toolbarBD.strOriginalBookName = bookData2.OriginalBookName;
            }

            //------------------------------------------
            // 書店ファイルのページ描画データを読み込む
            //------------------------------------------
            Grid pagesGrid = null;
            Grid pagesGrid2 = null;
            Grid pagesGrid3 = null;
            int countRCover = 0;
            bool NeedRedule = false;
            string Not1stFont = "";
            String TemplateBaseFolderName = GetTemplateBaseFolderName();
            for (int pgIdx = 0; pgIdx < bookData2.PageCount; pgIdx++)
            {
                //------------------
                // 各ページの読み出し
                //------------------
                BookPageData bookPage = bookData2.PageDatas[pgIdx];
                PageData pgData;
                // A first page flagged as a system file shows an error and kills the running
                // processes found by name, unless merging books.
                if (!ForBookMerge && pgIdx == 0 && bookPage.UseSystemFile)
                {
                    MessageBox2.ShowOK("システムで使用しているファイルなため開けません。プログラムを終了します。", "読み込みエラー", "閉じる");
                    Process[] ps = Process.GetProcessesByName("BookEditor");
                    if (ps == null || ps.Length == 0) ps = Process.GetProcessesByName("BookEditor.vshost");
                    foreach (Process proc in ps) proc.Kill();
                }
                if (bookPage.IsEmptyPage)
                    pgData = new PageData();
                else
                //-----------------------
                //　通常のページの場合
                //-----------------------
                {
                    List<string> textStringList = new List<string>();
                    for (int i = 0; i < bookPage.TextDataBinList.Count; i++)
                    {
                        string textString = System.Text.Encoding.UTF8.GetString(bookPage.TextDataBinList[i]);
                        textStringList.Add(textString);
                    }

                    // for V.1.0 Book
                    if (bookData2.UseRelativeFolder)
                        bookPage.TemplateName = toolbarBD.AppDataDir + bookPage.TemplateName;
                    else
                        if (bookPage.TemplateName.IndexOf(TemplateBaseFolderName) != 0)
                        {
                            bookPage.TemplateName = bookPage.TemplateName.Substring(bookPage.TemplateName.IndexOf(TemplateBaseFolderName));
                            bookPage.TemplateName = toolbarBD.AppDataDir + bookPage.TemplateName;
                        }

                    // Order books store bare image names, so each non-empty name is joined to the
                    // book file's folder.
                    if (bookData2.ForOrder && bookPage.ImageFileList != null && bookPage.ImageFileList.Count > 0)
                    {
                        string strFolederName = System.IO.Path.GetDirectoryName(strFileName);
                        for (int idx = 0; idx < bookPage.ImageFileList.Count; idx++)
                            if (bookPage.ImageFileList[idx] != null && bookPage.ImageFileList[idx] != "")
                                bookPage.ImageFileList[idx] = strFolederName + "\\" + bookPage.ImageFileList[idx];
                    }

                    pgData = new PageData(bookPage.SpreadTwoPage, bookPage.TemplateName, textStringList, bookPage.TextAttrList, bookPage.ImageFileList, null);
                    pgData.TextDefAttrList = bookPage.TextDefAttrList;
                    pgData.TextItemNameList = bookPage.TextNameList;
                    pgData.TextSpaceValList = bookPage.TextSpaceList;
                    pgData.ImageDataList = bookPage.ImageDataList;
                    pgData.IllustDataList = bookPage.IllustDataList;
                    pgData.DesignItemNames = bookPage.DesignItemNames;
                    pgData.DesignItemColors = bookPage.DesignItemColors;
                    pgData.IllustFileList = bookPage.IllustFileList;
                    pgData.FrameColor = bookPage.FrameColor;
                    pgData.DesignItemOpacities = bookPage.DesignItemOpacities;
                    pgData.FrameIsRoundCorner = bookPage.FrameIsRoundCorner;
                    pgData.FrameType = (PageData.FrameTypes)bookPage.FrameType;

                    // Embedded template XML is decoded from Base64 back to a UTF-8 string; an
                    // empty value leaves the page to load its template file.
                    if (bookPage.TemplateTextData64 == null || bookPage.TemplateTextData64 == "")
                        pgData.TemplateTextData = null;
                    else
                    {
                        UTF8Encoding encode = new UTF8Encoding();
                        byte[] byteArray = Convert.FromBase64String(bookPage.TemplateTextData64);
                        pgData.TemplateTextData = encode.GetString(byteArray);
                    }

                    //-------------------------
                    // for ORDER MODE
                    //-------------------------
                    if (bookData2.ForOrder)
                    {
                        pgData.ImageOrgFileList = bookPage.ImageOrgFileList;

                        string strBaseIllustFolerName = GetIllustBaseFolderName(false);
                        if (pgData.IllustFileList != null && pgData.IllustFileList.Count > 0)
                        {
                            for (int idx = 0; idx < pgData.IllustFileList.Count; idx++)
                            {
                                if (pgData.IllustFileList[idx] != null && pgData.IllustFileList[idx] != "")
                                {
                                    // for V.1.0 Book
                                    pgData.IllustFileList[idx] = pgData.IllustFileList[idx].Substring(pgData.IllustFileList[idx].IndexOf(strBaseIllustFolerName));
                                    pgData.IllustFileList[idx] = toolbarBD.AppDataDir + pgData.IllustFileList[idx];
                                }
                            }
                        }

                        // for 32bit
                        for (int i = 0; i < pgData.TextItemNameList.Count; i++)
                        {
                            AddFontListForUploadedBook(pgData.TextDefAttrList[i], true);
                            AddFontListForUploadedBook(pgData.TextAttrList[i], false);
                        }
                    }

                    //----------------------------
                    // for 32bit unsupported Font
                    //----------------------------
                    if (!ForUnDO)
                    {
                        for (int i = 0; i < pgData.TextItemNameList.Count; i++)
                        {
                            string sF = pgData.TextDefAttrList[i];
                            string sF2 = pgData.TextAttrList[i];
                            if (CheckFontExistingAndReplaceSurrogate(ref Not1stFont, ref sF, ref sF2))
                            {
                                pgData.TextDefAttrList[i] = sF;
                                pgData.TextAttrList[i] = sF2;
                                NeedRedule = true;
                            }
                        }
                    }

                    // ImageFileList is indexed in parallel with ImageDataList. Each UniqueID is
                    // reset, each non-empty path counts as valid, and a missing file is looked for
                    // by name beside the book file; if it is not there either, it counts as not
                    // found.
                    for (int j = 0; j < pgData.ImageDataList.Count; j++)
                    {
                        // Unique ID データを初期化
                        if (pgData.ImageDataList[j].UniqueID != -1)
                            pgData.ImageDataList[j].UniqueID = -1;
                        if (!ForUnDO && pgData.ImageFileList[j].Length > 0)
                            ImageValidCount++;
                        if (!ForUnDO && pgData.ImageFileList[j].Length > 0 && !File.Exists(pgData.ImageFileList[j]))
                        {
                            string FolderName = System.IO.Path.GetDirectoryName(pgData.ImageFileList[j]);
                            string Filename = System.IO.Path.GetFileName(pgData.ImageFileList[j]);
                            string strCurPath = System.IO.Path.GetDirectoryName(strFileName);
                            string strNewFile = strCurPath + @"\" + Filename;
                            if (File.Exists(strNewFile))
                            {
                                pgData.ImageFileList[j] = strNewFile;
                                for (int LpIdx = 0; LpIdx < toolbarBD.PhotoFileList.Count; LpIdx++)
                                    if (toolbarBD.PhotoFileList[LpIdx].FileName == pgData.ImageFileList[j])
                                    {
                                        pgData.ImageFileList[j] = strNewFile;
                                        countRCover++;
                                    }
                            }
                            else
                                ImageNotFoundCount++;
                        }
                    }
                    // An empty stored background colour falls back to white.
                    if (bookPage.BackColor != "")
                        pgData.BackColor = bookPage.BackColor;
                    else
                        pgData.BackColor = ToolbarBD.ColorToString(Colors.White);

                    //-------------------------
                    // 背景イラストの復元
                    //-------------------------
                    string strBkIllFolerName = GetIllustBaseFolderName(true);
                    // for V.1.0 Book
                    if (bookData2.ForOrder && bookPage.BackIllustName != null && bookPage.BackIllustName != "" && !ForCheckImageOnly)
                    {
                        // for V.1.0 Book
                        bookPage.BackIllustName = bookPage.BackIllustName.Substring(bookPage.BackIllustName.IndexOf(strBkIllFolerName));
                        bookPage.BackIllustName = toolbarBD.AppDataDir + bookPage.BackIllustName;
                    }
                    // The background illustration is rebuilt only when its file exists. The bitmap
                    // is not loaded on a 32-bit OS while printing to PDF, and in that case the
                    // colour change below is skipped because Source stays null.
                    if (bookPage.BackIllustName != "" && File.Exists(bookPage.BackIllustName) && !ForCheckImageOnly)
                    {
                        pgData.BackIllust = new ImageRect();
                        pgData.BackIllust.ImageType = ImageRect.ImageTypes.Illust;
                        pgData.BackIllust.FileName = bookPage.BackIllustName;
                        BitmapImage bmp = null;
                        if (!toolbarBD.Is32BitOs || !ToolbarBD.DuringPrintToPDF)
                        {
                            bmp = toolbarBD.LoadIllustFileToBitmap(bookPage.BackIllustName, true, pgData.BackIllust);
                            pgData.BackIllust.Source = bmp;
                        }

                        RenderOptions.SetBitmapScalingMode(pgData.BackIllust, BitmapScalingMode.HighQuality);
                        // Negative offsets and the extra width and height from the paper settings
                        // make the image extend past the page on every side into the paper
                        // margins.
                        Canvas.SetTop(pgData.BackIllust, -toolbarBD.mmToDot(toolbarBD.PaperTop));
                        Canvas.SetLeft(pgData.BackIllust, -toolbarBD.mmToDot(toolbarBD.PaperOuter));
                        // Without a canvas, fixed fallback sizes are used.
                        double DspX = toolbarBD.CanvasAreaX != null ? toolbarBD.CanvasAreaX.Width : 793.7;
                        double DspY = toolbarBD.CanvasAreaX != null ? toolbarBD.CanvasAreaX.Height : 1122.52;
                        pgData.BackIllust.Width = DspX + toolbarBD.mmToDot(toolbarBD.PaperOuter + toolbarBD.PaperCenter);
                        pgData.BackIllust.Height = DspY + toolbarBD.mmToDot(toolbarBD.PaperTop + toolbarBD.PaperBottom);

                        pgData.BackIllust.OrgColor = bookPage.BeforeChgColor;
                        pgData.BackIllust.ChangeColor = bookPage.ChangeColor;
                        if (!bookPage.SpreadTwoPage)
                            pgData.BackIllust.IllustType = ImageRect.IllustTypes.BackPage;
                        else
                            pgData.BackIllust.IllustType = ImageRect.IllustTypes.BackPgLeft;
                        pgData.BackIllust.myParent = toolbarBD;
                        if (bookPage.BeforeChgColor != "" && pgData.BackIllust.Source != null)
                            pgData.BackIllust.Source = toolbarBD.ChangeColorForImage(bmp, bookPage.BeforeChgColor, Colors.Transparent);
                        pgData.BackIllust.Name = ToolbarBD.BACK_ILLUST_NAME_PREFIX + 0;
                        Canvas.SetZIndex(pgData.BackIllust, toolbarBD.LAYER_BACK_ILLUSTP);
                        // A spread gets a second copy for the right-hand page, placed at the paper
                        // width minus the outer paper margin.
                        if (bookPage.SpreadTwoPage)
                        {
                            pgData.BackIllust2 = new ImageRect();
                            pgData.BackIllust2.ImageType = ImageRect.ImageTypes.Illust;
                            pgData.BackIllust2.FileName = bookPage.BackIllustName;
                            BitmapImage bmp2 = null;
                            if (!toolbarBD.Is32BitOs || !ToolbarBD.DuringPrintToPDF)
                            {
                                bmp2 = toolbarBD.LoadIllustFileToBitmap(bookPage.BackIllustName, true, pgData.BackIllust2);
                                pgData.BackIllust2.Source = bmp2;
                            }

                            RenderOptions.SetBitmapScalingMode(pgData.BackIllust2, BitmapScalingMode.HighQuality);
                            Canvas.SetTop(pgData.BackIllust2, -toolbarBD.mmToDot(toolbarBD.PaperTop));
                            Canvas.SetLeft(pgData.BackIllust2, toolbarBD.mmToDot(toolbarBD.PaperSizeX - toolbarBD.PaperOuter));
                            pgData.BackIllust2.Width = DspX + toolbarBD.mmToDot(toolbarBD.PaperOuter + toolbarBD.PaperCenter);
                            pgData.BackIllust2.Height = DspY + toolbarBD.mmToDot(toolbarBD.PaperTop + toolbarBD.PaperBottom);
                            pgData.BackIllust2.OrgColor = bookPage.BeforeChgColor;
                            pgData.BackIllust2.ChangeColor = bookPage.ChangeColor;
                            pgData.BackIllust2.IllustType = ImageRect.IllustTypes.BackPgRight;
                            pgData.BackIllust2.myParent = toolbarBD;
                            if (bookPage.BeforeChgColor != "" && pgData.BackIllust2.Source != null)
                                pgData.BackIllust2.Source = toolbarBD.ChangeColorForImage(bmp2, bookPage.BeforeChgColor, Colors.Transparent);
                            pgData.BackIllust2.Name = ToolbarBD.BACK_ILLUST_NAME_PREFIX + 1;
                            Canvas.SetZIndex(pgData.BackIllust2, toolbarBD.LAYER_BACK_ILLUSTP);
                        }
                    }

                    // 行送り、フレーム枠はPageDataから取得
                    if (toolbarBD.UseCustomTemplate && bookPage.AddtionalData != null && bookPage.AddtionalData.Count > 0)
                        pgData.AdditionalData = bookPage.AddtionalData;
                }

                //------------------------
                // サムネイル画像の表示
                //------------------------
                if (pgIdx % 4 == 0 && toolbarBD.PagePanel != null && !ForCheckImageOnly)
                {
                    pagesGrid = toolbarBD.PageDatas.CreateUnit4Grid();
                }

                // In image-check mode nothing is added; the right half of a spread is skipped
                // because it has no data of its own.
                if (ForCheckImageOnly)
                {
                    if (bookPage.SpreadTwoPage) pgIdx++;
                }
                else
                {
                    if (ForBookMerge)
                    {
                        pgData.ThumbnailImage = bookPage.ThumbnailImage;
                    }
                    if (toolbarBD.PagePanel != null && !ForCheckImageOnly)
                    {
                        Image thumbnail = new Image();
                        MemoryStream ms = new MemoryStream(bookPage.ThumbnailImage);
                        BitmapImage bmpImage = new BitmapImage();
                        bmpImage.BeginInit();
                        bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                        bmpImage.CreateOptions = BitmapCreateOptions.None;
                        bmpImage.StreamSource = ms;
                        bmpImage.EndInit();

                        bmpImage.Freeze();
                        ms.Close();
                        thumbnail.Source = bmpImage;
                        RenderOptions.SetBitmapScalingMode(thumbnail, BitmapScalingMode.HighQuality);
                        toolbarBD.SpreadTwoPage = bookPage.SpreadTwoPage;
                        // pagesGrid2 keeps the unit for page index 1 and pagesGrid3 the one for
                        // page 0; pagesGrid2 is later used to mark the selected page.
                        Grid unitGrid = toolbarBD.AddCanvasPageImage(pagesGrid, pgIdx, false, 0, false, false, bookPage.SpreadTwoPage, thumbnail);
                        if (pgIdx == 1) pagesGrid2 = unitGrid;
                        else if (pgIdx == 0) pagesGrid3 = unitGrid;
                    }
                    else
                        pgData.ThumbnailImage = bookPage.ThumbnailImage;

                    toolbarBD.PageDatas.AddPageData(pgIdx, pgData);
                    // A spread adds an empty even-side page after the left page and advances the
                    // index past it.
                    if (bookPage.SpreadTwoPage)
                    {
                        PageData pgDataR = new PageData(bookPage.SpreadTwoPage, pgData.TemplateName, null, null, null, null);
                        pgDataR.PageEvenOdd = PageData.PageSides.EVEN;
                        toolbarBD.PageDatas.AddPageData(pgIdx + 1, pgDataR);
                        pgIdx++;
                    }
                }
            }
            if (ForCheckImageOnly)
                return bookData2;

            //------------------------
            // プリセットの復元
            //------------------------
            toolbarBD.TextAttrPresets.Clear();
            for (int i = 0; i < 4; i++) toolbarBD.TextAttrPresets.Add(new List<TextArea.Attr>());
            List<List<string>> PresetProp = bookData2.PresetData;
            for (int i = 0; i < 4; i++)
            {
                if (PresetProp[i].Count == 0) continue;
                List<TextArea.Attr> PAttrList = toolbarBD.TextAttrPresets[i];
                if (!ForUnDO)
                {
                    // Outside undo, a missing Japanese preset font is replaced by a fixed fallback
                    // font name, and a Western font that differs and is missing is set to the
                    // Japanese font. The first missing name is remembered for the message.
                    int idx = toolbarBD.GetFontListIndexFromNameJ(PresetProp[i][0]);
                    if (idx == -1)
                    {
                        if (Not1stFont == "") Not1stFont = PresetProp[i][0];
                        PresetProp[i][0] = "ＭＳ ゴシック";
                        NeedRedule = true;
                    }
                    if (PresetProp[i][1] != PresetProp[i][0] && PresetProp[i][1] != "")
                    {
                        idx = toolbarBD.GetFontListIndexFromNameE(PresetProp[i][1]);
                        if (idx == -1)
                        {
                            if (Not1stFont == "") Not1stFont = PresetProp[i][1];
                            PresetProp[i][1] = PresetProp[i][0];
                            NeedRedule = true;
                        }
                    }
                }
                if (!ForBookMerge)      // →ブック結合時は、プリセットデータは残さない
                {
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_FONT_J, PresetProp[i][0], ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_FONT_E, PresetProp[i][1], ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_BOLD, bool.Parse(PresetProp[i][2]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_ITALIC, bool.Parse(PresetProp[i][3]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, bool.Parse(PresetProp[i][4]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_OUTLINE, bool.Parse(PresetProp[i][5]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_SIZE, double.Parse(PresetProp[i][6]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_COLOR, PresetProp[i][7], ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_KERNING, Int32.Parse(PresetProp[i][8]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, Int32.Parse(PresetProp[i][9]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, Int32.Parse(PresetProp[i][10]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V, Int32.Parse(PresetProp[i][11]), ref PAttrList);
                    toolbarBD.AppendTextAttrToLocalList(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO, double.Parse(PresetProp[i][12]), ref PAttrList);
                }
            }

            // Normal reads open page index 1; template-edit reads and PDF margin mode keep the
            // current index.
            if (!ForReadForTempEdit && !App.PdfMarginCreateMode)
                toolbarBD.CurrentPageIdx = 1;
            PageData pg = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
            // The current page's template is loaded unless the page is empty, in 32-bit print
            // mode, or when merging.
            if (!pg.IsEmptyPage && !toolbarBD.PrintModeFor32BitOs && !ForBookMerge)
                ReadTemplateFile(pg.TemplateName, null, false, pg, toolbarBD.CurrentPageIdx);

            if (!toolbarBD.PrintModeFor32BitOs && !ForBookMerge)
            {
                if (pagesGrid2 != null) toolbarBD.SetPageThumbnailState(pagesGrid2, true);
                toolbarBD.LoadPageContents(toolbarBD.CurrentPageIdx, true); // 複数ページから第1ページを選択した場合も部品を選択できるように
                toolbarBD.SetAllImageSelectionLB();
                toolbarBD.PageDatas.ReNumberingPageLabel();
                toolbarBD.PresetSelectList.ClearSelection();
                // When no unit exists for page 1, page 0 becomes current and its thumbnail is
                // marked selected.
                if (pagesGrid2 == null && toolbarBD.CurrentPageIdx <= 1)
                {
                    {
                        toolbarBD.CurrentPageIdx = 0;
                        Grid pvGrid = toolbarBD.PageDatas.GetThumbnailGrid(toolbarBD.CurrentPageIdx);
                        toolbarBD.SetPageThumbnailState(pvGrid, true);
                    }
                }
            }

            // One message lists the first missing font found and explains the replacements, unless
            // merging.
            if (NeedRedule && !ForBookMerge)
            {
                string strMsg = string.Format("入力済みテキストのフォント({0})等がアンインストールされています。日本語は「MSゴシック」に、欧文は「日本語フォントと同じ」に、自動的に置き換えられました。" + Environment.NewLine +
                                                "また、それらの書式がプリセットに登録済みの場合、登録内容も自動的に置き換えられます。" + Environment.NewLine + Environment.NewLine, Not1stFont);
                MessageBox2.ShowOK(strMsg, "フォント代替", "確認(_O)", MessageBoxImage.Exclamation, true,
                                    @"https://lantera.com/howto/howto-225/", "lantera.comで解決方法を表示（ブラウザを開く）", 820);
            }
            if (!App.PrintModeFor32 && !ForBookMerge)
                toolbarBD.CheckAndReDispImageAndIllustListBox();
            if (countRCover > 0 && !ForBookMerge)
                toolbarBD.SortPhotoList();

            return bookData2;
        }
        /// <summary>
        /// Shows the fonts collected from the last order book in a list dialog, with uninstalled
        /// fonts in red; nothing is shown when none were collected.
        /// </summary>
        public void DispOrderedBookFontList()
        {
            if (listFontNamesForReadUploadedBook == null || listFontNamesForReadUploadedBook.Count == 0) return;
            List<Label> listLabels = GetFontLabelListForUploadedBookRead();
            MessageBox2.ShowOKwithList("フォント・リスト", "情報", "確認(_O)", System.Windows.MessageBoxImage.Asterisk, listLabels);
        }

        /// <summary>
        /// Checks the default and per-run attributes of one text item for fonts that are not
        /// installed. A missing Japanese font is replaced by a fixed fallback name. A missing
        /// Western font that differs from the Japanese one gets the same-font flag. Both strings
        /// are updated through ref, the first missing name is stored in NotFoundFont1st, and true
        /// means something was replaced.
        /// </summary>
        private bool CheckFontExistingAndReplaceSurrogate(ref string NotFoundFont1st, ref string DefAttr, ref string AttrList)
        {
            bool Existing = false;
            // default attr
            List<TextArea.Attr> defAttrL = new List<TextArea.Attr>();
            defAttrL = (List<TextArea.Attr>)TextArea.StringToAttrList(DefAttr, defAttrL);
            string getStrF = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, defAttrL);
            string getStrE = "";
            int idx = toolbarBD.GetFontListIndexFromNameJ(getStrF);
            if (idx == -1)
            {
                if (NotFoundFont1st == "") NotFoundFont1st = getStrF;
                TextArea.SetAttributePrimitive(defAttrL, TextArea.TEXTATTR.TEXTATTR_FONT_J, "ＭＳ ゴシック");
                DefAttr = TextArea.AttrListToString(defAttrL);
                Existing = true;
            }
            bool boolNoMatter = false;
            if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, defAttrL) != null)
                boolNoMatter = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, defAttrL) == true;
            getStrE = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, defAttrL);
            if (!boolNoMatter && getStrF != getStrE)
            {
                idx = toolbarBD.GetFontListIndexFromNameE(getStrE);
                if (idx == -1)
                    idx = toolbarBD.GetFontListIndexFromNameJ(getStrF);
                if (idx == -1)
                {
                    if (NotFoundFont1st == "") NotFoundFont1st = getStrE;
                    TextArea.SetAttributePrimitive(defAttrL, TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
                    DefAttr = TextArea.AttrListToString(defAttrL);
                    Existing = true;
                }
            }
            // local attr
            if (AttrList != "")
            {
                List<List<TextArea.Attr>> locAttrLL = new List<List<TextArea.Attr>>();

                using (var memStream = new MemoryStream(new UTF8Encoding().GetBytes(AttrList)))
                {
                    var atListA1 = new List<List<TextArea.Attr>>();
                    var serializer1 = new XmlSerializer(atListA1.GetType());
                    using (var sr = new StreamReader(memStream, System.Text.Encoding.UTF8))
                    {
                        locAttrLL = (List<List<TextArea.Attr>>)serializer1.Deserialize(sr);
                        bool Replaced = false;
                        for (int i = 0; i < locAttrLL.Count; i++)
                        {
                            getStrF = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, locAttrLL[i]);
                            if (getStrF != null && getStrF != "")
                            {
                                idx = toolbarBD.GetFontListIndexFromNameJ(getStrF);
                                if (idx == -1)
                                {
                                    if (NotFoundFont1st == "") NotFoundFont1st = getStrF;
                                    TextArea.SetAttributePrimitive(locAttrLL[i], TextArea.TEXTATTR.TEXTATTR_FONT_J, "ＭＳ ゴシック");
                                    Existing = Replaced = true;
                                }
                            }
                            boolNoMatter = false;
                            if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, locAttrLL[i]) != null)
                                boolNoMatter = TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, locAttrLL[i]) == true;
                            if (boolNoMatter) continue;
                            getStrE = (string)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, locAttrLL[i]);
                            if (getStrE == null || getStrE == getStrF) continue;
                            idx = toolbarBD.GetFontListIndexFromNameE(getStrE);
                            if (idx == -1)
                            {
                                if (NotFoundFont1st == "") NotFoundFont1st = getStrE;
                                TextArea.SetAttributePrimitive(locAttrLL[i], TextArea.TEXTATTR.TEXTATTR_FONTE_SAME_J, true);
                                Existing = Replaced = true;
                            }
                        }
                        // Per-run attributes are serialized back only when something was replaced,
                        // so an unchanged string keeps its original XML.
                        if (Replaced)
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(List<List<TextArea.Attr>>));
                            MemoryStream ms = new MemoryStream();
                            XmlTextWriter writer = new XmlTextWriter(ms, null);
                            serializer.Serialize(writer, locAttrLL);
                            ms.Position = 0;
                            AttrList = new StreamReader(ms).ReadToEnd();
                            ms.Close();
                        }
                    }
                }
            }
            return Existing;
        }

        //=======================================================================
        // 機能：部品情報を書き込む
        //=======================================================================
        //  Argument  String FileName
        //  Return    none
        //-----------------------------------------------------------------------
        //  Caution   none
        //-----------------------------------------------------------------------
        //  History   2011/01/06  
        //----------------------------------------------------------------------
        private void SetFillData(ref FillData fill, Shape item)
        {
            if (item.Fill == null)
            {
                fill.Type = 0;
            }
            else if (item.Fill.GetType() == typeof(SolidColorBrush))
            {
                fill.Type = 1;
                fill.Color = ((MShape)item).FillColor;
            }
        }

        /// <summary>
        /// shape supplies the brush and dash array; item, when given, supplies the stored color
        /// and type.
        /// </summary>
        private void SetStrokeData(Shape shape, ref StrokeData stroke, MShape item)
        {
            if (shape.Stroke == null)
            {
                stroke.Existing = false;
            }
            else
            {
                stroke.Existing = true;
                // A fill path has no MShape, so its brush colour is stored in the form that
                // ReadTemplateFile parses with StringToColor.
                stroke.Color = item != null ? item.StrokeColor : ToolbarBD.ColorToString(((SolidColorBrush)shape.Stroke).Color);
                // → UNDO領域（worddata.backinfo）から取得した場合、鎖線に変更してUNDOした場合、
                //　  UNDO領域から取得した線の情報により、直線に固定化されてしまっていたため、修正
                // → でも、直線に改まったものが、SetLineDashArrayで、鎖線・点線になってしまう（ロックの処理で鎖線の状態で、ロックをかけて、テンプレ保存したら、点線で保存された。）
                //　　ので戻す
                if (shape.StrokeDashArray == null)
                    stroke.Type = item != null ? item.SType : 0;    // 形状が線でそのデータが途中で変わったら、拡張してくる必要あり
                else
                    stroke.Type = GetStrokeTypeFromDashArray(shape.StrokeDashArray);
                stroke.Thickness = shape.StrokeThickness;
            }
        }

        /// <summary>
        /// Maps a dash array back to a stroke type by its length. Two entries starting with 3 give
        /// dashed, other two-entry arrays dotted, four entries dash-dot, and any other non-empty
        /// length dash-double-dot. Null or empty gives 0.
        /// </summary>
        public int GetStrokeTypeFromDashArray(DoubleCollection dbl)
        {
            int intRet = 0;
            if (dbl == null || dbl.Count == 0)
                return 0;
            // Example: {3, 1} gives dashed, {1, 1} dotted, {3, 1, 1, 1} dash-dot, and a six-entry
            // array dash-double-dot.
            if (dbl.Count == 2)
                if (dbl[0] == 3)
                    intRet = (int)MShape.StrokeType.DASHED;
                else
                    intRet = (int)MShape.StrokeType.DOTTED;
            else if (dbl.Count == 4)
                intRet = (int)MShape.StrokeType.DASH_DOTTED;
            else
                intRet = (int)MShape.StrokeType.DASH_2DOTTED;
            return intRet;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Xml;

using C1.WPF;
using C1.WPF.Toolbar;
using C1.WPF.Docking;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Cursor kinds tracked in CurCustomCursor; Toolbar_Spuit_Click sets it to SpuitBack or
        /// back to None.
        /// </summary>
        public enum CustomCursors { None, SpuitBack, SpuitWhite, IBeamVert, AddText, AddLine, AddBox, AddCircle, AddImage, AddIllust, GuideHLine, GuideVLine, DesignItem, Locked, Unlock, ZoomIn };

        /// <summary>
        /// 横に縦の設定を行うボタンが押された際に、該当と開始と終了文字の間に「横に縦」属性が含まれているかを取得する
        /// 　ただし、置換の「縦に横」を対象とするので、「縦に横」属性を除く
        /// </summary>
        /// <param name="ExceptAttr">除外したい属性を指定（基本は縦に横）</param>
        /// <returns></returns>
        private bool IsHorzInVertAt(int pos, TextArea.TEXTATTR ExceptAttr)
        {
            // A position at or past the end of AttrList has no attribute entry, so it counts as
            // not horizontal; with 5 entries, pos 5 returns false.
            if (currentTA.AttrList.Count <= pos)
            {
                return false;
            }

            List<TextArea.Attr> attr = currentTA.AttrList[pos];

            if (attr == null || (attr.Count == 0))
            {
                return false;
            }

            bool IsHorz = false;
            // Returns true as soon as any of the three HORZ_IN_VERT variants is found, except the
            // one passed as ExceptAttr. For example, a character holding only
            // TEXTATTR_HORZ_IN_VERT_ST returns false when ExceptAttr is TEXTATTR_HORZ_IN_VERT_ST.
            for (int i = 0; i < attr.Count; i++)
            {
                TextArea.Attr a = attr[i];
                if (a.attr == ExceptAttr)
                    continue;
                if ((a.attr == TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT) || (a.attr == TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST) || (a.attr == TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX))
                {
                    IsHorz = true;
                    break;
                }
            }

            return IsHorz;
        }


        /// <summary>
        /// When the button becomes checked, the attribute goes onto the selection through
        /// SetTextAreaAttribute. When it becomes unchecked, the selection is stripped of all three
        /// HORZ_IN_VERT variants by hand, and the characters on either side are re-marked.
        /// </summary>
        private void HorzInVert_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // While CantUpdAttr2SelectText is true, the click changes nothing in the text.
                if (this.CantUpdAttr2SelectText == true)
                    return;

                if (currentTA == null)
                    return;

                // A selectRangeBegin of -1 is treated as no selection, so there is nothing to
                // change.
                if (currentTA.selectRangeBegin == -1)
                    return;


                if (HorzInVert.IsChecked == true)
                {
                    SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT, (HorzInVert.IsChecked == true));
                }
                else
                {

                    int selectRangeBegin = currentTA.selectRangeBegin;
                    int selectRangeEnd = currentTA.selectRangeEnd;
                    // The selection can run backwards, so begin and end are swapped to make the
                    // loop ascend. For example, begin 8 and end 3 become 3 and 8, and characters 3
                    // through 7 are cleared (the end index is exclusive).
                    if (selectRangeBegin > selectRangeEnd) { selectRangeBegin = currentTA.selectRangeEnd; selectRangeEnd = currentTA.selectRangeBegin; }

                    //ここまで来たら対象となる範囲で、属性「横に縦」をクリアする
                    for (int i = selectRangeBegin; i < selectRangeEnd; i++)
                    {
                        // Each index loses the plain, _ST and _EX forms, so no marker of the run
                        // is left inside the cleared range.
                        currentTA.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT, i);
                        currentTA.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, i);
                        currentTA.RemoveAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, i);
                    }


                    //以下の処理は、表示上、必要になる処理なので、削除してはいけない
                    if (selectRangeBegin > 0)
                    {
                        // Checking that AttrList has at least selectRangeBegin entries keeps index
                        // selectRangeBegin-1 in range.
                        if (currentTA.AttrList.Count >= (selectRangeBegin))
                        {
                            List<TextArea.Attr> Attrs = currentTA.AttrList[(selectRangeBegin) - 1];
                            if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT, Attrs) == true)
                            {
                                // The character just before the cleared range is still horizontal,
                                // so it gets _EX. For example, if a run covers 2-6 and 4-5 is
                                // cleared, character 3 gets _EX.
                                currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, true, (selectRangeBegin) - 1);
                            }
                        }
                    }

                    // Both the text length and the attribute list length are checked before
                    // reading the character just after the range.
                    if (selectRangeEnd < currentTA.TextList.Count)
                    {
                        if (currentTA.AttrList.Count > selectRangeEnd)
                        {
                            List<TextArea.Attr> Attrs = currentTA.AttrList[selectRangeEnd];
                            if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT, Attrs) == true)
                            {
                                // The character just after the cleared range gets _ST when it is
                                // still horizontal; in the example above, character 6.
                                currentTA.SetAttribute(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, true, selectRangeEnd);
                            }
                        }
                    }

                    // On this branch the attributes were changed directly on the TextArea, so
                    // layout is marked invalid before the redraw is requested.
                    currentTA.InvalidateLayout = true;
                    currentTA.InvalidateVisual();

                }

            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "HorzInVert_Click", ""); }
        }

        /// <summary>
        /// Entering the canvas closes any open TempInsertPopup and drops the reference, so it is
        /// not closed a second time.
        /// </summary>
        private void CanvasArea_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                if (TempInsertPopup != null) { TempInsertPopup.IsOpen = false; TempInsertPopup = null; }
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "CanvasArea_MouseEnter", ""); }
        }



        /// <summary>
        /// Writes the baseline attribute from the spinner to the selection.
        /// </summary>
        private void BaselineSpinner_ValueChanged(object sender, object e)
        {
            try
            {
                if (this.CantUpdAttr2SelectText == true)
                    return;

                // NaN is replaced with 0, and the method carries on and applies that 0.
                if (double.IsNaN(BaselineSpinner.Value))
                {
                    BaselineSpinner.Value = 0;
                }

                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_BASELINE, BaselineSpinner.Value);
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "BaselineSpinner_ValueChanged", ""); }
        }

        #region 行間が変更された時の処理
        /// <summary>
        /// Writes the line spacing from the spinner to the selection as a whole number.
        /// </summary>
        private void LineSpacingSpinner_ValueChanged(object sender, object e)
        {
            try
            {
                if (this.CantUpdAttr2SelectText == true)
                    return;

                if (double.IsNaN(LineSpacingSpinner.Value))
                {
                    // NaN is reset to 100, and the method returns here without writing an
                    // attribute.
                    LineSpacingSpinner.Value = 100;
                    return;
                }

                // Values below the spinner's Minimum are raised to Minimum before use.
                if (LineSpacingSpinner.Value < LineSpacingSpinner.Minimum)
                {
                    LineSpacingSpinner.Value = LineSpacingSpinner.Minimum;
                }
                // The cast drops the fraction, so 120.7 is applied as 120.
                int value = (int)LineSpacingSpinner.Value;
                SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, value);
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "LineSpacingSpinner_ValueChanged", ""); }
        }
        #endregion
        /// <summary>
        /// Used by the template editor's spinner. It corrects the sender box the same way as the
        /// main handler, with NaN set to 100 and values under Minimum raised to Minimum. It then
        /// hands the value to LineSpacingSpinner instead of writing the attribute itself.
        /// </summary>
        private void LineSpacingSpinner_ValueChanged_TemplateEdit(object sender, object e) {
            try {
                if(this.CantUpdAttr2SelectText == true)
                    return;

                // The sender is assumed to be a C1NumericBox; the "as" casts are used without a
                // null check.
                if (double.IsNaN((sender as C1NumericBox).Value)) {
                    (sender as C1NumericBox).Value = 100;
                } else {
                    if ((sender as C1NumericBox).Value < (sender as C1NumericBox).Minimum) {
                        (sender as C1NumericBox).Value = (sender as C1NumericBox).Minimum;
                    }
                }
                // The attribute is set only through the main spinner's value, so both spinners
                // show the same number.
                LineSpacingSpinner.Value = (sender as C1NumericBox).Value;
            } catch (Exception ex) { DispExceptionMessage(ex, null, "LineSpacingSpinner_ValueChanged", ""); }
        }

        #region テキストデバックウィンドウ呼び出し
        /// <summary>
        /// Each click opens a new DebugTextArea for selectedTA and keeps it in debugWin.
        /// </summary>
        private void TextDebug_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //該当のテキストエリアデバック情報ウィンドウを開く
                debugWin = new DebugTextArea();
                debugWin.selectedText = selectedTA;
                // The Closed handler clears debugWin, so the field never refers to a closed
                // window.
                debugWin.Closed += new EventHandler(TextDebug_Closed);
                debugWin.Show();
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "TextDebug_Click", ""); }
        }
        private void TextDebug_Closed(object sender, EventArgs e)
        {
            debugWin = null;
        }
        #endregion

        #region テキスト方向切り替え
        /// <summary>
        /// Applies the toggle's direction to the text area and to every area linked after it. If a
        /// text area is being edited (currentTA), it is moved into selectedTA and currentTA is
        /// cleared for the duration, so the attribute and link steps act on it as a selected
        /// object. Afterwards the two fields are swapped back and TextJustifyVert is disabled.
        /// </summary>
        private void TextDirToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool IsUnSelectedText = false;
                if (currentTA != null)
                {
                    selectedTA = currentTA;
                    currentTA = null;
                    IsUnSelectedText = true;
                }

                if (selectedTA != null)
                {
                    // IsChecked == true maps a null (indeterminate) state to false.
                    SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_DIR, TextDirToggleBtn.IsChecked == true);

                    SetTextDir4AllLinkedArea(selectedTA);

                    selectedTA.Focus();

                }

                if( IsUnSelectedText)
                {
                    currentTA = selectedTA;
                    selectedTA = null;
                    TextJustifyVert.IsEnabled = false;
                }
                // Runs in every case, including when no text area was found.
                ChangeTextJustifyToggleButtonVisibility();
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "TextDirToggleBtn_Click", ""); }
        }
        /// <summary>
        /// Used by the template editor's toggle. It copies the sender's checked state onto
        /// TextDirToggleBtn first, because the main handler reads the value from that button.
        /// </summary>
        private void TextDirToggleBtn_Click_TemplateEdit(object sender, RoutedEventArgs e) {
            try {
                TextDirToggleBtn.IsChecked = (sender as C1ToolbarToggleButton).IsChecked;
                TextDirToggleBtn_Click(sender, e);
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "TextDirToggleBtn_Click_TemplateEdit", ""); }
        }



        /// <summary>
        /// Walks the LinkName chain from the given area and gives each linked area text.Dir as its
        /// default direction, then redraws it. For example, with A linking to B and B linking to C,
        /// both B and C take A's direction. The walk stops at the first area whose LinkName is null
        /// or empty.
        /// </summary>
        public void SetTextDir4AllLinkedArea(TextArea text)
        {
            //方向を切り替えた場合、リンクされたテキストエリアの方向も切り替える

            text.InvalidateVisual();
            if ((text.LinkName == null) || (text.LinkName == "")) //リンクされているかを確認
            {
                return;
            }



            TextArea taV = text;
            while (true)
            {
                // Each step follows the previous area's LinkName, so the chain is followed in link
                // order.
                taV = (TextArea)GetObjectFromCanvasByName(taV.LinkName);

                // SetDefaultAttr is used here, while the first area was changed through
                // SetTextAreaAttribute.
                taV.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_DIR, text.Dir);

                taV.InvalidateVisual();

                if ((taV.LinkName == null) || ((taV.LinkName == ""))) //リンクされているかを確認
                {
                    break;
                }
            }

        }
        #endregion

        /// <summary>
        /// Copies a WPF element by saving it to XAML and loading that XAML back, so the copy is a
        /// new object tree that holds only what XamlWriter.Save writes out.
        /// </summary>
        public object DeepCopy(object element)
        {
            if (element is TextArea)
            {
                TextArea work = (TextArea)element;
                // Vertical tab and backspace characters are replaced with spaces in the source
                // TextArea itself before serialization, and the user is told. The shown message
                // says such characters cause errors.
                if (work.Text.Contains("\v")  || work.Text.Contains("\b") )
                {
                    work.Text = work.Text.Replace("\b", " ");
                    work.Text = work.Text.Replace("\v", " ");
                    MessageBox2.ShowOK("テキスト内に「非表示になっている不正な文字データ（垂直TAB）」が含まれていました。" + Environment.NewLine + "不正文字は、エラーの原因となるため、半角スペースに自動変換を行いました。", "不正な文字データが見つかりました"
                       , "確認(_O)", System.Windows.MessageBoxImage.Exclamation, 840);

                }
            }
            // The XAML string is read back through an XmlTextReader over a StringReader;
            // XamlReader.Load builds the new objects.
            String s = XamlWriter.Save(element);
            System.IO.StringReader stringReader = new System.IO.StringReader(s);
            System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(stringReader);
            return XamlReader.Load(xmlReader);
        }

        /// <summary>
        /// Copies an ImageRect field by field instead of through XAML. The frame is copied with
        /// DeepCopy, the file name with DeepCopy2, and the new image is attached to this toolbar as
        /// myParent.
        /// </summary>
        public ImageRect DeepCopyImage(ImageRect source)
        {
            ImageRect dstImage = new ImageRect();

            // Canvas position is stored as attached properties, so it has to be copied separately
            // from the other fields.
            Canvas.SetLeft(dstImage, Canvas.GetLeft(source));
            Canvas.SetTop(dstImage, Canvas.GetTop(source));
            dstImage.Width = source.Width;
            dstImage.Height = source.Height;
            if (source.FileName != null)
                dstImage.FileName = (string)DeepCopy2(source.FileName);

            // string.Copy throws ArgumentNullException on null, so Name, ChangeColor and OrgColor
            // must be non-null on the source.
            dstImage.Name = string.Copy(source.Name);// アイテム名をコピー
            dstImage.FixAspectVHratio = source.FixAspectVHratio;  // 画像をコントロールサイズにフィットさせたかどうか。 
            dstImage.Stretch = source.Stretch;
            // Frame must be copied here, before the line that sets dstImage.Frame.ForImageFrame
            // further down.
            dstImage.Frame = (MShape)DeepCopy(source.Frame);

            dstImage.RotateAngle = source.RotateAngle;
            dstImage.ChangeColor = string.Copy(source.ChangeColor);
            dstImage.OrgColor = string.Copy(source.OrgColor);
            dstImage.DrawMode = source.DrawMode;

            dstImage.SetMovePos = source.SetMovePos;  // 配置位置が指定されている
            // A new Point is built from the source coordinates.
            dstImage.MovePos = new Point(source.MovePos.X, source.MovePos.Y); 

            dstImage.JustifyMode = source.JustifyMode;
            dstImage.ImageType = source.ImageType;
            dstImage.ImageResizeX = source.ImageResizeX; //伸縮転回
            dstImage.ImageResizeY = source.ImageResizeY; //伸縮転回
            dstImage.RealPixelWidth = source.RealPixelWidth;
            dstImage.RealPixelHeight = source.RealPixelHeight;
            dstImage.Monochrome = source.Monochrome;
            dstImage.Frame.ForImageFrame = source.Frame.ForImageFrame;
            dstImage.myParent = this;
            dstImage.GrayIndex = source.GrayIndex;

            // Only Illust images carry AvailableNames. The list is copied string by string, and
            // AvailableNameListToStr is called only when it is non-empty.
            if (source.ImageType == ImageRect.ImageTypes.Illust)
            {
                dstImage.AvailableNames = new List<string>();
                for (int i = 0; i < source.AvailableNames.Count; i++)
                    dstImage.AvailableNames.Add(string.Copy(source.AvailableNames[i]));
                if (dstImage.AvailableNames.Count > 0)
                    dstImage.AvailableNameListToStr();
            }

            return dstImage;
        }


        /// <summary>
        /// シリアライズが可能なオブジェクトをディープコピーする
        /// </summary>
        /// <param name="target">ディープコピーする対象</param>
        /// <returns>ディープコピーしたオブジェクト</returns>
        public object DeepCopy2(object target)
        {
            // Returns null for a null target; any other object goes through a
            // DataContractSerializer round trip in memory.
            if (target == null)
                return null;
            object result;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                // The serializer is built for the runtime type of the target, with no known types,
                // the largest item limit, extension data kept and object references preserved.
                // Shared or circular references inside the graph are therefore rebuilt as shared
                // in the copy.
                System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(target.GetType(), null, int.MaxValue, false, true, null);
                serializer.WriteObject(ms, target);
                // The stream must be rewound to position 0, or ReadObject would start at the end
                // of the written data.
                ms.Position = 0;
                result = serializer.ReadObject( ms );
            }
            return result;
        }


        /// <summary>
        /// Builds a new Path with a new PathGeometry. Each figure's start point and closed and
        /// filled flags are copied, along with its line, cubic Bezier and quadratic Bezier
        /// segments. Segments of any other type are not copied. The source Data must be a
        /// PathGeometry, or the cast throws.
        /// </summary>
        public Path DeepCopyPath(Path path)
        {
            Path pathNew = new Path();
            PathGeometry g = (PathGeometry)path.Data;
            PathGeometry pathGeom = new PathGeometry();
            pathNew.Data = pathGeom;

            PathFigureCollection figures = g.Figures;

            PathFigureCollection figuresNew = pathGeom.Figures;

            for (int i = 0; i < g.Figures.Count; i++)
            {
                PathFigure f = figures[i];
                PathFigure fNew = new PathFigure();
                fNew.StartPoint = new System.Windows.Point(f.StartPoint.X, f.StartPoint.Y);
                fNew.IsClosed = f.IsClosed;
                fNew.IsFilled = f.IsFilled;

                // The new figure is added to the geometry first and then filled with segments in
                // the same order as the source.
                pathGeom.Figures.Add(fNew);

                for (int j = 0; j < f.Segments.Count; j++)
                {
                    if (f.Segments[j].GetType() == typeof(LineSegment))
                    {
                        LineSegment ls = (LineSegment)f.Segments[j];
                        LineSegment lsNew = new LineSegment(new System.Windows.Point(ls.Point.X, ls.Point.Y), ls.IsStroked);
                        fNew.Segments.Add(lsNew);

                    }
                    if (f.Segments[j].GetType() == typeof(BezierSegment))
                    {
                        BezierSegment ls = (BezierSegment)f.Segments[j];
                        // The cubic Bezier copy is built with isStroked set to true, while the
                        // line and quadratic copies take IsStroked from the source.
                        BezierSegment lsNew = new BezierSegment(new System.Windows.Point(ls.Point1.X, ls.Point1.Y), new System.Windows.Point(ls.Point2.X, ls.Point2.Y), new System.Windows.Point(ls.Point3.X, ls.Point3.Y), true);
                        fNew.Segments.Add(lsNew);

                    }
                    if (f.Segments[j].GetType() == typeof(QuadraticBezierSegment))
                    {
                        QuadraticBezierSegment ls = (QuadraticBezierSegment)f.Segments[j];
                        QuadraticBezierSegment lsNew = new QuadraticBezierSegment();
                        lsNew.Point1 = new System.Windows.Point(ls.Point1.X, ls.Point1.Y);
                        lsNew.Point2 = new System.Windows.Point(ls.Point2.X, ls.Point2.Y);
                        lsNew.IsStroked = ls.IsStroked;
                        fNew.Segments.Add(lsNew);

                    }
                }
            }
            // RenderTransform, Fill, Stroke and Effect are assigned as references, so both paths
            // point to the same objects. Only the geometry is rebuilt.
            pathNew.RenderTransform = path.RenderTransform;
            if (path.Fill != null)
                pathNew.Fill = path.Fill;
            pathNew.StrokeThickness = path.StrokeThickness;
            if (path.Stroke != null)
                pathNew.Stroke = path.Stroke;
            if (path.Effect != null)
                pathNew.Effect = path.Effect;

            // Name is copied with string.Copy, which throws on a null name.
            pathNew.Name = string.Copy(path.Name);// アイテム名をコピー

            return pathNew;


        }
        
        #region 拡大クリック時のイベント
        /// <summary>
        /// Steps the zoom down one level on the ladder 8, 7, 6, 5, 4, 3, 2, 1.5, 1, 0.75, 0.5,
        /// 0.25, 0.1. For example, 1.2 becomes 1, and anything at or under 0.25 becomes 0.1. Above
        /// 8, the zoom changes only in TemplateEditMode.
        /// </summary>
        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ZoomRatioByBeforeZoom = CanvasZoom.Value;
                // サポート速度改善で、テンプレート編集時のズーム拡大時に、処理がおかしい動作をすることがあったので修正
                if (CanvasZoom.Value <= 0.25) CanvasZoom.Value = 0.1;
                else if (CanvasZoom.Value <= 0.5) CanvasZoom.Value = 0.25;
                else if (CanvasZoom.Value <= 0.75) CanvasZoom.Value = 0.5;
                else if (CanvasZoom.Value <= 1) CanvasZoom.Value = 0.75;
                else if (CanvasZoom.Value <= 1.5) { CanvasZoom.Value = 1; }
                else if (CanvasZoom.Value <= 2) { CanvasZoom.Value = 1.5; }
                else if (CanvasZoom.Value <= 3) { CanvasZoom.Value = 2; }
                else if (CanvasZoom.Value <= 4) { CanvasZoom.Value = 3; }
                else if (CanvasZoom.Value <= 5) { CanvasZoom.Value = 4; }
                else if (CanvasZoom.Value <= 6) { CanvasZoom.Value = 5; }
                else if (CanvasZoom.Value <= 7) { CanvasZoom.Value = 6; }
                else if (CanvasZoom.Value <= 8) { CanvasZoom.Value = 7; }
                else if (TemplateEditMode) {
                    // In TemplateEditMode, values above 8 drop to one less than the next whole
                    // number up to 39. For example, 12.5 matches comp 13 and becomes 12. At 39 or
                    // more nothing matches, and the value stays.
                    for (double comp = 9, val = 8; comp < 40; comp++, val++)
                    {
                        if (CanvasZoom.Value <= comp)
                        {
                            CanvasZoom.Value = val;
                            break;
                        }
                    }
                }

                // At 0.5 or below, the view scrolls back to the top-left corner instead of keeping
                // its place.
                if (CanvasZoom.Value <= 0.5)
                {
                    ToDoScrollPosChange = true;
                    ToBeScrollPosX = ToBeScrollPosY = 0;
                    CanvasZoom_ValueChanged(null, null);
                    return;
                }

                SVoffsetXByBeforeZoom = ScrollView.HorizontalOffset;
                SVoffsetYByBeforeZoom = ScrollView.VerticalOffset;

                // When the view is already at the top-left, no scroll target is set and
                // CanvasZoom_ValueChanged is not called from here.
                if ((SVoffsetXByBeforeZoom == 0) && (SVoffsetYByBeforeZoom == 0)) return;

                // In spread view without two-page spreads, the method returns before setting a
                // scroll target.
                if (ViewSpreadTwoPage && !SpreadTwoPage) return;

                // The scroll offset, measured from the canvas's left and top, is scaled by the
                // zoom ratio. For example, offset 600, canvas left 100 and zoom 2 to 1.5 give (600
                // - 100) * 0.75 = 375.
                double newRatio = CanvasZoom.Value / ZoomRatioByBeforeZoom;
                ToDoScrollPosChange = true;

                ToBeScrollPosX = (SVoffsetXByBeforeZoom - Canvas.GetLeft(CanvasAreaX)) * newRatio;
                ToBeScrollPosY = (SVoffsetYByBeforeZoom - Canvas.GetTop(CanvasAreaX)) * newRatio; ;

                CanvasZoom_ValueChanged(null, null);
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "ZoomOutButton_Click", ""); }
        }

        /// <summary>
        /// Steps the zoom up one level on the ladder 0.1, 0.25, 0.5, 0.75, 1, 1.5, 2, 3, ..., 8.
        /// For example, 1.2 becomes 1.5. Values under 0.1 are left unchanged. Past 8, the zoom
        /// grows only in TemplateEditMode.
        /// </summary>
        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ZoomRatioByBeforeZoom = CanvasZoom.Value;
                // サポート速度改善で、テンプレート編集時のズーム拡大時に、処理がおかしい動作をすることがあったので修正
                if (TemplateEditMode && CanvasZoom.Value >= 8) {
                    // Counting down from 39, the first comp the value reaches sets the zoom to
                    // comp + 1. For example, 12.5 gives 13, and anything at 39 or more gives 40.
                    for (double comp = 39, val = 40; comp >= 8; comp--, val--) {
                        if (CanvasZoom.Value >= comp) {
                            CanvasZoom.Value = val;
                            break;
                        }
                    }
                } else if (CanvasZoom.Value >= 7) CanvasZoom.Value = 8;
                else if (CanvasZoom.Value >= 6) CanvasZoom.Value = 7;
                else if (CanvasZoom.Value >= 5) CanvasZoom.Value = 6;
                else if (CanvasZoom.Value >= 4) CanvasZoom.Value = 5;
                else if (CanvasZoom.Value >= 3) CanvasZoom.Value = 4;
                else if (CanvasZoom.Value >= 2) CanvasZoom.Value = 3;
                else if (CanvasZoom.Value >= 1.5) CanvasZoom.Value = 2;
                else if (CanvasZoom.Value >= 1) CanvasZoom.Value = 1.5;
                else if (CanvasZoom.Value >= 0.75) CanvasZoom.Value = 1;
                else if (CanvasZoom.Value >= 0.5) CanvasZoom.Value = 0.75;
                else if (CanvasZoom.Value >= 0.25) CanvasZoom.Value = 0.5;
                else if (CanvasZoom.Value >= 0.1) CanvasZoom.Value = 0.25;


                // At 0.5 or below, the view scrolls back to the top-left, the same as when zooming
                // out.
                if (CanvasZoom.Value <= 0.5)
                {
                    ToDoScrollPosChange = true;
                    ToBeScrollPosX = ToBeScrollPosY = 0;
                    CanvasZoom_ValueChanged(null, null);
                    return;
                }

				if (ViewSpreadTwoPage && !SpreadTwoPage) return;

                double old_width = ScrollView.ActualWidth;
                double old_height = ScrollView.ActualHeight;
                double old_scaled_width = old_width * zoomRatio;
                double old_scaled_height = old_height * zoomRatio;

                SVoffsetXByBeforeZoom = ScrollView.HorizontalOffset;
                SVoffsetYByBeforeZoom = ScrollView.VerticalOffset;



                // Unlike zooming out, the canvas left and top are added and then 1 is taken off.
                // For example, offset 300, left 20 and zoom 1 to 1.5 give (300 + 20 - 1) * 1.5 =
                // 478.5.
                double newRatio = CanvasZoom.Value / ZoomRatioByBeforeZoom;
                ToDoScrollPosChange = true;


                ToBeScrollPosX = (SVoffsetXByBeforeZoom + Canvas.GetLeft(CanvasAreaX) - 1 /* 2倍にズームすると、マイナス１表示されている分、動いてしまう為 */) * newRatio;
                ToBeScrollPosY = (SVoffsetYByBeforeZoom + Canvas.GetTop(CanvasAreaX) - 1 /* 2倍にズームすると、マイナス１表示されている分、動いてしまう為 */) * newRatio; ;

                CanvasZoom_ValueChanged(null, null);


            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "ZoomInButton_Click", ""); }
        }
        #endregion

        /// <summary>
        /// Clears the selected flag and redraws every selected MShape or ImageRect in selectedList,
        /// but removes only the given item from the list. The link and unlink buttons are then
        /// disabled.
        /// </summary>
        private void removeSelectedList(object item)
        {
            for (int i = 0; i < selectedList.Count; i++)
            {
                if (selectedList[i] is MShape && ((MShape)(selectedList[i])).IsSelected==true)
                {
                    ((MShape)(selectedList[i])).IsSelected = false;
                    ((MShape)(selectedList[i])).InvalidateVisual();
                }
                else if (selectedList[i] is ImageRect && ((ImageRect)(selectedList[i])).IsSelected == true)
                {
                    ((ImageRect)(selectedList[i])).IsSelected = false;
                    ((ImageRect)(selectedList[i])).InvalidateVisual();
                }
            }
            if (selectedList.Count > 0)
            {
                if (selectedList.Contains(item))
                    selectedList.Remove(item);
            }
            //リンク関連
            Toolbar_TextAreaLink.IsEnabled = false;
            Toolbar_TextAreaUnlink.IsEnabled = false;

        }

        /// <summary>
        /// Makes the item the only selected object. It then enables or disables entries 5 and up of
        /// CImageLineTypeCombo depending on the exact type of the item.
        /// </summary>
        private void replaceSelectedList(object item)
        {
            // With more than one selected object, the handles are reset and the list is emptied by
            // removing index 0 as many times as the list's starting count.
            if (selectedList.Count > 1)
            {
                if (handleList.Count > 0) resetHandleChip();
                int count = selectedList.Count;
                for (int i = 0;i < count; i++) selectedList.RemoveAt(0);
            }
            if (selectedList.Count == 1)
                selectedList[0] = item;
            else
                selectedList.Add(item);

            // The checks use GetType() ==, so they match only the exact type. An ellipse disables
            // only entry 5, and it moves the selection to 0 if entry 5 was chosen. Because the
            // ellipse check comes first, entries 6 and up keep their last state.
            if ((item.GetType() == typeof(MShape)) && (((MShape)item).Type == MShape.ShapeType.Ellipse))
            {
                if (CImageLineTypeCombo.SelectedIndex == 5)
                    CImageLineTypeCombo.SelectedIndex = 0;
                ComboBoxItem cmbitem = (ComboBoxItem)CImageLineTypeCombo.Items[5];
                cmbitem.IsEnabled = false;
            }
            else if (item.GetType() == typeof(Path))
            {
                // For a Path, every entry from 5 up is disabled, and a selection in that range is
                // reset to 0.
                if (CImageLineTypeCombo.SelectedIndex >= 5)
                    CImageLineTypeCombo.SelectedIndex = 0;
                for (int i = 5; i < CImageLineTypeCombo.Items.Count; i++)
                {
                    ComboBoxItem cmbitem = (ComboBoxItem)CImageLineTypeCombo.Items[i];
                    cmbitem.IsEnabled = false;
                }
            }
            else if (item.GetType() == typeof(MShape))
            {
                // Any other MShape enables every entry from 5 up.
                for (int i = 5; i < CImageLineTypeCombo.Items.Count; i++)
                {
                    ComboBoxItem cmbitem = (ComboBoxItem)CImageLineTypeCombo.Items[i];
                    cmbitem.IsEnabled = true;
                }

            }

            //リンク関連
            Toolbar_TextAreaLink.IsEnabled = false;
            Toolbar_TextAreaUnlink.IsEnabled = false;

        }
        /// <summary>
        /// Book editing mode only removes the inner image and the page number. Template editing
        /// deletes every selected object from the canvas, fixing up text area link fields first,
        /// and records one undo entry for the whole group.
        /// </summary>
        public void Menu_Delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedList.Count < 1) return;
                
                // ブック編集モード時かテンプレート編集中かで処理を分岐
                if (!TemplateEditMode && !UseCustomTemplate)
                {
                    // ブック編集モード時は、見た目上、存在しているが、操作はできないもの
                    // インナー画像
                    DeleteInnderImageForBookEdit();

					// ページ番号
					DeletePageNumber();
                }
                else
                {

                    if (handleList.Count > 0) resetHandleChip();
                    // The undo entry is recorded before anything is removed, so it holds the
                    // complete selection.
                    AddToUndo(selectedList.ToArray(), UndoManager.DataTypes.DELETE, -1, -1);
                    // The count is taken first because each pass removes index 0, so the list
                    // shrinks on every pass.
                    int n = selectedList.Count;
                    for (int i = 0; i < n; i++)
                    {
                        if (selectedList[0].GetType() == typeof(TextArea))
                        {
                            // Inserted text in linked area will be back to linked area before the area links will be removed.
                            if (((TextArea)selectedList[0]).LinkName != "")
                            {
                                // The text held in the next linked area's TextList is joined and
                                // written back into that area's Text before the link fields are
                                // cleared.
                                TextArea ta = ((TextArea)GetObjectFromCanvasByName(((TextArea)selectedList[0]).LinkName));
                                StringBuilder str = new StringBuilder();
                                for (int j = 0; j < ta.TextList.Count; j++)
                                    str.Append(ta.TextList[j]);
                                ta.Text = str.ToString();
                            }
                        }
                        //テキストエリアのリンク情報を削除する
                        if (selectedList[0].GetType() == typeof(TextArea))
                        {
                            // PastLinkName names the area that links into this one. That area's
                            // LinkName is cleared, so its chain ends before the deleted area.
                            if (((TextArea)(selectedList[0])).PastLinkName != "")
                            {
                                //参照先がある場合、参照情報を削除するなくす
                                object innerObj = GetObjectFromCanvasByName(((TextArea)(selectedList[0])).PastLinkName);
                                if (innerObj != null)
                                {
                                    TextArea ta = (TextArea)(innerObj);
                                    ta.LinkName = "";
                                    ta.InvalidateVisual();

                                    Toolbar_TextAreaLink.IsEnabled = false;
                                    Toolbar_TextAreaUnlink.IsEnabled = false;
                                }
                            }
                        }

                        if (selectedList[0].GetType() == typeof(TextArea))
                        {
                            // LinkName names the area this one links to. That area's PastLinkName
                            // is cleared, so it no longer points back to the deleted area.
                            if (((TextArea)(selectedList[0])).LinkName  != "")
                            {
                                //参照先がある場合、参照情報を削除するなくす
                                object innerObj = GetObjectFromCanvasByName(((TextArea)(selectedList[0])).LinkName);
                                if (innerObj != null)
                                {
                                    TextArea ta = (TextArea)(innerObj);
                                    ta.PastLinkName = "";

                                    Toolbar_TextAreaLink.IsEnabled = false;
                                    Toolbar_TextAreaUnlink.IsEnabled = false;
                                }
                            }
                        }



                        // The object is removed from the canvas and then from the list, which
                        // moves the next selected object to index 0.
                        CanvasAreaX.Children.Remove((UIElement)selectedList[0]);
                        selectedList.RemoveAt(0);
                    }
                    // TouchTemplateFlag is set after a template deletion.
                    TouchTemplateFlag = true;
                }
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "Menu_Delete_Click", ""); }

        }

        /// <summary>
        /// Chains the selected text areas in selection order. For example, A, B, C gives A linking
        /// to B and B linking to C, with B.PastLinkName = A and C.PastLinkName = B. Every selected
        /// object must be a TextArea, or a cast throws.
        /// </summary>
        private void Toolbar_TextAreaLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedList.Count <= 1) return;
                for (int i = 0; i < selectedList.Count - 1; i++)
                {
                    ((TextArea)selectedList[i]).LinkName = ((TextArea)(selectedList[i + 1])).Name;
                    ((TextArea)selectedList[i]).InvalidateVisual();
                    ((TextArea)(selectedList[i + 1])).PastLinkName = ((TextArea)selectedList[i]).Name;
                }
                // The link button is hidden and disabled, and the unlink button is shown and
                // enabled.
                Toolbar_TextAreaLink.Visibility = Visibility.Collapsed;
                Toolbar_TextAreaUnlink.Visibility = Visibility.Visible;

                Toolbar_TextAreaLink.IsEnabled = false;
                Toolbar_TextAreaUnlink.IsEnabled = true;
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "Toolbar_TextAreaLink_Click", ""); }
        }

        /// <summary>
        /// For each selected area with a LinkName, the target's back-reference is cleared and then
        /// its own LinkName. A link to an area outside the selection is also cut. At least two
        /// areas must be selected.
        /// </summary>
        private void Toolbar_TextAreaUnlink_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if (selectedList.Count <= 1) return;
                for (int i = 0; i < selectedList.Count; i++)
                {
                    TextArea ta = (TextArea)selectedList[i];
                    if ((ta.LinkName != null)&&(ta.LinkName!=""))
                    { 
                        TextArea ta2 = (TextArea)GetObjectFromCanvasByName(ta.LinkName);
                        if (ta2 != null)
                            ta2.PastLinkName = "";
                        ta.LinkName = "";
                        ta.InvalidateVisual();
                    }
                }
                Toolbar_TextAreaLink.Visibility = Visibility.Visible;
                Toolbar_TextAreaUnlink.Visibility = Visibility.Collapsed;

                Toolbar_TextAreaLink.IsEnabled = true;
                Toolbar_TextAreaUnlink.IsEnabled = false;
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "Toolbar_TextAreaUnlink_Click", ""); }

        }


        /// <summary>
        /// When checked, loads the custom cursor from the application resources, sets
        /// CurCustomCursor to SpuitBack and sets IsSpuitMode. When unchecked, it restores the arrow
        /// cursor and clears both.
        /// </summary>
        private void Toolbar_Spuit_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                if (Toolbar_Spuit.IsChecked == true)
                {
                    System.IO.Stream cursorStream = System.Windows.Application.GetResourceStream(
                        new Uri("pack://application:,,,/Resources/SpuitBlack.cur")).Stream;

                    CanvasAreaX.Cursor = new Cursor(cursorStream );
                    CurCustomCursor = CustomCursors.SpuitBack;
                    IsSpuitMode = true;
                }
                else
                {
                    CanvasAreaX.Cursor = Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                    IsSpuitMode = false;                    
                }
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "Toolbar_Spuit_Click",""); }
        }

        #region Itemをドラッグ中のイベント
        /// <summary>
        /// Stores the pressed ListBoxItem and the press position in it, for use by the mouse-move
        /// handler. Presses are ignored on IllustListBox in TemplateEditMode and while an image is
        /// selected.
        /// </summary>
        private void listBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if ((sender == IllustListBox) && TemplateEditMode) return;
                if (selectedImage != null) return;// 画像が選ばれていると負荷かかって重くなる
                dragItem = sender as ListBoxItem;
                dragStartPos = e.GetPosition(dragItem);
                // dragAdorners is cleared, so no adorners from an earlier drag are reused.
                dragAdorners = null;
            }
            catch (Exception ex) { DispExceptionMessage(ex, null, "listBoxItem_PreviewMouseLeftButtonDown",""); }

        }

        /// <summary>
        /// Both move handlers pass to listBoxItem_PreviewMouseMoveC, each with its own list box.
        /// </summary>
        private void IllustListBoxItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            listBoxItem_PreviewMouseMoveC(sender, e, IllustListBox);
        }

        private void listBoxItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            listBoxItem_PreviewMouseMoveC(sender, e, ImageListBox);
        }

        #endregion
    }
}

/*
 * Draws the design-time guide grid of a text frame, one square cell per character, in either
 * vertical layout (columns filled top to bottom, moving right to left) or horizontal layout (rows
 * filled left to right, moving down), and computes frame sizes and packing offsets from the same
 * font size, line spacing and kerning attributes. Both grid painters call DisplayTextSortedNum
 * first, collect every cell outline and rule into one StreamGeometry, and draw it in a single
 * call. They also write the shared CharCount and LineCount properties and may call UpdateToolTip,
 * so repainting keeps those counts current.
 */
using C1.WPF;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Resources;

namespace fit.BookDesigner
{
    public partial class TextArea : Control, IWeakEventListener, IServiceProvider, ItemExtendProperty
    {
        /// <summary>
        /// Paints the vertical grid: x1 is the left edge of the current column and y1 the top of
        /// the next cell. Cells are added down the column until another would pass the bottom, then
        /// the column shifts left by the line pitch. The loop ends only once nx falls below one em
        /// from the left edge, so it relies on a positive line pitch.
        /// </summary>
        private void DispGridVert(DrawingContext dc)
        {
            double Cx = this.Width;
            double Cy = this.Height;
            // Line spacing is a percentage of the font size; 150 means a column pitch of 1.5 em.
            double lineSpacing = (int)GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING,DefAttr);
            double autoKern = 0;
            double x1 = this.Width;
            double y1 = 0;
            double px = this.Width;

            double TextSize = (double)GetObjectAttr(TEXTATTR.TEXTATTR_SIZE,DefAttr);
            double fontSize = myParent.pointToScreen(TextSize);
            // Example: a 10-unit screen font at 150% spacing gives a 15-unit step between column
            // edges.
            double vertSpacing = fontSize * lineSpacing / 100;
            double xx = y1;
            // nx tracks the right edge of the next column; x1 tracks the left edge of the current
            // one, so each column gets both side rules.
            double nx = this.Width;
            double ny = px;

            int TextCt;
            int ColumnCt;
            int charCt;

            Pen myPen;
            Typeface serifTypeface;

            TextCt = 0;
            ColumnCt = 0;
            charCt = 0;

            myPen = new Pen(Brushes.LightGreen, 0.3);
            serifTypeface = new Typeface(new FontFamily("MS UI Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // The first column's left edge sits one em inside the frame's right border.
            x1 -= fontSize;
            if (GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_AUTO, DefAttr) != null)
                autoKern = (double)GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_AUTO,DefAttr);

            if (!IsParagraph) myPen.Brush = Brushes.RoyalBlue;

            // The number badge is drawn before the geometry, so grid lines and filled cells paint
            // over it.
            DisplayTextSortedNum(dc);

            Rect highlightRect = new Rect();

            StreamGeometry sg = new StreamGeometry();
            StreamGeometryContext sgc = sg.Open();
            for (;;)
            {
                // charCt is 1-based within the current column and resets at each column break;
                // TextCt keeps counting across all columns.
                charCt++;
                if (GridDisp) //グリッドを表示
                {
                    // Every tenth cell in a column is a filled figure; the fill brush passed to
                    // DrawGeometry marks it, so counting restarts at cells 10, 20 and so on in
                    // each column.
                    if (charCt % 10 != 0)
                    {
                        sgc.BeginFigure(new Point(x1, y1), false, true);
                        sgc.LineTo(new Point(x1 + fontSize, y1), true, true);
                        sgc.LineTo(new Point(x1 + fontSize, y1 + fontSize), true, true);
                        sgc.LineTo(new Point(x1, y1 + fontSize), true, true);
                    }
                    else
                    {
                        sgc.BeginFigure(new Point(x1, y1), true, true);
                        sgc.LineTo(new Point(x1 + fontSize, y1), true, true);
                        sgc.LineTo(new Point(x1 + fontSize, y1 + fontSize), true, true);
                        sgc.LineTo(new Point(x1, y1 + fontSize), true, true);
                    }
                }
                TextCt++;
                y1 += fontSize;
                // Column break: the next cell would cross the bottom. Example: with height 100 and
                // font 10, cells start at 0 through 90, giving 10 per column.
                if (y1 + fontSize > Cy)
                {
                    // The per-column character count is labelled once, under the first column
                    // only.
                    if (ColumnCt == 0 && GridDisp && IsParagraph == false)
                    {
                        FormattedText formattedText = new FormattedText(String.Format("{0}文字", charCt),
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        serifTypeface, 5, Brushes.DarkOliveGreen);
                        dc.DrawText(formattedText, new Point(x1, y1 + 2));
                    }
                    // CharCount comes from the first column alone. UpdateToolTip runs only when
                    // the stored count was zero, which covers the first paint.
                    if (ColumnCt == 0)
                    {
                        int oldCt = CharCount;
                        CharCount = charCt;
                        if (oldCt == 0) UpdateToolTip();
                    }
                    ColumnCt++;
                    charCt = 0;
                    if (GridDisp) //グリッドを表示
                    {
                        // Vertical rule along the left edge of the column just finished.
                        sgc.BeginFigure(new Point(x1, xx), false, true);
                        sgc.LineTo(new Point(x1, y1), true, true);
                    }
                    x1 -= vertSpacing;
                    nx -= vertSpacing;
                    // The right-edge rule of the next column is skipped when that column would
                    // start past the frame's left side.
                    if (GridDisp && (nx - vertSpacing) >= 0)
                    {
                        sgc.BeginFigure(new Point(nx, xx), false, true);
                        sgc.LineTo(new Point(nx, y1), true, true);
                    }
                    // Stop condition: no full em is left between the next column and the frame's
                    // left edge, so this column is the last one.
                    if (nx - fontSize < 0)
                    {
                        Pen linePen = new Pen(Brushes.RoyalBlue,myParent.GuideLineThickness);
                        if (!IsParagraph) linePen = new Pen(Brushes.DarkBlue,myParent.GuideLineThickness);
                        // A selected frame does not get its blue border here; the rectangle is
                        // kept and drawn after the geometry with the highlight pens.
                        if (IsSelected) highlightRect = new Rect(0, xx, this.Width, this.Height);
                        else
                        {
                            if (IsForThumbnail) linePen.Thickness = myParent.actSettings.TextLineWidth;
                            dc.DrawRectangle(Brushes.Transparent, linePen, new Rect(0, xx, this.Width, this.Height));
                        }
                        // Total cells and column count labels are shown only for non-paragraph
                        // frames with the grid on. The column label is clamped to x = 0 when the
                        // last column starts left of the frame.
                        if (GridDisp && IsParagraph==false) //グリッドを表示
                        {
                            FormattedText formattedText = new FormattedText(String.Format("{0}文字", TextCt),
                            System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            serifTypeface, 5, Brushes.Blue);
                            dc.DrawText(formattedText, new Point(x1 + vertSpacing, y1 + 2));

                            formattedText = new FormattedText(String.Format("{0}行", ColumnCt),
                            System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            serifTypeface, 5, Brushes.DarkCyan);
                            if (x1 < 0)
                                dc.DrawText(formattedText, new Point(0, y1 - fontSize));
                            else
                                dc.DrawText(formattedText, new Point(x1 + 2, y1 - fontSize));
                        }

                        // LineCount is set to the number of columns, for non-paragraph frames
                        // only.
                        if (!IsParagraph) LineCount = ColumnCt;
                        break;
                    }
                    // Start the next column at the top.
                    y1 = 0;
                }
            }
            // The context must be closed before the geometry is used. Freezing makes it read-only
            // before it is handed to the drawing context.
            sgc.Close();
            sg.Freeze();
            // Brush fills only the filled figures, that is the every-tenth cells. The pen outlines
            // all cells and rules.
            dc.DrawGeometry((IsParagraph == false) ? Brushes.RoyalBlue : Brushes.LightGreen, myPen, sg);


            // Selection draws a tomato frame on the text area plus a white frame outside it.
            if (IsSelected)
            {
                Pen hglitPen = new Pen(Brushes.Tomato, myParent.GuideLineThickness);
                dc.DrawRectangle(Brushes.Transparent, hglitPen, highlightRect);

                // The white frame grows by two pen thicknesses on each side, so its size is width
                // and height plus four thicknesses.
                Rect r = new Rect(-myParent.GuideLineThickness * 2, xx - myParent.GuideLineThickness * 2, this.Width + myParent.GuideLineThickness * 4, this.Height + myParent.GuideLineThickness * 4);
                hglitPen = new Pen(Brushes.White, myParent.GuideLineThickness);
                dc.DrawRectangle(Brushes.Transparent, hglitPen, r);
            }
        }

        /// <summary>
        /// Draws TextSortedNum as white bold digits on a black box at the frame's top-left when
        /// DispTextNum is set.
        /// </summary>
        private void DisplayTextSortedNum(DrawingContext dc)
        {
            if (DispTextNum)
            {
                Typeface serifTypeface2 = new Typeface(new FontFamily("ＭＳ ゴシック"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                string s = TextSortedNum.ToString();
                // Dividing by the zoom ratio keeps the badge the same on-screen size. Example:
                // zoomRatio 2 gives a 5-unit font in frame units.
                double tw = 10.0 / myParent.zoomRatio;
                FormattedText ft2 = new FormattedText(s,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                serifTypeface2, tw, Brushes.White);

                // The box allows half an em per character. Example: "12" at tw 5 gives a 5 by 5
                // box.
                dc.DrawRectangle(Brushes.Black, new Pen(Brushes.Black,0), new Rect(new Size(s.Length * tw / 2, tw)));
                dc.DrawText(ft2, new Point(0, 0));
            }
        }


        /// <summary>
        /// Paints the horizontal grid, mirroring DispGridVert with axes swapped: x1 advances one em
        /// per cell, and rows step down by the line pitch until another row would pass the bottom.
        /// PageNumber and PageTitle frames are recoloured and lose the count labels.
        /// </summary>
        private void DispGridHorz(DrawingContext dc)
        {
            double Cx = this.Width;
            double Cy = this.Height;
            double lineSpacing = (int)GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING,DefAttr);
            double autoKern = 0;
            double x1 = 0;
            double y1 = 0;
            double px = 0;

            double cx1 = x1;
            double cx2 = cx1 + Cx;
            double cy1 = px;


            double TextSize = (double)GetObjectAttr(TEXTATTR.TEXTATTR_SIZE,DefAttr);
            double fontSize = myParent.pointToScreen(TextSize);
            double fontVertSpacing = fontSize * lineSpacing / 100;

            int TextCt;
            int ColumnCt;
            int charCt;

            Pen myPen;
            Typeface serifTypeface;
            FormattedText formattedText;

            TextCt = 0;
            ColumnCt = 0;
            charCt = 0;

            myPen = new Pen(Brushes.LightGreen, 0.3);
            serifTypeface = new Typeface(new FontFamily("MS UI Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            if (GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_AUTO,DefAttr) != null)
                autoKern = (double)GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_AUTO,DefAttr);

            if (!IsParagraph) myPen.Brush = Brushes.RoyalBlue;
            // Page title is checked last, so it wins over page number when both are set.
            if (PageNumber) myPen.Brush = Brushes.Red;
            if (PageTitle) myPen.Brush = Brushes.Orange;

            DisplayTextSortedNum(dc);


            Rect highlightRect = new Rect();

            StreamGeometry sg = new StreamGeometry();
            StreamGeometryContext sgc = sg.Open();

            for (; ; )
            {
                charCt++;
                //ドキュメントグリッドの表示
                if (GridDisp)
                {
                    if (charCt % 10 != 0)
                    {
                        sgc.BeginFigure(new Point(x1, y1), false, true);
                        sgc.LineTo(new Point(x1 + fontSize, y1), true, true);
                        sgc.LineTo(new Point(x1 + fontSize, y1 + fontSize), true, true);
                        sgc.LineTo(new Point(x1, y1 + fontSize), true, true);
                    }
                    else
                    {
                        sgc.BeginFigure(new Point(x1, y1), true, true);
                        sgc.LineTo(new Point(x1 + fontSize, y1), true, true);
                        sgc.LineTo(new Point(x1 + fontSize, y1 + fontSize), true, true);
                        sgc.LineTo(new Point(x1, y1 + fontSize), true, true);
                    }
                }
                TextCt++;
                x1 += fontSize;
                // Row break: the next cell would pass the right edge.
                if (x1 + fontSize > Cx)
                {
                    if (ColumnCt == 0 && GridDisp && IsParagraph == false)
                    {
                        formattedText = new FormattedText(String.Format("{0}文字", charCt),
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        serifTypeface, 5, Brushes.DarkOliveGreen);
                        // (fontSize - 5) / 2 centres the 5-unit label text vertically in the cell
                        // row.
                        dc.DrawText(formattedText, new Point(x1 + 2, y1 + (fontSize - 5) / 2));
                    }
                    if (ColumnCt == 0)
                    {
                        int oldCt = CharCount;
                        CharCount = charCt;
                        if (oldCt == 0) UpdateToolTip();
                    }
                    ColumnCt++;
                    charCt = 0;
                    if (GridDisp) //グリッドを表示
                    {
                        // Horizontal rule under the row just finished, from the frame's left edge
                        // to where the row ended.
                        sgc.BeginFigure(new Point(cx1, y1 + fontSize), false, true);
                        sgc.LineTo(new Point(x1, y1 + fontSize), true, true);
                    }

                    y1 += fontVertSpacing;
                    // The top rule of the next row is drawn only if a whole line pitch still fits
                    // in the height.
                    if (GridDisp && (y1 + fontVertSpacing) <= Cy)
                    {
                        sgc.BeginFigure(new Point(cx1, y1), false, true);
                        sgc.LineTo(new Point(x1, y1), true, true);
                    }

                    // Stop condition: another row of cells would cross the bottom, so this row is
                    // the last one.
                    if (y1 + fontSize > Cy)
                    {
                        Pen linePen = new Pen(Brushes.RoyalBlue,myParent.GuideLineThickness);
                        if (IsParagraph == false) linePen = new Pen(Brushes.DarkBlue,myParent.GuideLineThickness);
                        if (PageNumber) linePen.Brush = Brushes.Red;
                        if (PageTitle) linePen.Brush = Brushes.Orange;

                        if (IsSelected)
                        {
                            // The frame always starts at (0, 0), because cx1 and cy1 copy the
                            // initial x1 and px.
                            highlightRect = new Rect(cx1, cy1, this.Width, this.Height);
                        }
                        else
                        {
                            if (IsForThumbnail) linePen.Thickness = myParent.actSettings.TextLineWidth;
                            dc.DrawRectangle(Brushes.Transparent, linePen, new Rect(cx1, cy1, this.Width, this.Height));
                        }
                        // Count labels are skipped for paragraphs and for page number or page
                        // title frames.
                        if (GridDisp && IsParagraph == false && PageNumber == false && PageTitle == false) //グリッドを表示
                        {
                            formattedText = new FormattedText(String.Format("{0}文字", TextCt),
                            System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            serifTypeface, 5, Brushes.Blue);
                            dc.DrawText(formattedText, new Point(x1 + 2, y1 - fontVertSpacing + (fontSize - 5) / 2));

                            formattedText = new FormattedText(String.Format("{0}行", ColumnCt),
                            System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            serifTypeface, 5, Brushes.DarkCyan);
                            // The row count label is placed just below the frame, ending one em
                            // before the last row's right end.
                            dc.DrawText(formattedText, new Point(x1 - fontSize, this.Height + 2));
                        }

                        // LineCount is set to the number of rows, for non-paragraph frames only.
                        if (!IsParagraph) LineCount = ColumnCt;
                        break;
                    }
                    // Next row starts at the left edge.
                    x1 = 0;
                }
            }
            sgc.Close();
            sg.Freeze();
            dc.DrawGeometry((IsParagraph == false) ? Brushes.RoyalBlue : Brushes.LightGreen, myPen, sg);

            if (IsSelected)
            {
                Pen hglitPen = new Pen(Brushes.Tomato, myParent.GuideLineThickness);
                dc.DrawRectangle(Brushes.Transparent, hglitPen, highlightRect);

                Rect r = new Rect(cx1 - myParent.GuideLineThickness * 2, cy1 - myParent.GuideLineThickness * 2, this.Width + myParent.GuideLineThickness * 4, this.Height + myParent.GuideLineThickness * 4);
                hglitPen = new Pen(Brushes.White, myParent.GuideLineThickness);
                dc.DrawRectangle(Brushes.Transparent, hglitPen, r);
            }
        }

        /// <summary>
        /// Simulates horizontal layout with manual kerning and returns the width and height the
        /// cells reach. Example: width 100, font 10, kern 0, spacing 150% and height 50: cx1 wraps
        /// at 100; cy1 goes 15, 30, 45 and stops because 45 + 15 &gt; 50, giving (100, 45).
        /// </summary>
        public Size GetHorzFrameSize()
        {
            Size sz;
            double cx1 = 0;
            double cy1 = 0;
            double cx2 = 0;
            double cy2 = 0;
            int columnCt = 0;
            double TextSize = (double)GetObjectAttr(TEXTATTR.TEXTATTR_SIZE,DefAttr);
            double fontSize = myParent.pointToScreen(TextSize);
            double lineSpacing = (int)GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING,DefAttr);
            double kern = (double)GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_MANUAL,DefAttr);
            double fontVertSpacing = fontSize * lineSpacing / 100;

            for (;;)
            {
                columnCt++;
                // Manual kerning is in thousandths of an em; -100 shrinks each step from 10 to 9.
                cx1 += fontSize + (fontSize * kern / 1000);
                if (cx1 + fontSize > Width)
                {
                    cy1 += fontVertSpacing;
                    if (cy1 + fontVertSpacing > Height)
                    {
                        // cx2 and cy2 stay zero, so the size is the wrap position and the last row
                        // offset. cx1 is not reset before this, so the width is where the last row
                        // would have wrapped.
                        sz = new Size(cx1 - cx2, cy1 - cy2);
                        break;
                    }
                    cx1 = 0;
                }
            }
            return sz;
        }

        /// <summary>
        /// Vertical counterpart of GetHorzFrameSize: cells advance down with kerning and columns
        /// move left by the line pitch until the next column would cross x = 0. Example: height
        /// 100, font 10, width 50, pitch 15: cx1 goes 35, 20, 5 and stops because 5 - 15 &lt; 0,
        /// giving (45, 100).
        /// </summary>
        public Size GetVertFrameSize()
        {
            Size sz;
            double cx1 = Width;
            double cy1 = 0;
            double cy2 = 0;
            int columnCt = 0;
            double TextSize = (double)GetObjectAttr(TEXTATTR.TEXTATTR_SIZE, DefAttr);
            double fontSize = myParent.pointToScreen(TextSize);
            double lineSpacing = (int)GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING,DefAttr);
            double kern = (double)GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_MANUAL,DefAttr);
            double fontVertSpacing = fontSize * lineSpacing / 100;

            for (;;)
            {
                columnCt++;
                cy1 += fontSize + (fontSize * kern / 1000);
                if (cy1 + fontSize > Height)
                {
                    cx1 -= fontVertSpacing;
                    if (cx1 - fontVertSpacing < 0)
                    {
                        // The width is measured from the right edge to the last column position;
                        // the height is where the column wrapped.
                        sz = new Size(Width - cx1, cy1 - cy2);
                        break;
                    }
                    cy1 = 0;
                }
            }
            return sz;
        }


        /// <summary>
        /// Adds up the width adjustment for count characters from startIndex. Opening and closing
        /// brackets, period, comma and centre dot add their width times a percentage from
        /// CharAdjustValues. Any character with a nonzero manual kerning value also adds that
        /// amount. startIndex + count must stay within TextList, widthList and listKernManual.
        /// </summary>
        private double GetTotalPackSize(int startIndex, int count, List<double> listKernManual)
        {
            double totalSize = 0;
            for (int i = startIndex, ct = 0; ct < count; i++, ct++)
            {
                // Only the first character of each TextList entry is classified. The else-if chain
                // means a character matching several types uses only the first match.
                TypeSetting.CharTypes[] ct1 = myParent.typeSetting.GetCharTypes(TextList[i][0]);

                if (myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, ct1))
                    totalSize += widthList[i] * myParent.typeSetting.CharAdjustValues[8] / 100; //始め括弧
                else if (myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, ct1))
                    totalSize += widthList[i] * myParent.typeSetting.CharAdjustValues[9] / 100; //終わり括弧
                else if (myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPeriod, ct1))
                    totalSize += widthList[i] * myParent.typeSetting.CharAdjustValues[13] / 100; //句点
                else if (myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsComma, ct1))
                    totalSize += widthList[i] * myParent.typeSetting.CharAdjustValues[14] / 100; //読点
                else if (myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsCenterDot, ct1))
                    totalSize += widthList[i] * myParent.typeSetting.CharAdjustValues[12] / 100; //中黒

                // Manual kerning is per mille of the character's width. Example: width 10, a 50%
                // period adjustment and kerning -100 give 5 - 1 = 4.
                if (listKernManual[i] != 0) totalSize += listKernManual[i] * widthList[i] / 1000;
            }
            return totalSize;
        }
    }
}

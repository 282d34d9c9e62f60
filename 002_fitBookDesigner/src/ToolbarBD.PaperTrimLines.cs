/*
 * Lays out the WPF page-editing canvas for the current paper size, margins and spread mode, and
 * draws printer's trim marks around it. Millimetre settings go through mmToDot into canvas units.
 * CanvasFrame is placed and sized first, then the page areas, paper frames, selection outline and
 * gauges are positioned from it. Trim marks are Line children of CanvasBase whose names start with
 * "TrimLine_"; they are found and removed by that prefix, so every redraw clears the old set
 * before adding a new one. The selection outline rewrites the first figure of VSpreadSelLine's
 * path in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using C1.WPF;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
	public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Runs in a fixed order that later steps depend on: visibility first, then the CanvasFrame
        /// origin and size, then the page areas (positioned by reading CanvasFrame back), then
        /// frames and frame lines (which read the page areas back), and finally gauges and trim
        /// marks. The paper and margin fields must already hold their new values when this is
        /// called.
        /// </summary>
        public void SetCanvasSettingOnChangePaper()
        {
            // After the first assignments below, these hold the CanvasFrame origin in dots, which
            // places the two checkboxes above the frame.
            double WORK_DOUBLE_1X, WORK_DOUBLE_1Y;

            // Two-page spread: one CanvasArea1 later gets twice the page width. The separator runs
            // at one page width from x, from 0 down to the paper height, marking the fold.
            if (SpreadTwoPage == true)
            {
                SpreadSeparateLine.Visibility = Visibility.Visible;
                SpreadSeparateLine.X2 = SpreadSeparateLine.X1 = WORK_DOUBLE_1X = mmToDot(PaperSizeX);
                SpreadSeparateLine.Y1 = 0;
                SpreadSeparateLine.Y2 = mmToDot(PaperSizeY);

                // Only CanvasArea1 stays visible in spread mode. The second frame's lines use
                // Hidden, not Collapsed.
                if (CanvasArea1.Visibility == Visibility.Collapsed) CanvasArea1.Visibility = Visibility.Visible;
                if (CanvasArea2.Visibility == Visibility.Visible) CanvasArea2.Visibility = Visibility.Collapsed;
                if (CanvasArea1R.Visibility == Visibility.Visible) CanvasArea1R.Visibility = Visibility.Collapsed; //20180329
                PaperFrame2.Visibility = PaperFrame2H1.Visibility = PaperFrame2H2.Visibility = PaperFrame2V1.Visibility = PaperFrame2V2.Visibility = Visibility.Hidden;
            }
            else
            {
                SpreadSeparateLine.Visibility = Visibility.Collapsed;
                // Spread view shows two separate page areas side by side. With PageThumbOpositeDir
                // set, CanvasArea1R replaces CanvasArea1. Otherwise CanvasArea1's visibility is
                // not touched here.
                if (ViewSpreadTwoPage == true)
                {
                    CanvasArea2.Visibility = PaperFrame2.Visibility = Visibility.Visible;
                    if (PageThumbOpositeDir)
                    {
                        CanvasArea1R.Visibility = Visibility.Visible; //20180329
                        CanvasArea1.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    CanvasArea2.Visibility = PaperFrame2.Visibility = Visibility.Collapsed;

                    if (PageThumbOpositeDir)
                    {
                        CanvasArea1R.Visibility = Visibility.Collapsed; //20180329
                        CanvasArea1.Visibility = Visibility.Visible;
                    }
                }
            }

            // The selection outline is only forced visible outside template editing. It is never
            // hidden here.
            if (TemplateEditMode == false) VSpreadSelLine.Visibility = Visibility.Visible;

            // Gauges start at the crop offset. GaugeOffset adds the outer and top margins, so with
            // CropAreaOffMMx = 10 and PaperOuter = 3 its X is 13 mm.
            GaugeLabelV.StartMMy = CropAreaOffMMy;
            GaugeLabelH1.StartMMx = CropAreaOffMMx;

            GaugeOffset = new Point(CropAreaOffMMx + PaperOuter, CropAreaOffMMy + PaperTop);

            // CanvasFrame sits at the crop offset and encloses the page plus its margins.
            Canvas.SetLeft(CanvasFrame, WORK_DOUBLE_1X = mmToDot(CropAreaOffMMx));
            Canvas.SetTop(CanvasFrame, WORK_DOUBLE_1Y = mmToDot(CropAreaOffMMy));

            // Spread widths add the outer margin on both sides. A single page adds the outer
            // margin on one side and the center margin on the other. With PaperSizeX = 182 and
            // PaperOuter = 3, a spread is mmToDot(370).
            if (SpreadTwoPage == true || ViewSpreadTwoPage == true)
            {
                CanvasFrame.Width = mmToDot(PaperSizeX * 2 + PaperOuter * 2);
            }
            else
            {
                CanvasFrame.Width = mmToDot(PaperSizeX + PaperOuter + PaperCenter);
            }

            // The height always includes both the top and bottom margins.
            CanvasFrame.Height = mmToDot(PaperSizeY + PaperTop + PaperBottom);

            // The page area is inset from the frame by the outer and top margins. In the reversed
            // direction CanvasArea1R is moved one further page width right. With a frame left of F
            // dots, it lands at F + mmToDot(PaperOuter + PaperSizeX).
            if (PageThumbOpositeDir == false)
            {
                Canvas.SetLeft(CanvasArea1, Canvas.GetLeft(CanvasFrame) + mmToDot(PaperOuter));
                Canvas.SetTop(CanvasArea1, Canvas.GetTop(CanvasFrame) + mmToDot(PaperTop));
            }
            else
            {
                Canvas.SetLeft(CanvasArea1R, Canvas.GetLeft(CanvasFrame) + mmToDot(PaperOuter + PaperSizeX));
                Canvas.SetTop(CanvasArea1R, Canvas.GetTop(CanvasFrame) + mmToDot(PaperTop));
            }

            // Both checkboxes sit 32 dots above the frame. TrimDispCHK starts 8 mm right of the
            // frame's left edge, and AttentionDispCHK starts 30 mm further right.
            Canvas.SetLeft(TrimDispCHK, WORK_DOUBLE_1X + mmToDot(8));
            Canvas.SetTop(TrimDispCHK, WORK_DOUBLE_1Y - 32);

            Canvas.SetLeft(AttentionDispCHK, Canvas.GetLeft(TrimDispCHK) + mmToDot(30));
            Canvas.SetTop(AttentionDispCHK, WORK_DOUBLE_1Y - 32);

            // In spread mode only CanvasArea1 is widened, to two pages. Otherwise CanvasArea1 and
            // CanvasArea1R share a single page width.
            if (SpreadTwoPage)
                CanvasArea1.Width = mmToDot(PaperSizeX * 2);
            else
            {
                CanvasArea1R.Width = CanvasArea1.Width = WORK_DOUBLE_1X = mmToDot(PaperSizeX);

                // In the normal direction CanvasArea2 follows CanvasArea1 to its right. In the
                // reversed direction it takes CanvasArea1's left position, which this method sets
                // only when PageThumbOpositeDir is false. CanvasArea1R then occupies the right
                // slot.
                if (ViewSpreadTwoPage == true)
                {
                    CanvasArea2.Width = mmToDot(PaperSizeX);

                    if (PageThumbOpositeDir == false)
                        Canvas.SetLeft(CanvasArea2, Canvas.GetLeft(CanvasArea1) + CanvasArea1.Width);
                    else
                        Canvas.SetLeft(CanvasArea2, Canvas.GetLeft(CanvasArea1));
                    Canvas.SetTop(CanvasArea2, Canvas.GetTop(CanvasArea1));

                    // The half-frame outline reads only CanvasFrame, so it can run before the area
                    // heights are set below.
                    SetViewSpreadTwoPageSelectLine();
                }
            }
            // This also runs in spread mode when ViewSpreadTwoPage is false. If both spread flags
            // are true, neither outline method runs and the outline keeps its earlier shape.
            if (ViewSpreadTwoPage == false) SetPageSelectLine();

            CanvasArea1R.Height = CanvasArea1.Height = WORK_DOUBLE_1Y = mmToDot(PaperSizeY);
            if (ViewSpreadTwoPage == true) CanvasArea2.Height = mmToDot(PaperSizeY);

            // The attention path is rebuilt only while shown, after the page area sizes are final.
            if (DispAttentionArea == true)
            {
                ReMakeAttentionAreaPath();
            }

            // Each edge of the rectangle sits half a unit outside the area. An area at left 100
            // and width 688 gives a frame from 99.5 to 788.5.
            Canvas.SetLeft(PaperFrame, Canvas.GetLeft(CanvasArea1) - 0.5);
            Canvas.SetTop(PaperFrame, Canvas.GetTop(CanvasArea1) - 0.5);
            PaperFrame.Width = CanvasArea1.Width + 1;
            PaperFrame.Height = CanvasArea1.Height + 1;

            // These four lines trace the same extended bounds as PaperFrame: H1 top, H2 bottom, V1
            // left, V2 right. They always follow CanvasArea1, even in the reversed direction.
            PaperFrameH1.X1 = Canvas.GetLeft(CanvasArea1) - 0.5;
            PaperFrameH1.X2 = PaperFrameH1.X1 + CanvasArea1.Width + 1;
            PaperFrameH1.Y1 = PaperFrameH1.Y2 = Canvas.GetTop(CanvasArea1) - 0.5;
            PaperFrameH2.X1 = Canvas.GetLeft(CanvasArea1) - 0.5;
            PaperFrameH2.X2 = PaperFrameH2.X1 + CanvasArea1.Width + 1;
            PaperFrameH2.Y1 = PaperFrameH2.Y2 = Canvas.GetTop(CanvasArea1) - 0.5 + CanvasArea1.Height + 1;

            PaperFrameV1.X1 = PaperFrameV1.X2 = Canvas.GetLeft(CanvasArea1) - 0.5;
            PaperFrameV1.Y1 = Canvas.GetTop(CanvasArea1) - 0.5;
            PaperFrameV1.Y2 = PaperFrameV1.Y1 + CanvasArea1.Height + 1;
            PaperFrameV2.X1 = PaperFrameV2.X2 = Canvas.GetLeft(CanvasArea1) - 0.5 + CanvasArea1.Width + 1;
            PaperFrameV2.Y1 = Canvas.GetTop(CanvasArea1) - 0.5;
            PaperFrameV2.Y2 = PaperFrameV2.Y1 + CanvasArea1.Height + 1;

            // The second frame applies only to spread view without spread mode. Its horizontal
            // position follows CanvasArea2 in the normal direction and CanvasArea1R in the
            // reversed one. Its top and size come from CanvasArea2.
            if (ViewSpreadTwoPage == true && SpreadTwoPage == false)
            {
                if (PageThumbOpositeDir == false)
                    Canvas.SetLeft(PaperFrame2, Canvas.GetLeft(CanvasArea2) - 0.5);
                else
                    Canvas.SetLeft(PaperFrame2, Canvas.GetLeft(CanvasArea1R) - 0.5);

                Canvas.SetTop(PaperFrame2, Canvas.GetTop(CanvasArea2) - 0.5);
                PaperFrame2.Width = CanvasArea2.Width + 1;
                PaperFrame2.Height = CanvasArea2.Height + 1;

                if (PageThumbOpositeDir == false)
                    PaperFrame2H1.X1 = Canvas.GetLeft(CanvasArea2) - 0.5;
                else
                    PaperFrame2H1.X1 = Canvas.GetLeft(CanvasArea1R) - 0.5;
                PaperFrame2H1.X2 = PaperFrame2H1.X1 + CanvasArea2.Width + 1;
                PaperFrame2H1.Y1 = PaperFrame2H1.Y2 = Canvas.GetTop(CanvasArea2) - 0.5;
                PaperFrame2H1.Visibility = Visibility.Visible;
                if (PageThumbOpositeDir == false)
                    PaperFrame2H2.X1 = Canvas.GetLeft(CanvasArea2) - 0.5 + CanvasArea2.Width + 1;
                else
                    PaperFrame2H2.X1 = Canvas.GetLeft(CanvasArea1R) - 0.5 + CanvasArea2.Width + 1;
                // H2 runs right to left. X2 is X1 minus the width minus one, so it covers the same
                // span as H1.
                PaperFrame2H2.X2 = PaperFrame2H2.X1 - CanvasArea2.Width - 1;
                PaperFrame2H2.Y1 = PaperFrame2H2.Y2 = Canvas.GetTop(CanvasArea2) - 0.5 + CanvasArea2.Height + 1;
                PaperFrame2H2.Visibility = Visibility.Visible;

                if (PageThumbOpositeDir == false)
                    PaperFrame2V1.X1 = PaperFrame2V1.X2 = Canvas.GetLeft(CanvasArea2) - 0.5;
                else
                    PaperFrame2V1.X1 = PaperFrame2V1.X2 = Canvas.GetLeft(CanvasArea1R) - 0.5;
                // The vertical edges take Y and height from CanvasArea1. These match CanvasArea2,
                // because its top is copied from CanvasArea1 and both heights get the same value.
                PaperFrame2V1.Y1 = Canvas.GetTop(CanvasArea1) - 0.5;
                PaperFrame2V1.Y2 = PaperFrame2V1.Y1 + CanvasArea1.Height + 1;
                PaperFrame2V1.Visibility = Visibility.Visible;
                if (PageThumbOpositeDir == false)
                    PaperFrame2V2.X1 = PaperFrame2V2.X2 = Canvas.GetLeft(CanvasArea2) - 0.5 + CanvasArea2.Width + 1;
                else
                    PaperFrame2V2.X1 = PaperFrame2V2.X2 = Canvas.GetLeft(CanvasArea1R) - 0.5 + CanvasArea2.Width + 1;
                PaperFrame2V2.Y1 = Canvas.GetTop(CanvasArea1) - 0.5;
                PaperFrame2V2.Y2 = PaperFrame2V2.Y1 + CanvasArea1.Height + 1;
                PaperFrame2V2.Visibility = Visibility.Visible;
            }
            else
            {
                // Only the four lines are collapsed here. PaperFrame2 itself was already collapsed
                // or hidden by the visibility block when this branch applies.
                PaperFrame2H1.Visibility = Visibility.Collapsed;
                PaperFrame2H2.Visibility = Visibility.Collapsed;
                PaperFrame2V1.Visibility = Visibility.Collapsed;
                PaperFrame2V2.Visibility = Visibility.Collapsed;
            }

            // Second-page gauge origin in mm. With GaugeOffset.X = 13, PaperSizeX = 182 and
            // PaperOuter = 3, X becomes 198. Y matches the first page.
            if (SpreadTwoPage == true) GaugeOffset2 = new Point(GaugeOffset.X + PaperSizeX + PaperOuter, CropAreaOffMMy + PaperTop);

            // Gauges are redrawn after both offsets are updated.
            DrawMyHorzGauge();
            DrawMyVertGauge();

            // Clearing first keeps the redraw from stacking a second set of identically named
            // marks on top of the old ones.
            if (TrimDispCHK.IsChecked == true)
            {
                ClearTrimLines();
                DrawTrimLines();
            }
        }



        /* イベントハンドラ */
        #region TrimDispCHK_Click(チェックボックスクリック)
        private void TrimDispCHK_Click(object sender, RoutedEventArgs e)
        {
            // The old marks are always cleared, so unchecking just removes them. Any exception is
            // shown by DispExceptionMessage instead of propagating from the event.
            try
            {
                ClearTrimLines();
                if (TrimDispCHK.IsChecked == true) DrawTrimLines();
            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp);
            }
        }
        #endregion

        #region ClearTrimLines
        //トンボ線を削除
        private void ClearTrimLines()
        {
            // Nothing is removed before CanvasBase exists.
            if (this.CanvasBase == null) return;

            // Walking backwards keeps RemoveAt from shifting the children not yet visited. The
            // exact type test skips subclasses of Line. The name prefix spares other Lines such as
            // the frame edges.
            for (int i = this.CanvasBase.Children.Count - 1; i >= 0; i--)
                if (this.CanvasBase.Children[i].GetType() == typeof(Line))
                {
                    Line line = (Line)this.CanvasBase.Children[i];
                    if (line.Name.StartsWith("TrimLine_"))
                        this.CanvasBase.Children.RemoveAt(i);
                }
        }
        #endregion

        #region DrawTrimLines      
        //トンボ線をキャンバスに描画する
        private void DrawTrimLines()
        {
            // Draws 24 marks relative to CanvasFrame, so it must run after the layout places the
            // frame. Each corner gets four outward ticks, each lineLength long: two on the frame
            // edges, and two inset by PaperOuter horizontally and by PaperTop or PaperBottom
            // vertically. Numbers 17 to 24 are centre marks.
            double WORK_DOUBLE_1;

            // TOMBO_WIDTH is in mm and sets the length of every corner tick.
            double lineLength = mmToDot(TOMBO_WIDTH);
            double pageLeft = Canvas.GetLeft(CanvasFrame);
            double pageTop = Canvas.GetTop(CanvasFrame);
            double pageRight = pageLeft + CanvasFrame.Width;
            double pageButtom = pageTop + CanvasFrame.Height;

            // Top-left corner ticks, 1 to 4.
            Line newLine1 = new Line();
            newLine1.X1 = newLine1.X2 = WORK_DOUBLE_1 = pageLeft; newLine1.Y1 = pageTop - lineLength; newLine1.Y2 = pageTop;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine1, 1);
            Line newLine2 = new Line();
            newLine2.Y1 = newLine2.Y2 = WORK_DOUBLE_1 = pageTop; newLine2.X1 = pageLeft - lineLength; newLine2.X2 = pageLeft;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine2, 2);
            Line newLine3 = new Line();
            newLine3.X1 = newLine3.X2 = pageLeft + mmToDot(PaperOuter); newLine3.Y1 = pageTop - lineLength; newLine3.Y2 = pageTop;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine3, 3);
            Line newLine4 = new Line();
            newLine4.Y1 = newLine4.Y2 = pageTop + mmToDot(PaperTop); newLine4.X1 = pageLeft - lineLength; newLine4.X2 = pageLeft;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine4, 4);

            // Top-right corner ticks, 5 to 8. The inner vertical tick is inset by PaperOuter from
            // the right edge.
            Line newLine5 = new Line();
            newLine5.X1 = newLine5.X2 = WORK_DOUBLE_1 = pageRight; newLine5.Y1 = pageTop - lineLength; newLine5.Y2 = pageTop;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine5, 5);
            Line newLine6 = new Line();
            newLine6.X1 = newLine6.X2 = pageRight - mmToDot(PaperOuter); newLine6.Y1 = pageTop - lineLength; newLine6.Y2 = pageTop;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine6, 6);
            Line newLine7 = new Line();
            newLine7.Y1 = newLine7.Y2 = pageTop; newLine7.X1 = pageRight; newLine7.X2 = pageRight + lineLength;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine7, 7);
            Line newLine8 = new Line();
            newLine8.Y1 = newLine8.Y2 = pageTop + mmToDot(PaperTop); newLine8.X1 = pageRight; newLine8.X2 = pageRight + lineLength;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine8, 8);


            // Bottom-left corner ticks, 9 to 12. The inner horizontal tick is inset by
            // PaperBottom.
            Line newLine9 = new Line();
            newLine9.Y1 = newLine9.Y2 = pageButtom; newLine9.X1 = pageLeft - lineLength; newLine9.X2 = pageLeft;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine9, 9);
            Line newLine10 = new Line();
            newLine10.Y1 = newLine10.Y2 = pageButtom - mmToDot(PaperBottom); newLine10.X1 = pageLeft - lineLength; newLine10.X2 = pageLeft;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine10, 10);
            Line newLine11 = new Line();
            newLine11.X1 = newLine11.X2 = pageLeft; newLine11.Y1 = pageButtom; newLine11.Y2 = pageButtom + lineLength;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine11, 11);
            Line newLine12 = new Line();
            newLine12.X1 = newLine12.X2 = pageLeft + mmToDot(PaperOuter); newLine12.Y1 = pageButtom; newLine12.Y2 = pageButtom + lineLength;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine12, 12);

            // Bottom-right corner ticks, 13 to 16.
            Line newLine13 = new Line();
            newLine13.Y1 = newLine13.Y2 = WORK_DOUBLE_1 = pageButtom; newLine13.X1 = pageRight; newLine13.X2 = pageRight + lineLength;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine13, 13);
            Line newLine14 = new Line();
            newLine14.Y1 = newLine14.Y2 = pageButtom - mmToDot(PaperBottom); newLine14.X1 = pageRight; newLine14.X2 = pageRight + lineLength;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine14, 14);
            Line newLine15 = new Line();
            newLine15.X1 = newLine15.X2 = WORK_DOUBLE_1 = pageRight; newLine15.Y1 = pageButtom; newLine15.Y2 = pageButtom + lineLength;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine15, 15);
            Line newLine16 = new Line();
            newLine16.X1 = newLine16.X2 = pageRight - mmToDot(PaperOuter); newLine16.Y1 = pageButtom; newLine16.Y2 = pageButtom + lineLength;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine16, 16);

            //センタートンボ
            Line newLine17 = new Line();
            newLine17.X1 = newLine17.X2 = pageLeft - mmToDot(PaperOuter);
            newLine17.Y1 = pageTop + CanvasFrame.Height / 2d - mmToDot(20);
            newLine17.Y2 = pageTop + CanvasFrame.Height / 2d + mmToDot(20);
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine17, 17);
            Line newLine18 = new Line();
            newLine18.Y1 = newLine18.Y2 = WORK_DOUBLE_1 = pageTop + CanvasFrame.Height / 2d;
            newLine18.X1 = pageLeft - mmToDot(PaperOuter * 2);
            newLine18.X2 = pageLeft;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine18, 18);
            Line newLine19 = new Line();
            newLine19.X1 = newLine19.X2 = pageRight + mmToDot(PaperOuter);
            newLine19.Y1 = pageTop + CanvasFrame.Height / 2d - mmToDot(20);
            newLine19.Y2 = pageTop + CanvasFrame.Height / 2d + mmToDot(20);
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine19, 19);
            Line newLine20 = new Line();
            newLine20.Y1 = newLine20.Y2 = WORK_DOUBLE_1 = pageTop + CanvasFrame.Height / 2d;
            newLine20.X1 = pageRight + mmToDot(PaperOuter * 2);
            newLine20.X2 = pageRight;
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine20, 20);

            // Bottom and top: a 40 mm horizontal bar PaperBottom or PaperTop beyond the edge,
            // crossed at mid-width by a vertical bar from the edge out to twice that margin.
            Line newLine21 = new Line();
            newLine21.Y1 = newLine21.Y2 = pageButtom + mmToDot(PaperBottom);
            newLine21.X1 = pageLeft + CanvasFrame.Width / 2d - mmToDot(20);
            newLine21.X2 = pageLeft + CanvasFrame.Width / 2d + mmToDot(20);
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine21, 21);
            Line newLine22 = new Line();
            newLine22.X1 = newLine22.X2 = WORK_DOUBLE_1 = pageLeft + CanvasFrame.Width / 2d;
            newLine22.Y1 = pageButtom;
            newLine22.Y2 = pageButtom + mmToDot(PaperBottom * 2);
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine22, 22);
            Line newLine23 = new Line();
            newLine23.Y1 = newLine23.Y2 = pageTop - mmToDot(PaperTop);
            newLine23.X1 = pageLeft + CanvasFrame.Width / 2d - mmToDot(20);
            newLine23.X2 = pageLeft + CanvasFrame.Width / 2d + mmToDot(20);
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine23, 23);
            Line newLine24 = new Line();
            newLine24.X1 = newLine24.X2 = WORK_DOUBLE_1 = pageLeft + CanvasFrame.Width / 2d;
            newLine24.Y1 = pageTop;
            newLine24.Y2 = pageTop - mmToDot(PaperTop * 2);
            SetCommonTrimLineAttrAndAppend2Canvas(ref newLine24, 24);
        }

        /// <summary>
        /// Each mark gets a black 0.5 stroke and its own brush. The "TrimLine_" name prefix is the
        /// only thing ClearTrimLines uses to find the mark again.
        /// </summary>
        private void SetCommonTrimLineAttrAndAppend2Canvas(ref Line line, int Index)
        {
            line.Stroke = new SolidColorBrush(Colors.Black);
            line.StrokeThickness = 0.5;
            line.Name = "TrimLine_" + Index.ToString();
            CanvasBase.Children.Add(line);
        }
        #endregion

        #region SetPageSelectLine
        //選択枠（ページ）設定
        private void SetPageSelectLine()
        {
            // VSpreadSelLine.Data must be a PathGeometry whose first figure already has at least
            // three segments. Segments are replaced by index, and setting a missing index throws.
            PathGeometry Pg = (PathGeometry)VSpreadSelLine.Data;
            PathFigure Pf = Pg.Figures[0];

            double left = Canvas.GetLeft(CanvasFrame);
            double top = Canvas.GetTop(CanvasFrame);
            double width = CanvasFrame.Width;
            double height = CanvasFrame.Height;

            // The closed rectangle runs 10 units outside the frame on every side. It starts at
            // top-left and goes down, right, then up. IsClosed draws the top edge back to the
            // start.
            Pf.StartPoint = new Point(left - 10, top - 10);

            Pf.Segments[0] = new LineSegment(new Point(left - 10, top + height + 10), true);
            Pf.Segments[1] = new LineSegment(new Point(left + width + 10, top + height + 10), true);
            Pf.Segments[2] = new LineSegment(new Point(left + width + 10, top - 10), true);
            Pf.IsClosed = true;

            // The centre divider is only used by the half-page outline.
            Spread2VertLine.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Outlines one page of the two-page view as a U shape, open toward the spread's centre.
        /// Spread2VertLine draws the shared centre edge at the frame's height only, without the
        /// 10-unit overhang.
        /// </summary>
        private void SetViewSpreadTwoPageSelectLine()
        {
            PathGeometry Pg = (PathGeometry)VSpreadSelLine.Data;
            PathFigure Pf = Pg.Figures[0];

            double left = Canvas.GetLeft(CanvasFrame);
            double top = Canvas.GetTop(CanvasFrame);
            double width = CanvasFrame.Width / 2;
            double height = CanvasFrame.Height;

            // Page parity combined with direction picks the half. In the normal direction index 0
            // selects the left half and index 1 the right. In the reversed direction index 0
            // selects the right half.
            if ((PageThumbOpositeDir == false && this.CurrentPageIdx % 2 == 0)
                || (PageThumbOpositeDir == true && this.CurrentPageIdx % 2 == 1))
            {
                Pf.StartPoint = new Point(left + width, top - 10);
                Pf.Segments[0] = new LineSegment(new Point(left - 10, top - 10), true);
                Pf.Segments[1] = new LineSegment(new Point(left - 10, top + height + 10), true);
                Pf.Segments[2] = new LineSegment(new Point(left + width, top + height + 10), true);
            }
            else
            {
                // The right-half case shifts left by half the frame, then mirrors the left-half
                // path.
                left += CanvasFrame.Width / 2;
                Pf.StartPoint = new Point(left, top - 10);
                Pf.Segments[0] = new LineSegment(new Point(left + width + 10, top - 10), true);
                Pf.Segments[1] = new LineSegment(new Point(left + width + 10, top + height + 10), true);
                Pf.Segments[2] = new LineSegment(new Point(left, top + height + 10), true);
            }
            Pf.IsClosed = false;

            Spread2VertLine.Visibility = Visibility.Visible;
            Spread2VertLine.X1 = Spread2VertLine.X2 = Canvas.GetLeft(CanvasFrame) + CanvasFrame.Width / 2;
            Spread2VertLine.Y1 = Canvas.GetTop(CanvasFrame);
            Spread2VertLine.Y2 = Spread2VertLine.Y1 + CanvasFrame.Height;
        }
        #endregion

        #region Menu_NewMargin_Click(余白作成）
        private void Menu_NewMargin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //新しい余白サイズダイアログ表示
                NewMarginWindow dlg = new NewMarginWindow();
                // The dialog gets this control through toolbarBD before ShowDialog, which blocks
                // until it closes.
                dlg.toolbarBD = this;
                bool? result = dlg.ShowDialog();
            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp);
            }
        }
        #endregion
    }

}

/*
 * Turns a straight segment into PDF content-stream text: optional arrowheads at either end, then a
 * solid, dashed, dotted or double stroke. output collects everything in one StringBuilder and
 * writes it to the stream at the end. DrawArrow appends each arrowhead path and moves the matching
 * endpoint inward through ref parameters, so the stroke starts at the arrow's base instead of its
 * tip. Directions come from GetAngle in degrees, with the sine negated wherever a y offset is
 * formed, so 90 points toward smaller y. GetAddedAngle turns those directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Text;

namespace fit.PDFLib
{
    /// <summary>
    /// 線描画のクラス
    /// </summary>
    public class PDFLine : PDFShape
    {
        /// <summary>
        /// Endpoints as given; DrawArrow and GetAngle read these fields, while output works on
        /// copies that it shortens for arrows.
        /// </summary>
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;

        /// <summary>
        /// 線コンストラクタ
        /// </summary>
        /// <param name="x1">始点X</param>
        /// <param name="y1">始点Y</param>
        /// <param name="x2">終点X</param>
        /// <param name="y2">終点Y</param>
        /// <param name="Type">線種</param>
        /// <param name="Width">線幅</param>
        /// <param name="StartArrow">始点矢印</param>
        /// <param name="EndArrow">終点矢印</param>
        /// <param name="Color">線の色</param>
        public PDFLine(double x1, double y1, double x2, double y2, int Type, double Width, int StartArrow, int EndArrow, string Color)
        {
            // Type selects the stroke style in output (0 solid, 1 to 4 dashed, 5 dotted, 6 and up
            // double), and arrow values above 0 select a DrawArrow shape.
            this.X1 = x1;
            this.Y1 = y1;
            this.X2 = x2;
            this.Y2 = y2;
            if (x1 == double.NaN || y1 == double.NaN || x2 == double.NaN || y2 == double.NaN)
                System.Diagnostics.Debug.WriteLine("");
            this.Stroke.Type = Type;
            this.Stroke.LineWidth = Width;
            this.Stroke.StartArrow = StartArrow;
            this.Stroke.EndArrow = EndArrow;
            this.Stroke.LineColor = Color;
        }

        /// <summary>
        /// 矢印を書く
        /// </summary>
        /// <param name="LineAngle">始点から終点迄の角度</param>
        /// <param name="x">始点（矢印先端）x座標</param>
        /// <param name="y">始点（矢印先端）y座標</param>
        /// <param name="type">矢印の形状</param>
        private void DrawArrow(double LineAngle, ref double x, ref double y, int type, ref StringBuilder strWork)
        {
            // c is the length of the whole line taken from the fields, so an arrow whose size
            // exceeds it is skipped and its endpoint stays put. The end arrow still checks against
            // the full length, not the length shortened by a start arrow.
            double ax = Math.Abs(this.X1 - this.X2);
            double bx = Math.Abs(this.Y2 - this.Y1);
            double c = Math.Sqrt(ax * ax + bx * bx);
            bool OnOverLine = false;
            Point[] dots = null;
            double r;
            switch (type)
            {
                // Filled triangle with its tip at (x, y), the base centre r along the line and the
                // base corners r to each side, so the base is 2r wide and the line resumes at the
                // base centre. With LineWidth 2, r is 5.4.
                case 1:
                    dots = new Point[3];
                    r = Stroke.LineWidth * 2.7;
                    if (r > c)
                    {
                        OnOverLine = true;
                        break;
                    }
                    dots[0] = new Point(x, y);
                    double wx = Math.Cos(AngleToRadian(LineAngle)) * r;
                    double wy = Math.Sin(AngleToRadian(LineAngle)) * -r;
                    double wa = this.GetAddedAngle(-90, LineAngle);
                    double x1 = Math.Cos(AngleToRadian(wa)) * r;
                    double wy1 = Math.Sin(AngleToRadian(wa)) * -r;
                    dots[1] = new Point(x + wx + x1, y + wy + wy1);
                    double wa1 = this.GetAddedAngle(90, LineAngle);

                    double x2 = Math.Cos(AngleToRadian(wa1)) * r;
                    double wy2 = Math.Sin(AngleToRadian(wa1)) * -r;
                    dots[2] = new Point(x + wx + x2, y + wy + wy2);
                    x = x + wx;
                    y = y + wy;
                    break;
                // Narrow filled triangle: the two back corners lie 2r from the tip at 15 degrees
                // either side of the line, and the line resumes r from the tip.
                case 2:
                    dots = new Point[3];
                    r = Stroke.LineWidth * 3;
                    if (r > c)
                    {
                        OnOverLine = true;
                        break;
                    }
                    dots[0] = new Point(x, y);

                    double wax1 = this.GetAddedAngle(-15, LineAngle);
                    double lineW = r * 2;
                    double dx1 = Math.Cos(AngleToRadian(wax1)) * lineW;
                    double dy1 = Math.Sin(AngleToRadian(wax1)) * -lineW;
                    dots[1] = new Point(x + dx1, y + dy1);

                    double wax2 = this.GetAddedAngle(15, LineAngle);
                    double dx2 = Math.Cos(AngleToRadian(wax2)) * lineW;
                    double dy2 = Math.Sin(AngleToRadian(wax2)) * -lineW;
                    dots[2] = new Point(x + dx2, y + dy2);

                    double wax = Math.Cos(AngleToRadian(LineAngle)) * r;
                    double way = Math.Sin(AngleToRadian(LineAngle)) * -r;
                    x = x + wax;
                    y = y + way;
                    break;
                // Six-point filled shape: two arms run r from the tip at 45 degrees either side,
                // each thickened by LineWidth times the square root of 2 along the line, and the
                // line resumes half that thickness from the tip.
                case 3:
                    dots = new Point[6];
                    r = Stroke.LineWidth * 2.7;
                    if (r > c)
                    {
                        OnOverLine = true;
                        break;
                    }
                    dots[0] = new Point(x, y);

                    double w1 = this.GetAddedAngle(-45, LineAngle);
                    double xx1 = Math.Cos(AngleToRadian(w1)) * r;
                    double wy3 = Math.Sin(AngleToRadian(w1)) * -r;
                    dots[1] = new Point(x + xx1, y + wy3);

                    double r2 = Stroke.LineWidth * Math.Sqrt(2);
                    double wwx2 = Math.Cos(AngleToRadian(LineAngle)) * r2;
                    double wwy = Math.Sin(AngleToRadian(LineAngle)) * -r2;
                    dots[2] = new Point(x + xx1 + wwx2, y + wy3 + wwy);
                    dots[3] = new Point(x + wwx2, y + wwy);

                    double w2 = this.GetAddedAngle(45, LineAngle);
                    double xx3 = Math.Cos(AngleToRadian(w2)) * r;
                    double wy4 = Math.Sin(AngleToRadian(w2)) * -r;
                    dots[5] = new Point(x + xx3, y + wy4);
                    dots[4] = new Point(x + xx3 + wwx2, y + wy4 + wwy);

                    double wwx3 = Math.Cos(AngleToRadian(LineAngle)) * (r2 / 2);
                    double wwy2 = Math.Sin(AngleToRadian(LineAngle)) * -(r2 / 2);
                    x = x + wwx3;
                    y = y + wwy2;
                    break;
                // Open arrowhead that is stroked, not filled: the tip moves in along the line by
                // half the width times the square root of 2, and two arms 3 times the width run
                // back at 43 degrees. The width set here is not wrapped in q and Q, so it stays in
                // effect afterwards.
                case 4:
                    #region type:4
                    double lw = Stroke.LineWidth / 2 * System.Math.Sqrt(2);
                    if (lw > c)
                    {
                        OnOverLine = true;
                        break;
                    }
                    double tipX = x + Math.Cos(AngleToRadian(LineAngle)) * lw;
                    double tipY = y + Math.Sin(AngleToRadian(LineAngle)) * -lw;
                    double ang = GetAddedAngle(43, LineAngle);
                    r = Stroke.LineWidth * 3;
                    double dwx2 = Math.Cos(AngleToRadian(ang)) * r;
                    double dwy = Math.Sin(AngleToRadian(ang)) * -r;
                    dots = new Point[3];
                    dots[0] = new Point(tipX + dwx2, tipY + dwy);
                    dots[1] = new Point(tipX, tipY);
                    double angw = GetAddedAngle(-43, LineAngle);
                    double dwx3 = Math.Cos(AngleToRadian(angw)) * r;
                    double dwy1 = Math.Sin(AngleToRadian(angw)) * -r;
                    dots[2] = new Point(tipX + dwx3, tipY + dwy1);
                    x = tipX;
                    y = tipY;
                    strWork.Append(string.Format("{0} w\r\n", Stroke.LineWidth.ToString("F2")));
                    break;
                #endregion
                // Like type 4 but with arms 4 times the width at 32 degrees, and round joins and
                // caps set after q, which the Q written after the stroke restores.
                case 5:
                    #region type:5

                    lw = Stroke.LineWidth / 2 * System.Math.Sqrt(2);
                    if (lw > c)
                    {
                        OnOverLine = true;
                        break;
                    }
                    tipX = x + Math.Cos(AngleToRadian(LineAngle)) * lw;
                    tipY = y + Math.Sin(AngleToRadian(LineAngle)) * -lw;
                    ang = GetAddedAngle(32, LineAngle);
                    r = Stroke.LineWidth * 4;
                    dwx2 = Math.Cos(AngleToRadian(ang)) * r;
                    dwy = Math.Sin(AngleToRadian(ang)) * -r;
                    dots = new Point[3];
                    dots[0] = new Point(tipX + dwx2, tipY + dwy);
                    dots[1] = new Point(tipX, tipY);
                    angw = GetAddedAngle(-32, LineAngle);
                    dwx3 = Math.Cos(AngleToRadian(angw)) * r;
                    dwy1 = Math.Sin(AngleToRadian(angw)) * -r;
                    dots[2] = new Point(tipX + dwx3, tipY + dwy1);
                    x = tipX;
                    y = tipY;
                    strWork.Append(string.Format("q {0} w 1 j 1 J\r\n", Stroke.LineWidth.ToString("F2")));
                    break;
                    #endregion
            }
            // A skipped arrow appends nothing and leaves the endpoint unchanged.
            if (OnOverLine)
                return;
            // Coordinates here are formatted with F2 in the invariant culture, so they are always
            // plain decimal numbers.
            strWork.Append(string.Format("[] 0 d {0} {1} m ", PdfNum(dots[0].X), PdfNum(dots[0].Y)));
            for (int i = 1; i < dots.Length; i++)
                strWork.Append(string.Format("{0} {1} l ", PdfNum(dots[i].X), PdfNum(dots[i].Y)));
            // Types 1 to 3 close back to the first point and fill; types 4 and 5 stroke the open
            // polyline.
            if (type <= 3)
                strWork.Append(string.Format("{0} {1} l f\r\n", PdfNum(dots[0].X), PdfNum(dots[0].Y)));
            else
            {
                strWork.Append("S\r\n");
                if (type == 5)
                    strWork.Append("Q\r\n");
            }
        }
        /// <summary>
        /// Builds the line in one pass: arrows first, because they shorten x1,y1 and x2,y2, then
        /// the dash setting and the stroke between the shortened points, and finally the text is
        /// converted and written to ms.
        /// </summary>
        public override void output(MemoryStream ms)
        {
            byte[] buf = new byte[1024];
            string s = null;
            StringBuilder strWork = new StringBuilder();
            // Selects an extended graphics state whose name number is one more than the current
            // ExtGSObjs count, for example /EGS3 when two are listed.
            if (this.TouchOpacity)
                strWork.Append("/EGS" + (this.@global.ExtGSObjs.Count + 1) + " gs\r\n");
            double x1 = X1;
            double y1 = Y1;
            double x2 = X2;
            double y2 = Y2;

            bool bStartArrow = false;
            // Arrowheads need the colour before their paths, so it is emitted once here;
            // bStartArrow records this so the dotted style does not emit it again.
            if (this.Stroke.StartArrow > 0 || this.Stroke.EndArrow > 0)
            {
                //矢印を書く時は先に線色を書く
                strWork.Append(string.Format("{0}", Utility.ColorStringToPDFColorString(this.Stroke.LineColor, true, @global)));
                bStartArrow = true;
            }
            if (this.Stroke.StartArrow > 0)
            {
                // Stroked arrow types 4 and 5 get a second colour string, built with the flag
                // false, in addition to the one above.
                if (this.Stroke.StartArrow >= 4)
                    strWork.Append(string.Format("{0}", Utility.ColorStringToPDFColorString(this.Stroke.LineColor, false, @global)));
                DrawArrow(this.GetAngle(), ref x1, ref y1, this.Stroke.StartArrow, ref strWork);
            }
            if (this.Stroke.EndArrow > 0)
            {
                if (this.Stroke.EndArrow >= 4)
                    strWork.Append(string.Format("{0}", Utility.ColorStringToPDFColorString(this.Stroke.LineColor, false, @global)));
                // The end arrow uses the line angle turned by 180 degrees, so its shape faces back
                // along the line from (x2, y2).
                DrawArrow(this.GetAddedAngle(-180, this.GetAngle()), ref x2, ref y2, this.Stroke.EndArrow, ref strWork);
            }


            // Types 1 to 4 take their dash array from GetDashArray, written as [a b ...] 0 d; type
            // 0 resets to solid, and types 5 and up handle their own pattern below.
            if (0 < this.Stroke.Type && this.Stroke.Type < 5)
            {
                int[] wNum = this.GetDashArray();
                strWork.Append("[");
                for (int i = 0; i < wNum.Length; i++)
                {
                    if (i > 0)
                        strWork.Append(" ");
                    strWork.Append(wNum[i].ToString());
                }
                strWork.Append("] 0 d\r\n");
            }
            else if (this.Stroke.Type == 0)
            {
                strWork.Append("[] 0 d\r\n");
            }
            if (this.Stroke.Type < 5)
            {
                s = Utility.DrawLine(x1, y1, x2, y2, this.Stroke.LineColor, this.Stroke.LineWidth, this.@global);
                strWork.Append(s);
                System.Diagnostics.Debug.WriteLine("X1,Y1=[" + x1.ToString("F2") + "," + y1.ToString("F2") + "], xx2,yy2=[" + x2.ToString("F2") + "," + y2.ToString("F2") + "], lw=" + this.Stroke.LineWidth);
            }
            else if (this.Stroke.Type == 5)
            {
                if (bStartArrow == false)
                    strWork.Append(string.Format("{0}", Utility.ColorStringToPDFColorString(this.Stroke.LineColor, true, @global)));

                double angle = this.GetAngle();
                double xSeparation = Math.Abs(x1 - x2);
                double ySeparation = Math.Abs(y2 - y1);
                double hypotenuse = Math.Sqrt((xSeparation * xSeparation + ySeparation * ySeparation));
                double rad = AngleToRadian(angle);

                double r = Stroke.LineWidth / 2;
                strWork.Append(Utility.DrawEllipse(x1, y1, r, r));
                strWork.Append("f\r\n");

                // Dotted style: filled circles of radius LineWidth / 2, the first at the start
                // point and then one every 2 × LineWidth while the distance stays below the length
                // between the possibly shortened ends. Width 2 over a length of 10 puts circles at
                // 0, 4 and 8.
                for (double i = Stroke.LineWidth * 2; i < hypotenuse; i += Stroke.LineWidth * 2)
                {
                    double cx = x1 + Math.Cos(rad) * i;
                    double cy = y1 - Math.Sin(rad) * i;
                    strWork.Append(Utility.DrawEllipse(cx, cy, r, r));
                    strWork.Append("f\r\n");
                }
                // Replaces the 1024-byte buffer with one twice the text length, since many circles
                // can outgrow it.
                buf = new byte[strWork.Length * 2];
            }
            else
            {
                strWork.Append("[] 0 d\r\n");
                // Double line: Type 6 uses DoubleLineWidths[0], Type 7 uses [1], and so on; the
                // three entries are the first line, the gap and the second line as percentages of
                // LineWidth.
                List<int> ints = @global.DoubleLineWidths[Stroke.Type - 6];
                double angle = GetAngle();
                double width1 = (Stroke.LineWidth * ints[0]) / 100;
                double width2 = (Stroke.LineWidth * ints[1]) / 100;
                double width3 = (Stroke.LineWidth * ints[2]) / 100;

                // The first line is offset toward angle + 90 so that its outer edge meets the edge
                // of the full width, and the second is offset back the other way by the gap plus
                // both half-widths. With LineWidth 10 and 30, 40, 30 percent the widths are 3, 4
                // and 3, the first centre lies 3.5 to one side, and the second lies 7 back, at 3.5
                // to the other side.
                double ang = GetAddedAngle(-270, angle);
                double Multi = (Stroke.LineWidth / 2) - (width1 / 2);
                double xx1 = Math.Cos(AngleToRadian(ang)) * Multi;
                double yOffset1 = Math.Sin(AngleToRadian(ang)) * -Multi;

                double ox1 = x1 + xx1, x21 = x2 + xx1, yy1 = y1 + yOffset1, y21 = y2 + yOffset1;
                strWork.Append(Utility.DrawLine(ox1, yy1, x21, y21, Stroke.LineColor, width1, @global));
                double ang1 = GetAddedAngle(-90, angle);
                double Multi1 = width2 + (width1 / 2) + (width3 / 2);
                double xx2 = Math.Cos(AngleToRadian(ang1)) * Multi1;
                double y3 = Math.Sin(AngleToRadian(ang1)) * -Multi1;

                strWork.Append(Utility.DrawLine(ox1 + xx2, yy1 + y3, x21 + xx2, y21 + y3, Stroke.LineColor, width3, @global));
            }

            s = strWork.ToString();
            Utility.convertUnicode2ByteArray(s, ref buf);
            ms.Write(buf, 0, s.Length);
        }

        /// <summary>
        /// Adds an offset in degrees and wraps a negative result once by 360; results at or above
        /// 360 are kept, which the sine and cosine calls tolerate. 100 plus -270 gives 190.
        /// </summary>
        private double GetAddedAngle(double add, double Angle)
        {
            double wang = Angle + add;
            if (wang < 0)
                wang += 360;
            return wang;
        }
        double AngleToRadian(double Angle)
        {
            return Math.PI * Angle / 180;
        }
        private static string PdfNum(double v)
        {
            return v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns the direction from (X1, Y1) to (X2, Y2) in degrees within 0 to 360, where a step
        /// to smaller y gives 90: toward (1, 1) gives 315, toward (-1, 1) gives 225, and toward (1,
        /// 0) gives 360, reduced to 0. A vertical or zero-length line gives 90 when y decreases and
        /// 270 otherwise.
        /// </summary>
        double GetAngle()
        {
            double ax = this.X2 - this.X1;
            double by = this.Y2 - this.Y1;
            double angle = 0;
            double dig2rad = Math.PI / 180.0;
            if (ax == 0)
            {
                if (by < 0)
                    angle = 90;
                else
                    angle = 270;
            }
            else
            {
                if (ax > 0)
                    angle = 360.0 - (Math.Atan(by / ax) / dig2rad);
                else
                    angle = ((Math.Atan(by / -ax) + Math.PI) / dig2rad);
                angle = Math.Abs(angle);
                if (angle >= 360)
                {
                    int value = (int)(angle / 360);
                    angle -= (360 * value);
                }
            }
            return angle;
        }

    }
}

/*
 * Places one image XObject on a PDF page by writing its drawing commands into a content stream.
 * output stores the target stream first. SetImageRect then works out the drawn size and the offset
 * inside the frame from the image's 300-dpi pixel size, the draw mode, the nine-way justification
 * and any user move, and SetImageClipRect writes a rectangular or rounded clip path along the way.
 * output then writes the cm matrix for the unrotated or the 90, 180 or 270 degree case and paints
 * the image by name with Do. The GetImageFunction event lets the caller plug in the code that
 * supplies the image data, which CallGetImage runs.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Text;

namespace fit.PDFLib
{
    public class PDFImage : PDFObject
    {
        /// <summary>
        /// Origin of the image frame; SetImageClipRect and output add it to every offset that is
        /// computed relative to the frame.
        /// </summary>
        public double X;
        public double Y;
        /// <summary>
        /// Size of the frame the image is fitted into and clipped to; FitToFrame and MaxSize scale
        /// against it, and a clip that would run past it is trimmed to end at it.
        /// </summary>
        public double Width;
        public double Height;
        /// <summary>
        /// Zero gives a plain rectangular clip; any other value gives a rounded one in
        /// SetImageClipRect.
        /// </summary>
        public double CornerR; //角丸半径
        public byte[] Buffer;
        public string FileName;
        public int OriginalW;
        public int OriginalH;
        /// <summary>
        /// output paints the XObject named /Im followed by this number, for example /Im3 for 3.
        /// </summary>
        public int NumInPage;
        /// <summary>
        /// Passed unchanged, together with Rotation, to the GetImageFunction handlers.
        /// </summary>
        public int Monochrome;
        /// <summary>
        /// Rotation in degrees; 90 and 270 swap the pixel width and height in SetImageRect, and
        /// output writes a rotation matrix only for 90, 180 and 270.
        /// </summary>
        public int Rotation;
        /// <summary>
        /// Pixel size read as 300-dpi pixels; SetImageRect converts it to 96-dpi units, so 600
        /// pixels become 192.
        /// </summary>
        public int RealPixelWidth;
        public int RealPixelHeight;

        public BitmapImage source;

        public enum ImageTypes
        {
            JPEG = 1, PNG
        }
        public enum DrawModes
        {
            AsIs = 0,   //そのままのサイズ
            FitToFrame, //枠内にフィットするように、ゆがめない程度に大きさを拡大or縮小
            MaxSize, //枠内の高さ、幅の最大サイズ
        }
        public DrawModes DrawMode = DrawModes.AsIs;    //表示モード
        /// <summary>
        /// Nine placements inside the frame: the column is JustifyMode % 3 (offset 0, centred, or
        /// Width minus the image width) and the row is JustifyMode / 3 (offset 0, centred, or
        /// Height minus the image height). Any other value leaves the position unchanged and writes
        /// no clip.
        /// </summary>
        public int JustifyMode = 0;   //9パターンの配置モード
        /// <summary>
        /// When true, MovePos supplies the offset inside the frame instead of JustifyMode; in
        /// FitToFrame and MaxSize only one axis comes from it and the other is pinned to 0.
        /// </summary>
        public bool SetMovePos = false; //ユーザが移動位置を指定したか
        public Point MovePos;   //移動位置（ユーザが指定）
        /// <summary>
        /// -1 means no resize, and output then scales by the size SetImageRect computed;
        /// SetImageRect itself uses ImageResizeX and ImageResizeY only when ImageResizeX is
        /// positive.
        /// </summary>
        public double ImageResizeX = -1; //画像のサイズ変更（幅）
        public double ImageResizeY; //画像のサイズ変更（高さ）
        /// <summary>
        /// Caps the width and height of a rounded clip in SetImageClipRect; a square-cornered clip
        /// does not use them.
        /// </summary>
        public double ImageFrameWidth; //画像を格納している枠の幅
        public double ImageFrameHeight; //画像を格納している枠の高さ
        public bool IsDuplicateImage = false; //同一の画像か（xddファイル用）
        /// <summary>
        /// Signature for code that supplies image data for a file name, monochrome value and
        /// rotation, receiving this PDFImage as the last argument.
        /// </summary>
        public delegate bool GetImageByteArray(string strFileName, int Monochrome, int Rotation, PDFImage image);
        private GetImageByteArray getImageHandler = null;
        public string ChangeColor4Illust = ""; //イラストの線の色を指定する場合の色コードを指定（エディットボックス等から）
        public bool SpreadTwoPage = false; //見開きページにまたがった画像か（結合の場合に色の抜けが発生しないように調べるため）
        public int CountInPage; //同一ページ内にある同じ画像ファイルの数（画像自身を含む）
        public bool IsBackIllust, IsIllust; //背景設定か下絵設定画像か
        /// <summary>
        /// The custom accessors add handlers to and remove them from the private delegate, so code
        /// outside this class can only invoke them through CallGetImage.
        /// </summary>
        public event GetImageByteArray GetImageFunction
        {
            add => getImageHandler += value;
            remove => getImageHandler -= value;
        }
        /// <summary>
        /// Runs every subscribed handler with this image's FileName, Monochrome and Rotation; with
        /// no handler nothing happens, and the bool results are discarded.
        /// </summary>
        public void CallGetImage()
        {
            getImageHandler?.Invoke(FileName, Monochrome, Rotation, this);
        }
        public PDFBox Frame; //グループ枠内の画像の場合には枠情報
        /// <summary>
        /// Starts with no group frame and with both illustration flags cleared.
        /// </summary>
        public PDFImage()
        {
            Frame = null;
            IsBackIllust = IsIllust = false;
        }
        /// <summary>
        /// Writes the clip, the matrix and the paint operator in that order, so the painted image
        /// is bounded by the clip path. offsetX and offsetY start at the frame origin, but
        /// SetImageRect replaces them with frame-relative offsets in every draw mode that has a
        /// valid JustifyMode.
        /// </summary>
        public override void output(MemoryStream ms)
        {
            double offsetX = X, offsetY = Y, drawW = Width, drawH = Height;
            // Must come before SetImageRect, because SetImageClipRect writes the clip path to this
            // field rather than to a parameter.
            this.ms = ms;
            SetImageRect(ref offsetX, ref offsetY, ref drawW, ref drawH);
            byte[] buf = new byte[256];
            string s = "";
            double theta, cosT, sinT;
            if (0 == Rotation)
            { //回転がない場合
                // Background illustrations and images without a resize use the size from
                // SetImageRect; other images use the resize values, although SetImageRect's offset
                // is still applied.
                if (IsBackIllust || ImageResizeX == -1)
                {
                    // Scaling by drawW and -drawH with the origin at the bottom of the box maps
                    // the unit-square image onto Y+offsetY to Y+offsetY+drawH with its vertical
                    // axis reversed. With PDF/X on, the /GS0 graphics state is selected first.
                    s = (@global.usePDFX ? "/GS0 gs\r\n" : "") + string.Format("{0} 0 0 {1} {2} {3} cm\r\n", drawW.ToString("F2"), (-drawH).ToString("F2"), (X + offsetX).ToString("F2"), (Y + offsetY + drawH).ToString("F2"));
                } else
                {
                    s = (@global.usePDFX ? "/GS0 gs\r\n" : "") + string.Format("{0} 0 0 {1} {2} {3} cm\r\n", ImageResizeX.ToString("F2"), (-ImageResizeY).ToString("F2"), (X + offsetX).ToString("F2"), (Y + offsetY + ImageResizeY).ToString("F2"));
                }
                Utility.convertUnicode2ByteArray(s, ref buf);
                ms.Write(buf, 0, s.Length);
            }
            // Converts degrees to radians; at 90 degrees cos and sin print as 0.00 and 1.00 in the
            // F2 matrix, and at 180 the cosine prints as -1.00.
            theta = Rotation / 180.0 * Math.PI;
            cosT = Math.Cos(theta);
            sinT = Math.Sin(theta);
            // Uses the same choice of size as the unrotated branch, for the three rotation
            // matrices below.
            double rotW = (IsBackIllust || ImageResizeX == -1) ? drawW : ImageResizeX;
            double rotH = (IsBackIllust || ImageResizeX == -1) ? drawH : ImageResizeY;
            if (Rotation > 0)
            {
                switch (Rotation)
                {
                    case 90:
                        // Translate, then rotate, then scale. At 90 degrees the image scales by
                        // the drawn height by the negated drawn width, because width and height trade places.
                        s = (@global.usePDFX ? "/GS0 gs\r\n" : "") + string.Format("1 0 0 1 {0} {1} cm\r\n{2} {3} {4} {5} 0 0 cm\r\n{6} 0 0 {7} 0 0 cm\r\n",
                                (X + offsetX).ToString("F2"),
                                (Y + offsetY).ToString("F2"),
                           cosT.ToString("F2"),
                           sinT.ToString("F2"),
                           (-sinT).ToString("F2"),
                           cosT.ToString("F2"),
                           rotH.ToString("F2"),
                           (-rotW).ToString("F2")
                           );
                        break;
                    case 180:
                        // At 180 degrees the origin moves right by the drawn width, so the rotated
                        // image stays inside the frame.
                        s = (@global.usePDFX ? "/GS0 gs\r\n" : "") + string.Format("1 0 0 1 {0} {1} cm\r\n{2} {3} {4} {5} 0 0 cm\r\n{6} 0 0 {7} 0 0 cm\r\n", (X + offsetX + rotW).ToString("F2"), (Y + offsetY).ToString("F2"),
                           cosT.ToString("F2"),
                           sinT.ToString("F2"),
                           (-sinT).ToString("F2"),
                           cosT.ToString("F2"),
                           rotW.ToString("F2"),
                           (-rotH).ToString("F2")
                           );
                        break;
                    case 270:
                        // At 270 degrees the origin moves by both drawn sizes.
                        s = (@global.usePDFX ? "/GS0 gs\r\n" : "") + string.Format("1 0 0 1 {0} {1} cm\r\n{2} {3} {4} {5} 0 0 cm\r\n{6} 0 0 {7} 0 0 cm\r\n", (X + offsetX + rotW).ToString("F2"), (Y + offsetY + rotH).ToString("F2"),
                                                                             cosT.ToString("F2"),
                                                                             sinT.ToString("F2"),
                                                                             (-sinT).ToString("F2"),
                                                                             cosT.ToString("F2"),
                                                                             rotH.ToString("F2"),
                                                                             (-rotW).ToString("F2")
                                                                             );
                        break;
                    default:
                        break;
                }
                // A positive angle other than 90, 180 or 270 leaves s as the empty string from the
                // top, so this write adds nothing.
                Utility.convertUnicode2ByteArray(s, ref buf);
                ms.Write(buf, 0, s.Length);
            }
            // Paints the image XObject through the matrix just set; NumInPage 3 writes /Im3 Do.
            s = string.Format("/Im{0} Do\r\n", NumInPage);
            Utility.convertUnicode2ByteArray(s, ref buf);
            ms.Write(buf, 0, s.Length);
        }

        MemoryStream ms;
        /// <summary>
        /// Rotates a point about the origin by an angle in radians; a quarter turn takes (1, 0) to
        /// about (0, 1).
        /// </summary>
        private Point RotateGeometry(double angle, double x, double y)
        {
            double cosTheta = Math.Cos(angle);
            double sinTheta = Math.Sin(angle);
            double rx = x * cosTheta - y * sinTheta;
            double ry = x * sinTheta + y * cosTheta;
            return new Point(rx, ry);
        }
        /// <summary>
        /// Performs the same rotation about the centre (cx, cy): the point is shifted to the
        /// centre, rotated, and shifted back.
        /// </summary>
        private Point RotateGeometry(double cx, double cy, double angle, double x, double y)
        {
            double dx = x - cx;
            double dy = y - cy;
            double cosTheta = Math.Cos(angle);
            double sinTheta = Math.Sin(angle);
            double rx = cx + dx * cosTheta - dy * sinTheta;
            double ry = cy + dx * sinTheta + dy * cosTheta;
            return new Point(rx, ry);
        }
        /// <summary>
        /// Returns the drawn size and the frame-relative offset through the ref parameters, and
        /// writes the clip path as a side effect. The sizes start as the pixel size converted to
        /// 96-dpi units, are swapped for quarter turns, and are replaced by the resize values when
        /// those are set.
        /// </summary>
        void SetImageRect(ref double X1, ref double Y1, ref double DrawWidth, ref double DrawHeight)
        {
            double Width96dpi = Convert300dpiTo96dpi(RealPixelWidth), Height96dpi = Convert300dpiTo96dpi(RealPixelHeight);
            // For a quarter turn the drawn box is as wide as the image is tall, so a 600 by 300
            // pixel image gives 96 by 192.
            if (Rotation == 90 || Rotation == 270)
            {
                Width96dpi = Convert300dpiTo96dpi(RealPixelHeight);
                Height96dpi = Convert300dpiTo96dpi(RealPixelWidth);
            }
            if (ImageResizeX > 0)
            {
                Width96dpi = ImageResizeX;
                Height96dpi = ImageResizeY;
            }
            // AsIs keeps the converted size and only positions it, either by JustifyMode or at
            // MovePos.
            if (DrawMode == DrawModes.AsIs && !this.SetMovePos)
            {
                GetPosForLocationType(ref X1, ref Y1, Width96dpi, Height96dpi);
                DrawWidth = Width96dpi;
                DrawHeight = Height96dpi;
            }
            else if (DrawMode == DrawModes.AsIs && this.SetMovePos)
            {
                X1 = this.MovePos.X;
                Y1 = this.MovePos.Y;
                SetImageClipRect(ref X1, ref Y1, Width96dpi, Height96dpi);
                // Here DrawWidth and DrawHeight hold only the size, as in the other branches.
                DrawWidth = Width96dpi;
                DrawHeight = Height96dpi;
            }
            else if (this.DrawMode == DrawModes.FitToFrame)
            {
                double ratioImage = Height96dpi / Width96dpi; //高さ÷幅
                double ratioFrame = Height / Width;
                // An image that is relatively taller than the frame takes the frame's height and a
                // scaled width; otherwise it takes the frame's width and a scaled height, so the
                // whole image fits undistorted. For example, 192 by 96 in a 100 by 100 frame
                // compares 0.5 with 1 and becomes 100 wide and 96 / 1.92 = 50 high.
                if (ratioImage > ratioFrame)
                {//枠の左右に合わせる
                    double ratio = Height96dpi / Height;
                    DrawWidth = Width96dpi / ratio;
                    DrawHeight = Height;
                    if (this.SetMovePos)
                    {
                        X1 = this.MovePos.X;
                        Y1 = 0;
                    }
                    else GetPosForLocationType(ref X1, ref Y1, DrawWidth, DrawHeight);
                    SetImageClipRect(ref X1, ref Y1, DrawWidth, DrawHeight);
                }
                else
                {//枠の上下に合わせる
                    double ratio = Width96dpi / Width;
                    DrawWidth = Width;
                    DrawHeight = Height96dpi / ratio;
                    if (this.SetMovePos)
                    {
                        X1 = 0;
                        Y1 = this.MovePos.Y;
                    }
                    else GetPosForLocationType(ref X1, ref Y1, DrawWidth, DrawHeight);
                    SetImageClipRect(ref X1, ref Y1, DrawWidth, DrawHeight);
                }
            }
            else if (this.DrawMode == DrawModes.MaxSize)
            {
                // MaxSize covers the frame: it first tries the frame width, and if the height then
                // falls short it uses the frame height with a wider width, leaving the overflow to
                // the clip. For example, 192 by 96 in 100 by 100 gives 100 by 50 first, then 200
                // by 100.
                double ratioImage = Height96dpi / Width96dpi; //高さ÷幅
                DrawWidth = Width;
                DrawHeight = (Width) * ratioImage;
                if (DrawHeight >= Height)
                {
                    if (this.SetMovePos)
                    {
                        X1 = 0;
                        Y1 = this.MovePos.Y;
                    }
                    else GetPosForLocationType(ref X1, ref Y1, DrawWidth, DrawHeight);
                    SetImageClipRect(ref X1, ref Y1, DrawWidth, DrawHeight);
                }
                else
                {
                    DrawHeight = Height;
                    DrawWidth = (Height) / ratioImage;

                    if (this.SetMovePos)
                    {
                        X1 = this.MovePos.X;
                        Y1 = 0;
                    }
                    else GetPosForLocationType(ref X1, ref Y1, DrawWidth, DrawHeight);
                    SetImageClipRect(ref X1, ref Y1, DrawWidth, DrawHeight);
                }
            }
        }
        /// <summary>
        /// Sets the offset for the chosen JustifyMode position and writes the clip for that box.
        /// Mode 4 with a 100 by 100 frame and a 60 by 40 image gives X 20 and Y 30. An image larger
        /// than the frame gets negative offsets, which SetImageClipRect clamps only for the clip.
        /// </summary>
        void GetPosForLocationType(ref double X, ref double Y, double Width96dpi, double Height96dpi)
        {
            switch (this.JustifyMode)
            {
                case 0:
                    X = Y = 0;
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
                case 1:
                    X = (Width - Width96dpi) / 2;
                    Y = 0;
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
                case 2:
                    X = (Width - Width96dpi);
                    Y = 0;
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
                case 3:
                    X = 0;
                    Y = (Height - Height96dpi) / 2;
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
                case 4:
                    X = (Width - Width96dpi) / 2;
                    Y = (Height - Height96dpi) / 2;
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
                case 5:
                    X = (Width - Width96dpi);
                    Y = (Height - Height96dpi) / 2;
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
                case 6:
                    X = 0;
                    Y = (Height - Height96dpi);
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
                case 7:
                    X = (Width - Width96dpi) / 2;
                    Y = (Height - Height96dpi);
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
                case 8:
                    X = (Width - Width96dpi);
                    Y = (Height - Height96dpi);
                    SetImageClipRect(ref X, ref Y, Width96dpi, Height96dpi);
                    break;
            }
        }
        /// <summary>
        /// Writes a clip path over the part of the frame the image covers: negative offsets are
        /// clamped to 0, the size is trimmed where the box would pass the frame's Width or Height,
        /// and the frame origin is added. W n then makes the path the clip without painting it.
        /// </summary>
        void SetImageClipRect(ref double X, ref double Y, double DrawWidth, double DrawHeight)
        {
            double saveX = X;
            double saveY = Y;
            if (X < 0)
                saveX = 0;
            if (Y < 0)
                saveY = 0;

            double ImageWidth = this.Width;
            double ImageHeight = this.Height;
            double saveWidth = DrawWidth;
            double saveHeight = DrawHeight;
            // Offset 20 with width 100 in a frame 100 wide gives a clip 80 wide.
            if (saveX + DrawWidth > ImageWidth)
                saveWidth = ImageWidth - saveX;
            if (saveY + DrawHeight > ImageHeight)
                saveHeight = ImageHeight - saveY;

            StringBuilder buf2 = new StringBuilder();
            // X and Y passed by ref are not changed here; only the clip box moves into page
            // coordinates.
            saveX += this.X;
            saveY += this.Y;
            if (this.CornerR == 0)
            {
                buf2.Append(Utility.GetMoveToString(saveX, saveY));
                buf2.Append(Utility.GetLineToString(saveX + saveWidth, saveY));
                buf2.Append(Utility.GetLineToString(saveX + saveWidth, saveY + saveHeight));
                buf2.Append(Utility.GetLineToString(saveX, saveY + saveHeight));
                buf2.Append(Utility.GetLineToString(saveX, saveY));
            }
            else
            {
                if (saveHeight > this.ImageFrameHeight) saveHeight = this.ImageFrameHeight;
                if (saveWidth > this.ImageFrameWidth) saveWidth = this.ImageFrameWidth;
                // When the box is narrower or shorter than two radii, the corner radius on that
                // axis becomes half the side. A box 10 wide with CornerR 8 gets a horizontal
                // radius of 5, and keeps 8 vertically if it is at least 16 tall.
                if (saveWidth < this.CornerR * 2 || saveHeight < this.CornerR * 2)
                {
                    double w = saveWidth < this.CornerR * 2 ? saveWidth / 2 : this.CornerR, h = saveHeight < this.CornerR * 2 ? saveHeight / 2 : this.CornerR;
                    buf2.Append(Utility.DrawRoundRectangle2(saveX, saveY, saveWidth, saveHeight, "", 0, false, w, h, this.@global));
                }
                else buf2.Append(Utility.DrawRoundRectangle(saveX, saveY, saveWidth, saveHeight, "", 0, false, this.CornerR, this.@global));
            }
            buf2.Append("W n\r\n");
            byte[] bufClip = new byte[512];
            Utility.convertUnicode2ByteArray(buf2.ToString(), ref bufClip);
            ms.Write(bufClip, 0, buf2.Length);
        }
        /// <summary>
        /// 96dpiを300dpiに変換する
        /// </summary>
        public double Convert96dpiTo300dpi(double Value)
        {
            // 192 units become 600.
            return Value / 96.0 * 300;
        }
        /// <summary>
        /// 300 pixels become 96 units and 600 become 192.
        /// </summary>
        public double Convert300dpiTo96dpi(double Value)
        {
            return Value / 300.0 * 96;
        }
    }
}

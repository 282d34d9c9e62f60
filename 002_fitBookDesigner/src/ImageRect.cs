/*
 * WPF Image subclass that draws a photo frame or illustration itself. It draws the picture scaled
 * by DrawMode and placed by JustifyMode or MovePos, clipped to rounded corners, then the Frame
 * outline, then a red dashed border when selected. Sizes come from the bitmap's pixel count read
 * as 300 dpi and converted to 96-dpi units. OnRender writes the computed size and position back
 * into ImageResizeX/Y and MovePos, so those hold the last drawing. Frames without an image are
 * painted in one of six greys, and SetOwnDummyColor picks one unlike those of overlapping frames.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace fit.BookDesigner
{
    /// <summary>
    /// ページ上の写真枠・イラスト。画像と枠（Frame）を自分で描画する。
    /// 状態は公開プロパティに持つ（XamlWriter によるコピー・ペースト・アンドゥで引き継ぐため）。
    /// </summary>
    public class ImageRect : Image, ItemExtendProperty
    {
        /// <summary>画像の表示方法（ブックファイルに名前で保存される。番号は PDFImage.DrawModes と同じ）</summary>
        public enum DrawModes
        {
            AsIs = 0,   // 指定サイズ（ImageResizeX/Y、未指定なら300dpi相当の原寸）
            FitToFrame, // 枠内に収める
            MaxSize,    // 枠いっぱいに拡大（はみ出しは切り抜き）
        }

        public enum ImageTypes
        {
            Image,
            Illust,
            /// <summary>
            /// Normal shares Image's value, so the two compare equal.
            /// </summary>
            Normal = Image,     // 写真枠（イラスト＝線画以外）
        }

        public enum IllustTypes
        {
            Image,          // オブジェクトとして置かれたイラスト
            BackPage,       // 背景イラスト（片面）
            BackPgLeft,     // 背景イラスト（見開き左）
            BackPgRight,    // 背景イラスト（見開き右）
        }

        /// <summary>画像未設定の枠を塗るグレー（テンプレート上で枠を見分けるための色）</summary>
        public static readonly Color[] GrayColors = new Color[]
        {
            Color.FromRgb(0xD8, 0xD8, 0xD8),
            Color.FromRgb(0xC8, 0xC8, 0xC8),
            Color.FromRgb(0xB8, 0xB8, 0xB8),
            Color.FromRgb(0xA8, 0xA8, 0xA8),
            Color.FromRgb(0x98, 0x98, 0x98),
            Color.FromRgb(0x88, 0x88, 0x88),
        };

        private const char NAME_SEPARATOR = '|';   // ファイル名に使えない文字

        /// <summary>
        /// Each instance gets its own box-shaped MShape; its stroke and RadiusX drive the outline
        /// and the corner clipping in OnRender.
        /// </summary>
        public MShape Frame { get; set; } = new MShape() { Type = MShape.ShapeType.Box, ForImageFrame = true };
        public string FileName { get; set; } = "";
        public string OrgFileName { get; set; } = "";
        /// <summary>イラストの色置き換え（CMYK "c,m,y,k"、"" は置き換えなし）</summary>
        public string OrgColor { get; set; } = "";
        public string ChangeColor { get; set; } = "";
        public ImageTypes ImageType { get; set; }
        public IllustTypes IllustType { get; set; }
        public DrawModes DrawMode { get; set; }
        public int RotateAngle { get; set; }
        public int UniqueID { get; set; } = -1;
        public int RealPixelWidth { get; set; }
        public int RealPixelHeight { get; set; }
        /// <summary>表示サイズ（枠内の画像の幅・高さ、描画時に更新）</summary>
        public double ImageResizeX { get; set; }
        public double ImageResizeY { get; set; }
        /// <summary>テキスト枠に挿入した画像の、枠からの相対位置</summary>
        public double RelativeXPosFromText { get; set; }
        public double RelativeYPosFromText { get; set; }
        public int Monochrome { get; set; }
        /// <summary>指定グレーの番号（-1 は自動）</summary>
        public int GrayIndex { get; set; } = -1;
        public bool SourceIsMono { get; set; }
        /// <summary>配置位置（0～8：3×3 の升目、4 は中央）</summary>
        public int JustifyMode { get; set; }
        /// <summary>枠の左上から見た画像の左上（SetMovePos の時はこの位置に描く）</summary>
        public Point MovePos { get; set; }
        public bool SetMovePos { get; set; }
        public bool FixAspectVHratio { get; set; }
        /// <summary>AvailableNames の文字列形（コピー用）</summary>
        public string AvailableStrs { get; set; } = "";
        /// <summary>
        /// Index into GrayColors chosen by SetOwnDummyColor, -1 until then. Overlapping frames read
        /// it to avoid repeating a grey.
        /// </summary>
        public int BackColorIndex { get; set; } = -1;
        /// <summary>
        /// Fill used when there is no image and GrayIndex is not a valid index.
        /// </summary>
        public Color BackColor { get; set; } = Colors.LightGray;
        public int GroupIndex { get; set; } = -1;

        // フィールドは XamlWriter のコピーに含まれない
        public ToolbarBD myParent;
        /// <summary>
        /// Makes OnRender draw the red dashed selection border.
        /// </summary>
        public bool IsSelected;
        public List<string> AvailableNames = new List<string>();
        public int RealPixelWidthTemp;
        public int RealPixelHeightTemp;

        public double Convert300dpiTo96dpi(double value)
        {
            // For example, 3000 pixels at 300 dpi is 10 inches, which is 960 units at 96 dpi.
            return value * 96.0 / 300.0;
        }

        public double Convert96dpiTo300dpi(double value)
        {
            return value * 300.0 / 96.0;
        }

        /// <summary>
        /// 画像の 300dpi 原寸を 96dpi で表したサイズ。RealPixel は回転済みのビットマップの画素数
        /// （LoadImageFromFile が入れる、0 なら読み込んだビットマップの画素数）
        /// </summary>
        private Size GetOriginalSize()
        {
            BitmapSource bs = Source as BitmapSource;
            if (bs == null) return Size.Empty;
            // A zero in either RealPixel value falls back to the bitmap's own pixel size.
            if (RealPixelWidth == 0 || RealPixelHeight == 0)
                return new Size(Convert300dpiTo96dpi(bs.PixelWidth), Convert300dpiTo96dpi(bs.PixelHeight));
            return new Size(Convert300dpiTo96dpi(RealPixelWidth), Convert300dpiTo96dpi(RealPixelHeight));
        }

        /// <summary>最大化（枠いっぱい）には画像の原寸が足りない</summary>
        public bool IsBadMaxSize()
        {
            Size org = GetOriginalSize();
            if (org.IsEmpty) return false;
            // Filling the frame needs both sides of the original to cover it, so either side
            // falling short counts.
            return org.Width < Width || org.Height < Height;
        }

        /// <summary>枠に収めるには画像の原寸が足りない</summary>
        public bool IsBadFitImage()
        {
            Size org = GetOriginalSize();
            if (org.IsEmpty) return false;
            // Fitting needs only one side to reach the frame, so only both sides falling short
            // counts. For example, a 150×80 original in a 100×100 frame is bad for MaxSize but
            // fine for fitting.
            return org.Width < Width && org.Height < Height;
        }

        /// <summary>DrawMode による画像の表示サイズ</summary>
        private Size GetDrawSize()
        {
            Size org = GetOriginalSize();
            // No bitmap or a zero side gives 0×0, so nothing visible is drawn.
            if (org.IsEmpty || org.Width <= 0 || org.Height <= 0) return new Size(0, 0);
            double s;
            // Take a 200×100 frame and a 400×400 original. MaxSize uses s = max(0.5, 0.25) = 0.5,
            // giving 200×200, which covers the frame and overflows vertically. FitToFrame uses s =
            // 0.25, giving 100×100 inside it. AsIs uses the stored ImageResizeX/Y when both are
            // positive, otherwise the original size.
            if (DrawMode == DrawModes.MaxSize)
                s = Math.Max(Width / org.Width, Height / org.Height);
            else if (DrawMode == DrawModes.FitToFrame)
                s = Math.Min(Width / org.Width, Height / org.Height);
            else if (ImageResizeX > 0 && ImageResizeY > 0)
                return new Size(ImageResizeX, ImageResizeY);
            else
                s = 1.0;
            return new Size(org.Width * s, org.Height * s);
        }

        /// <summary>JustifyMode による画像の左上位置</summary>
        private Point GetJustifiedPos(Size size)
        {
            // 0～8 以外は左上（PDF 出力と同じ）
            if (JustifyMode < 0 || JustifyMode > 8) return new Point(0, 0);
            // The column is JustifyMode % 3 and the row is JustifyMode / 3, each giving none, half
            // or all of the spare space. With a 200×100 frame and a 100×100 image, mode 4 gives
            // (50, 0) and mode 8 gives (100, 0). Negative spare space moves the image left or up.
            return new Point((Width - size.Width) * (JustifyMode % 3) / 2, (Height - size.Height) * (JustifyMode / 3) / 2);
        }

        /// <summary>
        /// 画像の描画位置。位置指定がある時、枠に合わせた方向は枠の端に揃え、余る方向だけ MovePos を使う
        /// （PDF 出力と同じ）
        /// </summary>
        private Point GetDrawPos(Size size)
        {
            if (!SetMovePos) return GetJustifiedPos(size);
            if (DrawMode == DrawModes.AsIs) return MovePos;
            // A height within 0.001 of the frame means the image spans it vertically, so only X
            // comes from MovePos. Otherwise the width is taken as the fitted side and only Y comes
            // from MovePos.
            bool fitHeight = size.Height <= Height + 0.001 && size.Height >= Height - 0.001;
            return fitHeight ? new Point(MovePos.X, 0) : new Point(0, MovePos.Y);
        }

        /// <summary>
        /// 画像を動かす。SetPos が true なら枠の中央から offset だけずらした位置に固定し、
        /// false なら JustifyMode の位置（＋offset）に戻す。
        /// </summary>
        public void Move(Point offset, bool SetPos)
        {
            Size size = GetDrawSize();
            SetMovePos = SetPos;
            if (SetPos)
                MovePos = new Point((Width - size.Width) / 2 + offset.X, (Height - size.Height) / 2 + offset.Y);
            else
            {
                // SetMovePos is false on this branch, so GetDrawPos ignores the MovePos computed
                // here and draws at the justified position, which OnRender then stores back into
                // MovePos.
                Point p = GetJustifiedPos(size);
                MovePos = new Point(p.X + offset.X, p.Y + offset.Y);
            }
        }

        /// <summary>
        /// 枠（Width×Height）全体に自分で描くので、配置の大きさを画像の縦横比（画像が無ければ 0）に縮めない
        /// （縮めると枠の中で中央寄せされて描画がずれる）。背景イラストは Image の配置のまま
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (ImageType == ImageTypes.Illust && IllustType != IllustTypes.Image) return base.ArrangeOverride(finalSize);
            return finalSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Width and Height are NaN when not set; the laid-out size is used instead.
            double w = double.IsNaN(Width) ? ActualWidth : Width;
            double h = double.IsNaN(Height) ? ActualHeight : Height;
            Rect frameRect = new Rect(0, 0, w, h);

            if (Source == null)
            {
                // 画像未設定の枠はグレーで塗る（指定グレーがあればその色）
                Color gray = (GrayIndex >= 0 && GrayIndex < GrayColors.Length) ? GrayColors[GrayIndex] : BackColor;
                dc.DrawRectangle(new SolidColorBrush(gray), null, frameRect);
            }
            else if (ImageType == ImageTypes.Illust && IllustType != IllustTypes.Image)
            {
                // 背景イラストはアイテム全体に描く
                base.OnRender(dc);
            }
            else
            {
                Size size = GetDrawSize();
                Point pos = GetDrawPos(size);
                // 表示サイズと位置は PDF 出力などで使うので書き戻す
                ImageResizeX = size.Width;
                ImageResizeY = size.Height;
                MovePos = pos;
                Rect imgRect = new Rect(pos, size);
                // 枠は画像の見えている部分に描く
                Rect visible = Rect.Intersect(frameRect, imgRect);
                // If the image misses the frame entirely, the whole frame is kept for clipping and
                // for the outline.
                if (!visible.IsEmpty && visible.Width > 0 && visible.Height > 0) frameRect = visible;
                // 見えている部分を角丸（Frame.RadiusX、辺の半分まで）で切り抜く（PDF 出力と同じ）
                double cr = Frame != null ? Frame.RadiusX : 0;
                // For example, RadiusX 30 on a visible part 40 wide is limited to 20 horizontally.
                dc.PushClip(new RectangleGeometry(frameRect, Math.Min(cr, frameRect.Width / 2), Math.Min(cr, frameRect.Height / 2)));
                // The whole image is drawn, but only its part inside the clip shows.
                dc.DrawImage(Source, imgRect);
                dc.Pop();
            }

            if (Frame != null && Frame.Stroke != null && Frame.StrokeThickness > 0)
            {
                Pen pen = new Pen(Frame.Stroke, Frame.StrokeThickness);
                if (Frame.StrokeDashArray != null && Frame.StrokeDashArray.Count > 0)
                    pen.DashStyle = new DashStyle(Frame.StrokeDashArray, 0);
                double t = Frame.StrokeThickness;
                Rect r = frameRect;
                // The rectangle is inset by half the stroke so the line lies inside the visible
                // area; thickness 4 on 100×50 gives (2, 2, 96, 46). A rectangle not larger than
                // the stroke in both directions is left as it is.
                if (r.Width > t && r.Height > t) r = new Rect(r.X + t / 2, r.Y + t / 2, r.Width - t, r.Height - t);
                // The radius shrinks by half the stroke, so the line's outer edge sits on a
                // RadiusX corner; it never goes below 0.
                double rad = Math.Max(0, Frame.RadiusX - t / 2);
                dc.DrawRoundedRectangle(null, pen, r, rad, rad);
            }

            if (IsSelected)
            {
                // The selection border covers the whole item, not just the visible part of the
                // image.
                Pen sel = new Pen(Brushes.Red, 1.0) { DashStyle = DashStyles.Dash };
                dc.DrawRectangle(null, sel, new Rect(0, 0, w, h));
            }
        }

        /// <summary>
        /// 画像未設定の枠の色を決める。GrayIndex が指定されていればその色、
        /// 自動（-1）なら指定済みの色と重なっている他の枠の色を避けて選ぶ。
        /// </summary>
        public void SetOwnDummyColor()
        {
            // A valid GrayIndex is used directly, with no overlap check.
            if (GrayIndex >= 0 && GrayIndex < GrayColors.Length)
                BackColorIndex = GrayIndex;
            else
            {
                bool[] used = new bool[GrayColors.Length];
                if (myParent != null)
                    for (int i = 0; i < used.Length && i < myParent.UsedGrayFlags4Image.Length; i++) used[i] = myParent.UsedGrayFlags4Image[i];
                Panel panel = Parent as Panel;
                if (panel != null)
                {
                    Rect me = new Rect(Canvas.GetLeft(this), Canvas.GetTop(this), Width, Height);
                    // Inflated by 1 so that frames which only touch also count as overlapping.
                    me.Inflate(1, 1);
                    foreach (UIElement e in panel.Children)
                    {
                        ImageRect other = e as ImageRect;
                        // Frames that have no valid BackColorIndex yet are skipped.
                        if (other == null || other == this || other.BackColorIndex < 0 || other.BackColorIndex >= used.Length) continue;
                        if (me.IntersectsWith(new Rect(Canvas.GetLeft(other), Canvas.GetTop(other), other.Width, other.Height)))
                            used[other.BackColorIndex] = true;
                    }
                }
                // The first unmarked grey is taken, and if all six are marked it falls back to 0.
                // For example, greys 0 and 1 used by neighbours give index 2.
                int idx = Array.IndexOf(used, false);
                BackColorIndex = idx < 0 ? 0 : idx;
            }
            BackColor = GrayColors[BackColorIndex];
        }

        /// <summary>AvailableNames を文字列形（AvailableStrs）にする</summary>
        public void AvailableNameListToStr()
        {
            // Joined with '|', which cannot occur in file names, so AvailableStrsToList can split
            // it back exactly. An empty list gives "".
            AvailableStrs = string.Join(NAME_SEPARATOR.ToString(), AvailableNames);
        }

        /// <summary>文字列形（AvailableStrs）から AvailableNames を作り直す</summary>
        public void AvailableStrsToList()
        {
            AvailableNames = new List<string>();
            // An empty string gives an empty list rather than a list with one empty name.
            if (!string.IsNullOrEmpty(AvailableStrs))
                AvailableNames.AddRange(AvailableStrs.Split(NAME_SEPARATOR));
        }

        public void UpdateToolTip()
        {
            // Position and size are converted from dots to mm with two decimals.
            string s = string.Format("{0} 横={1}mm, 縦={2}mm, 幅={3}mm, 高さ={4}mm", Name,
                ToolbarBD.DotToMM(Canvas.GetLeft(this)).ToString("F2"), ToolbarBD.DotToMM(Canvas.GetTop(this)).ToString("F2"),
                ToolbarBD.DotToMM(Width).ToString("F2"), ToolbarBD.DotToMM(Height).ToString("F2"));
            // The original file name is preferred, and only the file part of its path is shown, on
            // a second line.
            string file = (OrgFileName != null && OrgFileName != "") ? OrgFileName : FileName;
            if (file != null && file != "") s += Environment.NewLine + System.IO.Path.GetFileName(file);
            ToolTip = s;
        }
    }
}

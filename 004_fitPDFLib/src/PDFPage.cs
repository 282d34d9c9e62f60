/*
 * Collects the drawing objects of one page and writes its compressed content stream followed by
 * printer marks. append sorts objects into shapes and text versus images, numbering images in page
 * order and keeping parallel object-number lists. output first asks PDFLibrary for trim position
 * and paper height, wraps each shape or image in a transform from 96-dpi downward dots to points,
 * lets text place itself, then draws crop marks, center marks, color bar and page info outside
 * that state. The finished stream object is stored in GlobalVariables under the page's content
 * object number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zlib;

namespace fit.PDFLib
{
    /// <summary>
    /// 1ページ分の描画オブジェクトとコンテンツストリーム。
    /// 図形・画像の座標は96dpiのdot、Y軸は下向き、原点は仕上がり（TrimBox）の左上
    /// </summary>
    public class PDFPage
    {
        private GlobalVariables global;
        private List<PDFObject> objects = new List<PDFObject>();

        // 見開きの右ページ（見開き全体の座標で描かれた内容を1ページ幅分左にずらす）
        public bool IsRightPage = false;

        // 画像（ImageObjNumList:画像のオブジェクト番号、ImageObjNumList2:SMaskのオブジェクト番号。0は未採番）
        private List<PDFImage> imageList = null;
        /// <summary>
        /// Parallel to ImageList with one slot per image; 0 remains until an object number is
        /// assigned.
        /// </summary>
        public List<int> ImageObjNumList = new List<int>();
        public List<int> ImageObjNumList2 = new List<int>();

        public List<PDFImage> ImageList
        {
            get
            {
                // Created on first use.
                if (imageList == null) imageList = new List<PDFImage>();
                return imageList;
            }
        }

        public PDFPage(GlobalVariables _global)
        {
            global = _global;
        }

        public void append(PDFObject obj)
        {
            // Every object gets the page's global before output, since shapes read ExtGSObjs and
            // color settings through it.
            obj.global = global;
            // Anything neither shape nor text is cast to PDFImage, so any other PDFObject type
            // throws InvalidCastException.
            if (obj is PDFShape || obj is PDFText) objects.Add(obj);
            else appendImage(obj);
        }

        private void appendImage(PDFObject obj)
        {
            PDFImage image = (PDFImage)obj;
            ImageList.Add(image);
            ImageObjNumList.Add(0);
            ImageObjNumList2.Add(0);
            // 1-based: the first image gets 1, its list index plus one.
            image.NumInPage = ImageList.Count;
            objects.Add(image);
            // グループ枠内の画像は画像の上に枠を描く
            if (image.Frame != null)
            {
                image.Frame.global = global;
                // The frame is added right after its image, so it is drawn on top.
                objects.Add(image.Frame);
            }
        }

        // ------------------------------------------------------------------
        // ページコンテンツの出力（pageObjList[idx] のオブジェクトとして格納する）
        // ------------------------------------------------------------------
        public void output(int idx)
        {
            // TrimPosX/Y・PaperSizePtY・MediaHeight を設定する
            global.pdfLibrary.GetSomeAreaBoxTexts(idx);

            // The outer q/Q confines the clip and the right-page shift to the page content,
            // leaving the marks written later unclipped.
            MemoryStream content = new MemoryStream();
            PDFObject.WriteString(content, "q\r\n");
            // トンボ付きでは内容を裁ち落とし（メディアから10mm内側）までで切る（見開きの隣のページ分を出さない）
            double tombo = PDFLibrary.MMtoPoint(10);
            // Clip starts 10 mm in from the media corner, spans the 210 mm trim width plus both
            // trim margins, and is the media height less 20 mm.
            if (global.UseTombo)
                PDFObject.WriteString(content, string.Format("{0} {0} {1} {2} re W n\r\n", tombo.ToString("F3"),
                    (PDFLibrary.MMtoPoint(210 + global.TrimLeft + global.TrimRight)).ToString("F3"), (double.Parse(global.MediaHeight) - 2 * tombo).ToString("F3")));
            // Content is laid out across the whole spread, so shifting left by 210 mm brings its
            // right half onto this page.
            if (IsRightPage) PDFObject.WriteString(content, string.Format("1 0 0 1 {0} 0 cm\r\n", (-PDFLibrary.MMtoPoint(210)).ToString("F3")));
            // 96dpi・下向きのdot座標 → PDFのpt座標
            string toPage = string.Format("q\r\n0.75 0 0 -0.75 {0} {1} cm\r\n", global.TrimPosX.ToString("F3"), (global.PaperSizePtY + global.TrimPosY).ToString("F3"));
            // Matrix 0.75 0 0 -0.75 scales 96-dpi dots to points and flips y: a dot at (100, 200)
            // lands at x = TrimPosX + 75, y = PaperSizePtY + TrimPosY - 150.
            foreach (PDFObject obj in objects)
            {
                // テキストは自身でpt座標に変換する
                if (obj is PDFText)
                {
                    obj.output(content);
                    continue;
                }
                // Each non-text object runs inside its own q/Q, so its dash, color and opacity
                // never carry into the next object.
                PDFObject.WriteString(content, toPage);
                obj.output(content);
                PDFObject.WriteString(content, "Q\r\n");
                PDFShape shape = obj as PDFShape;
                // Added after output, so the /EGS number chosen in GetStateString matches this
                // position in ExtGSObjs.
                if (shape != null && shape.TouchOpacity) global.ExtGSObjs.Add(shape);
            }
            PDFObject.WriteString(content, "Q\r\n");
            // Marks come after the outer Q, so they use plain points and lie outside the content
            // clip.
            OutputFurniture(content, idx);

            // /Length must be the compressed byte count.
            byte[] stream = Compress(content.ToArray());
            // pageObjList must already hold idx, otherwise this throws KeyNotFoundException.
            int objNum = global.pageObjList[idx];
            MemoryStream ms = new MemoryStream();
            PDFObject.WriteString(ms, string.Format("{0} 0 obj\r\n<< /Length {1} /Filter /FlateDecode >>\r\nstream\r\n", objNum, stream.Length));
            ms.Write(stream, 0, stream.Length);
            PDFObject.WriteString(ms, "\r\nendstream\r\nendobj\r\n");
            global.setDicOutPutData(objNum, ms.ToArray());
        }

        private static byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // ZlibStream writes the zlib header and trailer that FlateDecode reads, and disposing
            // it flushes the last block before ToArray.
            using (ZlibStream z = new ZlibStream(output, CompressionMode.Compress, CompressionLevel.BestCompression))
                z.Write(data, 0, data.Length);
            return output.ToArray();
        }

        // ------------------------------------------------------------------
        // トンボ・カラーバー・ページ情報（pt座標。トンボ領域は仕上がりの外側10mm）
        // ------------------------------------------------------------------
        private void OutputFurniture(MemoryStream ms, int idx)
        {
            if (!global.UseTombo) return;
            double tombo = PDFLibrary.MMtoPoint(10);
            // Media width is the 210 mm trim plus 10 mm of mark space on each side plus both trim
            // margins.
            double mediaW = PDFLibrary.MMtoPoint(210 + 20 + global.TrimLeft + global.TrimRight);
            double mediaH = double.Parse(global.MediaHeight);
            // 仕上がり線と裁ち落とし線（メディアから10mm内側）
            double tL = global.TrimPosX, tR = tL + PDFLibrary.MMtoPoint(210), tB = global.TrimPosY, tT = tB + global.PaperSizePtY;
            // The b* lines sit 10 mm in from each media edge.
            double bL = tombo, bR = mediaW - tombo, bB = tombo, bT = mediaH - tombo;
            StringBuilder sb = new StringBuilder();
            string color = "100,100,100,100";   // レジストレーション（全版）
            double lw = PDFLibrary.MMtoPoint(global.TomboWidth);

            // 角トンボ：内トンボは仕上がり線、外トンボは裁ち落とし線の延長を裁ち落としの外側に引く
            foreach (int sx in new int[] { -1, 1 })
                foreach (int sy in new int[] { -1, 1 })
                {
                    // One pass per corner: sx and sy choose left or right and bottom or top, and
                    // e* is the media edge. For bottom-left, inner marks run along y = tB from bL
                    // to 0 and along x = tL from bB to 0.
                    double tx = sx < 0 ? tL : tR, ty = sy < 0 ? tB : tT;
                    double bx = sx < 0 ? bL : bR, by = sy < 0 ? bB : bT;
                    double ex = sx < 0 ? 0 : mediaW, ey = sy < 0 ? 0 : mediaH;
                    if (global.PutInnerTombo)
                    {
                        sb.Append(Utility.DrawLine(bx, ty, ex, ty, color, lw, global));
                        sb.Append(Utility.DrawLine(tx, by, tx, ey, color, lw, global));
                    }
                    if (global.PutOuterTombo)
                    {
                        // Outer marks extend the b* lines instead: for bottom-left along y = bB
                        // from tL to 0 and along x = bL from tB to 0.
                        sb.Append(Utility.DrawLine(tx, by, ex, by, color, lw, global));
                        sb.Append(Utility.DrawLine(bx, ty, bx, ey, color, lw, global));
                    }
                }

            // センタートンボ：各辺の中央に中心線（NORMAL・TOMBO_CUTは十字）
            if (global.centerTombo != GlobalVariables.CenterTombo.NONE)
            {
                // half is a quarter of 10 mm, so each cross bar is 5 mm long.
                double cx = (tL + tR) / 2, cy = (tB + tT) / 2, half = tombo / 4;
                // Only SIMPLE leaves out the cross bar.
                bool cross = global.centerTombo != GlobalVariables.CenterTombo.SIMPLE;
                foreach (int s in new int[] { -1, 1 })
                {
                    // my and mx are the middle of the band between a b* line and the media edge,
                    // where the cross bar sits.
                    double by = s < 0 ? bB : bT, ey = s < 0 ? 0 : mediaH, my = (by + ey) / 2;
                    sb.Append(Utility.DrawLine(cx, by, cx, ey, color, lw, global));
                    if (cross) sb.Append(Utility.DrawLine(cx - half, my, cx + half, my, color, lw, global));
                    double bx = s < 0 ? bL : bR, ex = s < 0 ? 0 : mediaW, mx = (bx + ex) / 2;
                    sb.Append(Utility.DrawLine(bx, cy, ex, cy, color, lw, global));
                    if (cross) sb.Append(Utility.DrawLine(mx, cy - half, mx, cy + half, color, lw, global));
                }
            }

            // カラーバー：上のトンボ領域に C・M・Y・K の100%と50%の5mm角
            if (global.WithColorBar && global.PrintColorBar)
            {
                string[] patches = { "100,0,0,0", "0,100,0,0", "0,0,100,0", "0,0,0,100", "50,0,0,0", "0,50,0,0", "0,0,50,0", "0,0,0,50" };
                double size = PDFLibrary.MMtoPoint(5);
                // Patches start 20 mm right of the trim's left edge and are centered in the top
                // band at bT + (10 mm - 5 mm) / 2; eight of them span 40 mm.
                double x = tL + PDFLibrary.MMtoPoint(20), y = bT + (tombo - size) / 2;
                foreach (string p in patches)
                {
                    // Fill only, no outline.
                    sb.Append(Utility.DrawRectangle(x, y, size, size, "", 0, false, p, global));
                    x += size;
                }
            }
            // All line and patch operators go out before page info, which PDFText writes itself.
            PDFObject.WriteString(ms, sb.ToString());

            // ページ情報：下のトンボ領域にファイル名・ページ番号・日時
            if (global.PrintPageInfo)
            {
                PDFText info = new PDFText(new List<PDFTextAttr> {
                    new PDFTextAttr(PDFTextAttr.Attribute.FontName_J, "MS-Gothic"),
                    new PDFTextAttr(PDFTextAttr.Attribute.FontSize, 6.0),
                    new PDFTextAttr(PDFTextAttr.Attribute.Color, "0,0,0,100") });
                info.global = global;
                // The page number is idx + 1, so the first page shows 1; the timestamp is taken
                // when the page is written.
                string text = string.Format("{0}  {1}  {2:yyyy/MM/dd HH:mm}", Path.GetFileName(global.PdfFileName), idx + 1, DateTime.Now);
                // PDFTextの座標（dot、上端はPaperSizePtYから下向き）に換算して1文字ずつ置く
                double x = (tL + PDFLibrary.MMtoPoint(20)) / 0.75, y = (global.PaperSizePtY - bB / 2 - 3) / 0.75;
                // x is 20 mm right of the trim's left edge; y is converted so it lies bB/2 + 3 pt
                // under the convention noted above.
                foreach (char c in text)
                {
                    info.Append(c.ToString(), x, y, null);
                    // Advance assumes 6 pt cells: 8 dots for a full-width character, 4 for one
                    // below U+0100, so "p1" moves 8 dots.
                    x += 6.0 / 0.75 * (c < 0x100 ? 0.5 : 1);
                }
                // The text goes into the same stream, after the marks.
                info.output(ms);
            }
        }
    }
}

/*
 * Optionally recolors an image to grayscale or sepia. It then rescales the image to a width given
 * in 1/96-inch units at Resol dots per inch, saves it as JPEG to strImageFile and writes the
 * scaled pixel size to strParamFile. Callers set the public fields and then call ConvertImage.
 * Recoloring goes through GDI+: the decoded image's memory stream is rewound and reloaded as a
 * System.Drawing bitmap, drawn through a ColorMatrix, saved as PNG in memory and decoded back into
 * a WPF BitmapImage. Scaling, the optional Gray8 conversion and JPEG encoding then run in WPF.
 * Both output files are written only inside the scaling branch, so with ReSizeX left at -1 the
 * method writes nothing.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using DIN = System.Drawing.Imaging;

namespace BackIllustMake
{
    class MakeBitmapImage
    {
        public string strFileName = "";
        public string strImageFile = "";
        public string strParamFile = "";
        public int Resol;
        /// <summary>
        /// 0 or less means no recoloring, 1 means grayscale, with a single-channel Gray8 JPEG when
        /// scaling, and any other positive value means sepia.
        /// </summary>
        public int Monochrome = 0;
        public int RotationAngle = 0;

        /// <summary>
        /// The default of -1 skips scaling and, with it, all file output; any other value is the
        /// target width in 1/96-inch units.
        /// </summary>
        public double ReSizeX = -1;
        public double ReSizeY = -1;

        public void ConvertImage()
        {
            BitmapImage orgBitmapImage = new BitmapImage();

            orgBitmapImage.BeginInit();

            using (FileStream fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] imageBin = new byte[fs.Length];
                fs.Read(imageBin, 0, (int)fs.Length);

                // This same stream is kept as StreamSource and is read again for the GDI+ bitmap
                // below.
                MemoryStream str = new MemoryStream(imageBin);

                orgBitmapImage.StreamSource = str;
                orgBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                orgBitmapImage.CreateOptions = BitmapCreateOptions.None;
                orgBitmapImage.EndInit();
                orgBitmapImage.Freeze();

                //==================================
                // モノクロ白黒画像の作成
                //==================================
                if (Monochrome > 0)
                {
                    DIN.ColorMatrix colorMatrix;

                    if (Monochrome == 1)
                        colorMatrix = CreateMaskedMatrix();
                    else    // SEPIA
                        colorMatrix = CreateSepiaMatrix();

                    DIN.ImageAttributes attributes = new DIN.ImageAttributes();
                    attributes.SetColorMatrix(colorMatrix);

                    Bitmap bmp = null;
                    // Decoding the BitmapImage moved the stream to its end, so it is rewound
                    // before GDI+ reads it again.
                    str.Position = 0;
                    bmp = new Bitmap(orgBitmapImage.StreamSource);

                    // 描画用
                    Bitmap map = new Bitmap(bmp.Width, bmp.Height);

                    // 描画用のグラフィックスを取得
                    using (Graphics g = Graphics.FromImage(map))
                    {
                        g.DrawImage(bmp,
                                        new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                                        0,
                                        0,
                                        bmp.Width,
                                        bmp.Height,
                                        GraphicsUnit.Pixel,
                                        attributes);
                    }

                    // メモリストリームへ一時書き込み
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // PNG is lossless, so the recolored pixels reach WPF unchanged.
                        map.Save(ms, ImageFormat.Png);
                        ms.Position = 0;

                        // The recolored image replaces orgBitmapImage so scaling works on it;
                        // OnLoad decodes it fully before ms is disposed at the end of the using
                        // block.
                        orgBitmapImage = new BitmapImage();
                        orgBitmapImage.BeginInit();
                        orgBitmapImage.StreamSource = ms;
                        orgBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        orgBitmapImage.CreateOptions = BitmapCreateOptions.None;
                        orgBitmapImage.EndInit();

                        orgBitmapImage.Freeze();

                        bmp.Dispose();
                    }

                }

                //==================================
                // 拡大・縮小の変形処理をする
                //==================================

                // 拡大、縮小
                if (ReSizeX != -1)
                {
                    // Worked example: ReSizeX 480 at Resol 300 gives 5 inches times 300 = 1500
                    // pixels.
                    int sizeX = (int)((double)(ReSizeX / 96.0) * Resol);
                    int sizeY = (int)((double)(ReSizeY / 96.0) * Resol);

                    TransformedBitmap tb = new TransformedBitmap();
                    tb.BeginInit();
                    tb.Source = orgBitmapImage;

                    // A single ratio taken from the width scales both axes, keeping the aspect
                    // ratio; for a 3000-pixel-wide source and sizeX 1500 it is 0.5.
                    double ratio = (double)sizeX / (double)orgBitmapImage.PixelWidth;
                    ScaleTransform transform = new ScaleTransform(ratio, ratio, 0, 0);
                    tb.Transform = transform;
                    tb.EndInit();

                    BitmapFrame bf = null;
                    if (Monochrome == 1)
                    {
                        // The grayscale image already has equal R, G and B, so converting to Gray8
                        // keeps its look and stores one channel instead of three.
                        var f = new FormatConvertedBitmap(tb, PixelFormats.Gray8, null, 0);
                        bf = BitmapFrame.Create(f);
                    }
                    else
                        bf = BitmapFrame.Create(tb);

                    BitmapEncoder encoder = new JpegBitmapEncoder();
                    encoder.Frames.Add(bf);

                    // ストリームから byte[] に
                    MemoryStream strm = new MemoryStream();
                    encoder.Save(strm);
                    // Save leaves the position at the end, so the stream is rewound before its
                    // bytes are copied out.
                    strm.Seek(0, System.IO.SeekOrigin.Begin);

                    byte[] ms = new byte[strm.Length];
                    strm.Read(ms, 0, (int)strm.Length);
                    strm.Close();

                    // ---------------------------------------------
                    // 出力するファイルデータ　（調整したものを保存する）
                    // ---------------------------------------------
                    // ファイルを保存する
                    FileStream fileStream = new FileStream(strImageFile, FileMode.Create);
                    fileStream.Write(ms, 0, ms.Length);
                    fileStream.Close();

                    // ---------------------- 実際のイメージサイズを返却する
                    StreamWriter wr = new StreamWriter(strParamFile);
                    {
                        wr.WriteLine(string.Format("{0},{1}", tb.PixelWidth, tb.PixelHeight));
                    }
                    wr.Close();
                }
            }
        }

        //========================
        // SEPIA画像処理
        //========================
        private DIN.ColorMatrix CreateSepiaMatrix()
        {
            // GDI+ multiplies each pixel as a row vector, so row i is the share of input channel
            // R, G, B, A or the constant term in each output column. White (255,255,255) gives red
            // 1.351 × 255 and green 1.203 × 255, both clamped to 255, and blue 0.937 × 255, about
            // 239, which is the warm sepia tint.
            float[][] colorMatrixElements = {
                                            new float[]{0.393f, 0.349f, 0.272f, 0, 0},
                                            new float[]{0.769f, 0.686f, 0.534f, 0, 0},
                                            new float[]{0.189f, 0.168f, 0.131f, 0, 0},
                                            new float[]{0, 0, 0, 1, 0},
                                            new float[]{0, 0, 0, 0, 1},
                                        };

            return new DIN.ColorMatrix(colorMatrixElements);
        }

        //==================================
        // モノクロ(白黒）画像処理
        //==================================
        private DIN.ColorMatrix CreateMaskedMatrix()
        {
            // Each output channel gets 0.299 R + 0.587 G + 0.114 B, so all three are equal; pure
            // red (255,0,0) becomes about 76 in each channel. Alpha passes through unchanged.
            float[][] colorMatrixElements = {
                                            new float[]{0.299f, 0.299f, 0.299f, 0, 0},
                                            new float[]{0.587f, 0.587f, 0.587f, 0, 0},
                                            new float[]{0.114f, 0.114f, 0.114f, 0, 0},
                                            new float[]{0, 0, 0, 1, 0},
                                            new float[]{0, 0, 0, 0, 1},
                                        };

            return new DIN.ColorMatrix(colorMatrixElements);


        }

    }
}

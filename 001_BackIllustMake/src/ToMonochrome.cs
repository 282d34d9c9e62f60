/*
 * Recolors an image file to grayscale or sepia with a GDI+ ColorMatrix, optionally decodes it at a
 * given pixel width and/or height, and saves it as PNG to strImageFile. ConvertToMonochrome picks
 * the matrix from MonoIndex, hands it to CreateBitmapMaskedMatrix and encodes the frozen
 * BitmapImage it returns. CreateBitmapMaskedMatrix draws the source through the matrix into a new
 * bitmap, saves that as PNG in a memory stream and decodes it back into WPF. During that decode it
 * applies ReSizeX and ReSizeY as sizes in pixels.
 */
using System.IO;

using System.Drawing;
using System.Drawing.Imaging;
using DIN = System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace BackIllustMake
{
    class ToMonochrome
    {
        public string strFileName;
        public string strImageFile;

        /// <summary>
        /// Unlike the sizes in the other converters, these are used directly as decode sizes in
        /// pixels, with no dots-per-inch conversion.
        /// </summary>
        public double ReSizeX = -1;
        public double ReSizeY = -1;

        public int RotateAngle = 0;

        /// <summary>
        /// 1 selects grayscale; any other value, including the default 0, selects sepia.
        /// </summary>
        public int MonoIndex = 0;

        public void ConvertToMonochrome()
        {
            DIN.ColorMatrix colorMatrix;

            if (MonoIndex == 1)
                colorMatrix = CreateMaskedMatrix(0f, 0f, 0f);
            else
                colorMatrix = CreateSepiaMatrix();
            BitmapImage monoBitmapImage = CreateBitmapMaskedMatrix(colorMatrix, strFileName);

            PngBitmapEncoder compressEncoder = new PngBitmapEncoder();
            compressEncoder.Frames.Add(BitmapFrame.Create(monoBitmapImage));
            // FileMode.Create overwrites any existing output file.
            FileStream fileStream = new FileStream(strImageFile, FileMode.Create);
            compressEncoder.Save(fileStream);
            fileStream.Close();
        }

        //========================
        // モノクロ画像処理
        //========================
        private BitmapImage CreateBitmapMaskedMatrix(DIN.ColorMatrix matrix, string FileName)
        {
            DIN.ImageAttributes attributes = new DIN.ImageAttributes();
            attributes.SetColorMatrix(matrix);

            Bitmap bmp = null;
            if (FileName != null)
                bmp = new Bitmap(FileName);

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

            BitmapImage ret;

            // メモリストリームへ一時書き込み
            using (MemoryStream ms = new MemoryStream())
            {
                // PNG keeps the recolored pixels exact on the way back into WPF.
                map.Save(ms, ImageFormat.Png);
                ms.Position = 0;

                ret = new BitmapImage();
                ret.BeginInit();
                ret.StreamSource = ms;
                // OnLoad decodes the image fully during EndInit, so the image stays usable after
                // ms is disposed.
                ret.CacheOption = BitmapCacheOption.OnLoad;
                ret.CreateOptions = BitmapCreateOptions.None;
                ret.EndInit();

                ret.Freeze();

                BitmapImage newimg = new BitmapImage();
                newimg.BeginInit();
                // The first decode read ms to its end, so it is rewound before the second decode
                // reads it.
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                newimg.StreamSource = ms;
                // A size that is not positive (such as the -1 default) is not applied, so that
                // dimension keeps the original size.
                if (ReSizeX > 0)
                    newimg.DecodePixelWidth = (int)ReSizeX;
                if (ReSizeY > 0)
                    newimg.DecodePixelHeight = (int)ReSizeY;
                // If only one of the two decode sizes is set, WPF scales the other to keep the
                // aspect ratio; setting both can stretch the image.
                newimg.CacheOption = BitmapCacheOption.OnLoad;
                newimg.CreateOptions = BitmapCreateOptions.None;
                newimg.EndInit();

                newimg.Freeze();

                ret = newimg;

                map.Dispose();
            }

            bmp.Dispose();

            return ret;
        }

        //========================
        // SEPIA画像処理
        //========================
        private DIN.ColorMatrix CreateSepiaMatrix()
        {
            // Rows are the input R, G, B, A and constant terms, and columns are the output
            // channels. White becomes red and green clamped to 255 and blue about 239.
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
        private DIN.ColorMatrix CreateMaskedMatrix(float r, float g, float b)
        {


            // With all three arguments zero this gives plain grayscale, with every output channel
            // equal to 0.299 R + 0.587 G + 0.114 B. Any nonzero argument selects the second matrix
            // instead.
            if (r == 0 && b == 0 && g == 0)
            {
                float[][] colorMatrixElements = {
                                            new float[]{0.299f, 0.299f, 0.299f, 0, 0},
                                            new float[]{0.587f, 0.587f, 0.587f, 0, 0},
                                            new float[]{0.114f, 0.114f, 0.114f, 0, 0},
                                            new float[]{0, 0, 0, 1, 0},
                                            new float[]{0, 0, 0, 0, 1},
                                        };
                return new DIN.ColorMatrix(colorMatrixElements);
            }
            else
            {
                // The first column is all zero, so output red is always 0 while green and blue
                // carry the gray value; white becomes (0,255,255).
                float[][] colorMatrixElements = {
                                            new float[]{0, 0.299f, 0.299f, 0, 0},
                                            new float[]{0, 0.587f, 0.587f, 0, 0},
                                            new float[]{0, 0.114f, 0.114f, 0, 0},
                                            new float[]{0, 0,     0,      1, 0},
                                            new float[]{0, 0,     0,      0, 1},
                                        };
                return new DIN.ColorMatrix(colorMatrixElements);
            }
        }


    }
}

/*
 * Loads an RGB image file into memory, optionally rescales it to a target width given in 1/96-inch
 * units at Resol dots per inch, converts it to 32-bit CMYK through the ICC profile named by
 * IccFileName, and writes it as JPEG to strImageFile. Callers set the public fields first and then
 * call DoRgbToCmyk. When scaling happens, the scaled pixel size is also written to strParamFile as
 * "width,height", so the caller can read back the real size.
 */
using System;
using System.Linq;
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BackIllustMake
{
    class ConvertRgbToCmyk
    {
        /// <summary>
        /// Output dots per inch, used to turn ReSizeX from 1/96-inch units into pixels.
        /// </summary>
        public int   Resol;
        /// <summary>
        /// A value of 0 or less keeps the encoder's default quality; a positive value is passed on
        /// and must lie in the 1–100 range JpegBitmapEncoder accepts.
        /// </summary>
        public int   JpegQualityLevel;
        public string IccFileName;

        /// <summary>
        /// The default of -1 means no scaling; any other value is the target width in 1/96-inch
        /// units.
        /// </summary>
        public double ReSizeX = -1;
        public double ReSizeY = -1;

        public string strImageFile;
        public string strFileName;
        public string strParamFile;

        //===========================
        // 基本フォルダに出力する
        //===========================
        public void DoRgbToCmyk()
        {
            BitmapFrame realImage = null;
            BitmapImage src = new BitmapImage();

            src.BeginInit();


            // 背景イメージ画像ファイルのロード
            using (FileStream fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] imageBin = new byte[fs.Length];
                fs.Read(imageBin, 0, (int)fs.Length);
                
                MemoryStream str = new MemoryStream(imageBin);

                src.StreamSource = str;
                // OnLoad decodes the whole image at EndInit, and Freeze makes it read-only before
                // it is used as a source for later bitmaps.
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.CreateOptions = BitmapCreateOptions.None;
                src.EndInit();
                src.Freeze();

                // 拡大、縮小
                if (ReSizeX != -1)
                {
                    // Worked example: ReSizeX 480 at Resol 300 gives 480 / 96 = 5 inches, times
                    // 300 = 1500 pixels.
                    int sizeX  = (int)((double)(ReSizeX / 96.0) * Resol);
                    int sizeY = (int)((double)(ReSizeY / 96.0) * Resol);

                    TransformedBitmap tb = new TransformedBitmap();
                    tb.BeginInit();
                    tb.Source = src;

                    // The ratio comes from the width alone and is applied to both axes, so the
                    // aspect ratio is kept; a 3000-pixel-wide source scaled to 1500 gives 0.5.
                    double ratio = (double)sizeX / (double)src.PixelWidth;
                    ScaleTransform transform = new ScaleTransform(ratio, ratio, 0, 0);
                    tb.Transform = transform;
                    tb.EndInit();

                    realImage = BitmapFrame.Create(tb);

                    // ---------------------- 実際のイメージサイズを返却する
                    StreamWriter wr = new StreamWriter(strParamFile);
                    {
                        wr.WriteLine(string.Format("{0},{1}", tb.PixelWidth, tb.PixelHeight));
                    }
                    wr.Close();
                }
                else
                {   // sRGBのままの画像をCMYKイメージに変換する
                    realImage = BitmapFrame.Create(src);
                }



                ColorConvertedBitmap destBitmap = new ColorConvertedBitmap();
                destBitmap.BeginInit();
                // An ICC profile embedded in the image is used as the source color context;
                // without one, a context built for PixelFormats.Default is used.
                destBitmap.SourceColorContext = realImage.ColorContexts != null && realImage.ColorContexts.Count > 0 ?
                    realImage.ColorContexts[0] : new ColorContext(PixelFormats.Default);
                destBitmap.Source = realImage;
                destBitmap.DestinationFormat = PixelFormats.Cmyk32;
                // IccFileName must be a path that Uri accepts, and that file must be a usable CMYK
                // profile for the Cmyk32 output.
                destBitmap.DestinationColorContext = new ColorContext(new Uri(IccFileName));
                destBitmap.EndInit();


                // 圧縮して保存する
                JpegBitmapEncoder compressEncoder = new JpegBitmapEncoder();
                compressEncoder.Frames.Add(BitmapFrame.Create(destBitmap));
                if (JpegQualityLevel > 0)
                {
                    compressEncoder.QualityLevel = JpegQualityLevel;
                }

                // メモリのストリームにセーブする
                MemoryStream ms = new MemoryStream();
                compressEncoder.Save(ms);
                ms.Flush();
                ms.Close();

                // ---------------------------------------------
                // 出力するファイルデータ　（調整したものを保存する）
                // ---------------------------------------------
                byte[] buffer = ms.ToArray();

                // ファイルを保存する
                FileStream fileStream = new FileStream(strImageFile, FileMode.Create);
                fileStream.Write(buffer, 0, buffer.Length);
                fileStream.Close();
            }
        }
    }
}

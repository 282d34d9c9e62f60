/*
 * Turns one image file into three output files: a zlib-compressed CMYK pixel buffer, a
 * zlib-compressed one-byte-per-pixel alpha mask, and a text file holding the width and height.
 * initialize must run first, because it fills the shared folder paths, opens the optional
 * CMYK-to-RGB lookup file and builds the sRGB-to-CMYK transform. The caller then sets the path
 * fields and flags and calls ConvertImage. ConvertImage loads the image, decrypting it through
 * CryptLibrary when asked, optionally recolors it, and writes the outputs. The lookup reader and
 * dictionary are static, so all instances share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Security.Cryptography;
using Ionic.Zlib;

namespace BackIllustMake
{
    class MakeIllustImage
    {
        /// <summary>
        /// When true and strChangeColor is not empty, ConvertImage repaints every non-transparent
        /// pixel in that one color before conversion.
        /// </summary>
        public bool ForIllust = false;
        /// <summary>
        /// When true, LoadImage treats the file as bytes produced by CryptLibrary and decrypts them
        /// with ILLUST_PASSWORD before decoding.
        /// </summary>
        public bool UseDecrypt = false;

        /// <summary>
        /// initialize sets this to the user's roaming application-data folder plus a subfolder;
        /// AppDataDirStatic gets the same value and is the one CmykStringToColor reads.
        /// </summary>
        static public string AppDataDir = "";
        static public string AppDataDirStatic = "";
        static string ILLUST_PASSWORD = "ILLUST_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Transform built by InitColorProfile, from sRGB to the CMYK space of strIccFile;
        /// MakeBitmapCMYK reuses it for every uncached color.
        /// </summary>
        public IntPtr IccProfileTransform;
        public string DefaultIccFile = "JapanColor2001Coated.icc";
        public string strImageFileName = "";
        /// <summary>
        /// Four comma-separated CMYK percentages, such as "0,100,100,0", passed to
        /// CmykStringToColor.
        /// </summary>
        public string strChangeColor = "";

        public string strIccFile = "";

        /// <summary>
        /// The three output paths; ConvertImage opens each with FileMode.Create, so existing files
        /// are replaced.
        /// </summary>
        public string strImageFile = "";
        public string strGrayFile = "";
        public string strParamFile = "";

        /// <summary>
        /// Stays null when the lookup file is missing, which sends CmykStringToColor to its ICC
        /// route; when the file exists it stays open for later seeks.
        /// </summary>
        static public BinaryReader Cmyk2RgbReader = null;
        /// <summary>
        /// Checked first by CmykStringToColor; each value must hold at least three bytes, read as
        /// red, green and blue.
        /// </summary>
        static public Dictionary<string, byte[]> dicCmyk2Rgb = new Dictionary<string, byte[]>();

        /// <summary>
        /// Must run before ConvertImage, because MakeBitmapCMYK uses the transform built here; the
        /// lookup file is opened only if it exists.
        /// </summary>
        public void initialize()
        {
            AppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            AppDataDir += "\\Raltaza";
            AppDataDirStatic = AppDataDir;
            string dataFile = AppDataDir + "\\Cmyk2Rgb.Dat";
            if ( File.Exists(dataFile) )
                Cmyk2RgbReader = new BinaryReader(File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.Read));

            strIccFile = AppDataDir + "\\ICC\\" + DefaultIccFile;
            IccProfileTransform = InitColorProfile(strIccFile);
        }

        /// <summary>
        /// Builds a transform from the system's standard sRGB profile to the given ICC file. nSize
        /// is counted in bytes, two per UTF-16 character, so 256 characters give 512. The profiles
        /// are passed source first, then target, with a single intent value of 0.
        /// </summary>
        IntPtr InitColorProfile(string strIccFile)
        {
            StringBuilder profileName = new StringBuilder(256);
            uint nSize = (uint)(profileName.Capacity * 2);

            WinColorSys.GetStandardColorSpaceProfile(0, WinColorSys.LogicalColorSpace.sRGB, profileName, ref nSize);
            WinColorSys.ProfileFilename sInProfile = new WinColorSys.ProfileFilename(profileName.ToString());
            IntPtr handleIn = WinColorSys.OpenColorProfile(sInProfile, (uint)WinColorSys.AccessMode.Read,
                                                             WinColorSys.FileShare.Read, WinColorSys.CreateDisposition.OpenExisting);

            WinColorSys.ProfileFilename sOutProfile = new WinColorSys.ProfileFilename(strIccFile);
            IntPtr handleOut = WinColorSys.OpenColorProfile(sOutProfile, (uint)WinColorSys.AccessMode.Read,
                                                             WinColorSys.FileShare.Read, WinColorSys.CreateDisposition.OpenExisting);

            IntPtr[] lphProfiles = { handleIn, handleOut };
            uint[] lpdwIntents = { 0 };
            IntPtr hTransform = WinColorSys.CreateMultiProfileTransform(lphProfiles, 2, lpdwIntents, 1, 
                                WinColorSys.ColorTransformMode.BestMode, 0);
            return hTransform;
        }

        /// <summary>
        /// Recoloring happens before both encodings, so the CMYK buffer and the mask come from the
        /// same bitmap. Neither compressed buffer stores its size, which is why the parameter file
        /// records it. The method returns true whenever it finishes; failures surface as
        /// exceptions.
        /// </summary>
        public bool ConvertImage()
        {
            BitmapImage bimORG = LoadImage(strImageFileName);
            if (ForIllust && strChangeColor != "")
                bimORG = ChangeColorForImage(bimORG, strChangeColor, Colors.Transparent);

            byte[] byBitmap = MakeBitmapCMYK(bimORG);
            string path = Path.GetTempPath();
            FileStream fs = new FileStream(strImageFile, FileMode.Create);
            fs.Write(byBitmap, 0, byBitmap.Length);
            fs.Close();

            byBitmap = MakeGrayBitmap(bimORG);
            fs = new FileStream(strGrayFile, FileMode.Create);
            fs.Write(byBitmap, 0, byBitmap.Length);
            fs.Close();

            StreamWriter sw = new StreamWriter(strParamFile);
            // Writes one line such as "640,480" for a 640 by 480 image.
            sw.WriteLine(string.Format("{0},{1}", bimORG.PixelWidth, bimORG.PixelHeight));
            sw.Close();
            return true;
        }

        /// <summary>
        /// Reads the whole file into memory first so that decryption works on the full buffer.
        /// OnLoad caching makes EndInit decode all pixels inside the using block. Freeze makes the
        /// result read-only so it can be shared across threads.
        /// </summary>
        private BitmapImage LoadImage(string strFileName)
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();

            using (FileStream fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, (int)fs.Length);
                MemoryStream ms = null;
                if (UseDecrypt)
                {
                    // Uses the same password-derived key and IV as EncryptBinary, so only data
                    // encrypted with this password decodes.
                    byte[] decryptBuffer = CryptLibrary.DecryptBinary(bytes, ILLUST_PASSWORD);
                    ms = new MemoryStream(decryptBuffer);
                }
                else
                    ms = new MemoryStream(bytes);
                bi.StreamSource = ms;
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.None;
                bi.EndInit();
                bi.Freeze();
            }
            return bi;
        }

        /// <summary>
        /// Accepts either an Image control or a BitmapSource. With a control, the control's Source
        /// is replaced by the recolored bitmap as a side effect. The returned BitmapImage is
        /// produced from the same pixels.
        /// </summary>
        public BitmapImage ChangeColorForImage(object image, string ChgColorCmyk, Color OrgColor)
        {
            WriteableBitmap writable;
            Color ChgColor = CmykStringToColor(ChgColorCmyk);
            if (image.GetType() == typeof(Image))
                writable = new WriteableBitmap(new FormatConvertedBitmap((BitmapSource)((Image)image).Source, PixelFormats.Bgra32, null, 0));
            else
                writable = new WriteableBitmap(new FormatConvertedBitmap((BitmapSource)image, PixelFormats.Bgra32, null, 0));
            // Converted to 32-bit BGRA, so each pixel is one int: alpha in the top byte, then red,
            // green and blue.
            int[] pixels = new int[writable.PixelWidth * writable.PixelHeight];

            // Convert external Images to Writable Bitmap
            writable.CopyPixels(pixels, writable.BackBufferStride, 0);
            writable.Lock();

            // Packs each color into the same A,R,G,B int layout that Bgra32 pixels use; for
            // example, opaque red becomes 0xFFFF0000.
            int nOrgColor = (OrgColor.A << 24) | (OrgColor.R << 16) | (OrgColor.G << 8) | (OrgColor.B);
            int nNewColor = (ChgColor.A << 24) | (ChgColor.R << 16) | (ChgColor.G << 8) | (ChgColor.B);
            for (int h = 0, index = 0; h < writable.PixelHeight; h++)
            {
                for (int w = 0; w < writable.PixelWidth; w++)
                {
                    // Only the alpha byte is tested, so a pixel at alpha 1 is replaced just as one
                    // at 255. The new value carries ChgColor's own alpha, so soft edges take on
                    // that alpha.
                    if ( (pixels[index + w] & 0xff000000) != 0 )
                        pixels[index + w] = nNewColor;
                }
                // Advances one row; the int buffer has no row padding, so index + w equals h *
                // width + w.
                index += writable.PixelWidth;
            }

            writable.WritePixels(new Int32Rect(0, 0, writable.PixelWidth, writable.PixelHeight), pixels, writable.BackBufferStride, 0);
            writable.Unlock();
            if (image.GetType() == typeof(Image))
                ((Image)image).Source = writable;
            // Re-encodes through PNG so callers get a frozen BitmapImage, the same kind LoadImage
            // returns.
            return ConvertWriteableBitmapToBitmapImage(writable);
        }

        /// <summary>
        /// Encodes the bitmap to PNG in memory and decodes it back; OnLoad makes EndInit read all
        /// pixels before the using block disposes the stream.
        /// </summary>
        public BitmapImage ConvertWriteableBitmapToBitmapImage(WriteableBitmap wbm)
        {
            BitmapImage bi = new BitmapImage();
            using ( MemoryStream stream = new MemoryStream() )
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wbm));
                encoder.Save(stream);
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = stream;
                bi.EndInit();
                bi.Freeze();
            }
            return bi;
        }

        /// <summary>
        /// Resolves a "C,M,Y,K" percentage string to an RGB color by the first route that applies:
        /// the in-memory dictionary, then the lookup file, then conversion through an ICC profile.
        /// </summary>
        public static Color CmykStringToColor( string strColor )
        {
            if (dicCmyk2Rgb.ContainsKey(strColor))
            {
                Byte[] b = dicCmyk2Rgb[strColor];
                return Color.FromRgb(b[0], b[1], b[2]);
            }
            else
            {
                // Expects four comma-separated numbers; fewer throw IndexOutOfRangeException, and
                // non-numeric text throws FormatException.
                string[] strValues = strColor.Split(',');
                if (Cmyk2RgbReader != null)
                {
                    int cyan = int.Parse(strValues[0]);
                    int magenta = int.Parse(strValues[1]);
                    int yellow = int.Parse(strValues[2]);
                    int black = int.Parse(strValues[3]);
                    // The lookup file holds 7-byte records, one per CMYK combination, with 101
                    // steps per channel (0 to 100), ordered cyan, magenta, yellow, black. For
                    // "10,0,0,0" the offset is 10 × 1030301 × 7 = 72121070.
                    long offset = (cyan * 101L * 101L * 101L + magenta * 101L * 101L + yellow * 101L + black) * 7L;
                    Cmyk2RgbReader.BaseStream.Seek(offset, SeekOrigin.Begin);
                    var bytes = new byte[7];
                    Cmyk2RgbReader.Read(bytes, 0, 7);
                    // Bytes 4 to 6 of the record are read as red, green and blue.
                    return Color.FromRgb(bytes[4], bytes[5], bytes[6]);
                }
                else
                {
                    float[] cmykcomponents = new float[4];
                    // Converts the percentages to fractions from 0 to 1 before passing them to
                    // Color.FromValues with the profile.
                    cmykcomponents[0] = float.Parse(strValues[0]) / 100.0f;
                    cmykcomponents[1] = float.Parse(strValues[1]) / 100.0f;
                    cmykcomponents[2] = float.Parse(strValues[2]) / 100.0f;
                    cmykcomponents[3] = float.Parse(strValues[3]) / 100.0f;

                    // Uses a profile named here rather than DefaultIccFile, resolved under the
                    // shared ICC folder.
                    return Color.FromValues(cmykcomponents, new Uri(AppDataDirStatic + "\\ICC\\JapanColor2011Coated.icc"));
                }
            }
        }

        /// <summary>
        /// Produces four bytes per pixel, C, M, Y and K, in row order, then zlib-compresses them.
        /// Alpha is dropped here; MakeGrayBitmap writes it separately.
        /// </summary>
        private byte[] MakeBitmapCMYK(BitmapSource imageSource)
        {
            WriteableBitmap bitmap = null;
            // Caches translated values per distinct ARGB int, so an image with few colors calls
            // TranslateColors only a few times. Pixels that differ only in alpha get separate
            // entries.
            Dictionary<int, ushort[]> dictionay = new Dictionary<int,ushort[]>();

            // Convert external Images to Writable Bitmap
            bitmap = new WriteableBitmap(new FormatConvertedBitmap(imageSource, PixelFormats.Bgra32, null, 0));
            int[] pixels = new int[bitmap.PixelWidth * bitmap.PixelHeight];
            
            // Copy WritableBitmap to an integer buffer
            bitmap.CopyPixels(pixels, bitmap.BackBufferStride, 0);

            // Lock the Writable Bitmap and manipulate the pixels (I have been unable to use it as a ByteArray
            bitmap.Lock();

            var bytes = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];

            WinColorSys.RGBColor[] sRGBColors = new WinColorSys.RGBColor[1] { new WinColorSys.RGBColor() };
            WinColorSys.CMYKColor[] CMYKColors = new WinColorSys.CMYKColor[1] { new WinColorSys.CMYKColor() };

            for (int h = 0, index = 0; h < pixels.Length; h++, index += 4)
            {
                // Widens each 8-bit channel to 16 bits by multiplying by 256, so 255 becomes 65280
                // and 0 stays 0.
                sRGBColors[0].red = (ushort)(((pixels[h] & 0x00ff0000) >> 16) * 256);
                sRGBColors[0].green = (ushort)(((pixels[h] & 0x0000ff00) >> 8) * 256);
                sRGBColors[0].blue = (ushort)(((pixels[h] & 0x000000ff)) * 256);

                ushort[] values;
                if (dictionay.ContainsKey(pixels[h]))
                {
                    values = dictionay[pixels[h]];
                    CMYKColors[0].cyan = values[0];
                    CMYKColors[0].magenta = values[1];
                    CMYKColors[0].yellow = values[2];
                    CMYKColors[0].black = values[3];
                }
                else
                {
                    WinColorSys.TranslateColors(IccProfileTransform, sRGBColors, 1,
                          WinColorSys.ColorType.RGB, CMYKColors, WinColorSys.ColorType.CMYK);

                    values = new ushort[] { CMYKColors[0].cyan, CMYKColors[0].magenta, CMYKColors[0].yellow, CMYKColors[0].black };
                    dictionay.Add(pixels[h], values);
                }

                // Narrows back to 8 bits by dividing by 256 and truncating, so 65535 gives 255 and
                // 255 gives 0.
                bytes[index] = (byte)(CMYKColors[0].cyan / 256.0);
                bytes[index + 1] = (byte)(CMYKColors[0].magenta / 256.0);
                bytes[index + 2] = (byte)(CMYKColors[0].yellow / 256.0);
                bytes[index + 3] = (byte)(CMYKColors[0].black / 256.0);
            }

            bitmap.Unlock();

            MemoryStream ms = new MemoryStream(bytes);
            MemoryStream msDest = new MemoryStream();
            var zs = new ZlibStream(msDest, CompressionMode.Compress, CompressionLevel.BestCompression);

            ms.Seek(0, SeekOrigin.Begin);
            ms.CopyTo(zs);
            // Closing the zlib stream writes out its remaining data. msDest is read only
            // afterwards, and MemoryStream.ToArray works even on a closed stream.
            zs.Close();
            zs.Dispose();

            var zlibCompressed = msDest.ToArray();
            msDest.Close();
            msDest.Dispose();

            return zlibCompressed;
        }

        /// <summary>
        /// Writes one byte per pixel holding only the alpha channel, so the result is a
        /// transparency mask: alpha 0x80 gives 128 and full transparency gives 0. Color is ignored,
        /// and the bytes are zlib-compressed as in MakeBitmapCMYK.
        /// </summary>
        private byte[] MakeGrayBitmap(BitmapSource imageSource)
        {
            WriteableBitmap bitmap = null;

            // Convert external Images to Writable Bitmap
            bitmap = new WriteableBitmap(new FormatConvertedBitmap(imageSource, PixelFormats.Bgra32, null, 0));
            int[] pixels = new int[bitmap.PixelWidth * bitmap.PixelHeight];

            // Copy WritableBitmap to an integer buffer
            bitmap.CopyPixels(pixels, bitmap.BackBufferStride, 0);

            // Lock the Writable Bitmap and manipulate the pixels (I have been unable to use it as a ByteArray
            bitmap.Lock();

            byte[] bytes = new byte[bitmap.PixelWidth * bitmap.PixelHeight];

            for (int h = 0, index = 0; h < pixels.Length; h++, index++)
            {
                // Both branches store the alpha byte, so a zero alpha yields 0 either way.
                if ((pixels[h] & 0xff000000) == 0 )
                    bytes[index] = 0;
                else
                    bytes[index] = (byte)((pixels[h] & 0xff000000) >> 24);
            }

            bitmap.Unlock();

            MemoryStream ms = new MemoryStream(bytes);
            MemoryStream msDest = new MemoryStream();
            var zs = new ZlibStream(msDest, CompressionMode.Compress, CompressionLevel.BestCompression);

            ms.Seek(0, SeekOrigin.Begin);
            ms.CopyTo(zs);
            zs.Close();
            zs.Dispose();

            var zlibCompressed = msDest.ToArray();
            msDest.Close();

            return zlibCompressed;
        }
    }
}

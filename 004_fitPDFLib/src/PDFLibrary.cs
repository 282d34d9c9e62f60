/*
 * Builds a PDF file from pages, fonts and images collected by the caller. init creates the shared
 * GlobalVariables object that every page, image and output step reads, and can also open an
 * sRGB-to-ICC color transform. createPage and CreateImageInstance hand out objects bound to that
 * state. output reserves object numbers and renders each object into a byte array stored in global
 * under its number. Only at the end does it write those arrays to global.binWriter in ascending
 * number order, followed by resObj.out2Stream. Images are converted in-process with WPF, or by an
 * external helper executable through temp files when the process is 32-bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using System.Diagnostics;
using Ionic.Zlib;
using System.Windows.Media;

namespace fit.PDFLib
{
    // 外部アプリ向けクラス
    public class PDFLibrary
    {
        /// <summary>
        /// Polled between steps of output and outputXObjects; returning true ends the run early
        /// with result 0, and the file is left as written so far.
        /// </summary>
        public delegate bool ToBeOutputIsStop();
        /// <summary>
        /// Raised after each image of a page is handled, duplicates included; the code here always
        /// passes 0.
        /// </summary>
        public delegate void CallbackImageRead(int StartIs1);
        /// <summary>
        /// Receives the bytes written so far and the total planned for the final write phase of
        /// output.
        /// </summary>
        public delegate void CallbackFileWrite(long writeEndByteCnt, long TotalByteCnt);
        /// <summary>
        /// Receives the base font name of the font whose objects failed to build, or of the font
        /// being handled when a stop is requested.
        /// </summary>
        public delegate void CallbackGetErrorFontName(string errorFontName);
        /// <summary>
        /// Receives the exception message when output ends with one of the two font file
        /// exceptions.
        /// </summary>
        public delegate void CallbackPDFTextWrite(string ErrorMessage);

        public event CallbackImageRead CallbackImageReadEvent = null;
        public event ToBeOutputIsStop ToBeOutputIsStopEvent = null;
        public event CallbackFileWrite CallbackFileWriteEvent = null;
        public event CallbackGetErrorFontName CallbackGetErrorFontNameEvent = null;
        public event CallbackPDFTextWrite CallbackPDFTextWriteEvent = null;

        /// <summary>
        /// Pages in creation order; a page's index in this list is the index used by pageObjList,
        /// GetSomeAreaBoxTexts, outputPageObj and outputXObjects.
        /// </summary>
        List<PDFPage> pageList = new List<PDFPage>();
        /// <summary>
        /// Created by init and shared with every page and image, so anything that reads it needs
        /// init to have run first.
        /// </summary>
        public GlobalVariables global = null;

        public PDFPageResources pdfPR = null;

        /// <summary>
        /// When true, resized images target DraftPrintResol dots per inch instead of 300, both in
        /// WPF scaling and in the /Resol argument of the helper process.
        /// </summary>
        public bool ForLbpPrint = false;
        public bool UseImageMerge = false;
        /// <summary>
        /// Used only when ForLbpPrint is true; it is cast to int for the helper's /Resol argument,
        /// so 200.7 becomes 200 there while WPF scaling uses the full value.
        /// </summary>
        public double DraftPrintResol = 200d;

        // コンストラクタ
        public PDFLibrary()
        {
        }

        // ------------------------------------------------------------------
        // Import: 初期化
        // ------------------------------------------------------------------
        public int init(string strFileName, string strIccFile) {
            // Any failure while building the state is logged, if global already exists, and turned
            // into -1; success returns 0.
            try {
                global = new GlobalVariables();
                global.pdfLibrary = this;

                // The color transform is built only for a non-empty ICC path. MakeBitmapCMYK later
                // passes IccProfileTrandform to TranslateColors, so CMYK bitmap output depends on
                // this step.
                if (strIccFile != null && strIccFile != "") global.IccProfileTrandform = InitColorProfile(strIccFile);
                global.PdfFileName = strFileName;
                global.fileMgr = new PDFileManager(strFileName, global);
                // Pointer size 4 means the process itself runs as 32-bit. Is32BitOS then routes
                // image scaling and conversion to the external helper executable instead of WPF.
                if (IntPtr.Size == 4) global.Is32BitOS = true;
            }
            catch (Exception e) {
                string st = e.ToString();
                if (global != null) global.printDebug(st, global.LOG_ERR);
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Overload without an ICC path, so no color transform is created.
        /// </summary>
        public int init(string strFileName) {
            return init(strFileName, null);
        }

        /// <summary>
        /// Builds a Windows color transform that runs from the system sRGB profile to the profile
        /// in the given ICC file, and returns its handle.
        /// </summary>
        private IntPtr InitColorProfile(string strIccFile) {
            StringBuilder strProfileOut = new StringBuilder(256);
            // The size passed is twice the 256-character capacity, 512, which is the byte size of
            // that many UTF-16 characters.
            UInt32 nSize = (UInt32)(strProfileOut.Capacity * 2);
            // Fills strProfileOut with the path of the standard sRGB profile, which becomes the
            // input side of the transform.
            WinColorSys.GetStandardColorSpaceProfile(0, WinColorSys.LogicalColorSpace.sRGB, strProfileOut, ref nSize);

            WinColorSys.ProfileFilename fileNamein = new WinColorSys.ProfileFilename(strProfileOut.ToString());
            IntPtr inProfile = WinColorSys.OpenColorProfile(fileNamein, (uint)WinColorSys.AccessMode.Read, WinColorSys.FileShare.Read, WinColorSys.CreateDisposition.OpenExisting);

            WinColorSys.ProfileFilename fileNameOut = new WinColorSys.ProfileFilename(strIccFile);
            IntPtr outProfile = WinColorSys.OpenColorProfile(fileNameOut, (uint)WinColorSys.AccessMode.Read, WinColorSys.FileShare.Read, WinColorSys.CreateDisposition.OpenExisting);

            // Order matters: the input profile comes first and the output profile second, so
            // colors convert from sRGB into the ICC file's color space.
            IntPtr[] colorprofiles = {inProfile , outProfile };
            // One intent is given for the whole chain, which is why the intent count passed below
            // is 1.
            uint[] intents = { (uint)WinColorSys.Intents.Perceptual };

            IntPtr trans = WinColorSys.CreateMultiProfileTransform(colorprofiles, 2, intents, 1, WinColorSys.ColorTransformMode.BestMode, 0);

            return trans;
        }

        public void SetColorProfile(string FileName)
        {

        }

        // ------------------------------------------------------------------
        // Import: ページの作成
        // ------------------------------------------------------------------
        public PDFPage createPage() {
            PDFPage page = new PDFPage(global);
            // Each page gets the shared global state and is appended, so pages appear in the PDF
            // in the order they are created.
            pageList.Add(page);
            return page;
        }

        // ------------------------------------------------------------------
        // Import: イメージクラスのインスタンスの作成
        // ------------------------------------------------------------------
        public PDFImage CreateImageInstance() {
            PDFImage img = new PDFImage();
            // Only global is set here; the image's other fields are left at their defaults.
            img.global = global;
            return img;
        }

        public void close() {
            // Only the writer is closed; global.binWriter is not cleared and still refers to the
            // closed writer afterwards.
            if (global.binWriter != null) global.binWriter.Close();
        }

        // ------------------------------------------------------------------
        // Import: PDFを出力する
        // ------------------------------------------------------------------
        public int output() {
            string strObj;
            byte[] btObj;

            try {
                // A stop request before anything is written returns 0, the same value as a
                // finished run.
                if (ToBeOutputIsStopEvent != null && ToBeOutputIsStopEvent()) { return 0; }

                // PDFヘッダー出力
                strObj = string.Format("%PDF-1.5\r\n");
                // The header string is converted into a fixed 256-byte buffer, and only its
                // character count is written. Each character is therefore expected to convert to
                // one byte, and the same pattern is used for every object string below.
                btObj = new byte[256];
                Utility.convertUnicode2ByteArray(strObj, ref btObj);
                global.binWriter.Write(btObj, 0, strObj.Length);
                // These bytes follow the header line and are written directly as raw bytes, not
                // through the string conversion.
                byte[] LastBytes = new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0D, 0x0A };
                global.binWriter.Write(LastBytes, 0, LastBytes.Length);

                // クリエイター情報出力
                outputCreator();

                // ページリスト0度参照の出力
                for(int i=0; i<pageList.Count; i++) {
                    // Two numbers are reserved per page before any page is written. The first is
                    // what the page dictionary cites as /Contents, and the second becomes the page
                    // dictionary itself, so /Kids in outputPages can point at pages not yet built.
                    // Example: page 0 getting 3 and 4 stores pageObjList[0]=3 and
                    // pageResList[3]=4.
                    int pgObj = global.resObj.getObjNum();
                    int xoObj = global.resObj.getObjNum();
                    // Add throws on a key already present. Calling output a second time on the
                    // same init state therefore throws here, and the run ends in the general catch
                    // with -1.
                    global.pageObjList.Add(i, pgObj);
                    global.pageResList.Add(pgObj, xoObj);
                }

                // ページリストの出力
                outputPages();


                // Page content is produced before the page dictionary. outputPageObj also assigns
                // numbers to fonts and images first met on that page, which is why fonts are
                // emitted only after every page has been processed.
                for(int i=0; i<pageList.Count; i++) {
                    if (ToBeOutputIsStopEvent != null && ToBeOutputIsStopEvent()) { return 0; }

                    PDFPage page = pageList[i];

                    // ページコンテンツ
                    page.output(i);

                    // ページオブジェクト
                    outputPageObj(i);
                }

                // Each font gets its Type0 font, descendant font, descriptor, ToUnicode map and
                // font file, in this order. outputFontData must run first because it reserves the
                // numbers the other four objects use and reference.
                if (global.pdfPR != null) {
                    for (int i = 0; i < global.pdfPR.getFontRefDataCount(); i++) {
                        try {
                            outputFontData(i);
                            outputDescendantFonts(i);
                            outputFontDescriptor(i);
                            outputToUnicode(i);
                            // outputFontFile2 catches its own exceptions and reports -1, which is
                            // returned straight from here without the file deletion done in the
                            // outer catch blocks.
                            if (outputFontFile2(i) == -1) return -1;
                        }
                        catch (Exception e) {
                            // An exception from the other font steps logs it along with the font
                            // name and tells CallbackGetErrorFontNameEvent. The run then ends with
                            // -1 from inside this inner catch, so the outer catch blocks do not
                            // run.
                            string st = e.ToString();
                            // PDF TEXTが作成できないエラー
                            if (global != null) global.printDebug(st, global.LOG_ERR);
                            global.printDebug("ERROR FONT名=" + global.pdfPR.getFontData(i).baseFontName, global.LOG_ERR);
                            if(CallbackGetErrorFontNameEvent != null && global.pdfPR.getFontData(i).baseFontName != null) CallbackGetErrorFontNameEvent(global.pdfPR.getFontData(i).baseFontName);
                            return -1;
                        }

                        // A stop request between fonts also reports the current font name before
                        // returning 0.
                        if (ToBeOutputIsStopEvent != null && ToBeOutputIsStopEvent()) {
                            if (CallbackGetErrorFontNameEvent != null && global.pdfPR.getFontData(i).baseFontName != null) CallbackGetErrorFontNameEvent(global.pdfPR.getFontData(i).baseFontName);
                            return 0;
                        }
                    }
                }

                // The ICC profile stream is stored only for PDF/X output, after all fonts, under a
                // freshly reserved number kept in global.IccObj.
                if (global.usePDFX) OutputIccProfile();

                // The total is computed only when a listener is attached, as the sum of all stored
                // object arrays, with numbers that have no data counting as 0.
                long TotalByteCnt = 0;
                long writeEndByteCnt = 0;
                if (CallbackFileWriteEvent != null) {
                    // Object numbers are walked from 1 up to getDicOutPutDataCount inclusive;
                    // numbers that were reserved but never given data add nothing.
                    for (int i = 1; i <= global.getDicOutPutDataCount(); i++) {
                        int dicCnt = global.getDicOutPutData(i) == null ? 0 : global.getDicOutPutData(i).Length;
                        TotalByteCnt += dicCnt;
                    }
                    // An initial report of 0 bytes lets the listener learn the total before
                    // writing starts.
                    CallbackFileWriteEvent(0, TotalByteCnt);
                }

                int reportedPer = 0;
                // Objects are written in ascending number order, whatever order they were built
                // in; reserved numbers with no data are skipped.
                for (int i = 1; i <= global.getDicOutPutDataCount(); i++) {
                    if (global.getDicOutPutData(i) == null) continue;
                    int cnt = global.getDicOutPutData(i).Length;
                    byte[] buffer = new byte[cnt];

                    // resObj.add is called once for each object actually written, just before its
                    // bytes go to the writer, and out2Stream is called only after the last one.
                    global.resObj.add(-1, TypeEnum.RESTYPE_RESOURCE, 0);
                    global.binWriter.Write(global.getDicOutPutData(i), 0, cnt);
                    if (ToBeOutputIsStopEvent != null && ToBeOutputIsStopEvent()) return 0;

                    // 進捗をコールバック
                    if (CallbackFileWriteEvent != null) {
                        writeEndByteCnt += cnt;
                        // Progress is reported in steps of at least 10 percent. Example: with a
                        // total of 1000 bytes and objects of 150 bytes, per is 15 after the first
                        // object, 0+10<=15, so it reports and stores 15. After the second, per is
                        // 30 and 25<=30, so it reports again. A final step too small to pass the
                        // threshold is not reported.
                        double per = (double)(writeEndByteCnt * 100) / (double)TotalByteCnt;
                        int per2 = (int)per;
                        if (reportedPer + 10 <= per2) {
                            CallbackFileWriteEvent(writeEndByteCnt, TotalByteCnt);
                            reportedPer = per2;
                        }
                    }

                }

                // What resObj has recorded is written after all object data; the writer stays open
                // until close is called.
                global.resObj.out2Stream(global.binWriter);

            }
            catch (FontFileNotFoundException e) {
                // Font file exceptions return -2 instead of -1 and also pass their message to
                // CallbackPDFTextWriteEvent.
                string st = e.Message;
                // The callback runs only when global exists and a listener is attached; logging
                // happens either way.
                if (global != null) if (CallbackPDFTextWriteEvent != null) {
                    CallbackPDFTextWriteEvent(st);
                }
                global.printDebug(st, global.LOG_ERR);
                // PDFファイルを削除
                try {
                    // The partly written PDF is closed and deleted. Failures while closing or
                    // deleting are swallowed, so the error code is still returned.
                    try {
                        global.binWriter.Close();
                    }
                    catch (Exception ex2) { }
                    File.Delete(global.PdfFileName);
                }
                catch (Exception ex) {; }
                return -2;
            }
            catch (FontFileErrorException e) {
                string st = e.Message;
                if (global != null) if (CallbackPDFTextWriteEvent != null) {
                    CallbackPDFTextWriteEvent(st);
                }
                global.printDebug(st, global.LOG_ERR);
                // PDFファイルを削除
                try {
                    try {
                        global.binWriter.Close();
                    }
                    catch (Exception ex2) { }
                    File.Delete(global.PdfFileName);
                }
                catch (Exception ex) {; }
                return -2;
            }
            catch (Exception e) {
               // Any other exception logs its message and stack trace, deletes the partly written
               // file and returns -1.
               string st = e.Message;
                if(global != null) {
                    global.printDebug(st, global.LOG_ERR);
                    global.printDebug(e.StackTrace, global.LOG_ERR);
                }
                // PDFファイルを削除
                try {
                    try {
                        global.binWriter.Close();
                    }
                    catch (Exception ex2) { }
                    File.Delete(global.PdfFileName);
                }
                catch (Exception ex) {; }
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Stores the profile named by global.IccFileName as a zlib-compressed stream object. This
        /// method reads global.IccFileName, not the path given to init, so that field must hold the
        /// file name by the time output runs.
        /// </summary>
        private void OutputIccProfile() {
            //ICCファイルの読み込み
            System.IO.FileStream fs = new System.IO.FileStream(global.IccFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            byte[] bufferIcc = new byte[fs.Length];
            // A single Read call is relied on to fill the whole buffer, which is sized to the file
            // length.
            fs.Read(bufferIcc, 0, (int)fs.Length);
            fs.Close();

            global.IccObj = global.resObj.getObjNum();
            MemoryStream ms = new MemoryStream();

            // /Length below is the compressed size from ConvertBinaryToFlateDecode, not the size
            // of the file on disk.
            byte[] content = ConvertBinaryToFlateDecode(bufferIcc);

            // /N 4 declares four color components for the profile.
            string str = string.Format("{0} 0 obj\r\n<< /Length {1} /N 4 /Filter /FlateDecode >>\r\nstream\r\n", global.IccObj, content.Length);
            byte[] btDic = new byte[512];
            Utility.convertUnicode2ByteArray(str, ref btDic);
            ms.Write(btDic, 0, str.Length);
            ms.Write(content, 0, content.Length);
            // A carriage return separates the compressed data from endstream, outside the counted
            // /Length.
            str = "\rendstream\r\nendobj\r\n";
            Utility.convertUnicode2ByteArray(str, ref btDic);
            ms.Write(btDic, 0, str.Length);
            // The bytes are stored under the reserved number and written to the file later by
            // output, in number order.
            global.setDicOutPutData(global.IccObj, ms.ToArray());

        }


        // ------------------------------------------------------------------
        // Import: 指定のフォント情報の出力
        // ------------------------------------------------------------------
        private void outputFontData(int i) {
            string strObj = null;
            byte[] btObj;


            // Embedded fonts reserve four more numbers: descendant font, descriptor, ToUnicode map
            // and font file. Non-embedded fonts reserve only the descendant font and descriptor,
            // so the ToUnicode and FontFile2 numbers are set only for embedded fonts.
            if (global.pdfPR.getIsEmbed(i)) {
                global.pdfPR.setRefFontsObjDescendantFonts(i, global.resObj.getObjNum());
                global.pdfPR.setFontsObjFontDescriptor(i, global.resObj.getObjNum());
                global.pdfPR.setRefFontsObjToUnicode(i, global.resObj.getObjNum());
                global.pdfPR.setRefFontsObjFontFile2(i, global.resObj.getObjNum());

                // The Type0 dictionary takes the number from getFontRefDataRefNum, which
                // outputPageObj assigned while building pages. It points at the descendant font
                // and ToUnicode objects reserved just above.
                strObj = string.Format("{0} 0 obj\r\n<<\r\n/Type /Font\r\n/Subtype /Type0\r\n/BaseFont /{1}\r\n/Encoding /{2}\r\n/DescendantFonts [ {3} 0 R ]\r\n/ToUnicode {4} 0 R" + ">>\r\nendobj\r\n",
                        global.pdfPR.getFontRefDataRefNum(i),
                        global.pdfPR.getFontData(i).baseFontName,
                        global.pdfPR.getFontData(i).EncodingName,
                        global.pdfPR.getRefFontsObjDescendantFonts(i),
                        global.pdfPR.getRefFontsObjToUnicode(i)
                        );
            }
            else {
                global.pdfPR.setRefFontsObjDescendantFonts(i, global.resObj.getObjNum());
                global.pdfPR.setFontsObjFontDescriptor(i, global.resObj.getObjNum());

                // Non-embedded fonts use baseFontName for both /BaseFont and /Name and carry no
                // /ToUnicode entry.
                strObj = string.Format("{0} 0 obj\r\n<<\r\n/Type /Font\r\n/Subtype /Type0\r\n/BaseFont /{1}\r\n/Name /{2} \r\n/Encoding /{3}\r\n/DescendantFonts [ {4} 0 R ]\r\n" + ">>\r\nendobj\r\n",
                        global.pdfPR.getFontRefDataRefNum(i),
                        global.pdfPR.getFontData(i).baseFontName,
                        global.pdfPR.getFontData(i).baseFontName,
                        global.pdfPR.getFontData(i).EncodingName,
                        global.pdfPR.getRefFontsObjDescendantFonts(i)
                        );
            }

            // A fixed 512-byte buffer is used, and only strObj.Length bytes of it are written.
            btObj = new byte[512];
            Utility.convertUnicode2ByteArray(strObj, ref btObj);
            MemoryStream ms = new MemoryStream();
            ms.Write(btObj, 0, strObj.Length);
            global.setDicOutPutData(global.pdfPR.getFontRefDataRefNum(i), ms.ToArray());
            return;
        }


        // ------------------------------------------------------------------
        // Import: 指定のフォント情報の出力
        // ------------------------------------------------------------------
        private void outputDescendantFonts(int i) {
            string wd = null, strObj;
            byte[] btObj;

            // Embedded fonts get the Identity ordering and a width array from createWidth.
            // Non-embedded fonts use the Japan1 ordering with an empty /W, so every glyph falls
            // back to /DW.
            if (global.pdfPR.getIsEmbed(i)) {
                wd = global.pdfPR.getFontData(i).createWidth();
                strObj = string.Format("{0} 0 obj\r\n<<\r\n/Type /Font\r\n/Subtype /CIDFontType2\r\n/BaseFont /{1}\r\n/FontDescriptor {2} 0 R\r\n/CIDSystemInfo\r\n<<\r\n/Registry (Adobe) /Ordering (Identity) /Supplement 0>>\r\n/DW {3}\r\n/W [ {4} ]\r\n>>\r\nendobj\r\n",
                        global.pdfPR.getRefFontsObjDescendantFonts(i),
                        global.pdfPR.getFontData(i).baseFontName,
                        global.pdfPR.getFontsObjFontDescriptor(i),
                        global.pdfPR.getFontData(i).DW,
                        wd
                        );
            }
            else {
                strObj = string.Format("{0} 0 obj\r\n<<\r\n/Type /Font\r\n/Subtype /CIDFontType2\r\n/BaseFont /{1}\r\n/FontDescriptor {2} 0 R\r\n/CIDSystemInfo\r\n<<\r\n/Registry (Adobe) /Ordering (Japan1) /Supplement 5>>\r\n/DW {3}\r\n/W [  ]\r\n>>\r\nendobj\r\n",
                        global.pdfPR.getRefFontsObjDescendantFonts(i),
                        global.pdfPR.getFontData(i).baseFontName,
                        global.pdfPR.getFontsObjFontDescriptor(i),
                        global.pdfPR.getFontData(i).DW);
            }

            // The buffer is sized from the string, four bytes per character, because the width
            // list makes its length vary from font to font.
            btObj = new byte[strObj.Length * 4];
            Utility.convertUnicode2ByteArray(strObj, ref btObj);
            MemoryStream ms = new MemoryStream();
            ms.Write(btObj, 0, strObj.Length);
            global.setDicOutPutData(global.pdfPR.getRefFontsObjDescendantFonts(i), ms.ToArray());
            return;
        }

        // ------------------------------------------------------------------
        // Import: 指定のフォント描画情報の出力
        // ------------------------------------------------------------------
        private void outputFontDescriptor(int i) {
            string strObj;
            byte[] btObj;
            // Only the embedded form adds /FontFile2, pointing at the number reserved in
            // outputFontData; every other field is the same in both branches.
            if (global.pdfPR.getIsEmbed(i)) {
                strObj = string.Format("{0} 0 obj\r\n<<\r\n/Type /FontDescriptor\r\n/Ascent {1}\r\n/CapHeight {2}\r\n/Descent {3}\r\n/Flags {4}\r\n/FontBBox [ {5} ]\r\n/FontName /{6}\r\n/ItalicAngle {7}\r\n/StemV {8}\r\n/FontFile2 {9} 0 R\n\r" + ">>\r\nendobj\r\n",
                      global.pdfPR.getFontsObjFontDescriptor(i),
                      global.pdfPR.getFontData(i).ascent,
                      global.pdfPR.getFontData(i).CapHeight,
                      global.pdfPR.getFontData(i).descent,
                      global.pdfPR.getFontData(i).Flags,
                      global.pdfPR.getFontData(i).FontBBox,
                      global.pdfPR.getFontData(i).baseFontName,
                      global.pdfPR.getFontData(i).ItalicAngle,
                      global.pdfPR.getFontData(i).stemV,
                      global.pdfPR.getRefFontsObjFontFile2(i)
                      );
            }
            else {
                strObj = string.Format("{0} 0 obj\r\n<<\r\n/Type /FontDescriptor\r\n/Ascent {1}\r\n/CapHeight {2}\r\n/Descent {3}\r\n/Flags {4}\r\n/FontBBox [ {5} ]\r\n/FontName /{6}\r\n/ItalicAngle {7}\r\n/StemV {8}\r\n" + ">>\r\nendobj\r\n",
                      global.pdfPR.getFontsObjFontDescriptor(i),
                      global.pdfPR.getFontData(i).ascent,
                      global.pdfPR.getFontData(i).CapHeight,
                      global.pdfPR.getFontData(i).descent,
                      global.pdfPR.getFontData(i).Flags,
                      global.pdfPR.getFontData(i).FontBBox,
                      global.pdfPR.getFontData(i).baseFontName,
                      global.pdfPR.getFontData(i).ItalicAngle,
                      global.pdfPR.getFontData(i).stemV
                      );
            }
            // A fixed 1024-byte buffer holds the converted descriptor text, and only strObj.Length
            // bytes are written.
            btObj = new byte[1024];
            Utility.convertUnicode2ByteArray(strObj, ref btObj);
            MemoryStream ms = new MemoryStream();
            ms.Write(btObj, 0, strObj.Length);
            global.setDicOutPutData(global.pdfPR.getFontsObjFontDescriptor(i), ms.ToArray());
            return;
        }

        /// <summary>
        /// Orders key/value pairs by Value ascending and ignores the key; equal values compare as
        /// 0, the shape List.Sort expects from a comparison.
        /// </summary>
        static int CompareKeyValuePair(KeyValuePair<char, int> x, KeyValuePair<char, int> y) {
            if (x.Value > y.Value)
                return 1;
            else if (x.Value < y.Value)
                return -1;
            else
                return 0;
        }

        // ------------------------------------------------------------------
        // Import: フォント情報の出力
        // ------------------------------------------------------------------
        private void outputToUnicode(int i) {
            // 使用文字数が0のときは出力はしない。
            if (global.pdfPR.getFontData(i).fGlyphTable.Count == 0) return;


            string str1, str3, str;
            string utfS = null;
            string utfE = null;
            // utfS and utfE record the first and last key in enumeration order and become the code
            // space range. The range therefore matches the table only when its keys are enumerated
            // from lowest to highest.
            bool utfFirstSet = false;

            StringBuilder strSb = new StringBuilder();
            // Each table entry becomes one bfchar line: the key as a four-digit hex code and the
            // value as UTF-16 hex. Example: key 'A' with value 0x3042 gives <0041> <3042>.
            foreach (KeyValuePair<char, int> kvp in global.pdfPR.getFontData(i).fGlyphTable) {
                strSb.Append("<");
                int x = Convert.ToInt32(kvp.Key);
                string y = x.ToString("X4");
                Console.WriteLine(y);
                strSb.Append(y);

                if (!utfFirstSet) {
                    utfS = y;
                    utfFirstSet = true;
                }
                utfE = y;

                strSb.Append("> <");

                int gid = Convert.ToInt32(kvp.Value);
                // A value above U+FFFF becomes a surrogate pair written as two four-digit groups;
                // for example, 0x20B9F gives D842DF9F. ConvertFromUtf32 throws for values outside
                // the Unicode range or inside the surrogate range, and output turns that into -1.
                string z = string.Concat(char.ConvertFromUtf32(gid).Select(u => ((int)u).ToString("X4")));     // U+FFFFを超える文字はサロゲートペアで書く
                strSb.Append(z);
                Console.WriteLine(z);
                strSb.Append(">\r");
            }

            // Only embedded fonts get a ToUnicode stream. For other fonts the entries built above
            // are discarded, which matches outputFontData reserving no ToUnicode number for them.
            if (global.pdfPR.getIsEmbed(i)) {
                // The CMap header declares one code space range from utfS to utfE, and a bfchar
                // count equal to the table size.
                str1 = string.Format("/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CIDSystemInfo <<\r/Registry (TT1+0) /Ordering (T42UV) /Supplement 0 >> def\r/CMapName /TT1+0 def\r/CMapType 2 def\r 1 begincodespacerange <{0}> <{1}> endcodespacerange\r {2} beginbfchar\r",
                    utfS,
                    utfE,
                    global.pdfPR.getFontData(i).fGlyphTable.Count);
                str3 = "endbfchar\rendcmap CMapName currentdict /CMap defineresource pop end end\r";
            }
            else {
                return;
            }
            str = str1 + strSb.ToString() + str3;
            byte[] btObj2 = new byte[str.Length * 4];
            Utility.convertUnicode2ByteArray(str, ref btObj2);

            // /Length uses str.Length, the character count of the CMap text, which equals its byte
            // count only when every character converts to one byte.
            string StreamHeader = string.Format("{0} 0 obj\r<<\r/Length {1}\r>>\rstream\n\r", global.pdfPR.getRefFontsObjToUnicode(i), str.Length);
            string StreamFooter = "\rendstream\rendobj\r\n";

            string strSumObj = StreamHeader + str + StreamFooter;
            byte[] btObj = new byte[strSumObj.Length * 4];
            Utility.convertUnicode2ByteArray(strSumObj, ref btObj);

            System.IO.MemoryStream osr = new System.IO.MemoryStream();
            osr.Write(btObj, 0, strSumObj.Length);

            global.setDicOutPutData(global.pdfPR.getRefFontsObjToUnicode(i), osr.ToArray());

        }

        // ------------------------------------------------------------------
        // Import: フォント ファイル情報の出力
        // ------------------------------------------------------------------
        private int outputFontFile2(int i) {
            try {
                byte[] font = null;

                // With no glyphs used, the font file object is not stored, and output skips its
                // reserved number when writing.
                if (global.pdfPR.getFontData(i).fGlyphTable.Count != 0) {
                    // The glyph table is passed to getFontFile2 as its input, and the returned
                    // bytes are embedded as is.
                    font = global.pdfPR.getFontData(i).getFontFile2(global.pdfPR.getFontData(i).fGlyphTable);
                }
                else {
                    return 0;
                }

                int fontLength = font.Length;
                // /Length and /Length1 both take the byte length of the returned font data, which
                // is written with no /Filter.
                string strObj1 = string.Format("{0} 0 obj\r<<\r/Length {1} /Length1 {1}\r>>\rstream\r", global.pdfPR.getRefFontsObjFontFile2(i), fontLength);
                string strObj3 = "\rendstream\rendobj\r";
                byte[] btObj = new byte[512];
                Utility.convertUnicode2ByteArray(strObj1, ref btObj);
                MemoryStream ms = new MemoryStream();
                ms.Write(btObj, 0, strObj1.Length);
                ms.Write(font, 0, font.Length);
                Utility.convertUnicode2ByteArray(strObj3, ref btObj);
                ms.Write(btObj, 0, strObj3.Length);
                global.setDicOutPutData(global.pdfPR.getRefFontsObjFontFile2(i), ms.ToArray());

            }
            catch (Exception e) {
                // Any failure is logged and reported with the font name and becomes -1, which
                // output returns at once.
                string st = e.ToString();
                if (global != null) {
                    global.printDebug(st, global.LOG_ERR);
                    global.printDebug("ERROR FONT名=" + global.pdfPR.getFontData(i).baseFontName, global.LOG_ERR);
                    if (CallbackGetErrorFontNameEvent != null && global.pdfPR.getFontData(i).baseFontName != null) CallbackGetErrorFontNameEvent(global.pdfPR.getFontData(i).baseFontName);
                }
                return -1;
            }

            return 0;
        }

        // ------------------------------------------------------------------
        //  Import: クリエーターの確保
        // ------------------------------------------------------------------
        private void outputCreator() {
            // The info object's number is reserved before any page numbers are reserved in output.
            global.infoObj = global.resObj.getObjNum();
            // Today carries a zero time of day, so the hour, minute and second fields always
            // format as 000000.
            DateTime dt = DateTime.Today;  // 出力を桁数固定にする
            string pdfxx = "";
            // Any type other than plain PDF adds conformance and version keys, both filled from
            // PDFXVersionStr, plus /Trapped /False.
            if (global.pdfXtype != GlobalVariables.PDFX_TYPE.PDF) pdfxx = string.Format("/GTS_PDFXConformance({0}) /GTS_PDFXVersion({1}) /Trapped /False\r\n", global.PDFXVersionStr, global.PDFXVersionStr);
            // Each field is zero-padded to a fixed width, the year to four digits and the rest to
            // two, so the text is always fourteen digits; month 3, for instance, prints as 03.
            string tmpS = "{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}";
            string timeString = string.Format(tmpS, dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            // Creation and modification dates are the same string, and the time zone suffix is
            // literal text in the format, not read from the machine.
            string strObj = string.Format("{0} 0 obj\r\n<< /Author(Sample Press)\r\n/CreationDate(D:{1}+09'00')\r\n/ModDate(D:{2}+09'00')\r\n/Producer (Sample Press)\r\n/Creator (Sample Press)\r\n{3}>>\r\nendobj\r\n",
                global.infoObj,
                timeString,
                timeString,
                pdfxx);

            byte[] btObj = new byte[512];
            Utility.convertUnicode2ByteArray(strObj, ref btObj);
            MemoryStream ms = new MemoryStream();
            ms.Write(btObj, 0, strObj.Length);
            global.setDicOutPutData(global.infoObj, ms.ToArray());
            return;
        }

        // ========================================================================
        //
        //  以下、内部的なメソッド
        //
        // ========================================================================

        // === 指定ページが含む複写させない領域の描画命令のテキストを取得する ===
        // ページオブジェクトdictionaryに入れる描画領域 MediaBoxに加えてCropBox、TrimBox、BleedBoxを返す。
        // このうちCropBox、TrimBox、BleedBoxは、MediaBoxの内側に入るように設定する必要がある。
        public static double MMtoPoint(double mm) {
            // Millimetres to points at 72 points per 25.4 mm: 210 mm gives about 595.276 and 297
            // mm about 841.890.
            return (mm / 25.4 * 72);
        }

        public string GetSomeAreaBoxTexts(int pageIdx) {
            PDFPage page = pageList[pageIdx];
            // Crop marks add a 10 mm margin on every side when global.UseTombo is set, and the
            // four Trim values widen the sheet further.
            double TomboLength = global.UseTombo ? 10 : 0;

            // ここで、各エリアを作成する
            Rect fMediaBox = new Rect(0, 0, MMtoPoint(210 + TomboLength * 2 + global.TrimLeft + global.TrimRight), MMtoPoint(297 + TomboLength * 2 + global.TrimTop + global.TrimBottom));
            Rect fCropBox = new Rect(0, 0, MMtoPoint(210 + TomboLength * 2 + global.TrimLeft + global.TrimRight), MMtoPoint(297 + TomboLength * 2 + global.TrimTop + global.TrimBottom));
            // The TrimBox starts after the mark margin plus the left and bottom trim. With marks
            // on and trims 0, it spans 10,10 to 220,307 mm, about 28.346 to 623.622 and 28.346 to
            // 870.236 points.
            Rect fTrimBox = new Rect(MMtoPoint(TomboLength + global.TrimLeft), MMtoPoint(TomboLength + global.TrimBottom), MMtoPoint(210 + TomboLength + global.TrimLeft), MMtoPoint(297 + TomboLength + global.TrimBottom));
            // The BleedBox starts at the mark margin alone and reaches 210 mm plus margin plus
            // both trims, so it encloses the TrimBox whenever the trims are not negative.
            Rect fBleedBox = new Rect(MMtoPoint(TomboLength), MMtoPoint(TomboLength), MMtoPoint(210 + TomboLength + global.TrimLeft + global.TrimRight), MMtoPoint(297 + TomboLength + global.TrimTop + global.TrimBottom));

            // These values are stored in global and overwritten on each call; they come out the
            // same for every page because the size does not depend on pageIdx.
            global.TrimPosX = fTrimBox.X;
            global.TrimPosY = fTrimBox.Y;
            global.PaperSizePtY = MMtoPoint(297);

            string str = "[{0} {1} {2} {3}]";
            // global.MediaHeight receives the formatted height as a side effect of building the
            // MediaBox text.
            string MediaBoxText = string.Format(str,
                                Utility.GetNumStr(fMediaBox.X, "F3"),
                                Utility.GetNumStr(fMediaBox.Y, "F3"),
                                Utility.GetNumStr(fMediaBox.Width, "F3"),
                                global.MediaHeight = Utility.GetNumStr(fMediaBox.Height, "F3"));

            string str2 = "[{0} {1} {2} {3}]";
            string cropBoxText = string.Format(str2,
                                Utility.GetNumStr(fCropBox.X, "F3"),
                                Utility.GetNumStr(fCropBox.Y, "F3"),
                                Utility.GetNumStr(fCropBox.Width, "F3"),
                                Utility.GetNumStr(fCropBox.Height, "F3"));

            string str3 = "[{0} {1} {2} {3}]";
            string trimBoxText = string.Format(str3,
                                Utility.GetNumStr(fTrimBox.X, "F3"),
                                Utility.GetNumStr(fTrimBox.Y, "F3"),
                                Utility.GetNumStr(fTrimBox.Width, "F3"),
                                Utility.GetNumStr(fTrimBox.Height, "F3"));

            string str4 = "[{0} {1} {2} {3}]";
            string bleedBoxText = string.Format(str4,
                                Utility.GetNumStr(fBleedBox.X, "F3"),
                                Utility.GetNumStr(fBleedBox.Y, "F3"),
                                Utility.GetNumStr(fBleedBox.Width, "F3"),
                                Utility.GetNumStr(fBleedBox.Height, "F3"));

            // ページオブジェクトdictionaryに入れるテキストを返す
            return string.Format("/MediaBox {0} /CropBox {1} /TrimBox {2} /BleedBox {3}", MediaBoxText, cropBoxText, trimBoxText, bleedBoxText);
        }


        // ------------------------------------------------------------------
        // ページオブジェクトの出力
        // ------------------------------------------------------------------
        private void outputPageObj(int pageIdx) {
            string strObj1, strObj3;
            string s_Image = "", s_Procset = "", s_Group = "", s_Alpha = "", s_ColorSpace = "";
            string s_ExtGState = "", s_Charset = "";

            // The box text is computed first, which also updates the trim position stored in
            // global.
            string SomeAreaBoxText = GetSomeAreaBoxTexts(pageIdx);

            StringBuilder sbCharset = new StringBuilder();

            // Fonts first used on this page get their object number here. Numbers assigned on an
            // earlier page are kept, so each font is numbered once per document, and
            // outputFontData later writes it under that number.
            if (global.pdfPR != null) {
                for (int i = 0; i < global.pdfPR.getFontRefDataCount(); i++) {
                    if (global.pdfPR.getFontRefDataRefNum(i) == 0) {
                        global.pdfPR.setFontRefDataRefNum(i, global.resObj.getObjNum());
                    }
                }
            }

            // Each pending transparency state becomes /EGSn, with the same opacity for stroke
            // (/CA) and fill (/ca), numbered from 1 on each page. Example with opacities 0.5 and
            // 1: /EGS1 << /CA 0.5 /ca 0.5>> /EGS2 << /CA 1 /ca 1>>. s_ExtGState keeps just these
            // entries, while s_Charset holds the complete /ExtGState block.
            if (global.ExtGSObjs.Count > 0) {
                StringBuilder sbAll = new StringBuilder();
                StringBuilder sb = new StringBuilder();
                sbAll.Append(" /ExtGState <<\r\n");
                for (int i = 0; i < global.ExtGSObjs.Count; i++) {
                    sb.Append(" /EGS" + (i + 1) + " << /CA ");
                    sb.Append(global.ExtGSObjs[i].Opacity);
                    sb.Append(" /ca ");
                    sb.Append(global.ExtGSObjs[i].Opacity);
                    sb.Append(">>");
                }
                s_ExtGState = sb.ToString();
                sbAll.Append(sb);
                sbAll.Append(">>");
                s_Charset = sbAll.ToString();
            }

            // An image is numbered only while its number is still 0, so an image that already has
            // a number keeps it.
            if (pageList[pageIdx].ImageObjNumList.Count > 0) {
                StringBuilder sb = new StringBuilder();
                sb.Append("\r\n/XObject << ");
                int cntBackIllust = 0, cntColor = 0;

                for (int i = 0; i < pageList[pageIdx].ImageObjNumList.Count; i++) {

                    if (pageList[pageIdx].ImageObjNumList[i] == 0) {
                        bool IsIndexFound = false;
                        PDFImage curImage = pageList[pageIdx].ImageList[i];
                        // Reuse is keyed by file name plus illustration color, so the same file
                        // with a different color gets its own objects.
                        string cachKey = curImage.FileName + "," + curImage.ChangeColor4Illust;
                        // 背景画像がすでに出力対象に登録されている場合
                        if (curImage.IsBackIllust && dicImageFileNameToIndex.ContainsKey(cachKey)) {
                            // 同じファイルがすでに存在する場合、そのオブジェクト番号を再利用
                            pageList[pageIdx].ImageObjNumList[i] = dicImageFileNameToIndex[cachKey];
                            // A duplicate also takes the soft mask number stored for the first use
                            // of its key, and IsDuplicateImage makes outputXObjects skip writing
                            // it again.
                            pageList[pageIdx].ImageObjNumList2[i] = dicImageFileNameToIndex2[cachKey];
                            curImage.IsDuplicateImage = true;
                        }
                        else {
                            // 現在生成しているobjectの次のobjectに出力するようにする
                            pageList[pageIdx].ImageObjNumList[i] = global.resObj.getObjNum();
                            // Only background illustrations are cached, so they are the only
                            // images shared between pages; the cache lives on this instance for
                            // the whole document.
                            if (curImage.IsBackIllust) dicImageFileNameToIndex.Add(cachKey, pageList[pageIdx].ImageObjNumList[i]);
                        }

                        // The JPEG test is a case-insensitive substring match on the file name.
                        string stre = pageList[pageIdx].ImageList[i].FileName.ToUpper();
                        if (curImage.IsDuplicateImage) cntBackIllust++;
                        else if (stre.Contains(".JPG") || stre.Contains(".JPEG")) {
                            // JPEGs count toward the transparency group only under PDF/X.
                            if (global.usePDFX) cntColor++;
                        }
                        else {
                            // Every other format gets a second number for its gray soft mask;
                            // outputXObjects stores the mask there, and the main image names it in
                            // /SMask.
                            pageList[pageIdx].ImageObjNumList2[i] = global.resObj.getObjNum();
                            cntBackIllust++;
                            if (!dicImageFileNameToIndex2.ContainsKey(cachKey)) dicImageFileNameToIndex2.Add(cachKey, pageList[pageIdx].ImageObjNumList2[i]);
                        }
                    }

                    // Names follow list position, so the third image on the page is /Im3, whether
                    // its number is new or reused.
                    sb.Append(string.Format(" /Im{0} {1} 0 R", (i + 1), pageList[pageIdx].ImageObjNumList[i]));
                }

                sb.Append(" >>\r\n");
                s_Image = sb.ToString();                        // この段階でsbは閉じている

                // The black-and-white and indexed procsets are added whenever a duplicate or
                // non-JPEG image is present.
                s_Procset = cntBackIllust == 0 ? " /ImageC" : " /ImageC /ImageB /ImageI";

                // A transparency group in DeviceCMYK is added when the page has such images or,
                // under PDF/X, JPEGs.
                if (cntBackIllust > 0 || cntColor > 0) {
                    s_Group = "/Group << /Type /Group /S /Transparency /CS /DeviceCMYK /I false /K false >> /Tabs /S /StructParents 0\r\n";

                    // The shared graphics state object is created once per document, with -1
                    // meaning not yet created. Its content depends on whether the page that
                    // creates it has PDF/X JPEGs, and later pages reuse it unchanged.
                    if (global.extGStateObj == -1) {
                        global.extGStateObj = global.resObj.getObjNum();
                        string strObj = string.Format("{0} 0 obj\r\n<< /AIS false /BM /Normal /CA 1.0 /OP false /OPM 1 /SA true /SMask /None /Type /ExtGState /ca 1.0 /op false >>\r\nendobj\r\n",
                            global.extGStateObj);
                        if (cntColor > 0) strObj = string.Format("{0} 0 obj\r\n<< /Type /ExtGState /SA false /SM .02 /OP false /op false /OPM 1 >>\r\nendobj\r\n",
                            global.extGStateObj);
                        byte[] btObjExt = new byte[512];
                        Utility.convertUnicode2ByteArray(strObj, ref btObjExt);
                        MemoryStream ms1 = new MemoryStream();
                        ms1.Write(btObjExt, 0, strObj.Length);
                        global.setDicOutPutData(global.extGStateObj, ms1.ToArray());
                    }

                    // /GS0 names the shared object, and the page's own /EGSn entries follow in the
                    // same dictionary.
                    s_Alpha = string.Format("/ExtGState << /GS0 {0} 0 R {1} >>\r\n", global.extGStateObj, s_ExtGState);
                }
            }
            // Even without images that need /GS0, any /EGSn entries still get an /ExtGState
            // dictionary of their own.
            if (s_Alpha == "" && s_ExtGState.Length > 0) s_Alpha = string.Format("/ExtGState << {0} >>\r\n", s_ExtGState);

            if (global.usePDFX) {
                //----- ColorSpaceObjとPropertiesObj
                if (!global.ReadyOutPagePDFX) {
                    // Under PDF/X, every page refers to one separation color space and one
                    // properties object, created on the first page; ReadyOutPagePDFX then stops
                    // them from being built again.
                    global.ColorSpaceObj = global.resObj.getObjNum();
                    global.PropertiesObj = global.resObj.getObjNum();

                    strObj1 = string.Format("{0} 0 obj\r\n[/Separation/All/DeviceGray<</C0[1.0]/C1[0.0]/Domain[0 1]/FunctionType 2/N 1.0/Range[0.0 1.0]>>]\r\nendobj\r\n", global.ColorSpaceObj);
                    byte[] btObj1 = new byte[512];
                    Utility.convertUnicode2ByteArray(strObj1, ref btObj1);
                    MemoryStream ms1 = new MemoryStream();
                    ms1.Write(btObj1, 0, strObj1.Length);
                    global.setDicOutPutData(global.ColorSpaceObj, ms1.ToArray());

                    string strObj2 = string.Format("{0} 0 obj\r\n<</Color[20224 32768 65535]/Dimmed false/Editable true/Preview true/Printed true/Title(Layer 1)/Visible true>>\r\nendobj\r\n", global.PropertiesObj);
                    Utility.convertUnicode2ByteArray(strObj2, ref btObj1);
                    MemoryStream ms2 = new MemoryStream();
                    ms2.Write(btObj1, 0, strObj2.Length);
                    global.setDicOutPutData(global.PropertiesObj, ms2.ToArray());

                    global.ReadyOutPagePDFX = true;
                }
                // /CS0 and /MC0 are the names page content uses for these two objects.
                s_ColorSpace = string.Format("/ColorSpace << /CS0 {0} 0 R >> /Properties << /MC0 {1} 0 R >> ", global.ColorSpaceObj, global.PropertiesObj);
            }


            // With fonts present, the dictionary is written in three pieces. The first runs up to
            // /Font <<, the second is the font entries gathered in sbCharset, and the third holds
            // procsets, images, graphics states, color space, group and the s_Charset block.
            if (global.pdfPR != null && global.pdfPR.getFontRefDataCount() > 0) {
                // フォント情報
                strObj1 = string.Format("{0} 0 obj\r\n<< /Type /Page\r\n/Contents {1} 0 R\r\n{2}\r\n/Parent {3} 0 R\r\n/Resources <</Font <<", global.pageResList[global.pageObjList[pageIdx]], global.pageObjList[pageIdx], SomeAreaBoxText, global.pagesObj);
                for (int i = 0; i < global.pdfPR.getFontRefDataCount(); i++) {
                    if (global.fontsObj == null) {
                        global.fontsObj = new List<int>();
                    }

                    // Every font known to the document is listed on every page, for example /F1 12
                    // 0 R, not only the fonts this page uses.
                    sbCharset.Append("/F" + global.pdfPR.getFontRefDataIndex(i) + " " + global.pdfPR.getFontRefDataRefNum(i) + " 0 R ");
                }
                strObj3 = string.Format(">>/ProcSet [/PDF /TEXT{0}]{1}{2}{3} >>\r\n{4}{5}>>\r\nendobj\r\n", s_Procset, s_Image, s_Alpha, s_ColorSpace, s_Group, s_Charset);
            }
            else {
                // フォント情報がない場合
                strObj1 = string.Format("{0} 0 obj\r\n<< /Type /Page\r\n/Contents {1} 0 R\r\n{2}\r\n/Parent {3} 0 R\r\n/Resources << {4} /ProcSet [/PDF /TEXT{5}]{6}{7} >>\r\n{8}>>\r\nendobj\r\n",
                    global.pageResList[global.pageObjList[pageIdx]],
                    global.pageObjList[pageIdx],
                    SomeAreaBoxText,
                    global.pagesObj,
                    s_ColorSpace,
                    s_Procset, s_Image, s_Alpha, s_Group);
                // Without fonts, the whole dictionary is the single string above, sbCharset stays
                // empty and there is no third piece.
                strObj3 = null;
            }



            MemoryStream ms = new MemoryStream();

            // The pieces are converted and appended in order into one array, which is stored under
            // the page dictionary's number.
            byte[] btObj = new byte[strObj1.Length * 2];
            Utility.convertUnicode2ByteArray(strObj1, ref btObj);
            ms.Write(btObj, 0, strObj1.Length);

            btObj = new byte[sbCharset.Length * 2];
            Utility.convertUnicode2ByteArray(sbCharset.ToString(), ref btObj);
            ms.Write(btObj, 0, sbCharset.ToString().Length);

            if (strObj3 != null) {
                btObj = new byte[strObj3.Length * 2];
                Utility.convertUnicode2ByteArray(strObj3, ref btObj);
                ms.Write(btObj, 0, strObj3.Length);
            }
            global.setDicOutPutData(global.pageResList[global.pageObjList[pageIdx]], ms.ToArray());

            // This page's image objects are stored right after its dictionary, using the numbers
            // assigned above.
            outputXObjects(pageIdx);

            // Pending graphics states are cleared so the next page numbers its /EGSn entries from
            // 1 again.
            global.ExtGSObjs.Clear();
        }


        // ============================================================================
        // 
        //  XObjectを出力
        // 
        // ============================================================================
        // image
        private void outputXObjects(int pageIdx) {
            PDFPage page = pageList[pageIdx];
            if (page.ImageObjNumList.Count == 0) return;
            for (int i = 0; i < page.ImageObjNumList.Count; i++) {
                // A stop request ends this page's image loop, and output checks again before the
                // next page.
                if (ToBeOutputIsStopEvent != null && ToBeOutputIsStopEvent()) return;

                // image作成
                PDFImage image = page.ImageList[i];

                // Duplicates were already stored on an earlier page, so only the progress callback
                // fires for them.
                if (image.IsDuplicateImage) {
                    if (CallbackImageReadEvent != null) CallbackImageReadEvent(0);
                    continue;
                }

                // CallGetImage is called for every image except background illustrations before
                // its data is used.
                if (!image.IsBackIllust) image.CallGetImage();

                // イメージバッファーを作成
                byte[] Buffer2 = null;
                int BufferCount = 0;
                int ImageWidth = 0;
                int ImageHeight = 0;
                string strObj2 = null;

                // DCT圧縮しているイメージかどうか判別
                string fname = image.FileName.ToUpper();

                // Files named as JPEG go through the DCT branches below; everything else becomes
                // Flate CMYK data with a gray soft mask.
                if (fname.Contains(".JPG") || fname.Contains(".JPEG")) {
                    // Monochrome JPEGs are written as 8-bit DeviceGray and are re-encoded only
                    // when a resize is requested.
                    if (image.Monochrome == 1) {
                        if (image.ImageResizeX != -1) {
                            // In a 32-bit process the helper does the scaling. It gets the temp
                            // file paths, target resolution, resize values, rotation, monochrome
                            // flag and source file, then writes the encoded image to the /Image
                            // file and width,height to the first line of the /Param file.
                            if (global.Is32BitOS) {
                                #region
                                Process ps = new Process();
                                ps.StartInfo.FileName = "BackIllustMake.exe";
                                string tempFileImage = System.IO.Path.GetTempFileName();
                                string tempFileParam = System.IO.Path.GetTempFileName();
                                StringBuilder sb = new StringBuilder();
                                sb.Append("/Image=\"" + tempFileImage + "\" /Param=\"" + tempFileParam + "\"");
                                sb.Append(string.Format(" /Resol={0}", ForLbpPrint ? (int)DraftPrintResol : 300));
                                sb.Append(string.Format(" /ResizeX={0} /ResizeY={1}", image.ImageResizeX, image.ImageResizeY));
                                sb.Append(string.Format(" /Rotation={0}", image.Rotation));
                                sb.Append(string.Format(" /Monochrome={0}", image.Monochrome));
                                sb.Append(" /File=\"" + image.FileName + "\"");

                                ps.StartInfo.Arguments = sb.ToString();
                                ps.Start();
                                // WaitForExit blocks until the helper ends, so both temp files are
                                // complete before they are read.
                                ps.WaitForExit();

                                using (FileStream fsm = new System.IO.FileStream(tempFileImage, System.IO.FileMode.Open)) {
                                    Buffer2 = new byte[BufferCount = (int)fsm.Length];
                                    fsm.Read(Buffer2, 0, (int)fsm.Length);
                                }
                                using (StreamReader sr = new StreamReader(tempFileParam)) {
                                    string line = sr.ReadLine();
                                    string[] sa = line.Split(',');
                                    // Example: a first line of 3000,2000 gives a width of 3000 and
                                    // a height of 2000.
                                    ImageWidth = int.Parse(sa[0]);
                                    ImageHeight = int.Parse(sa[1]);
                                }
                                // Both temp files are removed once read.
                                System.IO.File.Delete(tempFileImage);
                                System.IO.File.Delete(tempFileParam);
                                #endregion
                            }
                            else {
                                #region
                                // プリンター出力、ビットマップ画像保存の画像作成
                                int imageWidth = (int)((image.ImageResizeX / 96D) * (ForLbpPrint ? DraftPrintResol : 300));
                                int imageHeight = (int)((image.ImageResizeY / 96D) * (ForLbpPrint ? DraftPrintResol : 300));

                                // Target pixels are the resize value read as 96-dpi units and
                                // converted to the target dpi. Example: ImageResizeX 960 at 300
                                // dpi gives 960 / 96 * 300 = 3000 pixels; with OriginalW 6000, the
                                // scale is 0.5.
                                TransformedBitmap tb = new TransformedBitmap();
                                tb.BeginInit();
                                tb.Source = (BitmapSource)image.source;
                                // Only the width sets the scale, and the same factor applies to
                                // both axes, so the aspect ratio is kept.
                                double scale = (double)imageWidth / (double)image.OriginalW;
                                ScaleTransform st = new ScaleTransform(scale, scale, 0, 0);
                                tb.Transform = st;
                                tb.EndInit();

                                // Converting to Gray8 before encoding gives a one-channel JPEG
                                // that matches /DeviceGray.
                                FormatConvertedBitmap fcb = new FormatConvertedBitmap(tb, PixelFormats.Gray8, null, 0f);
                                BitmapFrame colorBitmapFrame = BitmapFrame.Create(fcb);
                                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                                encoder.Frames.Add(colorBitmapFrame);
                                MemoryStream ms1 = new MemoryStream();
                                encoder.Save(ms1);

                                ms1.Seek(0, System.IO.SeekOrigin.Begin);
                                image.Buffer = new byte[ms1.Length];
                                ms1.Read(image.Buffer, 0, (int)ms1.Length);
                                ms1.Close();

                                // OriginalW and OriginalH are replaced by the scaled size because
                                // the image header below reports them.
                                image.OriginalW = tb.PixelWidth;
                                image.OriginalH = tb.PixelHeight;
                                #endregion
                            }
                        }
                        // In a 32-bit process the header takes its size and length from the
                        // helper's output; otherwise it takes them from the image fields and
                        // image.Buffer.
                        strObj2 = string.Format("{0} 0 obj\r\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} /ColorSpace /DeviceGray /BitsPerComponent 8 /Length {3} /Filter /DCTDecode >>\r\nstream\r\n",
                        pageList[pageIdx].ImageObjNumList[i],
                        !global.Is32BitOS ? image.OriginalW : ImageWidth,
                        !global.Is32BitOS ? image.OriginalH : ImageHeight,
                        !global.Is32BitOS ? image.Buffer.Length : Buffer2.Length);

                        MemoryStream ms = new MemoryStream();
                        byte[] btObj1 = new byte[256];
                        Utility.convertUnicode2ByteArray(strObj2, ref btObj1);
                        ms.Write(btObj1, 0, strObj2.Length);

                        if (!global.Is32BitOS) ms.Write(image.Buffer, 0, image.Buffer.Length);
                        else ms.Write(Buffer2, 0, Buffer2.Length);

                        // A carriage return separates the image data from endstream.
                        string strObj4 = "\rendstream\r\nendobj\r\n";
                        Utility.convertUnicode2ByteArray(strObj4, ref btObj1);
                        ms.Write(btObj1, 0, strObj4.Length);
                        global.setDicOutPutData(pageList[pageIdx].ImageObjNumList[i], ms.ToArray());
                    }
                    else {
                        // RGBをPDF/Xではデバイス依存しないようにICCプロファイルを使用して変換する。
                        if (global.usePDFX) {
                            // Under PDF/X, color JPEGs are converted to CMYK through the ICC file.
                            // They are re-encoded as a CMYK JPEG when ImageFormat is JPEG, and
                            // stored as Flate-compressed CMYK pixels otherwise.
                            if (global.ImageFormat == GlobalVariables.ImageFormats.JPEG) {
                                byte[] imageBinary = null;


                                // The 64-bit path updates OriginalW and OriginalH when it resizes,
                                // while the 32-bit path returns the size through ImageWidth and
                                // ImageHeight.
                                if (!global.Is32BitOS) imageBinary = ConvertJpegRGBtoCMYK(image);
                                else imageBinary = ConvertJpegRGBtoCMYK_32Bit(image, ref ImageWidth, ref ImageHeight);


                                // /Decode [1 0 1 0 1 0 1 0] maps each of the four components from
                                // 1 down to 0, inverting every channel of the decoded data.
                                strObj2 = string.Format("{0} 0 obj\r\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} /Decode [1 0 1 0 1 0 1 0]" +
                                                            "/ColorSpace /DeviceCMYK /BitsPerComponent 8 /Length {3} /Filter /DCTDecode >>\r\nstream\r\n", pageList[pageIdx].ImageObjNumList[i],
                                                            !global.Is32BitOS ? image.OriginalW : ImageWidth,
                                                            !global.Is32BitOS ? image.OriginalH : ImageHeight,
                                                            imageBinary.Length
                                                                );

                                // In a 32-bit process, a forced collection releases the large
                                // arrays before the next image is handled.
                                if (global.Is32BitOS) System.GC.Collect();

                                MemoryStream ms = new MemoryStream();
                                byte[] btObj1 = new byte[256];
                                Utility.convertUnicode2ByteArray(strObj2, ref btObj1);
                                ms.Write(btObj1, 0, strObj2.Length);
                                ms.Write(imageBinary, 0, imageBinary.Length);
                                string strObj4 = "\rendstream\r\nendobj\r\n";
                                Utility.convertUnicode2ByteArray(strObj4, ref btObj1);
                                ms.Write(btObj1, 0, strObj4.Length);
                                global.setDicOutPutData(pageList[pageIdx].ImageObjNumList[i], ms.ToArray());
                                ms.Close();
                                ms = null;
                                imageBinary = null;

                            }
                            else {

                                // Pixel data comes from MakeBitmapCMYK at the image's own size;
                                // this branch does no resizing.
                                byte[] imageBinary = MakeBitmapCMYK(image);


                                strObj2 = string.Format("{0} 0 obj\r\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} " +
                                                            "/ColorSpace /DeviceCMYK /BitsPerComponent 8 /Filter /FlateDecode /Length {3} " +
                                                            "/DecodeParms << /BitsPerComponent 4 /Colors 4 /Columns {4} >> /Interpolate true >>\r\nstream\r\n", pageList[pageIdx].ImageObjNumList[i],
                                                            image.OriginalW,
                                                            image.OriginalH,
                                                            imageBinary.Length,
                                                            image.OriginalW
                                                                );
                                byte[] btObj1 = new byte[512];
                                string strObj4 = "\rendstream\r\nendobj\r\n";
                                MemoryStream ms = new MemoryStream();
                                Utility.convertUnicode2ByteArray(strObj2, ref btObj1);
                                ms.Write(btObj1, 0, strObj2.Length);
                                ms.Write(imageBinary, 0, imageBinary.Length);
                                Utility.convertUnicode2ByteArray(strObj4, ref btObj1);
                                ms.Write(btObj1, 0, strObj4.Length);
                                global.setDicOutPutData(pageList[pageIdx].ImageObjNumList[i], ms.ToArray());
                                ms.Close();
                            }
                        }
                        else {
                            // Outside PDF/X, a 32-bit process always calls the helper, even
                            // without a requested resize. A 64-bit process re-encodes only when
                            // ImageResizeX is not -1 and otherwise keeps image.Buffer as it is.
                            if (global.Is32BitOS) {
                                #region
                                // PDF/X以外で、32bit OSの場合は外部アプリケーションに渡して作成する。
                                Process ps = new Process();
                                ps.StartInfo.FileName = "BackIllustMake.exe";
                                string tempFileImage = System.IO.Path.GetTempFileName();
                                string tempFileParam = System.IO.Path.GetTempFileName();
                                StringBuilder sb = new StringBuilder();

                                sb.Append("/Image=\"" + tempFileImage + "\" /Param=\"" + tempFileParam + "\"");

                                sb.Append(string.Format(" /Resol={0}", ForLbpPrint ? (int)DraftPrintResol : 300));
                                sb.Append(string.Format(" /ResizeX={0} /ResizeY={1}", image.ImageResizeX, image.ImageResizeY));
                                sb.Append(string.Format(" /Rotation={0}", image.Rotation));
                                sb.Append(string.Format(" /Monochrome={0}", image.Monochrome));
                                sb.Append(" /File=\"" + image.FileName + "\"");

                                ps.StartInfo.Arguments = sb.ToString();
                                ps.Start();
                                ps.WaitForExit();

                                using (FileStream fsm = new System.IO.FileStream(tempFileImage, System.IO.FileMode.Open)) {
                                    Buffer2 = new byte[BufferCount = (int)fsm.Length];
                                    fsm.Read(Buffer2, 0, (int)fsm.Length);
                                }
                                using (StreamReader sr = new StreamReader(tempFileParam)) {
                                    string line = sr.ReadLine();
                                    string[] sa = line.Split(',');
                                    ImageWidth = int.Parse(sa[0]);
                                    ImageHeight = int.Parse(sa[1]);
                                }

                                System.IO.File.Delete(tempFileImage);
                                System.IO.File.Delete(tempFileParam);
                                #endregion
                            }
                            else {
                                if (image.ImageResizeX != -1) {
                                    // プリンター出力、ビットマップ画像保存の画像作成
                                    int imageWidth = (int)((image.ImageResizeX / 96D) * (ForLbpPrint ? DraftPrintResol : 300));
                                    int imageHeight = (int)((image.ImageResizeY / 96D) * (ForLbpPrint ? DraftPrintResol : 300));

                                    TransformedBitmap tb = new TransformedBitmap();
                                    tb.BeginInit();
                                    tb.Source = (BitmapSource)image.source;
                                    double scale = (double)imageWidth / (double)image.OriginalW;
                                    ScaleTransform st = new ScaleTransform(scale, scale, 0, 0);
                                    tb.Transform = st;
                                    tb.EndInit();
                                    // The scaled bitmap keeps its color format here, unlike the
                                    // monochrome branch, which converts to Gray8.
                                    BitmapFrame colorBitmapFrame = BitmapFrame.Create(tb);
                                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                                    encoder.Frames.Add(colorBitmapFrame);
                                    MemoryStream ms1 = new MemoryStream();
                                    encoder.Save(ms1);

                                    ms1.Seek(0, System.IO.SeekOrigin.Begin);

                                    image.Buffer = new byte[ms1.Length];
                                    ms1.Read(image.Buffer, 0, (int)ms1.Length);
                                    ms1.Close();

                                    image.OriginalW = tb.PixelWidth;
                                    image.OriginalH = tb.PixelHeight;
                                }
                            }

                            // The color space is chosen by the Monochrome flag alone: 1 gives
                            // DeviceGray, and any other value gives DeviceRGB.
                            if (image.Monochrome == 1) {
                                strObj2 = string.Format("{0} 0 obj\r\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} /ColorSpace /DeviceGray /BitsPerComponent 8 /Length {3} /Filter /DCTDecode >>\r\nstream\r\n",
                                pageList[pageIdx].ImageObjNumList[i],
                                !global.Is32BitOS ? image.OriginalW : ImageWidth,
                                !global.Is32BitOS ? image.OriginalH : ImageHeight,
                                !global.Is32BitOS ? image.Buffer.Length : Buffer2.Length
                                );
                            }
                            else {
                                strObj2 = string.Format("{0} 0 obj\r\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Length {3} /Filter /DCTDecode >>\r\nstream\r\n",
                                pageList[pageIdx].ImageObjNumList[i],
                                !global.Is32BitOS ? image.OriginalW : ImageWidth,
                                !global.Is32BitOS ? image.OriginalH : ImageHeight,
                                !global.Is32BitOS ? image.Buffer.Length : Buffer2.Length);
                            }

                            MemoryStream ms = new MemoryStream();
                            byte[] btObj1 = new byte[256];
                            Utility.convertUnicode2ByteArray(strObj2, ref btObj1);
                            ms.Write(btObj1, 0, strObj2.Length);
                            if (!global.Is32BitOS) ms.Write(image.Buffer, 0, image.Buffer.Length);
                            else ms.Write(Buffer2, 0, Buffer2.Length);
                            string strObj4 = "\rendstream\r\nendobj\r\n";
                            Utility.convertUnicode2ByteArray(strObj4, ref btObj1);
                            ms.Write(btObj1, 0, strObj4.Length);
                            global.setDicOutPutData(pageList[pageIdx].ImageObjNumList[i], ms.ToArray());
                            ms.Close();
                        }
                    }
                }

                else {
                    // Non-JPEG images are written as two objects: Flate CMYK color data, and an
                    // 8-bit gray alpha mask that the first object names in /SMask.
                    byte[] btObj1 = new byte[512];
                    string strObj4 = "\rendstream\r\nendobj\r\n";
                    MemoryStream ms = new MemoryStream();
                    string tempFileImage = "", tempFileImage2 = "";
                    byte[] imageBinary = null;

                    // A 64-bit process builds both arrays from image.source at its own size.
                    if (!global.Is32BitOS) {
                        imageBinary = MakeBitmapCMYK(image);
                        ImageWidth = image.OriginalW;
                        ImageHeight = image.OriginalH;
                    }

                    else {
                        // 32bit OSの場合は外部アプリケーションに渡して作成する。
                        Process ps = new Process();
                        // The helper call adds /Gray for the mask output file, /Color when an
                        // illustration color is set, /Decrypt for illustrations and background
                        // illustrations, and /Illust, and returns the size in the /Param file.
                        ps.StartInfo.FileName = "BackIllustMake.exe";
                        tempFileImage = Path.GetTempFileName();
                        tempFileImage2 = Path.GetTempFileName();
                        string tempFileParam = Path.GetTempFileName();
                        StringBuilder sb = new StringBuilder();
                        sb.Append("/Image=\"" + tempFileImage + "\" /Param=\"" + tempFileParam + "\"");
                        sb.Append(" /Gray=\"" + tempFileImage2 + "\"");

                        if (image.ChangeColor4Illust != "") sb.Append(" /Color=" + image.ChangeColor4Illust);

                        if (image.IsBackIllust || image.IsIllust) sb.Append(" /Decrypt");

                        sb.Append(" /Illust /File=\"" + image.FileName + "\"");

                        ps.StartInfo.Arguments = sb.ToString();
                        ps.Start();
                        ps.WaitForExit();

                        using (FileStream fsm = new System.IO.FileStream(tempFileImage, System.IO.FileMode.Open)) {
                            imageBinary = new byte[(int)fsm.Length];
                            fsm.Read(imageBinary, 0, (int)fsm.Length);
                        }

                        using (StreamReader sr = new StreamReader(tempFileParam)) {
                            string line = sr.ReadLine();
                            string[] sa = line.Split(',');
                            ImageWidth = int.Parse(sa[0]);
                            ImageHeight = int.Parse(sa[1]);
                        }

                        // Only the parameter file is deleted now; both image temp files are
                        // removed after the mask file has been read below.
                        System.IO.File.Delete(tempFileParam);
                    }

                    // /SMask points at the second number reserved in outputPageObj, so the mask
                    // object has to be stored under exactly that number.
                    strObj2 = string.Format("{0} 0 obj\r\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} " +
                                            "/ColorSpace /DeviceCMYK /BitsPerComponent 8 /Filter /FlateDecode /Length {3} " +
                                            "/DecodeParms << /BitsPerComponent 4 /Colors 4 /Columns {4} >> /Interpolate true /SMask {5} 0 R >>\r\nstream\r\n", pageList[pageIdx].ImageObjNumList[i],
                                            ImageWidth,
                                            ImageHeight,
                                            imageBinary.Length,
                                            ImageWidth,
                                            pageList[pageIdx].ImageObjNumList2[i]);

                    Utility.convertUnicode2ByteArray(strObj2, ref btObj1);
                    ms.Write(btObj1, 0, strObj2.Length);
                    ms.Write(imageBinary, 0, imageBinary.Length);
                    Utility.convertUnicode2ByteArray(strObj4, ref btObj1);
                    ms.Write(btObj1, 0, strObj4.Length);
                    global.setDicOutPutData(pageList[pageIdx].ImageObjNumList[i], ms.ToArray());
                    imageBinary = null;
                    byte[] imageBinaryGray = null;
                    //image2
                    if (!global.Is32BitOS) imageBinaryGray = MakeGrayBitmap(image);
                    else {
                        using (FileStream fsm = new System.IO.FileStream(tempFileImage2, System.IO.FileMode.Open)) {
                            imageBinaryGray = new byte[(int)fsm.Length];
                            fsm.Read(imageBinaryGray, 0, (int)fsm.Length);
                        }

                        System.IO.File.Delete(tempFileImage);
                        System.IO.File.Delete(tempFileImage2);
                    }
                    // The mask uses the same width and height as the color data and is stored
                    // under ImageObjNumList2[i].
                    strObj2 = string.Format("{0} 0 obj\r\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} /ColorSpace /DeviceGray " +
                                            "/Interpolate false /Intent /Perceptual /BitsPerComponent 8 /Filter /FlateDecode /Length {3} " +
                                            "/DecodeParms << /BitsPerComponent 4 /Colors 1 /Columns {4} >> >>\r\nstream\r\n", pageList[pageIdx].ImageObjNumList2[i],
                                            ImageWidth,
                                            ImageHeight,
                                            imageBinaryGray.Length,
                                            ImageWidth);

                    ms = new MemoryStream();
                    Utility.convertUnicode2ByteArray(strObj2, ref btObj1);
                    ms.Write(btObj1, 0, strObj2.Length);
                    ms.Write(imageBinaryGray, 0, imageBinaryGray.Length);
                    Utility.convertUnicode2ByteArray(strObj4, ref btObj1);
                    ms.Write(btObj1, 0, strObj4.Length);
                    global.setDicOutPutData(pageList[pageIdx].ImageObjNumList2[i], ms.ToArray());
                    imageBinaryGray = null;
                    ms.Close();
                    ms = null;
                    if (global.Is32BitOS) System.GC.Collect();

                }
                // The image's buffer and source are dropped once its objects are stored, releasing
                // its pixel data before the next image.
                image.Buffer = null;
                image.source = null;
                if (CallbackImageReadEvent != null) CallbackImageReadEvent(0);
            }
        }


        /// <summary>
        /// Asks the helper to resize a JPEG and convert it to CMYK, using the ICC file and JPEG
        /// quality. Returns the encoded bytes and passes the resulting size back through the ref
        /// parameters.
        /// </summary>
        private byte[] ConvertJpegRGBtoCMYK_32Bit(PDFImage image, ref int ImageWidth, ref int ImageHeight) {
            #region
            Process ps = new Process();
            ps.StartInfo.FileName = "BackIllustMake.exe";
            string tempFileImage = System.IO.Path.GetTempFileName();
            string tempFileParam = System.IO.Path.GetTempFileName();
            StringBuilder sb = new StringBuilder();
            // /RGBtoCMYK selects the helper's conversion mode; the remaining arguments follow the
            // same pattern as the other helper calls.
            sb.Append("/RGBtoCMYK /Image=\"" + tempFileImage + "\" /Param=\"" + tempFileParam + "\"");

            sb.Append(string.Format(" /Resol={0}", ForLbpPrint ? (int)DraftPrintResol : 300));
            sb.Append(string.Format(" /ResizeX={0} /ResizeY={1}", image.ImageResizeX, image.ImageResizeY));
            sb.Append(string.Format(" /JpegQualityLevel={0}", global.JpegQualityLevel));
            sb.Append(" /ICC=\"" + global.IccFileName + "\"");
            sb.Append(" /File=\"" + image.FileName + "\"");

            ps.StartInfo.Arguments = sb.ToString();
            ps.Start();
            ps.WaitForExit();

            byte[] imageBinary = null;
            using (FileStream fsm = new System.IO.FileStream(tempFileImage, System.IO.FileMode.Open)) {
                imageBinary = new byte[(int)fsm.Length];
                fsm.Read(imageBinary, 0, (int)fsm.Length);
            }
            using (StreamReader sr = new StreamReader(tempFileParam)) {
                string line = sr.ReadLine();
                string[] sa = line.Split(',');
                ImageWidth = int.Parse(sa[0]);
                ImageHeight = int.Parse(sa[1]);
            }

            System.IO.File.Delete(tempFileImage);
            System.IO.File.Delete(tempFileParam);
            return imageBinary;
            #endregion

        }


        /// <summary>
        /// Resizes the image when requested, converts it with WPF from its embedded or a default
        /// source color context to CMYK through the ICC file, and encodes the result as JPEG at the
        /// configured quality.
        /// </summary>
        private byte[] ConvertJpegRGBtoCMYK(PDFImage image) {
            #region
            BitmapFrame bitMpaFrm = null;
            // An ImageResizeX of -1 means no resize, so the source is converted at its own size
            // and OriginalW and OriginalH stay unchanged.
            if (image.ImageResizeX != -1) {
                int imageWidth = (int)((image.ImageResizeX / 96D) * (ForLbpPrint ? DraftPrintResol : 300));
                int imageHeight = (int)((image.ImageResizeY / 96D) * (ForLbpPrint ? DraftPrintResol : 300));

                TransformedBitmap tb = new TransformedBitmap();
                tb.BeginInit();
                tb.Source = (BitmapSource)image.source;
                double scale = (double)imageWidth / (double)image.OriginalW;
                ScaleTransform st = new ScaleTransform(scale, scale, 0, 0);
                tb.Transform = st;
                tb.EndInit();

                bitMpaFrm = BitmapFrame.Create(tb);

                image.OriginalW = tb.PixelWidth;
                image.OriginalH = tb.PixelHeight;
            }
            else bitMpaFrm = BitmapFrame.Create(image.source);


            //IccProfileによる色変換
            System.Windows.Media.Imaging.ColorConvertedBitmap ccb = new System.Windows.Media.Imaging.ColorConvertedBitmap();
            //ソースカラープロファイルの設定
            ccb.BeginInit();
            // When the frame carries no embedded profile, a context made from PixelFormats.Default
            // is used as the source.
            ccb.SourceColorContext = bitMpaFrm.ColorContexts == null || bitMpaFrm.ColorContexts.Count <= 0 ? new System.Windows.Media.ColorContext(System.Windows.Media.PixelFormats.Default) : bitMpaFrm.ColorContexts[0];
            ccb.Source = bitMpaFrm;
            ccb.DestinationFormat = PixelFormats.Cmyk32;
            // The ICC path is turned into a Uri, so global.IccFileName has to be an absolute path
            // for this constructor to accept it.
            ccb.DestinationColorContext = new ColorContext(new Uri(global.IccFileName));
            ccb.EndInit();

            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(ccb));
            encoder.QualityLevel = global.JpegQualityLevel;

            MemoryStream ms = new MemoryStream();
            encoder.Save(ms);
            // MemoryStream.ToArray still returns the contents after Close, so reading the bytes
            // last works.
            ms.Flush();
            ms.Close();
            return ms.ToArray();
            #endregion
        }

        /// <summary>
        /// Compresses a byte array with zlib at best compression, the format the FlateDecode filter
        /// reads.
        /// </summary>
        private byte[] ConvertBinaryToFlateDecode(byte[] buffer) {
            MemoryStream vInputStream = new MemoryStream(buffer);
            MemoryStream vOutputStream = new MemoryStream();
            ZlibStream compressStream = new ZlibStream(vOutputStream, CompressionMode.Compress, CompressionLevel.BestCompression);
            vInputStream.Seek(0, System.IO.SeekOrigin.Begin);
            vInputStream.CopyTo(compressStream);
            // Closing the zlib stream writes the final block and checksum, so ToArray has to come
            // after it.
            compressStream.Close();
            return vOutputStream.ToArray();
        }

        /// <summary>
        /// Converts image.source pixel by pixel to CMYK through the Windows color transform made in
        /// init, and returns four bytes per pixel, zlib-compressed.
        /// </summary>
        private byte[] MakeBitmapCMYK(PDFImage pdfImage) {
            WriteableBitmap bitmap = null;

            // Caches the translated CMYK value per distinct 32-bit pixel, so each value reaches
            // TranslateColors once per image. The key includes alpha, so the same color with a
            // different alpha is translated separately.
            Dictionary<int, ushort[]> sameBitMapsCMYK = new Dictionary<int, ushort[]>();
            // Converting to Bgra32 guarantees four bytes per pixel, matching the one int per pixel
            // in oneLine.
            bitmap = new WriteableBitmap(new FormatConvertedBitmap(pdfImage.source, PixelFormats.Bgra32, null, 0));

            // ビットマップバックエンドの配列を取得
            int[] oneLine = new int[bitmap.PixelWidth * bitmap.PixelHeight];
            // The stride is the row width in bytes, and each int reads as 0xAARRGGBB because of
            // the little-endian byte order.
            bitmap.CopyPixels(oneLine, bitmap.BackBufferStride, 0);

            bitmap.Lock();

            // 出力配列の作成
            byte[] dst = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];

            // color変換
            WinColorSys.RGBColor[] rgb_source = new WinColorSys.RGBColor[1];
            WinColorSys.CMYKColor[] cmyk_destination = new WinColorSys.CMYKColor[1];

            // RGB toCMYK
            for (int i = 0, p = 0; i < oneLine.Length; i++, p += 4) {
                // Each 8-bit channel is scaled to 16 bits by multiplying it by 256; for example,
                // 255 becomes 65280.
                rgb_source[0].red = (ushort)(((oneLine[i] & 0x00ff0000) >> 16) * 256);
                rgb_source[0].green = (ushort)(((oneLine[i] & 0x0000ff00) >> 8) * 256);
                rgb_source[0].blue = (ushort)((oneLine[i] & 0x000000ff) * 256);

                if (sameBitMapsCMYK.ContainsKey(oneLine[i])) {
                    ushort[] usArray = sameBitMapsCMYK[oneLine[i]];
                    cmyk_destination[0].cyan = usArray[0];
                    cmyk_destination[0].magenta = usArray[1];
                    cmyk_destination[0].yellow = usArray[2];
                    cmyk_destination[0].black = usArray[3];
                }
                else {
                    // IccProfileTrandform must have been created by init with an ICC file for this
                    // translation to have a transform to use.
                    WinColorSys.TranslateColors(global.IccProfileTrandform, rgb_source, 1, WinColorSys.ColorType.RGB, cmyk_destination, WinColorSys.ColorType.CMYK);
                    ushort[] us = { cmyk_destination[0].cyan, cmyk_destination[0].magenta, cmyk_destination[0].yellow, cmyk_destination[0].black };
                    sameBitMapsCMYK.Add(oneLine[i], us);
                }
                // Dividing by 256 brings each 16-bit result back to a byte: 65280 gives 255, and
                // 65535 gives 255.99, which truncates to 255.
                dst[p + 0] = (byte)(cmyk_destination[0].cyan / 256D);
                dst[p + 1] = (byte)(cmyk_destination[0].magenta / 256D);
                dst[p + 2] = (byte)(cmyk_destination[0].yellow / 256D);
                dst[p + 3] = (byte)(cmyk_destination[0].black / 256D);

            }
            bitmap.Unlock();

            // flate圧縮（zlibとセット処理）
            MemoryStream vInputStream = new MemoryStream(dst);
            MemoryStream vOutputStream = new MemoryStream();
            // The bytes are stored in C, M, Y, K order and compressed with zlib, so the result
            // fits a FlateDecode stream.
            ZlibStream compressStream = new ZlibStream(vOutputStream, CompressionMode.Compress, CompressionLevel.BestCompression);
            vInputStream.Seek(0, System.IO.SeekOrigin.Begin);
            vInputStream.CopyTo(compressStream);
            compressStream.Close();
            compressStream.Dispose();
            byte[] v = vOutputStream.ToArray();
            vOutputStream.Close();
            vOutputStream.Dispose();

            return v;


        }

        /// <summary>
        /// Writes three bytes per pixel, in R, G, B order, from image.source and compresses them.
        /// </summary>
        private byte[] MakeBitmapRGB(PDFImage pdfImage) {
            WriteableBitmap bitmap = null;

            // The source is not converted first, so it must already use four bytes per pixel for
            // the one-int-per-pixel copy to fit.
            bitmap = new WriteableBitmap(pdfImage.source);
            // ビットマップバックエンドの配列を取得
            int[] oneLine = new int[bitmap.PixelWidth * bitmap.PixelHeight];
            bitmap.CopyPixels(oneLine, bitmap.BackBufferStride, 0);

            bitmap.Lock();

            // 出力配列の作成
            byte[] dst = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 3];

            for (int i = 0, p = 0; i < oneLine.Length; i++, p += 3) {
                dst[p] = (byte)((oneLine[i] & 0x00ff0000) >> 16);
                dst[p + 1] = (byte)((oneLine[i] & 0x0000ff00) >> 8);
                dst[p + 2] = (byte)(oneLine[i] & 0x000000ff);
            }
            bitmap.Unlock();

            MemoryStream vInputStream = new MemoryStream(dst);
            MemoryStream vOutputStream = new MemoryStream();
            // DeflateStream writes raw deflate data, without the zlib header and checksum that
            // ZlibStream adds in the other helpers here.
            DeflateStream compressStream = new DeflateStream(vOutputStream, CompressionMode.Compress, CompressionLevel.BestCompression);
            vInputStream.Seek(0, System.IO.SeekOrigin.Begin);
            vInputStream.CopyTo(compressStream);
            compressStream.Close();
            byte[] v = vOutputStream.ToArray();

            return v;
        }

        /// <summary>
        /// Extracts the alpha channel of image.source as one byte per pixel, compressed with zlib,
        /// for use as a soft mask.
        /// </summary>
        private byte[] MakeGrayBitmap(PDFImage pdfImage) {
            WriteableBitmap bitmap = null;

            bitmap = new WriteableBitmap(new FormatConvertedBitmap(pdfImage.source, PixelFormats.Bgra32, null, 0));
            // ビットマップバックエンドの配列を取得
            int[] oneLine = new int[bitmap.PixelWidth * bitmap.PixelHeight];
            bitmap.CopyPixels(oneLine, bitmap.BackBufferStride, 0);

            bitmap.Lock();

            // 出力配列の作成
            byte[] dst = new byte[bitmap.PixelWidth * bitmap.PixelHeight];

            // アルファ値の取り出し
            for (int i = 0, p = 0; i < oneLine.Length; i++, p++) {
                // Both branches give the same byte, the top byte of the pixel: 0x80FF0000 gives
                // 128, and a fully transparent pixel gives 0.
                if ((oneLine[i] & 0xff000000) == 0)
                    dst[p] = 0;
                else
                    dst[p] = (byte)((oneLine[i] & 0xff000000) >> 24);
            }
            bitmap.Unlock();

            MemoryStream vInputStream = new MemoryStream(dst);
            MemoryStream vOutputStream = new MemoryStream();
            ZlibStream compressStream = new ZlibStream(vOutputStream, CompressionMode.Compress, CompressionLevel.BestCompression);
            vInputStream.Seek(0, System.IO.SeekOrigin.Begin);
            vInputStream.CopyTo(compressStream);
            compressStream.Close();
            compressStream.Dispose();
            byte[] v = vOutputStream.ToArray();
            vOutputStream.Close();
            return v;
        }

        // ------------------------------------------------------------------
        // ページリストの出力
        // ------------------------------------------------------------------
        private void outputPages() {
            // Each reference is formatted separately into the same 256-byte buffer. The list names
            // page dictionaries, whose numbers output reserved before calling this method.
            byte[] btObj = new byte[256];
            // The Pages number is reserved here, before any page dictionary is built, because each
            // page's /Parent refers to global.pagesObj.
            global.pagesObj = global.resObj.getObjNum();
            string strObj1 = string.Format("{0} 0 obj\r\n<< /Type /Pages\r\n/Count {1}\r\n/Kids [ ", global.pagesObj, pageList.Count);
            Utility.convertUnicode2ByteArray(strObj1, ref btObj);
            MemoryStream ms = new MemoryStream();
            ms.Write(btObj, 0, strObj1.Length);
            for (int i = 0; i < pageList.Count; i++) {
                // Example with two pages whose dictionaries were given 4 and 6: /Kids [ 4 0 R 6 0
                // R ] >>.
                strObj1 = string.Format("{0} 0 R ", global.pageResList[global.pageObjList[i]]);
                Utility.convertUnicode2ByteArray(strObj1, ref btObj);
                ms.Write(btObj, 0, strObj1.Length);
            }
            strObj1 = "] >>\r\nendobj\r\n";
            Utility.convertUnicode2ByteArray(strObj1, ref btObj);
            ms.Write(btObj, 0, strObj1.Length);
            global.setDicOutPutData(global.pagesObj, ms.ToArray());
            return;
        }

        /// <summary>
        /// Maps file name plus illustration color to the object number of an already numbered
        /// background illustration, across all pages.
        /// </summary>
        public Dictionary<string, int> dicImageFileNameToIndex = new Dictionary<string, int>();
        /// <summary>
        /// Same key, mapped to the soft mask number of the first non-JPEG image with that key.
        /// </summary>
        public Dictionary<string, int> dicImageFileNameToIndex2 = new Dictionary<string, int>();
        public void RegisterDoubleLineWidths(List<List<int>> list) {
            // Stores the caller's list in global.DoubleLineWidths as given.
            global.DoubleLineWidths = list;
        }
    }
}

/*
 * Holds the shared state of one PDF being written: output writer, object numbers, per-page maps,
 * and the output and printer-mark settings read by page and font code. Finished objects are kept
 * as bytes by object number through setDicOutPutData, and getDicOutPutDataCount reports the
 * highest number stored. PDFileManager opens the target file and sets binWriter, and ResObj
 * formats a single cross-reference entry.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace fit.PDFLib
{
    // 出力中のPDF文書の状態と出力設定を保持するクラス
    public class GlobalVariables
    {
        public enum ColorModes { CMYK, IccProfile }
        public enum PDFX_TYPE { PDF, None, PDFX_1_2001, PDFX_1_2003 }
        public enum ImageFormats { JPEG, Zip, Auto }
        // センタートンボの種類
        public enum CenterTombo { NONE, NORMAL, SIMPLE, TOMBO_CUT }

        // ログレベル
        public int LOG_ERR = 1;

        // 出力先
        public BinaryWriter binWriter = null;
        public ResourceObj resObj;
        public PDFileManager fileMgr = null;
        public PDFLibrary pdfLibrary = null;
        public string PdfFileName = "";

        // オブジェクト番号
        public int infoObj = 0;
        public int pagesObj = 0;
        public int catalogObj = 0;
        public int IccObj = 0;
        public int ColorSpaceObj = 0;
        public int PropertiesObj = 0;
        public int extGStateObj = -1;

        // ページ番号 → コンテンツストリームのオブジェクト番号
        public Dictionary<int, int> pageObjList = new Dictionary<int, int>();
        // コンテンツストリームのオブジェクト番号 → ページオブジェクトの番号
        public Dictionary<int, int> pageResList = new Dictionary<int, int>();

        /// <summary>
        /// A list of shapes with opacity; a shape's place in it decides its /EGS name.
        /// </summary>
        public PDFPageResources pdfPR = null;
        // ページ内で不透明度を指定した図形（/EGS1 から順に番号が付く）
        public List<PDFShape> ExtGSObjs = new List<PDFShape>();
        public bool ReadyOutPagePDFX = false;
        public List<int> fontsObj = null;

        // 出力設定
        public ColorModes ColorMode = ColorModes.CMYK;
        public PDFX_TYPE pdfXtype = PDFX_TYPE.PDF;
        public ImageFormats ImageFormat = ImageFormats.JPEG;
        public bool usePDFX = false;
        public string PDFXVersionStr = "";
        public string IccFileName = "";
        public string IccProfile = "";
        public string IccReference = "";
        public IntPtr IccProfileTrandform = IntPtr.Zero;
        public int JpegQualityLevel = 75;
        public bool Is32BitOS = false;
        public List<List<int>> DoubleLineWidths = null;

        // トンボ・カラーバー・ページ情報（単位:mm）
        public bool UseTombo = false;
        public bool PutOuterTombo = false;
        public bool PutInnerTombo = false;
        public CenterTombo centerTombo = CenterTombo.NONE;
        public double TomboWidth = 0.1;   // トンボの線幅(mm)
        public bool WithColorBar = false;
        public bool PrintColorBar = false;
        public bool PrintPageInfo = false;
        public bool PrintTextGrid = false;
        public double TrimLeft = 0;
        public double TrimTop = 0;
        public double TrimRight = 0;
        public double TrimBottom = 0;
        // 袋文字の線幅（文字サイズに対する%）
        public double OutlineWidthPer = 0;

        // GetSomeAreaBoxTextsが設定する値（単位:pt）
        public double TrimPosX = 0;
        public double TrimPosY = 0;
        public double PaperSizePtY = 0;
        /// <summary>
        /// Kept as text and turned into a number with double.Parse when page content and marks are
        /// drawn.
        /// </summary>
        public string MediaHeight = "0";

        // オブジェクト番号 → 出力するバイト列
        private Dictionary<int, byte[]> dicOutPutData = new Dictionary<int, byte[]>();

        public GlobalVariables()
        {
            // ResourceObj is given this instance, so it works on the same state.
            resObj = new ResourceObj(this);
        }

        public void setDicOutPutData(int obj, byte[] data)
        {
            // Indexer assignment, so storing a number again replaces the earlier bytes instead of
            // throwing.
            dicOutPutData[obj] = data;
        }

        public byte[] getDicOutPutData(int obj)
        {
            byte[] data;
            // Returns null for a number that was never stored.
            return dicOutPutData.TryGetValue(obj, out data) ? data : null;
        }

        // 出力は1から順に行うため、最大のオブジェクト番号を返す
        public int getDicOutPutDataCount()
        {
            int max = 0;
            // Linear scan; an empty table gives 0. Gaps are possible: keys 1, 2 and 5 give 5,
            // while getDicOutPutData(3) returns null.
            foreach (int key in dicOutPutData.Keys) if (key > max) max = key;
            return max;
        }

        public void printDebug(string msg, int level)
        {
            // Only the LOG_ERR level gets the [ERROR] prefix; Debug.WriteLine writes only in
            // builds with DEBUG defined.
            System.Diagnostics.Debug.WriteLine((level == LOG_ERR ? "[ERROR] " : "") + msg);
        }
    }

    // 出力ファイルを開き、書き込み用のBinaryWriterを用意する
    public class PDFileManager
    {
        public PDFileManager(string strFileName, GlobalVariables global)
        {
            // FileMode.Create truncates an existing file; the stream is held by the BinaryWriter
            // stored in global.
            FileStream fs = new FileStream(strFileName, FileMode.Create, FileAccess.Write);
            global.binWriter = new BinaryWriter(fs);
        }
    }

    // xrefの1エントリ
    public class ResObj
    {
        public TypeEnum type;
        public int pos;
        public int size;

        // 20バイト固定の "nnnnnnnnnn 00000 n\r\n" を書き込む
        public void toByteArray(ref byte[] buf)
        {
            // Pads pos to ten digits: 1234 gives "0000001234 00000 n\r\n", 20 characters, with
            // generation 0 and the entry in use.
            string line = string.Format("{0:D10} 00000 n\r\n", pos);
            Utility.convertUnicode2ByteArray(line, ref buf);
        }
    }
}

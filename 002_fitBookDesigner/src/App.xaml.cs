/*
 * Parses the command line into static flags, then either builds a PDF with no window or shows the
 * splash screen and the main window. Application_Startup walks the arguments once and in order, so
 * a later plain argument replaces an earlier book name. In print mode, PrintBookFor32 creates a
 * ToolbarBD that is never shown and does by hand the setup its Loaded handlers would do. It then
 * reads the book and writes a PDF next to it or, with /ForOrder, creates and uploads the order
 * archive. The application then shuts down without ever creating MainWindow.
 */
using System;
using System.IO;
using System.Windows;
using fit.PDFLib;

namespace fit.BookDesigner
{
    /// <summary>
    /// 起動パラメータの解析と起動処理。
    /// PDFController32 から /Print [/ForOrder] [/mgr:KEY] "ブック" で、
    /// 再起動時は /ReStart /CurPageIdx= /ZoomRatio= /Window=top,left,width,height "ブック" で、
    /// 自動組版は -auto ブック テキスト で呼ばれる。
    /// </summary>
    public partial class App : Application
    {
        // 起動ファイル（ブック）
        public static string BookFileName = "";
        // /Print 32bit-OS用のPDF作成（画面なし）
        public static bool PrintModeFor32 = false;
        // /ForOrder 注文用（アップロード用）PDF作成
        public static bool OrderModeFor32 = false;
        // /mgr: 管理者からの起動
        public static bool ForManager = false;
        // /ReStart PDF作成後の再起動
        public static bool ReStartFor32 = false;
        // /CurPageIdx= 再起動時に表示するページ
        public static int CurPageIdxFor32 = 0;
        // /Window= 再起動時のメインウィンドウ位置とサイズ
        public static double Win32Top = 0;
        public static double Win32Left = 0;
        public static double Win32Width = 0;
        public static double Win32Height = 0;
        // -auto 自動組版用テキストファイル
        public static string TextFileName = "";
        // 以下はフラグと同名の起動パラメータ（/TemplateEditMode、/FontName=フォント名 など）
        public static bool TemplateEditMode = false;
        public static bool UseEPS = false;
        public static bool PdfMarginCreateMode = false;
        public static string FontName = "";
        public static bool ReplaceSameFontJ = false;

        /// <summary>
        /// Kept so the splash, shown without auto-close, can be closed later through this field.
        /// </summary>
        public SplashScreen Splash = null;
        /// <summary>
        /// Instance copy of the /Print flag; it is always set together with the static
        /// PrintModeFor32.
        /// </summary>
        public bool PrintModeFor32BitOs = false;
        public bool UseCustomTemplate = false;
        public bool AutoTypesetting = false;
        // PDF止め位置確認用（PdfMarginCreateMode）の設定
        public bool FontIsHankaku = false;
        public bool FontIsVert = false;
        public bool FontCheckMode = false;
        public bool SameJapanFont = false;
        public bool FontScanIsRight = false;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Arguments are matched exactly or by prefix. An argument starting with '/' that
            // matches no branch is ignored, and any other argument becomes the book file name,
            // with the last one winning.
            for (int i = 0; i < e.Args.Length; i++)
            {
                string arg = e.Args[i];
                if (arg == "/Print")
                {
                    PrintModeFor32 = true;
                    PrintModeFor32BitOs = true;
                }
                else if (arg == "/ForOrder") OrderModeFor32 = true;
                else if (arg.StartsWith("/mgr:")) ForManager = true;
                else if (arg == "/ReStart") ReStartFor32 = true;
                else if (arg == "/TemplateEditMode") TemplateEditMode = true;
                else if (arg == "/UseEPS") UseEPS = true;
                else if (arg == "/PdfMarginCreateMode") PdfMarginCreateMode = true;
                else if (arg.StartsWith("/FontName=")) FontName = arg.Substring("/FontName=".Length);
                else if (arg == "/ReplaceSameFontJ") ReplaceSameFontJ = true;
                else if (arg == "/FontIsHankaku") FontIsHankaku = true;
                else if (arg == "/FontIsVert") FontIsVert = true;
                else if (arg == "/FontCheckMode") FontCheckMode = true;
                else if (arg == "/SameJapanFont") SameJapanFont = true;
                else if (arg == "/FontScanIsRight") FontScanIsRight = true;
                else if (arg.StartsWith("/CurPageIdx=")) CurPageIdxFor32 = int.Parse(arg.Substring("/CurPageIdx=".Length));
                else if (arg.StartsWith("/Window="))
                {
                    // ToolbarBD.BackgroundPopups.cs の書き出し順（Top,Left,Width,Height）
                    string[] win = arg.Substring("/Window=".Length).Split(',');
                    // For example, /Window=100,200,800,600 gives Top 100, Left 200, Width 800 and
                    // Height 600.
                    Win32Top = double.Parse(win[0]);
                    Win32Left = double.Parse(win[1]);
                    Win32Width = double.Parse(win[2]);
                    Win32Height = double.Parse(win[3]);
                }
                else if (arg == "-auto" && i + 2 < e.Args.Length)
                {
                    // -auto consumes the next two arguments by advancing i, first the book and
                    // then the text file. The check i + 2 < Length guarantees that both exist.
                    AutoTypesetting = true;
                    BookFileName = e.Args[++i];
                    TextFileName = e.Args[++i];
                }
                else if (!arg.StartsWith("/")) BookFileName = arg;   // /ZoomRatio= は読み捨て
            }

            // Print mode returns before the splash or any window is created.
            if (PrintModeFor32)
            {
                // With OnExplicitShutdown the application ends only through the Shutdown call
                // below, not when some window opened during the run closes.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                PrintBookFor32();
                Shutdown();
                return;
            }

            // Show(false) turns off auto-close, so the splash stays up until Close is called on it
            // through Splash.
            Splash = new SplashScreen("Resources/SplashScreen.png");
            Splash.Show(false);
            new MainWindow().Show();
        }

        /// <summary>
        /// 画面なしでブックを読み込み、PDFを作成する（/ForOrder ではアップロードまで。InitializeComponent、Loaded は実行されない）
        /// </summary>
        private void PrintBookFor32()
        {
            // This ToolbarBD is never shown. PrintModeFor32BitOs marks it for this path, and
            // fileMgr gets its back-reference before any book data is read.
            ToolbarBD toolbarBD = new ToolbarBD();
            toolbarBD.PrintModeFor32BitOs = true;
            toolbarBD.fileMgr.toolbarBD = toolbarBD;
            // Menu1_Loaded・CanvasArea_Loaded・FontName_Loaded が走らないので、読込みとPDF作成が使う
            // ページ番号・タイトルの既製品、フォントの位置調整表とフォント一覧をここで作る
            toolbarBD.LoadPageNumbleAndTitleToReadyMadeItems();
            toolbarBD.FontPosInfoInitialize();
            // A new ComboBox that is attached to nothing receives the font list, since no window
            // control exists here.
            toolbarBD.InitializeFontName(new System.Windows.Controls.ComboBox(), true);
            toolbarBD.fileMgr.ReadBookData(BookFileName, true);
            if (OrderModeFor32)
            {
                // Filled with the created archive's path. Because of &&, the upload is attempted
                // only if creating the archive succeeded.
                string zipFileName = "";
                // 作成したPDFを OrderWindow と同じくアップロードし、消して結果を知らせる。成功したらアップロード済みをブックに記録する
                if (toolbarBD.MakeUploadPDFandETCfor32BitOS(ref zipFileName, toolbarBD.OrderLastEmail, toolbarBD.OrderLastName, toolbarBD.OrderLastCompany)
                    && toolbarBD.UploadOrderFile(zipFileName, Path.GetFileName(zipFileName), true))
                {
                    // The book is rewritten only after both steps succeed, so a failed creation or
                    // upload leaves the book file as it was.
                    toolbarBD.IsUploaded = true;
                    toolbarBD.fileMgr.WriteBookData(BookFileName);
                }
            }
            else
            {
                // Otherwise the PDF is written beside the book with the same name and a .pdf
                // extension (folder\name.ext becomes folder\name.pdf). It uses the book's own
                // paper margins and PDF/X setting.
                toolbarBD.PrintToPDF(false, Path.ChangeExtension(BookFileName, ".pdf"), toolbarBD.PaperTop, toolbarBD.PaperOuter, toolbarBD.PaperCenter, toolbarBD.PaperBottom,
                    true, true, 0.05, GlobalVariables.CenterTombo.NORMAL, true,
                    false, "", "", "", false, toolbarBD.actSettings.PDFXVersion, true, true, false);
            }
        }
    }
}

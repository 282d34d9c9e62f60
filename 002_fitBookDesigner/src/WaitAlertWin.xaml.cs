/*
 * Shows a "please wait" window and runs one long toolbar or undo operation only after the window
 * has been drawn, then closes itself. Before showing the window, the caller sets toolbarBD and
 * TypeOfProcess, plus ApplyRange and SelectedCmyk for ITEM_COLOR or order for the zip cases.
 * ContentRendered queues RunProcess at Background priority so the window paints first. RunProcess
 * dispatches on TypeOfProcess, reports any exception through ToolbarBD.DispExceptionMessage, and
 * closes the window whether or not the work succeeded.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace fit.BookDesigner
{
    /// <summary>
    /// WaitAlertWin.xaml の相互作用ロジック
    /// 「お待ちください」をモーダル表示し、表示後にTypeOfProcessの処理を実行して閉じる
    /// </summary>
    public partial class WaitAlertWin : Window
    {
        /// <summary>
        /// Each member has exactly one branch in RunProcess; a member without a case would just
        /// close the window without doing anything.
        /// </summary>
        public enum ProcessType
        {
            TEMPLATE_CHG, CHANGE_PAGE, BOOK_SAVE, IMPORT_PHOTO, IMAGE_UNDO, BACK_COLOR_UNDO, BACK_ILLUST_UNDO,
            FRAME_CHANGE_UNDO, MONO_IMAGE_UNDO, LOAD_BOOK_UNDO, BACK_ILLUST_REMOVE, PAGE_SHIFT, IMAGE_ROTATE,
            MONOCHROME, ITEM_COLOR, IMAGE_LINE_COLOR, IMAGE_LINE_STROKE, IMAGE_LINE_TYPE, PAGE_INSERT, PAGE_ADD,
            PAGE_DELETE, IMAGE_LOAD, PAGEVIEW_1, PAGEVIEW_2, FRAME_CHANGE, FRAME_DELETE, ZIP_MAKE, ZIP_MAKE2
        }

        public ToolbarBD toolbarBD = null;                      //! 処理を行うToolbarBD
        public ProcessType TypeOfProcess;                       //! 実行する処理
        public OrderWindow order = null;                        //! ZIP_MAKE/ZIP_MAKE2 でzipを作るウィンドウ
        public ToolbarBD.ApplyRanges ApplyRange = ToolbarBD.ApplyRanges.One;    //! ITEM_COLOR の適用範囲
        public string SelectedCmyk = "";                        //! ITEM_COLOR の色(CMYK文字列)

        /// <summary>
        /// Keeps the operation from being queued a second time if ContentRendered fires again.
        /// </summary>
        private bool started = false;

        public WaitAlertWin()
        {
            InitializeComponent();
            // Owner is set only to a main window that is visible, because WPF rejects an owner
            // that has never been shown; otherwise the window centers on the screen.
            Window main = Application.Current != null ? Application.Current.MainWindow : null;
            if (main != null && main.IsVisible)
                Owner = main;
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// 画面が描画されてから処理を開始する(描画前に処理するとウィンドウが表示されないため)
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            if (started) return;
            started = true;
            // Queuing at Background priority lets pending rendering finish before the long
            // synchronous work blocks the UI thread.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RunProcess));
        }

        private void RunProcess()
        {
            try
            {
                // Evaluated before the switch for every type, so toolbarBD must be set even for
                // the zip cases, which otherwise use only order.
                UndoManager undo = toolbarBD.TemplateEditMode ? toolbarBD.UnDoMgrT : toolbarBD.UnDoMgr;   // 履歴を記録した側
                switch (TypeOfProcess)
                {
                    case ProcessType.TEMPLATE_CHG: toolbarBD.TemplateChangeProcess(toolbarBD.ChangeTemplateName, toolbarBD.SelectedChgTemplateLBI, false); break;
                    case ProcessType.CHANGE_PAGE: toolbarBD.ChangePageExecute(); break;
                    case ProcessType.BOOK_SAVE: toolbarBD.ExecuteBookSave(); break;
                    case ProcessType.IMPORT_PHOTO: toolbarBD.ImportToPhotoList(); break;
                    case ProcessType.IMAGE_UNDO: undo.UpdateItemToCanvas(undo.dataForUpdOnAfterExe, false); break;
                    case ProcessType.BACK_COLOR_UNDO: undo.ChangeBackColorForUnDo(); break;
                    case ProcessType.BACK_ILLUST_UNDO: undo.ChangeBackIllustForUndo(); break;
                    case ProcessType.FRAME_CHANGE_UNDO: undo.ChangeFrameDesignUndo(); break;
                    case ProcessType.MONO_IMAGE_UNDO: undo.ChangeImageAttr(); break;
                    case ProcessType.LOAD_BOOK_UNDO: undo.LoadBookDataForUndoExe(); break;
                    case ProcessType.BACK_ILLUST_REMOVE: toolbarBD.BackIllustRemoveExecute(); break;
                    case ProcessType.PAGE_SHIFT: toolbarBD.PageThumbShiftCommon(); break;
                    case ProcessType.IMAGE_ROTATE: toolbarBD.RotationExecute(); break;
                    case ProcessType.MONOCHROME: toolbarBD.MonochromeChangeExecute(); break;
                    case ProcessType.ITEM_COLOR:
                        toolbarBD.ApplyAttributeToRangeCommon(ToolbarBD.ApplyAttributes.ItemColor, toolbarBD.selectedShape, SelectedCmyk, ApplyRange);
                        break;
                    case ProcessType.IMAGE_LINE_COLOR: toolbarBD.ChangeLineColorExecute(); break;
                    case ProcessType.IMAGE_LINE_STROKE: toolbarBD.ChangeLineStrokeExecute(); break;
                    case ProcessType.IMAGE_LINE_TYPE: toolbarBD.ChangeLineTypeExecute(); break;
                    case ProcessType.PAGE_INSERT: toolbarBD.InsertPageExecute(); break;
                    case ProcessType.PAGE_ADD: toolbarBD.AddPageExecute(); break;
                    case ProcessType.PAGE_DELETE: toolbarBD.DeletePageProcess(false); break;
                    case ProcessType.IMAGE_LOAD: toolbarBD.ImageSettingExecute(); break;
                    case ProcessType.PAGEVIEW_1: toolbarBD.ExecuteChangeToSinglePageView(); break;
                    case ProcessType.PAGEVIEW_2: toolbarBD.ExecuteChangeToSpreadTwoPageView(); break;
                    case ProcessType.FRAME_CHANGE: toolbarBD.ChangeFrameDesignExecute(); break;
                    case ProcessType.FRAME_DELETE: toolbarBD.FrameDesignRemoveExecute(); break;
                    case ProcessType.ZIP_MAKE:
                    case ProcessType.ZIP_MAKE2:
                        // The flag is true only for ZIP_MAKE2.
                        order.MakeBookDataZip(TypeOfProcess == ProcessType.ZIP_MAKE2);   // 移行用(ZIP_MAKE2)はフォントを入れない
                        break;
                }
            }
            catch (Exception ex)
            {
                // The context string names the failed step, e.g. "WaitAlertWin.PAGE_DELETE".
                ToolbarBD.DispExceptionMessage(ex, null, "WaitAlertWin." + TypeOfProcess.ToString(), "");
            }
            finally
            {
                // Closing in finally ends the wait window after failures too, so whoever showed it
                // is not left waiting.
                Close();
            }
        }
    }
}

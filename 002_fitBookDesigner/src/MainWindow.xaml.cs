using System.ComponentModel;
using System.Windows;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD を１つ載せるメインウィンドウ（タイトルバーなし、最大化・最小化・終了は ToolbarBD 側）
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            toolbarBD.mainWin = this;

            // 再起動時は前回の位置に表示する（サイズは ToBeCloseWizard で前回の値になる）
            if (App.ReStartFor32)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Top = App.Win32Top;
                Left = App.Win32Left;
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            toolbarBD.WinSizeChangedCallFromMain();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 終了処理から閉じる場合は ForceTerminate が立っている。それ以外（Alt+F4 等）は保存確認を行う
            if (!toolbarBD.ForceTerminate && !toolbarBD.CheckUpdateAndSaveBookData()) e.Cancel = true;
        }
    }
}

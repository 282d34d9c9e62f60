/*
 * Dialog for list thumbnail sizes, thumbnail scaling quality and the actual-size ratio.
 * Window_Loaded copies the ToolbarBD values into the controls. OK writes them back and saves them,
 * while closing any other way leaves ToolbarBD as it was.
 */
using System.Windows;

namespace fit.BookDesigner
{
    /// <summary>
    /// DispSettingsWin.xaml の相互作用ロジック
    /// 一覧のサムネイルサイズ・表示品質・原寸表示の倍率を編集し、OKで反映して EnvSettings.xml に保存する
    /// </summary>
    public partial class DispSettingsWin : Window
    {
        public ToolbarBD toolbarBD = null;

        public DispSettingsWin()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IllustThumbSizeBox.Value = toolbarBD.IllustThumbSize;
            ImageThumbSizeBox.Value = toolbarBD.ImageThumbSize;
            // GetScalingModeIndex gives -1 for a mode outside ScalingModes, which leaves the combo
            // with no selection.
            IllustScalingCombo.SelectedIndex = EnvSettingsWindow.GetScalingModeIndex(toolbarBD.IllustScalingMode);
            ImageScalingCombo.SelectedIndex = EnvSettingsWindow.GetScalingModeIndex(toolbarBD.ImageScalingMode);
            PaperSizeRatioBox.Value = toolbarBD.PaperSizeRatio;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The casts truncate the numeric box values to whole numbers.
            toolbarBD.IllustThumbSize = (int)IllustThumbSizeBox.Value;
            toolbarBD.ImageThumbSize = (int)ImageThumbSizeBox.Value;
            toolbarBD.IllustScalingMode = EnvSettingsWindow.ScalingModes[IllustScalingCombo.SelectedIndex];
            toolbarBD.ImageScalingMode = EnvSettingsWindow.ScalingModes[ImageScalingCombo.SelectedIndex];
            toolbarBD.PaperSizeRatio = (int)PaperSizeRatioBox.Value;
            toolbarBD.SaveEnvSettings();
            DialogResult = true;
        }
    }
}

/*
 * Dialog for guide snap distances, arrow-key moves, superscript and subscript size and position,
 * ConvertToDoubleMute, the save-warning interval and template image resolution. Values are copied
 * from ToolbarBD on load and written back only by OK, which also saves them. Closing any other way
 * changes nothing.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace fit.BookDesigner
{
    /// <summary>
    /// EnvSettingsWindow.xaml の相互作用ロジック
    /// ToolbarBD が持つ編集操作の環境設定値を編集し、OKで反映して EnvSettings.xml に保存する
    /// </summary>
    public partial class EnvSettingsWindow : Window
    {
        /// <summary>
        /// EnvSettings.xml の IllustScalingMode/ImageScalingMode はこの配列の添字(DispSettingsWin の表示品質コンボの順番)
        /// </summary>
        public static BitmapScalingMode[] ScalingModes = new BitmapScalingMode[]
        {
            BitmapScalingMode.NearestNeighbor, BitmapScalingMode.LowQuality, BitmapScalingMode.HighQuality
        };

        public ToolbarBD toolbarBD = null;

        public EnvSettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Array.IndexOf returns -1 for a mode not in ScalingModes; for example, LowQuality gives
        /// 1.
        /// </summary>
        public static int GetScalingModeIndex(BitmapScalingMode mode)
        {
            return Array.IndexOf(ScalingModes, mode);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GuideSnapBox.Value = toolbarBD.GuideSnapDistMM;
            GuideSnap2Box.Value = toolbarBD.GuideSnapDistMM2;
            ArrowMoveCheck.IsChecked = toolbarBD.AllowArrowKeyToMove;
            ArrowMoveUnitBox.Value = toolbarBD.ArrowMoveUnit;
            SuperSizeBox.Value = toolbarBD.SuperScriptSize;
            SuperPosBox.Value = toolbarBD.SuperScriptPos;
            SubSizeBox.Value = toolbarBD.SubScriptSize;
            SubPosBox.Value = toolbarBD.SubScriptPos;
            DoubleMuteCheck.IsChecked = toolbarBD.ConvertToDoubleMute;
            SaveWarningBox.Value = toolbarBD.SaveWarningTimeSpan;
            TemplateResolBox.Value = toolbarBD.TemplateImageResol;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            toolbarBD.GuideSnapDistMM = GuideSnapBox.Value;
            // Snap distances are edited in mm but also kept in dots, so each dot value is
            // recomputed right after its mm value. Setting only the mm field would leave snapping
            // at the old distance.
            toolbarBD.GuideSnapDist = toolbarBD.mmToDot(toolbarBD.GuideSnapDistMM);
            toolbarBD.GuideSnapDistMM2 = GuideSnap2Box.Value;
            toolbarBD.GuideSnapDist2 = toolbarBD.mmToDot(toolbarBD.GuideSnapDistMM2);
            toolbarBD.AllowArrowKeyToMove = ArrowMoveCheck.IsChecked == true;
            toolbarBD.ArrowMoveUnit = ArrowMoveUnitBox.Value;
            toolbarBD.SuperScriptSize = SuperSizeBox.Value;
            toolbarBD.SuperScriptPos = SuperPosBox.Value;
            toolbarBD.SubScriptSize = SubSizeBox.Value;
            toolbarBD.SubScriptPos = SubPosBox.Value;
            toolbarBD.ConvertToDoubleMute = DoubleMuteCheck.IsChecked == true;
            toolbarBD.SaveWarningTimeSpan = (int)SaveWarningBox.Value;
            // Called after SaveWarningTimeSpan is assigned, so it sees the new interval.
            toolbarBD.SetSaveWarningTimeSpanChanged();
            toolbarBD.TemplateImageResol = (int)TemplateResolBox.Value;
            toolbarBD.SaveEnvSettings();
            DialogResult = true;
        }
    }
}

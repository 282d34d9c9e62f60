/*
 * Builds fresh copies of toolbar combo-box items, along with the images and labels inside them,
 * and handles several ToolbarBD events. CloneComboBoxItem rebuilds an item's StackPanel content
 * child by child, delegating to CloneImage and CloneLabel. The same partial class also attaches or
 * detaches mouse handlers on canvas items, fires a one-shot page-view switch from a timer, starts
 * the zip backup flow, clears the coordinate overlay on mouse-up, and maps the zoom spinner's
 * percentage onto the zoom control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using C1.WPF;
using Microsoft.Win32;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml(メインウィンドウのツールバー部)のロジック
    /// </summary>
    public partial class ToolbarBD : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Builds a new item rather than reusing the original. It copies IsEnabled and an Image
        /// tooltip, then rebuilds the StackPanel content. Only Image and Label children are
        /// recreated, so any other child type is left out of the copy.
        /// </summary>
        private System.Windows.Controls.ComboBoxItem CloneComboBoxItem(object item)
        {
            System.Windows.Controls.ComboBoxItem newItem = new System.Windows.Controls.ComboBoxItem();
            newItem.IsEnabled = (item as System.Windows.Controls.ComboBoxItem).IsEnabled;
            // Only an Image tooltip is cloned; any other kind of tooltip is not carried over.
            if ((item as System.Windows.Controls.ComboBoxItem).ToolTip != null &&
                    (item as System.Windows.Controls.ComboBoxItem).ToolTip is System.Windows.Controls.Image)
            {
                newItem.ToolTip = CloneImage((item as System.Windows.Controls.ComboBoxItem).ToolTip as System.Windows.Controls.Image);
            }

            System.Windows.Controls.StackPanel newPanel = new System.Windows.Controls.StackPanel();
            newPanel.Orientation = ((item as System.Windows.Controls.ComboBoxItem).Content as System.Windows.Controls.StackPanel).Orientation;
            newPanel.HorizontalAlignment = ((item as System.Windows.Controls.ComboBoxItem).Content as System.Windows.Controls.StackPanel).HorizontalAlignment;
            newPanel.VerticalAlignment = ((item as System.Windows.Controls.ComboBoxItem).Content as System.Windows.Controls.StackPanel).VerticalAlignment;
            foreach (var child in ((item as System.Windows.Controls.ComboBoxItem).Content as System.Windows.Controls.StackPanel).Children)
            {
                if (child is System.Windows.Controls.Image)
                {
                    System.Windows.Controls.Image newImage = CloneImage(child as System.Windows.Controls.Image);
                    newPanel.Children.Add(newImage);
                }
                else if (child is System.Windows.Controls.Label)
                {
                    System.Windows.Controls.Label newLabel = CloneLabel(child as System.Windows.Controls.Label);
                    newPanel.Children.Add(newLabel);
                }
            }
            newItem.Content = newPanel;

            return newItem;
        }

        /// <summary>
        /// Returns a new Image with equivalent source, size, alignment and margin, or null when
        /// given null.
        /// </summary>
        public System.Windows.Controls.Image CloneImage(System.Windows.Controls.Image sourceImage)
        {
            if (sourceImage == null) return null;

            System.Windows.Controls.Image newImage = new System.Windows.Controls.Image();
            // BitmapImage is tested first because it derives from BitmapSource. It gets a new
            // BitmapImage built from the same UriSource, while other bitmap sources are cloned.
            // Any non-bitmap source leaves Source unset on the copy.
            if (sourceImage.Source is BitmapImage)
            {
                BitmapImage srcImage = (sourceImage.Source as BitmapImage);
                BitmapImage destImage = new System.Windows.Media.Imaging.BitmapImage(srcImage.UriSource);
                newImage.Source = destImage;
            }
            else if (sourceImage.Source is BitmapSource)
            {
                BitmapSource srcImage = (sourceImage.Source as BitmapSource);
                BitmapSource destImage = srcImage.Clone();
                newImage.Source = destImage;
            }
            newImage.Width = sourceImage.Width;
            newImage.Height = sourceImage.Height;
            newImage.HorizontalAlignment = sourceImage.HorizontalAlignment;
            newImage.VerticalAlignment = sourceImage.VerticalAlignment;
            newImage.Margin = new Thickness(sourceImage.Margin.Left, sourceImage.Margin.Top,
                                    sourceImage.Margin.Right, sourceImage.Margin.Bottom);
            // The original tooltip is not copied. When one exists, the new image is passed to
            // SetFontCheckMarkToolTipTexts instead.
            if (sourceImage.ToolTip != null)
            {
                SetFontCheckMarkToolTipTexts(newImage);
            }

            return (newImage);
        }

        /// <summary>
        /// Static and independent of instance state. Returns null for null input, and copies
        /// content only when it is a string.
        /// </summary>
        public static System.Windows.Controls.Label CloneLabel(System.Windows.Controls.Label sourceLabel)
        {
            if (sourceLabel == null) return null;

            System.Windows.Controls.Label newLabel = new System.Windows.Controls.Label();
            if (sourceLabel.Content is string)
            {
                newLabel.Content = string.Copy(sourceLabel.Content as string);
            }
            newLabel.Width = sourceLabel.Width;
            newLabel.Height = sourceLabel.Height;
            newLabel.Padding = new Thickness(sourceLabel.Padding.Left, sourceLabel.Padding.Top,
                                    sourceLabel.Padding.Right, sourceLabel.Padding.Bottom);
            // The font family is always set to this fixed family, not taken from the source label,
            // while the font size is copied.
            newLabel.FontFamily = new FontFamily("メイリオ");
            newLabel.FontSize = sourceLabel.FontSize;
            newLabel.VerticalAlignment = sourceLabel.VerticalAlignment;
            newLabel.VerticalContentAlignment = sourceLabel.VerticalContentAlignment;

            return (newLabel);
        }

        /// <summary>
        /// The timer is stopped and cleared before the page-view switch, so the handler acts only
        /// once per timer. A tick arriving after the field is nulled does nothing.
        /// </summary>
        private void TempEditViewChangeTimer_Tick(object sender, EventArgs e)
        {
            if (dispatcherTimerTET != null)
            {
                dispatcherTimerTET.Stop();
                dispatcherTimerTET = null;
                PageView1_Click(null, null);
            }
        }

        /// <summary>
        /// Walks every canvas child and attaches handlers, or detaches them when forRemove is true.
        /// Types are compared exactly with GetType(), so subclasses are not matched. A shape
        /// qualifies only when its shape type agrees with its name prefix, for example a Box whose
        /// name starts with RECT_NAME_PREFIX. ImageRect and TextArea items only ever get handlers
        /// added here, never removed.
        /// </summary>
        private void AddOrRemoveItemMouseEvent(bool forRemove)
        {
            for (int i = 0; i < CanvasAreaX.Children.Count; i++)
            {
                if (CanvasAreaX.Children[i].GetType() == typeof(MShape))
                {
                    MShape shp = (MShape)CanvasAreaX.Children[i];
                    if ((shp.Type == MShape.ShapeType.Box && shp.Name.StartsWith(RECT_NAME_PREFIX)) ||
                         (shp.Type == MShape.ShapeType.Line && shp.Name.StartsWith(LINE_NAME_PREFIX)) ||
                         (shp.Type == MShape.ShapeType.Ellipse && shp.Name.StartsWith(CIRCLE_NAME_PREFIX)))
                    {
                        if (forRemove)
                            RemoveMouseEventHandler4ShapeItem(shp);
                        else
                            AddMouseEventHandler4ShapeItem(shp);
                    }
                }
                else if (!forRemove && CanvasAreaX.Children[i].GetType() == typeof(ImageRect))
                {
                    AddMouseEventHandler4ImageRect((ImageRect)CanvasAreaX.Children[i]);
                }
                else if (!forRemove && CanvasAreaX.Children[i].GetType() == typeof(TextArea))
                {
                    AddMouseEventHandler4TextArea((TextArea)CanvasAreaX.Children[i]);
                }
            }
        }

        private void Menu_BookBackup_Click(object sender, C1.WPF.SourcedEventArgs e)
        {
            System.Windows.MessageBoxResult messageBoxResult = MessageBox2.ShowOKCancel(
                "bookumaのブックデータを別のパソコンに移動したいとき、本機能をご使用ください。ブックデータとその使用画像をまとめて「zipデータ」として保存します。保存した「zipデータ」を別のパソコンで解凍すると、ブックデータを別のパソコンで継続使用できます。" + Environment.NewLine + Environment.NewLine +
                "※本機能を使用せず、ブックデータを別のパソコンに移動した場合、ブックデータ内に設定した画像リンクが全て切れます。その場合、移動先のパソコンで全画像の再設定が必要です。",
                "別PCへの移行用データ作成",
                "確認(_O)",
                "キャンセル(_C)",
                MessageBoxImage.Question, 800);
            // Anything other than OK, including closing the dialog, cancels before the file dialog
            // appears.
            if (messageBoxResult != MessageBoxResult.OK) return;

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "ブックデータ・ファイル (.zip)|*.zip";
            sfd.Title = "ブックデータを保存するファイル名を指定してください";
            // ShowDialog returns a nullable bool, so both false and null count as cancel.
            if (sfd.ShowDialog() != true) return;

            // The OrderWindow only carries parameters for the zip step: no upload file name, the
            // chosen zip path, and this toolbar as parent. WaitAlertWin runs the work selected by
            // ZIP_MAKE2.
            OrderWindow dlg = new OrderWindow();
            dlg.strUploadFileName = "";
            dlg.strUploadZipFile = sfd.FileName;
            dlg.myParent = this;
            WaitAlertWin winT = new WaitAlertWin();
            winT.toolbarBD = this;
            winT.order = dlg;
            winT.TypeOfProcess = WaitAlertWin.ProcessType.ZIP_MAKE2;
            this.waitWinForBackup = winT;
            // The wait window is stored and AlreadyBackup is set before the modal ShowDialog call,
            // so both are in place while the process runs, whatever its outcome.
            AlreadyBackup = true;
            winT.ShowDialog();
        }

        /// <summary>
        /// Releasing the mouse ends any coordinate display by closing the coordinate window and
        /// removing the overlay grid from the canvas.
        /// </summary>
        private void CanvasBase_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (xyCoordWin != null) xyCoordWin.Close();
            if (XYCoordGrid != null)
            {
                CanvasAreaX.Children.Remove(XYCoordGrid);
                XYCoordGrid = null;
            }
        }

        private void CanvasZoomSpinner2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                // The spinner shows a percentage and the zoom control takes a ratio, so 150
                // becomes 1.5. If NewValue is not a boxed double, the cast throws and is reported
                // through the catch block.
                double newZoomRatio = (double)e.NewValue / 100.0;
                // The value is written only when it differs from the current zoomRatio and the
                // zoom control exists, which avoids a redundant update and a null access during
                // setup.
                if (zoomRatio != newZoomRatio && CanvasZoom != null)
                    CanvasZoom.Value = newZoomRatio;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "CanvasZoomSpinner_ValueChanged2", "");
            }
        }
    }

}

/*
 * Dialog for choosing a wrap setting index, applying it to a text area on the shared toolbar, or
 * opening a second dialog to edit that index's XML files. Both handlers read toolbarBD, so it must
 * be assigned before either button is clicked.
 */
using C1.WPF;
using Ionic.Zip;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.IO.Compression;
using System.Xml.Schema;

namespace fit.BookDesigner
{
    /// <summary>
    /// Interaction logic for CharComposerSetting.xaml
    /// </summary>
    public partial class CharComposerSetting : Window, IComponentConnector
    {
        public ToolbarBD toolbarBD;
        #region Constructor(s)
        public CharComposerSetting()
        {
            this.InitializeComponent();
        }
        #endregion
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            TextArea TA = null;
            // The selected text area takes priority over the current one. If both are null,
            // nothing is written, yet OK still returns true.
            if (this.toolbarBD.selectedTA != null) TA = this.toolbarBD.selectedTA;
            else if (this.toolbarBD.currentTA != null) TA = this.toolbarBD.currentTA;
            if (TA != null)
            {
                TA.WrapIndex = this.WrapSelection.SelectedIndex;
            }
            DialogResult = true;
            this.Close();
        }

        private void CharWrapSettings_Click(object sender, RoutedEventArgs e)
        {
            WrapCharSettings frmLSW = new WrapCharSettings();

            frmLSW.Owner = this;
            // The index is shifted to one-based after a fixed "00" prefix: index 0 gives
            // LSW001.xml, while index 9 gives LSW0010.xml.
            frmLSW.strFileNameLSW = string.Format(@"{0}\LSW00{1}.xml", this.toolbarBD.AppDataDir, (this.WrapSelection.SelectedIndex + 1));
            frmLSW.strFileNameLEW = string.Format(@"{0}\LEW00{1}.xml", this.toolbarBD.AppDataDir, (this.WrapSelection.SelectedIndex + 1));
            frmLSW.strFileNameLOW = string.Format(@"{0}\LOW00{1}.xml", this.toolbarBD.AppDataDir, (this.WrapSelection.SelectedIndex + 1));
            frmLSW.strFileNameNOR = string.Format(@"{0}\NOR00{1}.xml", this.toolbarBD.AppDataDir, (this.WrapSelection.SelectedIndex + 1));
            frmLSW.WrapIndex = this.WrapSelection.SelectedIndex;
            frmLSW.toolbarBD = this.toolbarBD;
            // The cast requires each combo item's content to be a Label holding a string.
            frmLSW.strWrapLabel = (string)((Label)((ComboBoxItem)this.WrapSelection.SelectedItem).Content).Content;
            // Modal and owned by this window, so it blocks until closed.
            frmLSW.ShowDialog();
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }
    }
}

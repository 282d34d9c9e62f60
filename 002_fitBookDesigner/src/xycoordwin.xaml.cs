/*
 * Code-behind for a WPF window that builds its layout from XAML and adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;

using C1.WPF;

namespace fit.BookDesigner {
    /// <summary>
    /// XYCoordWin.xaml の相互作用ロジック
    /// </summary>
    public partial class XYCoordWin : Window {
        public XYCoordWin() {
            // Builds the XAML-defined elements; these are usable only after this call.
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {

        }
    }
}

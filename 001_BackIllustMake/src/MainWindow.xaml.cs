/*
 * Code-behind for the main WPF window, whose constructor only builds the layout defined in markup.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Windows.Interop;
using BackIllustMake.Properties;

namespace BackIllustMake
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}

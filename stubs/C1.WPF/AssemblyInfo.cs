// Stand-in for ComponentOne's C1.WPF assembly: the default styles of its controls are in Themes/Generic.xaml.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

// Stand-in for ComponentOne's C1.WPF.Toolbar ribbon: C1Toolbar (tabs of C1ToolbarTabItem), C1ToolbarGroup
// (labelled group of tools), C1ToolbarStrip (row of tools), C1ToolbarButton, C1ToolbarToggleButton and
// C1ToolbarCommand, each built on the matching WPF control.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace C1.WPF.Toolbar
{
    public partial class C1Toolbar : TabControl
    {
    }

    public partial class C1ToolbarTabItem : TabItem
    {
    }

    /// <summary>Tools laid out in a row with the group's Header below them.</summary>
    public partial class C1ToolbarGroup : HeaderedItemsControl
    {
        static C1ToolbarGroup()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(C1ToolbarGroup), new FrameworkPropertyMetadata(typeof(C1ToolbarGroup)));
        }
    }

    /// <summary>Tools laid out in one row.</summary>
    public partial class C1ToolbarStrip : ItemsControl
    {
        static C1ToolbarStrip()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(C1ToolbarStrip), new FrameworkPropertyMetadata(typeof(C1ToolbarStrip)));
        }
    }

    public partial class C1ToolbarButton : Button
    {
    }

    public partial class C1ToolbarToggleButton : ToggleButton
    {
    }

    /// <summary>A routed command of the toolbar; LabelTitle names the action it stands for.</summary>
    public partial class C1ToolbarCommand : RoutedUICommand
    {
        public string LabelTitle { get; set; }
    }
}

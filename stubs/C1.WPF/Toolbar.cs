// Stand-in for ComponentOne's C1.WPF.Toolbar ribbon: C1Toolbar (tabs of C1ToolbarTabItem), C1ToolbarGroup
// (labelled group of tools), C1ToolbarStrip (row of tools), C1ToolbarButton, C1ToolbarToggleButton and
// C1ToolbarCommand, each built on the matching WPF control.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace C1.WPF.Toolbar
{
    /// <summary>As a ribbon, the groups of every tab stay in the tree from the start (their Loaded handlers run
    /// once, at start); the other tabs' groups are hidden, not collapsed, so that they are laid out as well.</summary>
    public partial class C1Toolbar : TabControl
    {
        static C1Toolbar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(C1Toolbar), new FrameworkPropertyMetadata(typeof(C1Toolbar)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            var pages = GetTemplateChild("PART_Pages") as Panel;
            if (pages == null) return;
            foreach (TabItem tab in Items.OfType<TabItem>())
                pages.Children.Add(new ContentPresenter { Content = tab.Content, Tag = tab });
            ShowSelectedPage();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            ShowSelectedPage();
        }

        private void ShowSelectedPage()
        {
            var pages = GetTemplateChild("PART_Pages") as Panel;
            if (pages == null) return;
            foreach (ContentPresenter page in pages.Children)
                page.Visibility = ((TabItem)page.Tag).IsSelected ? Visibility.Visible : Visibility.Hidden;
        }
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

    /// <summary>Like the ribbon's buttons, toolbar buttons take no keyboard focus from the frame being typed in.</summary>
    public partial class C1ToolbarButton : Button
    {
        static C1ToolbarButton() { FocusableProperty.OverrideMetadata(typeof(C1ToolbarButton), new FrameworkPropertyMetadata(false)); }
    }

    public partial class C1ToolbarToggleButton : ToggleButton
    {
        static C1ToolbarToggleButton() { FocusableProperty.OverrideMetadata(typeof(C1ToolbarToggleButton), new FrameworkPropertyMetadata(false)); }
    }

    /// <summary>A routed command of the toolbar; LabelTitle names the action it stands for.</summary>
    public partial class C1ToolbarCommand : RoutedUICommand
    {
        public string LabelTitle { get; set; }
    }
}

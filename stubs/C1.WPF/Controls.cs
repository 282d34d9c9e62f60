// Stand-in for ComponentOne's C1.WPF menu, list, separator, hyperlink and drop-down controls, each built
// on the matching WPF control: C1Menu, C1MenuItem, C1Separator, C1ListBox, C1ListBoxItem,
// C1HyperlinkButton, C1DropDownButton.
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace C1.WPF
{
    public partial class C1Menu : Menu
    {
    }

    /// <summary>A MenuItem whose Click and SubmenuOpened events pass SourcedEventArgs.</summary>
    public partial class C1MenuItem : MenuItem
    {
        public new event EventHandler<SourcedEventArgs> Click;
        public new event EventHandler<SourcedEventArgs> SubmenuOpened;

        protected override void OnClick()
        {
            base.OnClick();
            Click?.Invoke(this, new SourcedEventArgs(this));
        }

        protected override void OnSubmenuOpened(RoutedEventArgs e)
        {
            base.OnSubmenuOpened(e);
            SubmenuOpened?.Invoke(this, new SourcedEventArgs(this));
        }
    }

    public partial class C1Separator : Separator
    {
    }

    /// <summary>A ListBox whose SelectionChanged is a plain EventHandler.</summary>
    public partial class C1ListBox : ListBox
    {
        public new event EventHandler SelectionChanged;

        public void ClearSelection()
        {
            UnselectAll();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class C1ListBoxItem : ListBoxItem
    {
    }

    /// <summary>A button that opens NavigateUri in the browser when clicked.</summary>
    public partial class C1HyperlinkButton : ButtonBase
    {
        public static readonly DependencyProperty NavigateUriProperty = DependencyProperty.Register("NavigateUri", typeof(Uri), typeof(C1HyperlinkButton));

        static C1HyperlinkButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(C1HyperlinkButton), new FrameworkPropertyMetadata(typeof(C1HyperlinkButton)));
        }

        public Uri NavigateUri
        {
            get { return (Uri)GetValue(NavigateUriProperty); }
            set { SetValue(NavigateUriProperty, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();
            if (NavigateUri != null) Process.Start(new ProcessStartInfo(NavigateUri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>A button showing Header that opens its Content in a drop-down while IsDropDownOpen.</summary>
    public partial class C1DropDownButton : HeaderedContentControl
    {
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(C1DropDownButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static C1DropDownButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(C1DropDownButton), new FrameworkPropertyMetadata(typeof(C1DropDownButton)));
        }

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }
    }
}

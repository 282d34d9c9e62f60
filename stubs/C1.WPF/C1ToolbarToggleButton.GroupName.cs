// Members of the C1.WPF stand-in that BookEditor's view (ToolbarBD.xaml) sets: GroupName of
// C1ToolbarToggleButton, which makes the buttons of one group exclusive, as radio buttons are.
using System;
using System.Collections.Generic;
using System.Windows;

namespace C1.WPF.Toolbar
{
    public partial class C1ToolbarToggleButton
    {
        public static readonly DependencyProperty GroupNameProperty = DependencyProperty.Register("GroupName", typeof(string), typeof(C1ToolbarToggleButton),
            new PropertyMetadata(null, OnGroupNameChanged));

        static readonly Dictionary<string, List<WeakReference<C1ToolbarToggleButton>>> groups = new Dictionary<string, List<WeakReference<C1ToolbarToggleButton>>>();

        /// <summary>Checking a button unchecks the others of the same GroupName; a checked one stays checked when clicked.</summary>
        public string GroupName
        {
            get { return (string)GetValue(GroupNameProperty); }
            set { SetValue(GroupNameProperty, value); }
        }

        static void OnGroupNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var name = e.NewValue as string;
            if (string.IsNullOrEmpty(name)) return;
            List<WeakReference<C1ToolbarToggleButton>> list;
            if (!groups.TryGetValue(name, out list)) groups[name] = list = new List<WeakReference<C1ToolbarToggleButton>>();
            list.Add(new WeakReference<C1ToolbarToggleButton>((C1ToolbarToggleButton)d));
        }

        protected override void OnToggle()
        {
            if (!string.IsNullOrEmpty(GroupName) && IsChecked == true) return;
            base.OnToggle();
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            List<WeakReference<C1ToolbarToggleButton>> list;
            if (string.IsNullOrEmpty(GroupName) || !groups.TryGetValue(GroupName, out list)) return;
            foreach (var wr in list)
            {
                C1ToolbarToggleButton other;
                if (wr.TryGetTarget(out other) && other != this && other.GroupName == GroupName) other.IsChecked = false;
            }
        }
    }
}

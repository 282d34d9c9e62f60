// Stand-in for ComponentOne's C1.WPF.Docking: C1DockControl (panels docked round a DockPanel),
// C1DockTabControl (a TabControl docked at one side: DockMode, DockWidth/DockHeight, sliding),
// C1DockTabItem, DockMode and PickerLoadingEventArgs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace C1.WPF.Docking
{
    public enum DockMode
    {
        Docked,
        Hidden,
        Sliding,
        Tabbed,
    }

    /// <summary>Raised before the dock picker is shown for a dragged item (Source); each Show*Part
    /// says whether that drop target is offered.</summary>
    public class PickerLoadingEventArgs : SourcedEventArgs
    {
        public PickerLoadingEventArgs(object source) : base(source)
        {
            ShowLeftInnerPart = ShowLeftOuterPart = ShowTopInnerPart = ShowTopOuterPart = true;
            ShowRightInnerPart = ShowRightOuterPart = ShowBottomInnerPart = ShowBottomOuterPart = ShowOverInnerPart = true;
        }

        public bool ShowLeftInnerPart { get; set; }
        public bool ShowLeftOuterPart { get; set; }
        public bool ShowTopInnerPart { get; set; }
        public bool ShowTopOuterPart { get; set; }
        public bool ShowRightInnerPart { get; set; }
        public bool ShowRightOuterPart { get; set; }
        public bool ShowBottomInnerPart { get; set; }
        public bool ShowBottomOuterPart { get; set; }
        public bool ShowOverInnerPart { get; set; }
    }

    /// <summary>Lays its C1DockTabControls out in a DockPanel, each at its Dock side; the last one fills the rest.
    /// A tab item dragged out of its panel shows the dock picker over the panel under the mouse; dropping on a part
    /// docks the item there (Over: into that panel; Inner: beside that panel; Outer: at that side of the whole control).</summary>
    public partial class C1DockControl : ItemsControl
    {
        public event EventHandler<PickerLoadingEventArgs> PickerLoading;
        public event EventHandler ViewChanged;

        private C1DockTabItem dragged;
        private C1DockTabControl dropTarget;
        private Popup picker;

        public C1DockControl()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(DockPanel)));
        }

        /// <summary>The dock tab controls held by this control.</summary>
        public IList<C1DockTabControl> NestedItems
        {
            get { return Items.OfType<C1DockTabControl>().ToList(); }
        }

        internal void OnViewChanged()
        {
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            OnViewChanged();
        }

        /// <summary>Starts dragging a tab item: PickerLoading says which picker parts are offered.</summary>
        internal void BeginDrag(C1DockTabItem item)
        {
            var e = new PickerLoadingEventArgs(item);
            PickerLoading?.Invoke(this, e);
            var grid = new Grid();
            for (int i = 0; i < 5; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            }
            AddPart(grid, e.ShowTopOuterPart, 0, 2, "\u2191", Dock.Top, true);
            AddPart(grid, e.ShowLeftOuterPart, 2, 0, "\u2190", Dock.Left, true);
            AddPart(grid, e.ShowRightOuterPart, 2, 4, "\u2192", Dock.Right, true);
            AddPart(grid, e.ShowBottomOuterPart, 4, 2, "\u2193", Dock.Bottom, true);
            AddPart(grid, e.ShowTopInnerPart, 1, 2, "\u2191", Dock.Top, false);
            AddPart(grid, e.ShowLeftInnerPart, 2, 1, "\u2190", Dock.Left, false);
            AddPart(grid, e.ShowRightInnerPart, 2, 3, "\u2192", Dock.Right, false);
            AddPart(grid, e.ShowBottomInnerPart, 3, 2, "\u2193", Dock.Bottom, false);
            AddPart(grid, e.ShowOverInnerPart, 2, 2, "\u25A1", null, false);
            dragged = item;
            dropTarget = item.TabControl;
            picker = new Popup { Child = grid, AllowsTransparency = true, Placement = PlacementMode.Center, PlacementTarget = dropTarget, IsOpen = true };
            item.MouseMove += Dragged_MouseMove;
            item.MouseLeftButtonUp += Dragged_MouseLeftButtonUp;
            item.LostMouseCapture += Dragged_LostMouseCapture;
            item.CaptureMouse();
        }

        private static void AddPart(Grid grid, bool shown, int row, int column, string arrow, Dock? side, bool outer)
        {
            if (!shown) return;
            var part = new Border
            {
                Background = outer ? Brushes.LightSteelBlue : Brushes.AliceBlue, BorderBrush = Brushes.SteelBlue, BorderThickness = new Thickness(1), Margin = new Thickness(1),
                Child = new TextBlock { Text = arrow, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Tag = Tuple.Create(side, outer),
            };
            Grid.SetRow(part, row);
            Grid.SetColumn(part, column);
            grid.Children.Add(part);
        }

        private static bool IsMouseWithin(FrameworkElement element)
        {
            Point p = Mouse.GetPosition(element);
            return element.IsVisible && p.X >= 0 && p.Y >= 0 && p.X < element.ActualWidth && p.Y < element.ActualHeight;
        }

        private void Dragged_MouseMove(object sender, MouseEventArgs e)
        {
            var target = NestedItems.FirstOrDefault(IsMouseWithin);
            if (target == null || target == dropTarget) return;
            dropTarget = target;
            picker.IsOpen = false;
            picker.PlacementTarget = target;
            picker.IsOpen = true;
        }

        private void Dragged_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var part = ((Grid)picker.Child).Children.OfType<Border>().FirstOrDefault(IsMouseWithin);
            C1DockTabItem item = dragged;
            EndDrag();
            if (part != null)
            {
                var where = (Tuple<Dock?, bool>)part.Tag;
                DockItem(item, where.Item1, where.Item2);
            }
        }

        private void Dragged_LostMouseCapture(object sender, MouseEventArgs e)
        {
            EndDrag();
        }

        private void EndDrag()
        {
            if (dragged == null) return;
            C1DockTabItem item = dragged;
            dragged = null;
            item.MouseMove -= Dragged_MouseMove;
            item.MouseLeftButtonUp -= Dragged_MouseLeftButtonUp;
            item.LostMouseCapture -= Dragged_LostMouseCapture;
            item.ReleaseMouseCapture();
            picker.IsOpen = false;
        }

        /// <summary>Moves the item into dropTarget (side null), or into a new panel at that side of dropTarget
        /// or, for an outer part, of this control; the new panel takes half of the space it splits.
        /// A panel left empty is hidden.</summary>
        private void DockItem(C1DockTabItem item, Dock? side, bool outer)
        {
            C1DockTabControl source = item.TabControl;
            if (source == null || (side == null && dropTarget == source)) return;
            C1DockTabControl panel = dropTarget;
            if (side != null)
            {
                FrameworkElement split = outer ? (FrameworkElement)this : dropTarget;
                panel = new C1DockTabControl { Dock = side.Value };
                if (side == Dock.Left || side == Dock.Right) panel.DockWidth = split.ActualWidth / 2;
                else panel.DockHeight = split.ActualHeight / 2;
                Items.Insert(outer ? 0 : Items.IndexOf(dropTarget), panel);
            }
            source.Items.Remove(item);
            panel.Items.Add(item);
            item.IsSelected = true;
            if (source.Items.Count == 0) source.DockMode = DockMode.Hidden;
            OnViewChanged();
        }
    }

    public partial class C1DockTabControl : TabControl
    {
        public static readonly DependencyProperty DockModeProperty = DependencyProperty.Register("DockMode", typeof(DockMode), typeof(C1DockTabControl),
            new PropertyMetadata(DockMode.Docked, OnDockStateChanged));
        public static readonly DependencyProperty DockProperty = DependencyProperty.Register("Dock", typeof(Dock), typeof(C1DockTabControl),
            new PropertyMetadata(Dock.Left, OnDockStateChanged));
        public static readonly DependencyProperty DockWidthProperty = DependencyProperty.Register("DockWidth", typeof(double), typeof(C1DockTabControl),
            new PropertyMetadata(double.NaN, OnDockStateChanged));
        public static readonly DependencyProperty DockHeightProperty = DependencyProperty.Register("DockHeight", typeof(double), typeof(C1DockTabControl),
            new PropertyMetadata(double.NaN, OnDockStateChanged));
        public static readonly DependencyProperty CanUserDockProperty = DependencyProperty.Register("CanUserDock", typeof(bool), typeof(C1DockTabControl),
            new PropertyMetadata(true));

        private const double ResizeEdge = 5;

        private bool slidOpen;
        private FrameworkElement contentHost;
        private Point? resizeFrom;
        private double resizeStartSize;

        public C1DockTabControl()
        {
            ApplyDockState();
        }

        public DockMode DockMode
        {
            get { return (DockMode)GetValue(DockModeProperty); }
            set { SetValue(DockModeProperty, value); }
        }

        /// <summary>The side of the C1DockControl the panel is docked at.</summary>
        public Dock Dock
        {
            get { return (Dock)GetValue(DockProperty); }
            set { SetValue(DockProperty, value); }
        }

        /// <summary>Width while docked at the left or right (NaN: sized to content).</summary>
        public double DockWidth
        {
            get { return (double)GetValue(DockWidthProperty); }
            set { SetValue(DockWidthProperty, value); }
        }

        /// <summary>Height while docked at the top or bottom (NaN: sized to content).</summary>
        public double DockHeight
        {
            get { return (double)GetValue(DockHeightProperty); }
            set { SetValue(DockHeightProperty, value); }
        }

        /// <summary>Whether the user may drag the panel's items to dock them elsewhere.</summary>
        public bool CanUserDock
        {
            get { return (bool)GetValue(CanUserDockProperty); }
            set { SetValue(CanUserDockProperty, value); }
        }

        /// <summary>Opens a sliding panel at its full size until the mouse leaves it.</summary>
        public void SlideOpen()
        {
            if (DockMode != DockMode.Sliding) return;
            slidOpen = true;
            ApplyDockState();
        }

        internal C1DockControl DockControl
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as C1DockControl; }
        }

        private static void OnDockStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tc = (C1DockTabControl)d;
            if (e.Property == DockModeProperty)
            {
                tc.slidOpen = false;
                tc.Visibility = tc.DockMode == DockMode.Hidden ? Visibility.Collapsed : Visibility.Visible;
            }
            tc.ApplyDockState();
            if (e.Property != DockWidthProperty && e.Property != DockHeightProperty) tc.DockControl?.OnViewChanged();
        }

        /// <summary>Sizes the panel as its DockMode says: docked at its size, or a bare tab strip while sliding shut;
        /// the last panel of the dock control fills the rest whatever its size. (A change of DockMode also shows or hides it.)</summary>
        private void ApplyDockState()
        {
            DockPanel.SetDock(this, Dock);
            bool shut = DockMode == DockMode.Sliding && !slidOpen;
            if (contentHost != null) contentHost.Visibility = shut ? Visibility.Collapsed : Visibility.Visible;
            C1DockControl dc = DockControl;
            bool fills = dc != null && dc.Items.IndexOf(this) == dc.Items.Count - 1;
            if (Dock == Dock.Left || Dock == Dock.Right)
                Width = shut || fills ? double.NaN : DockWidth;
            else
                Height = shut || fills ? double.NaN : DockHeight;
        }

        private bool IsHorizontal
        {
            get { return Dock == Dock.Left || Dock == Dock.Right; }
        }

        /// <summary>Whether the point lies on the edge facing the rest of the dock control, where a docked
        /// panel (not the last, filling one) is resized.</summary>
        private bool IsOnResizeEdge(Point p)
        {
            C1DockControl dc = DockControl;
            if (DockMode != DockMode.Docked || dc == null || dc.Items.IndexOf(this) == dc.Items.Count - 1) return false;
            switch (Dock)
            {
                case Dock.Left: return p.X >= ActualWidth - ResizeEdge;
                case Dock.Right: return p.X <= ResizeEdge;
                case Dock.Top: return p.Y >= ActualHeight - ResizeEdge;
                default: return p.Y <= ResizeEdge;
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (IsOnResizeEdge(e.GetPosition(this)))
            {
                resizeFrom = e.GetPosition(DockControl);
                resizeStartSize = IsHorizontal ? ActualWidth : ActualHeight;
                CaptureMouse();
                e.Handled = true;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>While resizing, the dragged distance changes DockWidth (or DockHeight); otherwise the
        /// cursor shows where the resize edge is.</summary>
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            if (resizeFrom != null)
            {
                Vector d = e.GetPosition(DockControl) - resizeFrom.Value;
                double delta = Dock == Dock.Left ? d.X : Dock == Dock.Right ? -d.X : Dock == Dock.Top ? d.Y : -d.Y;
                if (IsHorizontal) DockWidth = Math.Max(0, resizeStartSize + delta);
                else DockHeight = Math.Max(0, resizeStartSize + delta);
                e.Handled = true;
            }
            else
            {
                Cursor = IsOnResizeEdge(e.GetPosition(this)) ? (IsHorizontal ? Cursors.SizeWE : Cursors.SizeNS) : null;
            }
            base.OnPreviewMouseMove(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (resizeFrom != null)
            {
                ReleaseMouseCapture();
                e.Handled = true;
            }
            base.OnPreviewMouseLeftButtonUp(e);
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            resizeFrom = null;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            contentHost = GetTemplateChild("PART_SelectedContentHost") as FrameworkElement;
            ApplyDockState();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (slidOpen)
            {
                slidOpen = false;
                ApplyDockState();
            }
        }
    }

    /// <summary>A tab of a C1DockTabControl; dragging its header starts docking it elsewhere.</summary>
    public partial class C1DockTabItem : TabItem
    {
        private Point? pressedAt;

        internal C1DockTabControl TabControl
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as C1DockTabControl; }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            pressedAt = e.GetPosition(this);
            TabControl?.SlideOpen();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (pressedAt == null) return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                pressedAt = null;
                return;
            }
            Vector moved = e.GetPosition(this) - pressedAt.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressedAt = null;
            C1DockTabControl tabControl = TabControl;
            if (tabControl != null && tabControl.CanUserDock && tabControl.DockControl != null) tabControl.DockControl.BeginDrag(this);
        }
    }
}

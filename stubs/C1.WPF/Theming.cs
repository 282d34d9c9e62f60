// Stand-in for ComponentOne's C1.WPF.Theming: C1Theme.ApplyTheme and the theme classes BookEditor names.
// A theme is a resource dictionary of implicit styles (plain placeholder colours) merged into the element.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace C1.WPF.Theming
{
    public partial class C1Theme : ResourceDictionary
    {
        private static readonly Type[] StyledTypes = {
            typeof(C1Menu), typeof(C1MenuItem), typeof(Toolbar.C1Toolbar), typeof(Toolbar.C1ToolbarTabItem),
            typeof(Toolbar.C1ToolbarGroup), typeof(Docking.C1DockTabControl), typeof(Docking.C1DockTabItem) };

        protected C1Theme(Color background, Color foreground)
        {
            Brush back = new SolidColorBrush(background), fore = new SolidColorBrush(foreground);
            back.Freeze(); fore.Freeze();
            // This stub styles only these seven types and sets only their Background and
            // Foreground. ComponentOne's themes restyle many more controls, with full templates
            // and brushes, so a themed window here keeps the default look everywhere else.
            foreach (Type t in StyledTypes)
            {
                var style = new Style(t);
                style.Setters.Add(new Setter(Control.BackgroundProperty, back));
                style.Setters.Add(new Setter(Control.ForegroundProperty, fore));
                Add(t, style);
            }
        }

        /// <summary>Replaces the theme merged into the element's resources with the given one (null removes it).</summary>
        public static void ApplyTheme(FrameworkElement element, C1Theme theme)
        {
            var merged = element.Resources.MergedDictionaries;
            for (int i = merged.Count - 1; i >= 0; i--)
                if (merged[i] is C1Theme) merged.RemoveAt(i);
            if (theme != null) merged.Add(theme);
        }
    }
}

namespace C1.WPF.Theming.Office2007
{
    public class C1ThemeOffice2007Blue : C1Theme { public C1ThemeOffice2007Blue() : base(Color.FromRgb(0xD5, 0xE4, 0xF2), Colors.Black) { } }
    public class C1ThemeOffice2007Black : C1Theme { public C1ThemeOffice2007Black() : base(Color.FromRgb(0x53, 0x53, 0x53), Colors.White) { } }
    public class C1ThemeOffice2007Silver : C1Theme { public C1ThemeOffice2007Silver() : base(Color.FromRgb(0xDD, 0xE1, 0xE6), Colors.Black) { } }
}

namespace C1.WPF.Theming.Office2010
{
    public class C1ThemeOffice2010Blue : C1Theme { public C1ThemeOffice2010Blue() : base(Color.FromRgb(0xCF, 0xDD, 0xEE), Colors.Black) { } }
    public class C1ThemeOffice2010Black : C1Theme { public C1ThemeOffice2010Black() : base(Color.FromRgb(0x44, 0x44, 0x44), Colors.White) { } }
    public class C1ThemeOffice2010Silver : C1Theme { public C1ThemeOffice2010Silver() : base(Color.FromRgb(0xE9, 0xEC, 0xEE), Colors.Black) { } }
}

namespace C1.WPF.Theming.Office2013
{
    public class C1ThemeOffice2013White : C1Theme { public C1ThemeOffice2013White() : base(Colors.White, Colors.Black) { } }
    public class C1ThemeOffice2013LightGray : C1Theme { public C1ThemeOffice2013LightGray() : base(Color.FromRgb(0xF3, 0xF3, 0xF3), Colors.Black) { } }
    public class C1ThemeOffice2013DarkGray : C1Theme { public C1ThemeOffice2013DarkGray() : base(Color.FromRgb(0xD4, 0xD4, 0xD4), Colors.Black) { } }
}

namespace C1.WPF.Theming.ExpressionLight
{
    public class C1ThemeExpressionLight : C1Theme { public C1ThemeExpressionLight() : base(Color.FromRgb(0xE0, 0xE0, 0xE0), Colors.Black) { } }
}

namespace C1.WPF.Theming.ExpressionDark
{
    public class C1ThemeExpressionDark : C1Theme { public C1ThemeExpressionDark() : base(Color.FromRgb(0x33, 0x33, 0x33), Colors.White) { } }
}

namespace C1.WPF.Theming.Cosmopolitan
{
    public class C1ThemeCosmopolitan : C1Theme { public C1ThemeCosmopolitan() : base(Colors.White, Color.FromRgb(0x33, 0x33, 0x33)) { } }
}

namespace C1.WPF.Theming.CosmopolitanDark
{
    public class C1ThemeCosmopolitanDark : C1Theme { public C1ThemeCosmopolitanDark() : base(Color.FromRgb(0x1D, 0x1D, 0x1D), Colors.White) { } }
}

namespace C1.WPF.Theming.ShinyBlue
{
    public class C1ThemeShinyBlue : C1Theme { public C1ThemeShinyBlue() : base(Color.FromRgb(0xBF, 0xDB, 0xFF), Colors.Black) { } }
}

namespace C1.WPF.Theming.WhistlerBlue
{
    public class C1ThemeWhistlerBlue : C1Theme { public C1ThemeWhistlerBlue() : base(Color.FromRgb(0xC4, 0xD7, 0xED), Colors.Black) { } }
}

namespace C1.WPF.Theming.C1Blue
{
    public class C1ThemeC1Blue : C1Theme { public C1ThemeC1Blue() : base(Color.FromRgb(0xB8, 0xD0, 0xE8), Colors.Black) { } }
}

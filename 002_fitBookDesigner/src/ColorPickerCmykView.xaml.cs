/*
 * CMYK colour picker: a swatch button with a popup listing theme colours, user-defined colours and
 * recently used colours, all held in lists on ToolbarBD. A colour travels as a "c,m,y,k" string
 * and is compared as four bytes. The selection is also recorded as list kind plus index, so the
 * caller can look it up again through ToolbarBD. Clicking a swatch runs SelectColor, then
 * AddRecentColor, then RaiseSelected, which fires SelectedColorChanged and either closes the popup
 * or rebuilds its panels. The custom and recent lists are shared with other pickers, so they are
 * rebuilt on every opening.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace fit.BookDesigner
{
    /// <summary>
    /// ColorPickerCmykView.xaml の相互作用ロジック
    /// CMYKで色を選ぶボタンとポップアップ。選んだ色は CmykColorType('T':テーマ,'C':ユーザー設定,'R':最近使った色)と
    /// SelectedCmykIndex(各リストでの位置)で表し、ToolbarBD.GetSelectedCmykColor(type,index)で引ける。
    /// </summary>
    public partial class ColorPickerCmykView : UserControl
    {
        /// <summary>
        /// AddRecentColor trims the shared recent list to this many entries.
        /// </summary>
        private const int MAX_RECENT_COLORS = 10;              //! 最近使った色の最大数

        public event Action<Color> SelectedColorChanged;        //! ユーザーが色を選んだ時
        public ToolbarBD toolbarBD = null;
        /// <summary>
        /// 'T', 'C' or 'R'. Together with SelectedCmykIndex it points into ThemeColorList,
        /// CustomColors or RecentColors. SetSelectedCmyk leaves both unchanged when the colour is
        /// in none of them.
        /// </summary>
        public char CmykColorType = 'T';
        public int SelectedCmykIndex = 0;
        public bool DontCloseColorSelected = false;             //! trueなら色を選んでもポップアップを閉じない

        /// <summary>
        /// Selected colour as a "c,m,y,k" string. ToBytes parses it, so each of the four parts must
        /// fit in a byte.
        /// </summary>
        private string selectedCmyk = "0,0,0,0";
        private string orgCmykColor = "";
        private Color selectedColor = Colors.Transparent;
        /// <summary>
        /// Theme swatches are built once per control, while the custom and recent panels are
        /// rebuilt on every opening.
        /// </summary>
        private bool themeBuilt = false;

        public ColorPickerCmykView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 元の色(CMYK文字列)。設定すると選択色もこの色にする(イベントは出さない)
        /// </summary>
        public string OrgCmykColor
        {
            get { return orgCmykColor; }
            set
            {
                orgCmykColor = value;
                // A null or empty value only replaces the stored text; the original swatch and the
                // current selection stay as they were.
                if (string.IsNullOrEmpty(value)) return;
                OrgSwatch.Background = new SolidColorBrush(ToolbarBD.CmykStringToColor(value));
                SetSelectedCmyk(value);
            }
        }

        public Color SelectedColor
        {
            get { return selectedColor; }
            set
            {
                selectedColor = value;
                ColorSwatch.Background = new SolidColorBrush(value);
            }
        }

        /// <summary>
        /// Write-only properties for XAML. Each sets one line of the radio button's two-line
        /// tooltip, so title and text can be set in either order.
        /// </summary>
        public string Range1ToolTipTitle { set { SetRangeToolTip(ApplyRange1, value, null); } }
        public string Range1ToolTip { set { SetRangeToolTip(ApplyRange1, null, value); } }
        public string Range2ToolTipTitle { set { SetRangeToolTip(ApplyRange2, value, null); } }
        public string Range2ToolTip { set { SetRangeToolTip(ApplyRange2, null, value); } }
        public string Range3ToolTipTitle { set { SetRangeToolTip(ApplyRange3, value, null); } }
        public string Range3ToolTip { set { SetRangeToolTip(ApplyRange3, null, value); } }

        /// <summary>
        /// ツールチップは「タイトル(太字)＋説明」の２行
        /// </summary>
        private void SetRangeToolTip(RadioButton btn, string title, string text)
        {
            // The panel is created on first use and then reused, so setting the text after the
            // title keeps the title.
            StackPanel sp = btn.ToolTip as StackPanel;
            if (sp == null)
            {
                sp = new StackPanel();
                sp.Children.Add(new TextBlock() { FontWeight = FontWeights.Bold });
                sp.Children.Add(new TextBlock());
                btn.ToolTip = sp;
            }
            if (title != null) ((TextBlock)sp.Children[0]).Text = title;
            if (text != null) ((TextBlock)sp.Children[1]).Text = text;
        }

        public void SetOrgColor(string cmyk)
        {
            OrgCmykColor = cmyk;
        }

        public string GetSelectedCmykColor()
        {
            return selectedCmyk;
        }

        public void GetSelectedCmykColor(ref byte[] cmyk)
        {
            // Replaces the caller's array with a new four-byte array rather than filling the one
            // passed in.
            cmyk = ToBytes(selectedCmyk);
        }

        /// <summary>
        /// CMYK文字列を選択状態にする(イベントは出さない)。テーマ→ユーザー設定→最近使った色の順に探し、
        /// 見つかればその種別と位置にする。
        /// </summary>
        public void SetSelectedCmyk(string cmyk)
        {
            // Text and swatch are updated even without toolbarBD; only the list lookup below needs
            // it.
            selectedCmyk = cmyk;
            SelectedColor = ToolbarBD.CmykStringToColor(cmyk);
            if (toolbarBD == null) return;

            // The search order decides ties: a colour found in both the theme list and the recent
            // list is recorded as 'T'. For example, a match at theme index 2 gives 'T', 2 and
            // stops the search.
            byte[] bytes = ToBytes(cmyk);
            if (toolbarBD.ThemeColorList != null)
                for (int i = 0; i < toolbarBD.ThemeColorList.Count; i++)
                    if (SameCmyk(ToBytes(toolbarBD.ThemeColorList[i].Cmyk), bytes)) { CmykColorType = 'T'; SelectedCmykIndex = i; return; }
            for (int i = 0; i < toolbarBD.CustomColors.Count; i++)
                if (SameCmyk(toolbarBD.CustomColors[i], bytes)) { CmykColorType = 'C'; SelectedCmykIndex = i; return; }
            for (int i = 0; i < toolbarBD.RecentColors.Count; i++)
                if (SameCmyk(toolbarBD.RecentColors[i], bytes)) { CmykColorType = 'R'; SelectedCmykIndex = i; return; }
        }

        /// <summary>
        /// ユーザー設定の色と最近使った色のパネルを作り直す(他のピッカーでも変わるため、開くたびに呼ぶ)
        /// </summary>
        public void RebuildCustomColorPanel()
        {
            if (toolbarBD == null) return;
            // Swatches are recreated from scratch so their captured indices match the current list
            // order, which changes whenever a recent colour is put at the front.
            RecentPanel.Children.Clear();
            for (int i = 0; i < toolbarBD.RecentColors.Count; i++)
                RecentPanel.Children.Add(MakeSwatch(BytesToString(toolbarBD.RecentColors[i]), 'R', i));
            CustomPanel.Children.Clear();
            for (int i = 0; i < toolbarBD.CustomColors.Count; i++)
                CustomPanel.Children.Add(MakeSwatch(BytesToString(toolbarBD.CustomColors[i]), 'C', i));
        }

        private void popup_Opened(object sender, EventArgs e)
        {
            // 呼び出し側は IsOpen=true の後で toolbarBD を設定するので、その後に作る
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If toolbarBD is still null when this deferred call runs, the panels stay empty
                // for this opening.
                if (toolbarBD == null) return;
                // While ThemeColorList is null, themeBuilt stays false, so the theme panel is
                // tried again on the next opening.
                if (!themeBuilt && toolbarBD.ThemeColorList != null)
                {
                    for (int i = 0; i < toolbarBD.ThemeColorList.Count; i++)
                        ThemePanel.Children.Add(MakeSwatch(toolbarBD.ThemeColorList[i].Cmyk, 'T', i));
                    themeBuilt = true;
                }
                RebuildCustomColorPanel();
            }));
        }

        private Border MakeSwatch(string cmyk, char type, int index)
        {
            Border b = new Border();
            // Each swatch is a 16×16 bordered square. Its click closure captures cmyk, type and
            // index, so the panel must be rebuilt once list positions change.
            b.Width = b.Height = 16;
            b.Margin = new Thickness(1);
            b.BorderBrush = Brushes.Gray;
            b.BorderThickness = new Thickness(1);
            b.Background = new SolidColorBrush(ToolbarBD.CmykStringToColor(cmyk));
            b.ToolTip = "CMYK: " + cmyk;
            b.MouseLeftButtonUp += (s, e) => SelectColor(cmyk, type, index);
            return b;
        }

        private void OrgSwatch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens when no original colour was set.
            if (string.IsNullOrEmpty(orgCmykColor)) return;
            // 呼び出し側は種別と位置(GetSelectedCmykColor(type,index))で色を引くので、どのリストにもない色は最近使った色に入れる
            if (toolbarBD != null) AddRecentColor(ToBytes(orgCmykColor));
            SetSelectedCmyk(orgCmykColor);
            RaiseSelected();
        }

        private void AddCustomColor_Click(object sender, RoutedEventArgs e)
        {
            if (toolbarBD == null) return;
            byte c, m, y, k;
            // TryParse rejects non-numbers and values over 255, and the extra checks narrow the
            // range to 0–100. For example, "120" parses but is refused.
            if (!byte.TryParse(CmykC.Text, out c) || !byte.TryParse(CmykM.Text, out m) ||
                !byte.TryParse(CmykY.Text, out y) || !byte.TryParse(CmykK.Text, out k) ||
                c > 100 || m > 100 || y > 100 || k > 100)
            {
                MessageBox2.ShowOK("CMYKの値は0～100で指定してください。", "ユーザー設定の色", "確認(_O)", MessageBoxImage.Warning);
                return;
            }
            toolbarBD.CustomColors.Add(new byte[] { c, m, y, k });
            RebuildCustomColorPanel();
            // The new colour was appended, so its index is Count - 1. Selecting it as a 'C' colour
            // also puts it at the front of the recent list.
            int idx = toolbarBD.CustomColors.Count - 1;
            SelectColor(BytesToString(toolbarBD.CustomColors[idx]), 'C', idx);
        }

        /// <summary>
        /// 色の決定。テーマ・ユーザー設定の色なら最近使った色の先頭にも加える
        /// </summary>
        private void SelectColor(string cmyk, char type, int index)
        {
            // Picking from the recent list does not reorder it, so the 'R' index just recorded
            // still points at the chosen colour.
            if (type != 'R' && toolbarBD != null)
                AddRecentColor(ToBytes(cmyk));
            CmykColorType = type;
            SelectedCmykIndex = index;
            selectedCmyk = cmyk;
            SelectedColor = ToolbarBD.CmykStringToColor(cmyk);
            RaiseSelected();
        }

        private void RaiseSelected()
        {
            // The event fires before the popup closes or the panels are rebuilt.
            if (SelectedColorChanged != null)
                SelectedColorChanged(selectedColor);
            // When the popup stays open, rebuilding shows the new order of the recent colours at
            // once.
            if (!DontCloseColorSelected)
                popup.IsOpen = false;
            else
                RebuildCustomColorPanel();
        }

        private void AddRecentColor(byte[] cmyk)
        {
            List<byte[]> list = toolbarBD.RecentColors;
            // Walks backwards so RemoveAt does not skip entries, and every copy of the colour is
            // removed before it goes to the front. With ten colours, adding a new one makes eleven
            // and the last is dropped; re-adding the sixth moves it to index 0 and keeps ten.
            for (int i = list.Count - 1; i >= 0; i--)
                if (SameCmyk(list[i], cmyk)) list.RemoveAt(i);
            list.Insert(0, cmyk);
            if (list.Count > MAX_RECENT_COLORS)
                list.RemoveRange(MAX_RECENT_COLORS, list.Count - MAX_RECENT_COLORS);
        }

        private static byte[] ToBytes(string cmyk)
        {
            // Expects exactly four comma-separated integers, each from 0 to 255.
            string[] s = cmyk.Split(',');
            return new byte[] { byte.Parse(s[0]), byte.Parse(s[1]), byte.Parse(s[2]), byte.Parse(s[3]) };
        }

        private static string BytesToString(byte[] cmyk)
        {
            return cmyk[0] + "," + cmyk[1] + "," + cmyk[2] + "," + cmyk[3];
        }

        private static bool SameCmyk(byte[] a, byte[] b)
        {
            return a[0] == b[0] && a[1] == b[1] && a[2] == b[2] && a[3] == b[3];
        }

        #region ポップアップのウィンドウフック
        /// <summary>
        /// Mirrors the Win32 WINDOWPOS structure that lParam points to with WM_WINDOWPOSCHANGING,
        /// so the field order must match it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPOS
        {
            public IntPtr hwnd, hwndInsertAfter;
            public int x, y, cx, cy;
            public uint flags;
        }
        private const int WM_WINDOWPOSCHANGING = 0x0046;
        private const uint SWP_NOZORDER = 0x0004;

        /// <summary>
        /// ポップアップは最前面ウィンドウになるため、アプリが非アクティブの間は他アプリの前に出ないようにする
        /// </summary>
        public void SetPopupWindowHookProc(Popup pop)
        {
            // Hooks only once the popup's child has its own HwndSource; if it has none yet,
            // nothing is hooked.
            HwndSource source = PresentationSource.FromVisual(pop.Child) as HwndSource;
            if (source != null)
                source.AddHook(PopupWndProc);
        }

        private IntPtr PopupWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_WINDOWPOSCHANGING)
            {
                // Acts only while the main window is inactive; otherwise the popup changes Z-order
                // normally.
                Window main = Application.Current != null ? Application.Current.MainWindow : null;
                if (main != null && !main.IsActive)
                {
                    WINDOWPOS pos = (WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(WINDOWPOS));
                    // SWP_NOZORDER tells Windows to keep the current Z-order, so the popup is not
                    // raised above other applications, while position and size changes still
                    // apply.
                    pos.flags |= SWP_NOZORDER;
                    Marshal.StructureToPtr(pos, lParam, false);
                }
            }
            // handled is left false, so WPF's own processing of the message continues.
            return IntPtr.Zero;
        }
        #endregion
    }
}

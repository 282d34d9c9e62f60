using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace fit.BookDesigner
{
    /// <summary>
    /// MessageBox2.xaml の相互作用ロジック
    /// ボタン文字列・アイコン・幅・チェックボックス・入力欄・リンクを指定できる独自のメッセージボックス
    /// </summary>
    public partial class MessageBox2 : Window
    {
        public static bool UseLineSpacing = false;          //! 本文の行間指定を使う
        public static double LineSpacing = 0;               //! 本文の行間(ピクセル)
        public static string cancelButtonText = null;       //! null以外ならキャンセルボタンの文字列
        public static bool CancelByEscapeKey = false;       //! 直前のボックスがEscキーで閉じられた

        private MessageBoxResult result;                    //! ボタン以外で閉じた時の戻り値で初期化
        private bool linkBeforeCheck = false;               //! リンクを開くまでチェックボックスを無効にする

        private MessageBox2()
        {
            InitializeComponent();
        }

        public static MessageBoxResult Show(string msg)
        {
            return ShowOK(msg, "", "OK");
        }

        public static MessageBoxResult ShowOK(string msg, string caption, string okText)
        {
            return ShowOK(msg, caption, okText, MessageBoxImage.None);
        }

        public static MessageBoxResult ShowOK(string msg, string caption, string okText, MessageBoxImage icon, int width = -1)
        {
            MessageBox2 box = Create(msg, caption, icon, width, MessageBoxResult.OK);
            box.AddButton(okText, MessageBoxResult.OK, true);
            return box.Run();
        }

        /// <summary>
        /// 本文の下にリンクを１つ付ける(useLinkがtrueの時)
        /// </summary>
        public static MessageBoxResult ShowOK(string msg, string caption, string okText, MessageBoxImage icon,
            bool useLink, string linkUrl, string linkText, int width = -1)
        {
            MessageBox2 box = Create(msg, caption, icon, width, MessageBoxResult.OK);
            if (useLink) box.AddLinks(false, linkUrl, linkText);
            box.AddButton(okText, MessageBoxResult.OK, true);
            return box.Run();
        }

        /// <summary>
        /// チェックボックスとリンク群(URL,表示文字列の組)付き。chkTextが空ならチェックボックスなし。
        /// linkBeforeCheckがtrueなら、リンクを開くまでチェックできない。
        /// linksInMessageがtrueなら、リンクを本文の直後に続ける。
        /// </summary>
        public static MessageBoxResult ShowOK(string msg, string caption, string okText, MessageBoxImage icon,
            bool linkBeforeCheck, ref bool chk, bool linksInMessage, string chkText, int width, bool useLinks, params object[] links)
        {
            MessageBox2 box = Create(msg, caption, icon, width, MessageBoxResult.OK);
            box.SetCheck(chkText, chk, linkBeforeCheck);
            if (useLinks) box.AddLinks(linksInMessage, links);
            box.AddButton(okText, MessageBoxResult.OK, true);
            MessageBoxResult ret = box.Run();
            chk = box.Check.IsChecked == true;
            return ret;
        }

        public static MessageBoxResult ShowOKCancel(string msg, string caption, string okText, string cancelText, MessageBoxImage icon, int width = -1)
        {
            MessageBox2 box = Create(msg, caption, icon, width, MessageBoxResult.Cancel);
            box.AddButton(okText, MessageBoxResult.OK, true);
            box.AddButton(cancelText, MessageBoxResult.Cancel, false);
            return box.Run();
        }

        /// <summary>
        /// 入力欄付き(isPasswordがtrueなら伏字入力)。OKで閉じた時だけtextに入力内容を返す。
        /// </summary>
        public static MessageBoxResult ShowOKCancel(string msg, string caption, string okText, string cancelText, MessageBoxImage icon,
            bool isPassword, ref string text)
        {
            MessageBox2 box = Create(msg, caption, icon, -1, MessageBoxResult.Cancel);
            if (isPassword)
            {
                box.EntryPassword.Visibility = Visibility.Visible;
                box.EntryPassword.Password = text;
            }
            else
            {
                box.EntryText.Visibility = Visibility.Visible;
                box.EntryText.Text = text;
            }
            box.AddButton(okText, MessageBoxResult.OK, true);
            box.AddButton(cancelText, MessageBoxResult.Cancel, false);
            box.Loaded += (s, e) => { if (isPassword) box.EntryPassword.Focus(); else box.EntryText.Focus(); };
            MessageBoxResult ret = box.Run();
            if (ret == MessageBoxResult.OK)
                text = isPassword ? box.EntryPassword.Password : box.EntryText.Text;
            return ret;
        }

        /// <summary>
        /// ShowOKのチェックボックス・リンク群付きにキャンセルボタンを加えたもの。
        /// キャンセルボタンの文字列はcancelButtonText(nullなら既定)。
        /// </summary>
        public static MessageBoxResult ShowOKCancel(string msg, string caption, string okText, MessageBoxImage icon,
            bool linkBeforeCheck, ref bool chk, bool linksInMessage, string chkText, int width, bool useLinks, params object[] links)
        {
            MessageBox2 box = Create(msg, caption, icon, width, MessageBoxResult.Cancel);
            box.SetCheck(chkText, chk, linkBeforeCheck);
            if (useLinks) box.AddLinks(linksInMessage, links);
            box.AddButton(okText, MessageBoxResult.OK, true);
            box.AddButton(cancelButtonText ?? "キャンセル(_C)", MessageBoxResult.Cancel, false);
            MessageBoxResult ret = box.Run();
            chk = box.Check.IsChecked == true;
            return ret;
        }

        public static MessageBoxResult ShowOKCancelwithChk(string msg, string caption, string okText, string cancelText, MessageBoxImage icon,
            string chkText, ref bool chk)
        {
            MessageBox2 box = Create(msg, caption, icon, -1, MessageBoxResult.Cancel);
            box.SetCheck(chkText, chk, false);
            box.AddButton(okText, MessageBoxResult.OK, true);
            box.AddButton(cancelText, MessageBoxResult.Cancel, false);
            MessageBoxResult ret = box.Run();
            chk = box.Check.IsChecked == true;
            return ret;
        }

        /// <summary>
        /// defaultYesがfalseなら「いいえ」側を既定ボタンにする
        /// </summary>
        public static MessageBoxResult ShowYesNo(string msg, string caption, string yesText, string noText, MessageBoxImage icon, bool defaultYes = true)
        {
            MessageBox2 box = Create(msg, caption, icon, -1, MessageBoxResult.No);
            box.AddButton(yesText, MessageBoxResult.Yes, defaultYes);
            box.AddButton(noText, MessageBoxResult.No, !defaultYes);
            return box.Run();
        }

        public static MessageBoxResult ShowYesNoCancel(string msg, string caption, string yesText, string noText, string cancelText, MessageBoxImage icon,
            bool useLink = false, string linkUrl = null, string linkText = null)
        {
            MessageBox2 box = Create(msg, caption, icon, -1, MessageBoxResult.Cancel);
            if (useLink) box.AddLinks(false, linkUrl, linkText);
            box.AddButton(yesText, MessageBoxResult.Yes, true);
            box.AddButton(noText, MessageBoxResult.No, false);
            box.AddButton(cancelText, MessageBoxResult.Cancel, false);
            return box.Run();
        }

        /// <summary>
        /// 本文の下にLabelのリストをスクロール表示する
        /// </summary>
        public static MessageBoxResult ShowOKwithList(string msg, string caption, string okText, MessageBoxImage icon, List<Label> list)
        {
            MessageBox2 box = Create(msg, caption, icon, -1, MessageBoxResult.OK);
            box.ListScroll.Visibility = Visibility.Visible;
            foreach (Label lbl in list)
                box.ListPanel.Children.Add(lbl);
            box.AddButton(okText, MessageBoxResult.OK, true);
            return box.Run();
        }

        /// <summary>
        /// 共通部分の作成。closeResultはボタンを押さずに閉じた時の戻り値。
        /// </summary>
        private static MessageBox2 Create(string msg, string caption, MessageBoxImage icon, int width, MessageBoxResult closeResult)
        {
            CancelByEscapeKey = false;
            MessageBox2 box = new MessageBox2();
            box.Title = caption;
            box.result = closeResult;
            box.MessageText.Text = msg;
            if (UseLineSpacing)
            {
                foreach (TextBlock tb in new TextBlock[] { box.MessageText, box.LinkText })
                {
                    tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                    tb.LineHeight = LineSpacing;
                }
            }
            if (width > 0)
            {
                box.SizeToContent = SizeToContent.Height;
                box.Width = width;
            }
            else
                box.MessageText.MaxWidth = 600;

            System.Drawing.Icon sysIcon = null;
            switch (icon)
            {
                case MessageBoxImage.Error: sysIcon = System.Drawing.SystemIcons.Error; break;
                case MessageBoxImage.Question: sysIcon = System.Drawing.SystemIcons.Question; break;
                case MessageBoxImage.Warning: sysIcon = System.Drawing.SystemIcons.Warning; break;
                case MessageBoxImage.Information: sysIcon = System.Drawing.SystemIcons.Information; break;
            }
            if (sysIcon != null)
                box.IconImage.Source = Imaging.CreateBitmapSourceFromHIcon(sysIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            else
                box.IconImage.Visibility = Visibility.Collapsed;

            Window owner = Application.Current != null ? Application.Current.MainWindow : null;
            if (owner != null && owner.IsVisible)
                box.Owner = owner;
            else
                box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return box;
        }

        private MessageBoxResult Run()
        {
            ShowDialog();
            return result;
        }

        private void AddButton(string text, MessageBoxResult value, bool isDefault)
        {
            Button btn = new Button();
            btn.Content = text;
            btn.MinWidth = 90;
            btn.Padding = new Thickness(8, 2, 8, 2);
            btn.Margin = new Thickness(8, 0, 0, 0);
            btn.IsDefault = isDefault;
            btn.Click += (s, e) => { result = value; Close(); };
            ButtonPanel.Children.Add(btn);
            if (isDefault)
                Loaded += (s, e) => btn.Focus();
        }

        private void SetCheck(string chkText, bool chk, bool linkBeforeCheck)
        {
            Check.IsChecked = chk;
            if (string.IsNullOrEmpty(chkText))
                return;
            Check.Content = chkText;
            Check.Visibility = Visibility.Visible;
            this.linkBeforeCheck = linkBeforeCheck;
            if (linkBeforeCheck)
                Check.IsEnabled = false;
        }

        /// <summary>
        /// links は (URL, 表示文字列) の組を並べたもの。クリックでブラウザを開く。
        /// </summary>
        private void AddLinks(bool inMessage, params object[] links)
        {
            TextBlock target = inMessage ? MessageText : LinkText;
            target.Visibility = Visibility.Visible;
            for (int i = 0; i + 1 < links.Length; i += 2)
            {
                string url = (string)links[i];
                Hyperlink link = new Hyperlink(new Run((string)links[i + 1]));
                link.Click += (s, e) =>
                {
                    Process.Start(url);
                    if (linkBeforeCheck)
                        Check.IsEnabled = true;
                };
                target.Inlines.Add(link);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CancelByEscapeKey = true;
                e.Handled = true;
                Close();
            }
        }
    }
}

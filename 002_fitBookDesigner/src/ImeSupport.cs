using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace fit.BookDesigner
{
    /// <summary>
    /// テキストエリアでIMEを使えるようにする
    /// WPFはTextBox以外の要素にキーボードフォーカスがあるとIMEの入力コンテキストを外すため、
    /// テキストエリアがフォーカスを持つ間はウィンドウに既定のIMEコンテキストを結び付け、
    /// TSFのフォーカスを外してIMMの入力(WM_IME_CHAR → TextInput)が届くようにする。
    /// </summary>
    public class ImeSupport
    {
        /// <summary>IMEコンテキストを結び付けるウィンドウ（未設定ならテキストエリアを表示しているウィンドウ）</summary>
        public Window mainWin;

        private readonly TextArea textArea;
        private IntPtr hwnd = IntPtr.Zero;
        private IntPtr defaultImeWnd = IntPtr.Zero;
        private IntPtr currentContext = IntPtr.Zero;
        private IntPtr previousContext = IntPtr.Zero;

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetDefaultIMEWnd(IntPtr hWnd);
        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);
        [DllImport("imm32.dll")]
        private static extern IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hIMC);
        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);
        [DllImport("msctf.dll")]
        private static extern int TF_GetThreadMgr(out ITfThreadMgr threadMgr);

        public ImeSupport(TextArea textArea)
        {
            this.textArea = textArea;
            InputMethod.SetIsInputMethodEnabled(textArea, true);
            textArea.GotKeyboardFocus += TextArea_GotKeyboardFocus;
            textArea.LostKeyboardFocus += TextArea_LostKeyboardFocus;
            // 生成はフォーカス取得の処理中に行われる（mainWinはその後で設定される）ので、
            // 今回のフォーカス分は処理が終わってから結び付ける
            textArea.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.textArea.IsKeyboardFocused)
                    Attach();
            }));
        }

        private void TextArea_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus == textArea)
                Attach();
        }

        private void TextArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus == textArea)
                Detach();
        }

        /// <summary>
        /// ウィンドウに既定のIMEコンテキストを結び付ける
        /// </summary>
        private void Attach()
        {
            if (hwnd != IntPtr.Zero)
                return;
            IntPtr handle = IntPtr.Zero;
            if (mainWin != null)
                handle = new WindowInteropHelper(mainWin).Handle;
            else if (PresentationSource.FromVisual(textArea) is HwndSource source)
                handle = source.Handle;
            if (handle == IntPtr.Zero)
                return;
            hwnd = handle;
            defaultImeWnd = ImmGetDefaultIMEWnd(IntPtr.Zero);
            currentContext = ImmGetContext(defaultImeWnd);
            previousContext = ImmAssociateContext(hwnd, currentContext);
            // TSFのフォーカスをどの文書にも置かないことで、IMEの入力がこのウィンドウに届く
            if (TF_GetThreadMgr(out ITfThreadMgr threadMgr) == 0 && threadMgr != null)
                threadMgr.SetFocus(IntPtr.Zero);
        }

        /// <summary>
        /// 結び付けを元に戻す
        /// </summary>
        private void Detach()
        {
            if (hwnd == IntPtr.Zero)
                return;
            ImmAssociateContext(hwnd, previousContext);
            ImmReleaseContext(defaultImeWnd, currentContext);
            hwnd = defaultImeWnd = currentContext = previousContext = IntPtr.Zero;
        }
    }
}

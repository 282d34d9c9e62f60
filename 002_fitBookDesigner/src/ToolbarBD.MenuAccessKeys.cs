/*
 * Gives the toolbar menus keyboard access keys. SetAccelKeyMenuForC1 registers a letter for each
 * top-level menu and each File menu item, and sends every one of them to a single shared handler.
 * That handler identifies the pressed item by its Name. Top-level keys open their submenu, while
 * File item keys close the File submenu and run that item's command or click handler. Keys work
 * only after SetAccelKeyMenuForC1 has run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        private void SetAccelKeyMenuForC1()
        {
            // Every item is bound to the same handler, so the switch on Name in
            // AccessKeyPressedEventHandler needs a case for each item registered here.
            AccessKeyManager.Register("f", Menu_File1);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_File1, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("e", Menu_Edit1);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_Edit1, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("v", Menu_View);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_View, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("s", Menu_Setting);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_Setting, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("n", NewBook);
            AccessKeyManager.AddAccessKeyPressedHandler(NewBook, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("O", Menu_BookOpen);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_BookOpen, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("s", Menu_BookSave);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_BookSave, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("a", Menu_BookSaveAs);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_BookSaveAs, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("p", Menu_Print);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_Print, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("r", Menu_Order);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_Order, AccessKeyPressedEventHandler);
            AccessKeyManager.Register("c", Menu_Close);
            AccessKeyManager.AddAccessKeyPressedHandler(Menu_Close, AccessKeyPressedEventHandler);
            Menu_File1.SubmenuOpened += Menu_File1_SubmenuOpened;
            // Focusable is set so that NewBook.Focus(), which the handler calls when the File key
            // opens its submenu, can move keyboard focus onto the first File item; Menu_BookOpen
            // gets the same setting.
            NewBook.Focusable = Menu_BookOpen.Focusable = true;
        }

        private void Menu_File1_SubmenuOpened(object sender, C1.WPF.SourcedEventArgs e)
        {
        }

        /// <summary>
        /// サブメニューが展開されていた場合に隠す
        /// （C1MenuのIsSubmenuOpenで連携が取れていない模様)
        /// </summary>
        public void CancelC1MenuSubMenuOpenState()
        {
            // Each flag is written only when it is set, so menus that are already closed are left
            // untouched; only these four top-level menus are checked.
            if (Menu_File1.IsSubmenuOpen) Menu_File1.IsSubmenuOpen = false;
            if (Menu_Edit1.IsSubmenuOpen) Menu_Edit1.IsSubmenuOpen = false;
            if (Menu_View.IsSubmenuOpen) Menu_View.IsSubmenuOpen = false;
            if (Menu_Setting.IsSubmenuOpen) Menu_Setting.IsSubmenuOpen = false;
        }

        /// <summary>
        /// Shared handler for every registered access key. A sender that is not a C1MenuItem
        /// returns without marking the event handled; any other sender marks it handled at the end,
        /// even if its Name matches no case.
        /// </summary>
        void AccessKeyPressedEventHandler(object sender, AccessKeyPressedEventArgs e)
        {
            C1.WPF.C1MenuItem mi = sender as C1.WPF.C1MenuItem;
            if (mi == null) return;

            // Matching uses the element's Name string, so renaming an item without updating its
            // case leaves its key doing nothing.
            switch (mi.Name)
            {
                case "Menu_File1":
                    Menu_File1.IsSubmenuOpen = true;
                    NewBook.Focus();
                    break;
                case "Menu_Edit1":
                    Menu_Edit1.IsSubmenuOpen = true;
                    break;
                case "Menu_View":
                    Menu_View.IsSubmenuOpen = true;
                    break;
                case "Menu_Setting":
                    Menu_Setting.IsSubmenuOpen = true;
                    break;
                case "NewBook":
                    // New, Open and Save act only while the File submenu is open, so their keys do
                    // nothing when that menu is closed; the submenu is closed first and then the
                    // command runs with a null parameter.
                    if (Menu_File1.IsSubmenuOpen)
                    {
                        Menu_File1.IsSubmenuOpen = false;
                        NewBook.Command.Execute(null);
                    }
                    break;
                case "Menu_BookOpen":
                    if (Menu_File1.IsSubmenuOpen)
                    {
                        Menu_File1.IsSubmenuOpen = false;
                        Menu_BookOpen.Command.Execute(null);
                    }
                    break;
                case "Menu_BookSave":
                    if (Menu_File1.IsSubmenuOpen) { 
                        Menu_File1.IsSubmenuOpen = false;
                        Menu_BookSave_Click_1(null, null);
                    }
                    break;
                // Save As, Print, Order and Close act whether or not the File submenu is open: it
                // is set closed, then the click handler is called with a null sender and null
                // arguments.
                case "Menu_BookSaveAs":
                    Menu_File1.IsSubmenuOpen = false;
                    Menu_BookSaveAs_Click_1(null, null);
                    break;
                case "Menu_Print":
                    Menu_File1.IsSubmenuOpen = false;
                    Menu_Print_Click_1(null, null);
                    break;
                case "Menu_Order":
                    Menu_File1.IsSubmenuOpen = false;
                    Menu_Order_Click_1(null, null);
                    break;
                case "Menu_Close":
                    Menu_File1.IsSubmenuOpen = false;
                    Menu_Close_Click_1(null, null);
                    break;
            }
            e.Handled = true;
        }
    }

}

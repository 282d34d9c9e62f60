/*
 * Gives typed, culture-aware access to the application's localized strings and declares the native
 * shapes used to talk to Windows. The Resources class builds a single ResourceManager on first use
 * and reads every string by key through it, using the culture stored in its Culture property. The
 * remaining declarations mirror native layouts or serialization names. For those, member order,
 * numeric values and attribute settings carry meaning, so they cannot be renamed or reordered
 * freely.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.Windows;
using System.Windows.Ink;
using System.ComponentModel;
using System.Windows.Controls;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Security.Cryptography;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WaterTrans.TypeLoader;
using C1.WPF.Docking;
using System.Windows.Resources;

namespace fit.BookDesigner.Properties
{
    /// <summary>
    /// The StronglyTypedResourceBuilder attribute marks this class as generated from a resource
    /// file, so each property name equals the key it looks up. DebuggerNonUserCode makes the
    /// debugger step over these members.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources
    {
        /// <summary>
        /// Null until the first read of ResourceManager, then reused for every later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        /// <summary>
        /// Null means the ResourceManager falls back to the thread's current UI culture for each
        /// lookup.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        /// <summary>
        /// All members are static, so no instance is needed. The suppression covers the fact that
        /// this constructor is never called.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The null check is not locked, so simultaneous first reads may each build a
                // manager. The last assignment wins, and both load the same resources.
                if ((resourceMan == null))
                {
                    // The base name must match the embedded resource name in this assembly
                    // exactly, or lookups throw MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("fit.BookDesigner.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            // Setting this changes the culture for every string property from then on, because
            // each getter passes resourceCulture on every read.
            set
            {
                resourceCulture = value;
            }
        }
        /// <summary>
        /// Each getter does a fresh lookup on every read, so nothing is cached per string. If a key
        /// is absent from both the culture-specific and neutral resources, GetString returns null
        /// rather than throwing.
        /// </summary>
        public static string DLG_Filter_BookOpen
        {
            get
            {
                return ResourceManager.GetString("DLG_Filter_BookOpen", resourceCulture);
            }
        }
        public static string DLG_Title_BookOpen
        {
            get
            {
                return ResourceManager.GetString("DLG_Title_BookOpen", resourceCulture);
            }
        }
        public static string DLG_Title_BookSave
        {
            get
            {
                return ResourceManager.GetString("DLG_Title_BookSave", resourceCulture);
            }
        }
        public static string FONT_Default
        {
            get
            {
                return ResourceManager.GetString("FONT_Default", resourceCulture);
            }
        }
        public static string STR_Confirm_BookFileOpen
        {
            get
            {
                return ResourceManager.GetString("STR_Confirm_BookFileOpen", resourceCulture);
            }
        }
        public static string STR_Confirm_BookOpenNo
        {
            get
            {
                return ResourceManager.GetString("STR_Confirm_BookOpenNo", resourceCulture);
            }
        }
        public static string STR_Confirm_BookOpenYes
        {
            get
            {
                return ResourceManager.GetString("STR_Confirm_BookOpenYes", resourceCulture);
            }
        }
        public static string STR_Confirm_ReplaceNo
        {
            get
            {
                return ResourceManager.GetString("STR_Confirm_ReplaceNo", resourceCulture);
            }
        }
        public static string STR_Confirm_ReplaceYes
        {
            get
            {
                return ResourceManager.GetString("STR_Confirm_ReplaceYes", resourceCulture);
            }
        }
        public static string STR_Confirm_TempFileReplace
        {
            get
            {
                return ResourceManager.GetString("STR_Confirm_TempFileReplace", resourceCulture);
            }
        }
        public static string STR_ConfirmCap_BookFileOpen
        {
            get
            {
                return ResourceManager.GetString("STR_ConfirmCap_BookFileOpen", resourceCulture);
            }
        }
        /// <summary>
        /// Caption and message strings are separate keys, so each must be translated in every
        /// culture file.
        /// </summary>
        public static string STR_ErrCaption_CantNotStrokeAndNotFill
        {
            get
            {
                return ResourceManager.GetString("STR_ErrCaption_CantNotStrokeAndNotFill", resourceCulture);
            }
        }
        public static string STR_ErrCaption_CantSaveToDefault
        {
            get
            {
                return ResourceManager.GetString("STR_ErrCaption_CantSaveToDefault", resourceCulture);
            }
        }
        public static string STR_ErrCaption_CantSetImageFrame
        {
            get
            {
                return ResourceManager.GetString("STR_ErrCaption_CantSetImageFrame", resourceCulture);
            }
        }
        public static string STR_ErrCaption_CornerTooSmall
        {
            get
            {
                return ResourceManager.GetString("STR_ErrCaption_CornerTooSmall", resourceCulture);
            }
        }
        public static string STR_ErrCaption_LWisNotZero
        {
            get
            {
                return ResourceManager.GetString("STR_ErrCaption_LWisNotZero", resourceCulture);
            }
        }
        public static string STR_ErrMsg_CantNotStrokeAndNotFill
        {
            get
            {
                return ResourceManager.GetString("STR_ErrMsg_CantNotStrokeAndNotFill", resourceCulture);
            }
        }
        public static string STR_ErrMsg_CantSaveToDefault
        {
            get
            {
                return ResourceManager.GetString("STR_ErrMsg_CantSaveToDefault", resourceCulture);
            }
        }
        public static string STR_ErrMsg_CantSetImageFrame
        {
            get
            {
                return ResourceManager.GetString("STR_ErrMsg_CantSetImageFrame", resourceCulture);
            }
        }
        public static string STR_ErrMsg_CornerTooSmall
        {
            get
            {
                return ResourceManager.GetString("STR_ErrMsg_CornerTooSmall", resourceCulture);
            }
        }
        public static string STR_ErrMsg_LWisNotZero
        {
            get
            {
                return ResourceManager.GetString("STR_ErrMsg_LWisNotZero", resourceCulture);
            }
        }
        public static string STR_Menu_File
        {
            get
            {
                return ResourceManager.GetString("STR_Menu_File", resourceCulture);
            }
        }
        public static string STR_MsgBox_ConfirmOK
        {
            get
            {
                return ResourceManager.GetString("STR_MsgBox_ConfirmOK", resourceCulture);
            }
        }
        public static string TOOLTIP_ColorTrash
        {
            get
            {
                return ResourceManager.GetString("TOOLTIP_ColorTrash", resourceCulture);
            }
        }
        public static string TOOLTIP_CustomColor
        {
            get
            {
                return ResourceManager.GetString("TOOLTIP_CustomColor", resourceCulture);
            }
        }
        public static string XAML_Add
        {
            get
            {
                return ResourceManager.GetString("XAML_Add", resourceCulture);
            }
        }
        public static string XAML_AddedColor
        {
            get
            {
                return ResourceManager.GetString("XAML_AddedColor", resourceCulture);
            }
        }
        public static string XAML_BackIllust
        {
            get
            {
                return ResourceManager.GetString("XAML_BackIllust", resourceCulture);
            }
        }
        public static string XAML_CustomColor
        {
            get
            {
                return ResourceManager.GetString("XAML_CustomColor", resourceCulture);
            }
        }
        public static string XAML_Free
        {
            get
            {
                return ResourceManager.GetString("XAML_Free", resourceCulture);
            }
        }
        public static string XAML_RecentColor
        {
            get
            {
                return ResourceManager.GetString("XAML_RecentColor", resourceCulture);
            }
        }
        public static string XAML_ThemeColor
        {
            get
            {
                return ResourceManager.GetString("XAML_ThemeColor", resourceCulture);
            }
        }
    }
}
namespace fit.BookDesigner
{
    /// <summary>
    /// The Guid attribute is the COM interface identifier used when casting a COM object to this
    /// type. InterfaceIsIUnknown means the methods below map, in declaration order, to vtable slots
    /// after QueryInterface, AddRef and Release. Reordering or removing a method therefore calls
    /// the wrong native function.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("aa80e801-2021-11d2-93e0-0060b067b86e")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITfThreadMgr
    {
        /// <summary>
        /// The returned client id identifies this caller in later calls, and an activation is
        /// paired with a Deactivate.
        /// </summary>
        void Activate(out int clientId);
        void Deactivate();
        /// <summary>
        /// Out parameters typed as IntPtr are raw COM pointers. The runtime does not track their
        /// reference count, so the receiver must release them.
        /// </summary>
        void CreateDocumentMgr(out System.IntPtr docMgr);
        void EnumDocumentMgrs(out System.IntPtr enumDocMgrs);
        void GetFocus(out System.IntPtr docMgr);
        void SetFocus(System.IntPtr docMgr);
        /// <summary>
        /// Passing IntPtr.Zero as newDocMgr leaves the window with no document manager. prevDocMgr
        /// returns the earlier association, which can be passed back later to restore it.
        /// </summary>
        void AssociateFocus(System.IntPtr hwnd, System.IntPtr newDocMgr, out System.IntPtr prevDocMgr);
        /// <summary>
        /// The native BOOL is four bytes, and MarshalAs Bool converts it to a managed bool.
        /// </summary>
        void IsThreadFocus([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] out bool isFocus);
        /// <summary>
        /// The Guid is passed by reference because the native method takes a pointer to it.
        /// </summary>
        void GetFunctionProvider(ref System.Guid classId, out System.IntPtr funcProvider);
        void EnumFunctionProviders(out System.IntPtr enumProviders);
        void GetGlobalCompartment(out System.IntPtr compartmentMgr);
    }



    /// <summary>
    /// DPIを取得するタイプです。
    /// </summary>
    public enum MonitorDpiType
    {
        /// <summary>
        /// 実効DPI
        /// </summary>
        EffectiveDpi = 0,
        /// <summary>
        /// 角度DPI
        /// </summary>
        AngularDpi = 1,
        /// <summary>
        /// 物理DPI
        /// </summary>
        RawDpi = 2,
        /// <summary>
        /// 既定
        /// </summary>
        Default = EffectiveDpi,
    }

    /// <summary>
    /// The values match the Win32 MONITOR_DEFAULTTO constants 0, 1 and 2, so they must keep these
    /// numbers when passed to native monitor lookups.
    /// </summary>
    enum MonitorDefaultTo
    {
        MONITOR_DEFAULTTONULL = 0,
        MONITOR_DEFAULTTOPRIMARY = 1,
        MONITOR_DEFAULTTONEAREST = 2,
    }
}
namespace fit.BookDesigner
{
    /// <summary>
    /// Field order and types follow the Win32 WINDOWPLACEMENT layout, which sequential marshalling
    /// depends on. Serializable lets the runtime's serializers persist a copy.
    /// </summary>
    [Serializable]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Native callers expect this to hold the struct's marshalled size before the struct is
        /// passed in.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    /// <summary>
    /// XmlEnum sets the text written to and read from XML, so renaming a member does not change
    /// stored files, but changing an XmlEnum string does. No member has the value 0. A
    /// default-initialized field therefore holds an unnamed value, which XmlSerializer cannot
    /// write, so fields must be assigned before serializing.
    /// </summary>
    [Serializable]
    public enum PathTypes
    {
        /// <summary>
        /// For example, MOVE_TO is written as MoveTo, and reading MoveTo yields the value 1.
        /// </summary>
        [System.Xml.Serialization.XmlEnum("MoveTo")]
        MOVE_TO = 1,
        [System.Xml.Serialization.XmlEnum("LineTo")]
        LINE_TO = 2,
        [System.Xml.Serialization.XmlEnum("CurveTo")]
        CURVE_TO = 3,
    }

    /// <summary>
    /// Implementers expose a writable group number. This code sets no range or default for it.
    /// </summary>
    public interface ItemExtendProperty
    {
        Int32 GroupIndex { get; set; }
    }

    public enum SubTypes
    {
        /// <summary>
        /// As the zero member, None is what an unassigned SubTypes field holds.
        /// </summary>
        None,
        forMove,
    }
}

/*
 * P/Invoke declarations for the Windows colour management API, used to turn RGB colours into CMYK
 * through ICC profiles. The calls go in this order: get the standard sRGB profile path, open each
 * profile from a ProfileFilename, pass the handles and intents to CreateMultiProfileTransform,
 * then convert arrays with TranslateColors on that transform.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Windows カラーマネジメントAPI（mscms.dll）
/// </summary>
public static class WinColorSys
{
    public enum LogicalColorSpace : uint
    {
        sRGB = 0x73524742,              // 'sRGB'
        WindowsColorSpace = 0x57696E20, // 'Win '
    }

    public enum AccessMode : uint { Read = 1, Write = 2 }
    public enum FileShare : uint { Read = 1, Write = 2 }
    public enum CreateDisposition : uint { CreateNew = 1, CreateAlways = 2, OpenExisting = 3, OpenAlways = 4, TruncateExisting = 5 }
    public enum ColorTransformMode : uint { ProofMode = 1, NormalMode = 2, BestMode = 3 }
    public enum Intents : uint { Perceptual = 0, RelativeColorimetric = 1, Saturation = 2, AbsoluteColorimetric = 3 }
    public enum ColorType : uint { Gray = 1, RGB = 2, XYZ = 3, Yxy = 4, Lab = 5, ThreeChannel = 6, CMYK = 7 }

    // PROFILE構造体（PROFILE_FILENAME）
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class ProfileFilename
    {
        public uint type;
        public string profileData;
        public uint dataSize;

        public ProfileFilename(string filename)
        {
            type = 1;   // PROFILE_FILENAME
            profileData = filename;
            // This is the byte size of the UTF-16 name including its terminator: "a.icc" gives 5 ×
            // 2 + 2 = 12.
            dataSize = (uint)(filename.Length * 2 + 2);
        }
    }

    // COLOR共用体は64bitでは16バイトのため、その大きさで確保する
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct RGBColor
    {
        /// <summary>
        /// Each channel is a 16-bit value. The remaining ten bytes are padding, so an array steps
        /// 16 bytes per element, as the native array does.
        /// </summary>
        public ushort red;
        public ushort green;
        public ushort blue;
    }

    /// <summary>
    /// This is padded to 16 bytes like RGBColor, so TranslateColors writes one element per 16 bytes
    /// of the output array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct CMYKColor
    {
        public ushort cyan;
        public ushort magenta;
        public ushort yellow;
        public ushort black;
    }

    /// <summary>
    /// A machineName of 0 is passed as a null pointer, meaning the local machine; size is both read
    /// and written, in bytes.
    /// </summary>
    [DllImport("mscms.dll", CharSet = CharSet.Unicode, EntryPoint = "GetStandardColorSpaceProfileW", SetLastError = true)]
    public static extern bool GetStandardColorSpaceProfile(uint machineName, LogicalColorSpace profileID, StringBuilder profileName, ref uint size);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenColorProfileW", SetLastError = true)]
    public static extern IntPtr OpenColorProfile([In] ProfileFilename profile, uint desiredAccess, FileShare shareMode, CreateDisposition creationMode);

    [DllImport("mscms.dll", SetLastError = true)]
    public static extern IntPtr CreateMultiProfileTransform([In] IntPtr[] profiles, uint nProfiles, [In] uint[] intents, uint nIntents, ColorTransformMode flags, uint indexPreferredCMM);

    [DllImport("mscms.dll", SetLastError = true)]
    public static extern bool TranslateColors(IntPtr colorTransform, [In] RGBColor[] inputColors, uint nColors, ColorType ctInput, [Out] CMYKColor[] outputColors, ColorType ctOutput);
}

/*
 * Checks a file's embedded Authenticode signature through the Windows WinVerifyTrust API.
 * VerifyEmbeddedSignature wraps the file name in a WinTrustFileInfo, and WinTrustData copies that
 * structure into unmanaged memory and keeps a pointer to it. The data block is then passed to
 * WinVerifyTrust with the generic verify action, and a zero result means the file is trusted. The
 * enums supply the native values for the WinTrustData fields.
 */
using System;
using System.Runtime.InteropServices;

namespace DeploymentTool.Utilities.Security.WinTrust
{
    //  Define match cases
    internal enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Certificate
    }

    internal enum WinTrustDataUIChoice : uint
    {
        All = 1,
        None,
        NoBad,
        NoGood
    }

    internal enum WinTrustDataStateAction : uint
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }

    internal enum WinTrustDataUIContext : uint
    {
        Execute = 0,
        Install = 1
    }

    //  Check revocation status
    internal enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001
    }

    /// <summary>
    /// Fields follow the order and types of the native WINTRUST_DATA layout so that sequential
    /// marshaling matches it, and reordering or retyping any field would misalign what the API
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class WinTrustData
    {
        /// <summary>
        /// The API reads this size to tell which version of the structure it was given.
        /// </summary>
        uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
        IntPtr PolicyCallbackData = IntPtr.Zero;
        IntPtr SIPClientData = IntPtr.Zero;
        WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
        WinTrustDataRevocationChecks RevocationChecks = WinTrustDataRevocationChecks.None;
        /// <summary>
        /// File tells the API that FileInfoPtr points to a file-info structure.
        /// </summary>
        WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
        IntPtr FileInfoPtr;
        /// <summary>
        /// Ignore asks for a one-shot check that keeps no state data, so no later Close call is
        /// needed.
        /// </summary>
        WinTrustDataStateAction StateAction = WinTrustDataStateAction.Ignore;
        IntPtr StateData = IntPtr.Zero;
        string URLReference = null;
        uint ProvFlags = 0;
        WinTrustDataUIContext UIContext = WinTrustDataUIContext.Execute;

        public WinTrustData(WinTrustFileInfo fileInfo)
        {
            // The unmanaged copy belongs to this object and is released in its finalizer.
            FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(fileInfo, FileInfoPtr, false);
        }

        ~WinTrustData()
        {
            Marshal.FreeCoTaskMem(FileInfoPtr);
        }
    }

    /// <summary>
    /// Checks the Authenticode signature embedded in a file (Windows only).
    /// </summary>
    internal static class WinTrust
    {
        /// <summary>
        /// A handle of -1 tells WinVerifyTrust that there is no interactive user.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        /// <summary>
        /// True when the file carries a valid signature that chains to a trusted root.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string fileName)
        {
            var fileInfo = new WinTrustFileInfo(fileName);
            // Any nonzero return, such as for an unsigned or untrusted file, gives false.
            bool isValid = WinVerifyTrust(INVALID_HANDLE_VALUE, WINTRUST_ACTION_GENERIC_VERIFY_V2, new WinTrustData(fileInfo)) == 0;
            GC.KeepAlive(fileInfo);
            return isValid;
        }
    }
}

/*
 * Sequentially laid out, Unicode-marshalled class that follows the field order of the WinTrust
 * file-info structure. The constructor copies the path into COM task memory, and the finalizer
 * frees that memory.
 */
using System;
using System.Runtime.InteropServices;

namespace DeploymentTool.Utilities.Security.WinTrust
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class WinTrustFileInfo
    {
        uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));

        IntPtr pszFilePath;
        IntPtr hFile = IntPtr.Zero;
        IntPtr pgKnownSubject = IntPtr.Zero;

        public WinTrustFileInfo(string _filePath)
        {
            pszFilePath = Marshal.StringToCoTaskMemAuto(_filePath);
        }

        ~WinTrustFileInfo()
        {
            Marshal.FreeCoTaskMem(pszFilePath);
        }
    }
}

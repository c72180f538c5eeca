/*
 * Declares three functions exported by the native DbLib.dll with one shared shape. Each takes a
 * source byte array and its size, an output byte array, and a size passed by reference, and
 * returns a bool. Managed callers must allocate the output array before the call.
 */
namespace DeploymentTool {

    public class DllWrapper {

        /// <summary>
        /// The Cdecl convention must match the native export, or the stack is unbalanced after the
        /// call. MarshalAs I1 reads the native result as a one-byte bool.
        /// SuppressUnmanagedCodeSecurity skips the per-call unmanaged-code permission stack walk of
        /// .NET Framework code access security.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("DbLib.dll", EntryPoint="GetAppChallange", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I1)]
        [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
        public static extern bool GetAppChallange(
            byte[ ]                     src,
            int                       srcSize,
            byte[ ]                     dst, ref int                       dstSize);

        /// <summary>
        /// Same signature as GetAppChallange. dstSize is passed by ref, so the native side can both
        /// read the caller's value and write a new one back.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("DbLib.dll", EntryPoint="Decrypt1", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I1)]
        [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
        public static extern bool Decrypt1(
            byte[ ]                     src,
            int                       srcSize,
            byte[ ]                     dst, ref int                       dstSize);

        /// <summary>
        /// Same signature again, bound to the export named Decrypt2.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("DbLib.dll", EntryPoint="Decrypt2", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I1)]
        [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
        public static extern bool Decrypt2(
            byte[ ]                     src,
            int                       srcSize,
            byte[ ]                     dst, ref int                       dstSize);
    }
}

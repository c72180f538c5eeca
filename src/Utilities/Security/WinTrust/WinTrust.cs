namespace DeploymentTool.Utilities.Security.WinTrust
{
    //  Define match cases
    internal enum WinTrustDataChoice : uint
    {
        /// <summary>
        /// Values are passed to the Windows WinVerifyTrust API, so each member must keep its
        /// numeric value; File is 1 and the rest count up implicitly.
        /// </summary>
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
        /// <summary>
        /// Verify opens state that Close must later release.
        /// </summary>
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
}

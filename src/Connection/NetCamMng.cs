/*
 * Wraps netcammng.dll through P/Invoke. The string constructor initializes the native client from
 * a plugin directory, and Release frees it. ProcessDeploymentClientCmd serializes the parameters
 * to JSON, turns the post data into bytes, passes fixed-size output buffers, and decodes the
 * null-terminated body and content type. ProcessDeploymentClientCmdToJsonDictionary adds a
 * JSON-to-dictionary step on top of that. Every call on one instance reuses the same ContentType
 * and HttpHeaders buffers.
 */
namespace DeploymentTool.Connection
{
    using GalaSoft.MvvmLight.Ioc;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    internal class NetCamMng
    {
        /// <summary>
        /// Returns a negative value when initialization fails; the constructor treats zero or more
        /// as success.
        /// </summary>
        [DllImport("netcammng.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int InitDeploymentClientWrapper([MarshalAs(UnmanagedType.LPStr)] string ccmPath);

        [DllImport("netcammng.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int FreeDeploymentClientWrapper();

        /// <summary>
        /// Strings are passed as null-terminated ANSI, and each byte array goes with its length, so
        /// the native side fills the content, content-type and header buffers only up to those
        /// sizes.
        /// </summary>
        [DllImport("netcammng.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ProcessDeploymentClientCommand(
            [MarshalAs(UnmanagedType.LPStr)] string commandName,
            [MarshalAs(UnmanagedType.LPStr)] string httpParams,
            [MarshalAs(UnmanagedType.LPArray)] byte[] postData,
            int postDataLenght,
            [MarshalAs(UnmanagedType.LPArray)] byte[] content,
            int contentLenght,
            [MarshalAs(UnmanagedType.LPArray)] byte[] contentType,
            int contentTypeLenght,
            ref int httpStatus,
            [MarshalAs(UnmanagedType.LPArray)] byte[] httpHeaders,
            int httpHeadersLenght);

        /// <summary>
        /// Always false for an instance made with the parameterless constructor, since no native
        /// init runs there.
        /// </summary>
        public bool IsInitialized { get; }
        byte[] ContentType = new byte[256];
        byte[] HttpHeaders = new byte[1024];

        internal NetCamMng() { }

        internal NetCamMng(string ccmPath)
        {
            IsInitialized = InitDeploymentClientWrapper(ccmPath) >= 0;
        }

        internal void Release()
        {
            FreeDeploymentClientWrapper();
        }

        /// <summary>
        /// Returns the native return code unchanged. The body is read as a flat JSON object of
        /// string values. An empty body makes Newtonsoft return null, so content can be null, and a
        /// body with nested objects throws.
        /// </summary>
        internal int ProcessDeploymentClientCmdToJsonDictionary(
            String commandName,
            Dictionary<string, string> httpParams,
            object postData,
            out Dictionary<string, string> content,
            out string contentType,
            out int httpStatus)
        {
            httpStatus = 404;
            content = new Dictionary<string, string>();
            contentType = "";

            string jsonCcmRet;
            var retVal = ProcessDeploymentClientCmd(commandName, httpParams, postData, out jsonCcmRet, out contentType, out httpStatus);

            content = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonCcmRet);

            return retVal;
        }

        internal int ProcessDeploymentClientCmd(
            String commandName,
            Dictionary<string, string> httpParams,
            object postData,
            out string content,
            out string contentType,
            out int httpStatus)
        {
            // The two upgrade commands are logged before the call.
            if(commandName == "UpgradeChunk" || commandName == "UpgradeStart") {
                Utilities.Logger.Debug("locking:" + commandName + "....");
            }
            // Allocates a new 10 MiB (10485760-byte) response buffer on every call; this length
            // caps the body the native side may write.
            byte[] bContent = new byte[10485760];
            httpStatus = 404;
            content = "";
            contentType = "";

            // A null parameter dictionary serializes to the JSON text "null".
            var strhttpParams = JsonConvert.SerializeObject(httpParams);
            byte[] bPostData = new byte[0];
            // A string dictionary is sent as UTF-8 JSON, and a byte array is sent as it is. Null
            // sends an empty array, and any other type throws before the native call.
            if (postData is Dictionary<string, string>)
            {
                bPostData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(postData));
            }
            else if (postData is byte[])
            {
                bPostData = postData as byte[];
            }
            else if (postData != null) // if it is neither null nor a byte[]
            {
                throw new NotSupportedException("Unrecognized object");
            }

            if( commandName == "UpgradeStart") {
                Utilities.Logger.Debug("operation="+commandName + ";IP="+ httpParams["IP"]);
            }
            if (commandName == "UpgradeChunk")
            {
                Utilities.Logger.Debug("operation=" + commandName + ";UpgradeGuid=" + httpParams["upgradeGuid"]);
            }
            int retVal;
            try {
                retVal = ProcessDeploymentClientCommand(
                        commandName,
                        strhttpParams,
                        bPostData, bPostData.Length,
                        bContent, bContent.Length,
                        ContentType, ContentType.Length,
                        ref httpStatus,
                        HttpHeaders, HttpHeaders.Length);
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogException(ex);
                throw;
            }

            content = Encoding.UTF8.GetString(bContent);
            // The native side writes a null-terminated string, so everything from the first '\0'
            // onward is dropped.
            content = content.Substring(0, content.IndexOf('\0'));


            // The content-type buffer is trimmed at its first null in the same way.
            contentType = Encoding.UTF8.GetString(ContentType).Split('\0').First();

            return retVal;
        }

        /// <summary>
        /// Turns a bool into "1" or "0" for use as a native parameter value.
        /// </summary>
        public static string BoolToString(bool value)
        {
            // CCM lib does not support an actual boolean
            // so use '0' for false, and '1' for true
            return !value ? "0" : "1";
        }
    }
}

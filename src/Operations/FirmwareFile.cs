/*
 * Holds a firmware file's path, its size and its content split into byte chunks, all set once by
 * the constructor through private setters. ToString reports only the path and size.
 */
using System.Collections.Generic;

namespace DeploymentTool.Operations
{
    internal class FirmwareFile
    {
        #region Public properties

        public string FilePath
        {
            get;
            private set;
        }

        public long FileSize
        {
            get;
            private set;
        }

        /// <summary>
        /// The constructor stores the caller's list reference, so the caller and this object share
        /// the same list and its contents.
        /// </summary>
        public List<byte[]> Chunks
        {
            get;
            private set;
        }
        #endregion

        #region Public Methods
        public FirmwareFile(string filePath, long fileSize, List<byte[]> chunks)
        {
            FilePath = filePath;
            FileSize = fileSize;
            Chunks = chunks;
        }

        public override string ToString()
        {
            return string.Format("{0}; Size:{1};", FilePath, FileSize);
        }
        #endregion
    }
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace DeploymentTool.Utilities
{
    public static class FwUpgradeUtils
    {
        /// <summary>
        /// Convert size in Mb to size in bytes.
        /// </summary>
        /// <param name="sizeInMb"></param>
        /// <returns></returns>
        private static long Mb2bytes(int sizeInMb)
        {
            // The multiplication is done in int before widening to long, so the result is only
            // exact up to 2047 Mb; for example 10 gives 10 * 1024 * 1024 = 10485760 bytes.
            return sizeInMb * 1024 * 1024;
        }
        
        /// <summary>
        /// Tries to retrieve all file chunks.
        /// </summary>
        /// <param name="fileName">The file name</param>
        /// <param name="maxChunkSize">Chunk size.</param>
        /// <param name="chunks">Returned chunks</param>
        /// <param name="errorMessage">Potential error message.</param>
        /// <returns></returns>
        public static bool TryGetChunks(string fileName, int maxChunkSize, out List<byte[]> chunks, out string errorMessage)
        {
            errorMessage = null;
            chunks = new List<byte[]>();

            long fileSize;
            if (!Utils.GetFileSize(fileName, out fileSize, out errorMessage))
            {
                return false;
            }

            // Loads the whole file into memory at once; GetChunks reads it one chunk at a time
            // instead.
            var allContent = File.ReadAllBytes(fileName);
            // Whole chunks only, by integer division: a 2500 byte file with maxChunkSize 1000
            // gives 2 full chunks and 500 bytes left over.
            var numberOfChunks = (int)(fileSize / maxChunkSize);

            long position = 0;

            for (int i = 0; i < numberOfChunks; i++)
            {
                var chunk = new byte[maxChunkSize];
                System.Array.Copy(allContent, position, chunk, 0, maxChunkSize);
                position += maxChunkSize;
                chunks.Add(chunk);
            }

            // Remaining chunk, only when bytes are left over
            var remainingChunkLength = (int)(fileSize - position);
            var remainingChunk = new byte[remainingChunkLength];
            System.Array.Copy(allContent, position, remainingChunk, 0, remainingChunkLength);
            if (remainingChunkLength > 0)
                chunks.Add(remainingChunk);

            return true;
        }

        /// <summary>
        /// Works as TryGetChunks. This methoid allows to have the file fully loaded only one chunk at time increasing performances.
        /// </summary>
        /// <param name="fileName">The file name</param>
        /// <param name="maxChunkSize">Chunk size.</param>
        /// <param name="fileSize">The file size.</param>
        /// <param name="numberOfChunks">Returned length in chunks.</param>
        /// <param name="errorMessage">Potential error message.</param>
        public static IEnumerable<byte[]> GetChunks(string fileName, int maxChunkSize, out long fileSize, out int numberOfChunks, out string errorMessage)
        {
            if (!Utils.GetFileSize(fileName, out fileSize, out errorMessage))
            {
                fileSize = 0;
                numberOfChunks = 0;
                return Enumerable.Empty<byte[]>();
            }
            errorMessage = string.Empty;

            // Rounds up, so 2500 bytes with chunks of 1000 gives 3, and an exact 2000 gives 2; an
            // empty file gives 0.
            numberOfChunks = (int)(fileSize / maxChunkSize);
            if ((fileSize % maxChunkSize) > 0)
                numberOfChunks++;

            // The file is only opened once the caller enumerates, so the out values are already
            // set before any read happens.
            return GetChunksCore(fileName, maxChunkSize, fileSize);
        }

        private static IEnumerable<byte[]> GetChunksCore(string fileName, int maxChunkSize, long fileSize)
        {
            using (Stream source = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buffer = new byte[maxChunkSize];
                int bytesRead;
                // Stops at the size measured up front, so bytes appended to the file after that
                // measurement are not read.
                while ((source.Position < fileSize)
                    && (bytesRead = source.Read(buffer, 0, maxChunkSize)) != 0)
                {
                    if (bytesRead < maxChunkSize)
                    {
                        // Only a short read shrinks the buffer; every full chunk is the same array
                        // instance, so a caller must copy or consume each chunk before asking for
                        // the next.
                        System.Array.Resize(ref buffer, bytesRead);
                    }

                    yield return buffer;
                }
            }
        }
    }
}

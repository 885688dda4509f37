using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Welronix.AspNetCore.FileTransfer.Contract;

namespace Welronix.AspNetCore.FileTransfer.Services
{
    /// <summary>
    /// Checks and merges the pieces that FileChunkSpec.StreamOutputPath names.
    /// </summary>
    public static class ChunkService
    {
        /// <summary>
        /// True when the pieces in ChunkDirPath, ordered by their Start as numbers, cover bytes
        /// 0..Size-1 with no gap and each piece holds exactly its range. chunkFiles is that order.
        /// </summary>
        public static bool ChunksComplete(FileChunkSpec spec, out FileInfo[] chunkFiles)
        {
            var dir = new DirectoryInfo(spec.ChunkDirPath);
            chunkFiles = dir.Exists
                ? dir.GetFiles().OrderBy(f => ParseRange(f.Name).Start).ToArray()
                : new FileInfo[0];

            long next = 0;
            foreach (var chunkFile in chunkFiles)
            {
                var (start, end) = ParseRange(chunkFile.Name);
                if (start != next || chunkFile.Length != end - start + 1)
                {
                    return false;
                }
                next = end + 1;
            }

            return next == spec.Size;
        }

        /// <summary>
        /// Writes the pieces, in the given order, into outputFilePath, replacing any file there.
        /// </summary>
        public static async Task MergeChunks(FileInfo[] chunkFiles, string outputFilePath)
        {
            using (var output = new FileStream(outputFilePath, FileMode.Create))
            {
                foreach (var chunkFile in chunkFiles)
                {
                    using (var input = chunkFile.OpenRead())
                    {
                        await input.CopyToAsync(output);
                    }
                }
            }
        }

        private static (long Start, long End) ParseRange(string chunkFileName)
        {
            var parts = chunkFileName.Split('-');
            return (long.Parse(parts[0], CultureInfo.InvariantCulture),
                long.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }
}

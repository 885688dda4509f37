using System.Globalization;
using System.IO;

namespace Welronix.AspNetCore.FileTransfer.Contract
{
    /// <summary>
    /// Describes one piece (bytes Start..End, both inclusive) of a file of Size bytes, kept in the
    /// directory ChunkDirName under TargetFileDir until all pieces are merged into OutputFilePath.
    /// </summary>
    public class FileChunkSpec
    {
        public long Start { get; set; }
        public long End { get; set; }
        public long Size { get; set; }

        public string ChunkDirName { get; set; }
        public string TargetFileDir { get; set; }
        public string TrustedFileNameForFileStorage { get; set; }

        public string ChunkDirPath => Path.Combine(TargetFileDir, ChunkDirName);

        public string OutputFilePath => Path.Combine(TargetFileDir, TrustedFileNameForFileStorage);

        /// <summary>
        /// The piece's file inside ChunkDirPath, named "Start-End" so that ChunkService can read
        /// its range back.
        /// </summary>
        public string StreamOutputPath()
        {
            return Path.Combine(ChunkDirPath,
                string.Format(CultureInfo.InvariantCulture, "{0}-{1}", Start, End));
        }
    }
}

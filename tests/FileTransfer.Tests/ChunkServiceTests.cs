/*
 * Checks ChunkService directly against piece files on disk, with no server involved. Each spec
 * gets its own temporary folder. Piece files are written the way the upload endpoint writes them,
 * named "Start-End" inside the piece folder. One test merges pieces written out of order. The
 * other checks that a gap or a short piece keeps ChunksComplete false.
 */
using System.IO;
using System.Threading.Tasks;
using Welronix.AspNetCore.FileTransfer.Contract;
using Welronix.AspNetCore.FileTransfer.Services;
using Xunit;

namespace FileTransfer.Tests
{
    public class ChunkServiceTests
    {
        /// <summary>
        /// Each call makes a new temporary folder, so tests never see each other's pieces; Size is
        /// the total that ChunksComplete compares the last piece's end against.
        /// </summary>
        private static FileChunkSpec Spec(long size)
        {
            return new FileChunkSpec
            {
                TargetFileDir = ServerFixture.TempDir(),
                ChunkDirName = "__out",
                TrustedFileNameForFileStorage = "out",
                Size = size
            };
        }

        private static void Piece(FileChunkSpec spec, long start, long end, byte[] data)
        {
            // Start and End must be set before StreamOutputPath, because the piece's file name is
            // built from them.
            spec.Start = start;
            spec.End = end;
            Directory.CreateDirectory(spec.ChunkDirPath);
            File.WriteAllBytes(spec.StreamOutputPath(), data);
        }

        [Fact]
        public async Task MergesPiecesInNumericOrderOfTheirStart()
        {
            var data = ServerFixture.Bytes(150);
            var spec = Spec(150);
            // Files "100-149", "20-99" and "0-19" would sort "100-149" before "20-99" as text;
            // ChunksComplete parses the numbers, giving 0, 20, 100.
            Piece(spec, 100, 149, data[100..]);
            Piece(spec, 20, 99, data[20..100]);
            Piece(spec, 0, 19, data[..20]);

            Assert.True(ChunkService.ChunksComplete(spec, out FileInfo[] chunkFiles));
            await ChunkService.MergeChunks(chunkFiles, spec.OutputFilePath);

            Assert.Equal(data, File.ReadAllBytes(spec.OutputFilePath));
        }

        [Fact]
        public void IsIncompleteWithAGapOrAPieceShorterThanItsRange()
        {
            var data = ServerFixture.Bytes(30);
            var gap = Spec(30);
            // With 0-9 and 20-29, next is 10 after the first piece, and the second starts at 20,
            // so ChunksComplete returns false.
            Piece(gap, 0, 9, data[..10]);
            Piece(gap, 20, 29, data[20..]);
            var shortPiece = Spec(20);
            // The name claims 0-19, which needs 20 bytes, but only 15 are written, so the length
            // check fails.
            Piece(shortPiece, 0, 19, data[..15]);

            Assert.False(ChunkService.ChunksComplete(gap, out _));
            Assert.False(ChunkService.ChunksComplete(shortPiece, out _));
        }
    }
}

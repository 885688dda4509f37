/*
 * Downloads files that the fixture put straight into the server's storage, fetching them through
 * the server's /files/{name} route, which serves range requests. Each test compares the written
 * target with the stored bytes. The tests cover a download in one request, a download in pieces, a
 * resume that finds an earlier piece on disk, a resume with no earlier piece, and an unknown file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Welronix.AspNetCore.FileTransfer;
using Welronix.AspNetCore.FileTransfer.Contract;
using Xunit;

namespace FileTransfer.Tests
{
    /// <summary>
    /// Every class in the "server" collection shares one ServerFixture, and xUnit runs them one
    /// after another rather than in parallel.
    /// </summary>
    [Collection("server")]
    public class DownloadTests
    {
        private readonly ServerFixture _server;

        public DownloadTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task DownloadsAWholeFile()
        {
            var name = _server.Store(ServerFixture.Bytes(50));
            var target = Path.Combine(ServerFixture.TempDir(), "whole.bin");
            var client = new DownloadFileClient(_server.Url + "/files/" + name, null, new DownloadFileOptions { FileSize = 50 }, target);
            // Without a ChunkSize the client is expected to fetch the file in one request.
            Assert.False(client.IsChunkModeEnabled);

            await client.StartAsync();

            Assert.True(client.IsGoodState);
            Assert.Equal(_server.Stored(name), File.ReadAllBytes(target));
        }

        [Fact]
        public void DownloadsRangedPiecesAndMergesThem()
        {
            var name = _server.Store(ServerFixture.Bytes(50));
            var dir = ServerFixture.TempDir();
            var target = Path.Combine(dir, "chunked.bin");
            // A ChunkSize of 20, below the FileSize of 50, is expected to switch chunk mode on.
            var options = new DownloadFileOptions { ChunkSize = 20, FileSize = 50 };
            var client = new DownloadFileClient(_server.Url + "/files/" + name, null, options, target);
            Assert.True(client.IsChunkModeEnabled);

            client.Start();

            Assert.True(client.IsGoodState);
            Assert.Equal(_server.Stored(name), File.ReadAllBytes(target));
            // Only the target may remain in the folder, so any piece folder must be gone once the
            // merge is done.
            Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public async Task ResumesWithThePiecesAlreadyOnDisk()
        {
            var name = _server.Store(ServerFixture.Bytes(50));
            var target = Path.Combine(ServerFixture.TempDir(), "resume.bin");
            // The piece folder's name must not depend on the process that made it.
            var pathHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target)));
            // Builds the piece folder the test expects the client to look for: "__resume" plus the
            // SHA-256 hex of the target path, beside the target.
            var held = new FileChunkSpec
            {
                TargetFileDir = Path.GetDirectoryName(target),
                ChunkDirName = "__resume" + pathHash,
                Start = 0,
                End = 19
            };
            Directory.CreateDirectory(held.ChunkDirPath);
            // Holds bytes 0..19 under the name "0-19", as a piece from an interrupted download.
            File.WriteAllBytes(held.StreamOutputPath(), _server.Stored(name)[..20]);

            var options = new DownloadFileOptions { ChunkSize = 20, FileSize = 50 };
            var client = new DownloadFileClient(_server.Url + "/files/" + name, null, options, target);
            // Starting at offset 20 fetches only bytes 20..49, so the result matches the stored
            // file only if the held piece supplies 0..19.
            await client.StartAsync(20);

            Assert.True(client.IsGoodState);
            Assert.Equal(_server.Stored(name), File.ReadAllBytes(target));
        }

        [Fact]
        public async Task ReportsAResumeWhoseEarlierPiecesAreMissing()
        {
            var name = _server.Store(ServerFixture.Bytes(50));
            var target = Path.Combine(ServerFixture.TempDir(), "unmerged.bin");
            var options = new DownloadFileOptions { ChunkSize = 20, FileSize = 50 };
            var client = new DownloadFileClient(_server.Url + "/files/" + name, null, options, target);

            // No piece covers 0..19, so starting at 20 leaves a gap; the test expects an error and
            // no target file.
            await client.StartAsync(20);

            Assert.False(client.IsGoodState);
            Assert.NotNull(client.Error);
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void ReportsAMissingFileAndWritesNothing()
        {
            var target = Path.Combine(ServerFixture.TempDir(), "missing.bin");
            // The server answers NotFound for an unknown name; null options are accepted here.
            var client = new DownloadFileClient(_server.Url + "/files/missing-" + Guid.NewGuid(), null, null, target);

            client.Start();

            Assert.False(client.IsGoodState);
            Assert.NotNull(client.Error);
            Assert.False(File.Exists(target));
        }
    }
}

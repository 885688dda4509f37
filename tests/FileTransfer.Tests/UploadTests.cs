/*
 * Uploads local files through the server's /upload route and compares the server's stored copy
 * with the source. The tests cover a single post, ranged posts that the server merges, a resume
 * after pieces the server already holds, and a caller-owned stream. A last test checks that a
 * stored file is replaced only with Overwrite.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Welronix.AspNetCore.FileTransfer;
using Welronix.AspNetCore.FileTransfer.Contract;
using Xunit;

namespace FileTransfer.Tests
{
    [Collection("server")]
    public class UploadTests
    {
        private readonly ServerFixture _server;

        public UploadTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Each call writes into a new temporary folder, so two sources in one test never overwrite
        /// each other even though both are named source.bin.
        /// </summary>
        private static string Source(int count)
        {
            var path = Path.Combine(ServerFixture.TempDir(), "source.bin");
            File.WriteAllBytes(path, ServerFixture.Bytes(count));
            return path;
        }

        private UploadFileClient Upload(string source, UploadFileOptions options)
        {
            // The client is disposed before the caller sees it; the tests still read IsGoodState
            // and UniqueFileName afterwards.
            using (var client = new UploadFileClient(source, null, options, _server.Url + "/upload", null))
            {
                client.Start();
                return client;
            }
        }

        [Fact]
        public void UploadsASmallFileInOnePost()
        {
            var source = Source(50);
            var client = Upload(source, null);

            Assert.False(client.IsChunkModeEnabled);
            Assert.True(client.IsGoodState);
            Assert.Equal(File.ReadAllBytes(source), _server.Stored(client.UniqueFileName));
        }

        [Fact]
        public void UploadsALargeFileInRangedPostsThatTheServerMerges()
        {
            var source = Source(50);
            // The stored file is looked up by FileUniqueId, so the test expects it to become the
            // stored name.
            var options = new UploadFileOptions { ChunkSize = 20, FileUniqueId = "chunked-" + Guid.NewGuid() };
            var client = Upload(source, options);

            Assert.True(client.IsChunkModeEnabled);
            Assert.True(client.IsGoodState);
            Assert.Equal(File.ReadAllBytes(source), _server.Stored(options.FileUniqueId));
            // The server deletes the "__" piece folder right after merging, so it must be gone.
            Assert.False(Directory.Exists(Path.Combine(_server.Storage, "__" + options.FileUniqueId)));
        }

        [Fact]
        public async Task ResumesAfterThePiecesTheServerHolds()
        {
            var source = Source(50);
            var options = new UploadFileOptions { ChunkSize = 20, FileUniqueId = "resume-" + Guid.NewGuid() };
            // Mirrors the spec the server builds for this name, so the held "0-19" piece sits
            // where the upload route writes pieces.
            var held = new FileChunkSpec
            {
                TargetFileDir = _server.Storage,
                TrustedFileNameForFileStorage = options.FileUniqueId,
                ChunkDirName = "__" + options.FileUniqueId,
                Start = 0,
                End = 19,
                Size = 50
            };
            Directory.CreateDirectory(held.ChunkDirPath);
            File.WriteAllBytes(held.StreamOutputPath(), File.ReadAllBytes(source)[..20]);

            using (var client = new UploadFileClient(source, null, options, _server.Url + "/upload", null))
            {
                // Sends bytes from offset 20 onward; once the pieces on the server cover 0..49,
                // ChunksComplete succeeds and the server merges them into the stored file.
                await client.StartAsync(20);
                Assert.True(client.IsGoodState);
            }
            Assert.Equal(File.ReadAllBytes(source), _server.Stored(options.FileUniqueId));
        }

        [Fact]
        public void UploadsFromTheCallersStreamAndLeavesItOpen()
        {
            var source = Source(50);
            using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read))
            {
                var options = new UploadFileOptions { ChunkSize = 20 };
                var client = new UploadFileClient(new FileInfo(source), stream, null, options, _server.Url + "/upload", null);
                client.Start();
                // The explicit Dispose comes before the checks, so CanRead shows that disposing
                // the client leaves the caller's stream open.
                client.Dispose();

                Assert.True(client.IsGoodState);
                Assert.True(stream.CanRead);
                Assert.Equal(File.ReadAllBytes(source), _server.Stored(client.UniqueFileName));
            }
        }

        [Fact]
        public void ReplacesAStoredFileOnlyWithOverwrite()
        {
            var first = Source(10);
            var second = Source(30);
            var name = "overwrite-" + Guid.NewGuid();
            Assert.True(Upload(first, new UploadFileOptions { FileUniqueId = name }).IsGoodState);

            // The server answers Conflict when the name exists and its "overwrite" form field does
            // not parse as true, so the first content must remain.
            Assert.False(Upload(second, new UploadFileOptions { FileUniqueId = name }).IsGoodState);
            Assert.Equal(File.ReadAllBytes(first), _server.Stored(name));

            Assert.True(Upload(second, new UploadFileOptions { FileUniqueId = name, Overwrite = true }).IsGoodState);
            Assert.Equal(File.ReadAllBytes(second), _server.Stored(name));
        }
    }
}

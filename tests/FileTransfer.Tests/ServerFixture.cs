using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace FileTransfer.Tests
{
    /// <summary>
    /// Starts the stand-in server on 127.0.0.1 at a free port, with a temporary storage folder.
    /// </summary>
    public class ServerFixture : IAsyncLifetime
    {
        private WebApplication _app;

        public string Storage { get; } = Path.Combine(Path.GetTempPath(), "ft-" + Guid.NewGuid());
        public string Url { get; private set; }

        public async Task InitializeAsync()
        {
            _app = FileTransferServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--storage", Storage });
            await _app.StartAsync();
            Url = _app.Urls.First();
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
            Directory.Delete(Storage, true);
        }

        /// <summary>
        /// Puts a file into the server's storage as an earlier upload would have, and returns its
        /// stored name.
        /// </summary>
        public string Store(byte[] data)
        {
            var name = Guid.NewGuid().ToString();
            File.WriteAllBytes(Path.Combine(Storage, name), data);
            return name;
        }

        public byte[] Stored(string name)
        {
            return File.ReadAllBytes(Path.Combine(Storage, name));
        }

        public static byte[] Bytes(int count)
        {
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + 1)).ToArray();
        }

        public static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ft-" + Guid.NewGuid())).FullName;
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}

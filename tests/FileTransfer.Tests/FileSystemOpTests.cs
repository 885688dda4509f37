/*
 * Exercises FileSystemOpClient against the server's /fileinfo route, and a minimal GetClientbase
 * subclass against /files. The tests check results and IsGoodState after a good reply, a refused
 * request and a failed connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Welronix.AspNetCore.FileTransfer;
using Welronix.AspNetCore.FileTransfer.Contracts;
using Xunit;

namespace FileTransfer.Tests
{
    [Collection("server")]
    public class FileSystemOpTests
    {
        private readonly ServerFixture _server;

        public FileSystemOpTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A caller's own GET client, as GetClientbase is meant to be used.
        /// </summary>
        private class TextClient : GetClientbase
        {
            public TextClient(string dstUrl) : base(dstUrl, null)
            {
            }
        }

        [Fact]
        public async Task TellsWhetherAFileIsStoredAndItsLength()
        {
            var name = _server.Store(ServerFixture.Bytes(50));
            var client = new FileSystemOpClient(_server.Url + "/fileinfo", null);

            // The synchronous and asynchronous forms are both exercised; for an unknown name the
            // server replies with Exists false and Length 0.
            var stored = client.FileInfo(new FileInfoRequest { FileName = name });
            Assert.True(client.IsGoodState);
            Assert.True(stored.Exists);
            Assert.Equal(50, stored.Length);

            var unknown = await client.FileInfoAsync(new FileInfoRequest { FileName = "unknown-" + Guid.NewGuid() });
            Assert.False(unknown.Exists);
        }

        [Fact]
        public async Task ReportsARefusedPostAndAnUnreachableServer()
        {
            // No route matches this path, so the POST gets an error status and IsGoodState is
            // expected to turn false.
            var refused = new FileSystemOpClient(_server.Url + "/no-such-route", null);
            await refused.FileInfoAsync(new FileInfoRequest { FileName = "x" });
            Assert.False(refused.IsGoodState);

            // Binding port 0 gets a free port from the system; stopping the listener leaves
            // nothing on that port, so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var unreachable = new FileSystemOpClient("http://127.0.0.1:" + closedPort + "/fileinfo", null);
            // The client is expected to return null rather than throw when it cannot connect.
            Assert.Null(unreachable.FileInfo(new FileInfoRequest { FileName = "x" }));
        }

        [Fact]
        public async Task GetClientReadsTextAndTellsTheLastStatus()
        {
            // The body is the five UTF-8 bytes of "hello", served as octet-stream;
            // GetInternalAsync is expected to return it as text.
            var name = _server.Store(System.Text.Encoding.UTF8.GetBytes("hello"));
            var client = new TextClient(_server.Url + "/files/" + name);
            Assert.Equal("hello", await client.GetInternalAsync());
            Assert.True(client.IsGoodState);

            var missing = new TextClient(_server.Url + "/files/missing-" + Guid.NewGuid());
            // A NotFound reply must leave IsGoodState false, so it reflects the last request's
            // status.
            await missing.GetInternalAsync();
            Assert.False(missing.IsGoodState);
        }
    }
}

// Uploads a file in chunks, asks the server about it, and downloads it again in chunks.
// Usage: FileTransferExample <server url> <file>
using System;
using System.IO;
using Welronix.AspNetCore.FileTransfer;
using Welronix.AspNetCore.FileTransfer.Contracts;

var serverUrl = args[0].TrimEnd('/');
var sourceFile = args[1];

string storedName;
using (var upload = new UploadFileClient(sourceFile, null, new UploadFileOptions { ChunkSize = 100 }, serverUrl + "/upload", null))
{
    upload.Start();
    // The server keys the file by this stored name, so the info query and the download below use
    // it.
    storedName = upload.UniqueFileName;
    Console.WriteLine($"upload: IsGoodState={upload.IsGoodState}, chunked={upload.IsChunkModeEnabled}, stored name {storedName}");
}

var fileSystem = new FileSystemOpClient(serverUrl + "/fileinfo", null);
var info = fileSystem.FileInfo(new FileInfoRequest { FileName = storedName });
Console.WriteLine($"file info: IsGoodState={fileSystem.IsGoodState}, Exists={info?.Exists}, Length={info?.Length}");

var target = Path.Combine(Path.GetTempPath(), storedName);
var download = new DownloadFileClient(serverUrl + "/files/" + storedName, null,
    new DownloadFileOptions { ChunkSize = 100, FileSize = info?.Length ?? 0 }, target);
download.Start();
// A failed download may write no file, so its length is only read when the file exists.
Console.WriteLine($"download: IsGoodState={download.IsGoodState}, {target}, {(File.Exists(target) ? new FileInfo(target).Length : 0)} bytes");

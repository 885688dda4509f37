// Stand-in for the file-transfer web server that the clients talk to; that server is not part of
// this code. It keeps files in the folder given by --storage and listens where --urls says.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Welronix.AspNetCore.FileTransfer.Contract;
using Welronix.AspNetCore.FileTransfer.Contracts;
using Welronix.AspNetCore.FileTransfer.Services;

FileTransferServer.Create(args).Run();

public static class FileTransferServer
{
    /// <summary>
    /// Builds the server from command-line settings: --urls (loopback) and --storage (a folder).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var storage = Path.GetFullPath(app.Configuration["storage"] ?? "storage");
        Directory.CreateDirectory(storage);

        app.MapPost("/upload", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["uplTheFile"];
            if (file == null)
            {
                return Results.BadRequest();
            }

            var storedName = Path.GetFileName(file.FileName);
            var spec = new FileChunkSpec
            {
                TargetFileDir = storage,
                TrustedFileNameForFileStorage = storedName,
                ChunkDirName = "__" + storedName
            };
            var overwrite = bool.TryParse(form["overwrite"], out var flag) && flag;
            if (File.Exists(spec.OutputFilePath) && !overwrite)
            {
                return Results.Conflict();
            }

            // Without Content-Range the part is the whole file; with it, one piece of the file.
            var range = request.GetTypedHeaders().ContentRange;
            if (range != null)
            {
                spec.Start = range.From.Value;
                spec.End = range.To.Value;
                spec.Size = range.Length.Value;
                Directory.CreateDirectory(spec.ChunkDirPath);
            }
            using (var fs = new FileStream(range == null ? spec.OutputFilePath : spec.StreamOutputPath(), FileMode.Create))
            {
                await file.CopyToAsync(fs);
            }

            if (range != null && ChunkService.ChunksComplete(spec, out FileInfo[] chunkFiles))
            {
                await ChunkService.MergeChunks(chunkFiles, spec.OutputFilePath);
                Directory.Delete(spec.ChunkDirPath, true);
            }
            return Results.Ok(storedName);
        });

        app.MapGet("/files/{name}", (string name) =>
        {
            var path = Path.Combine(storage, Path.GetFileName(name));
            return File.Exists(path)
                ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound();
        });

        app.MapPost("/fileinfo", (FileInfoRequest request) =>
        {
            var info = new FileInfo(Path.Combine(storage, Path.GetFileName(request.FileName)));
            return Results.Json(new FileInfoResponse { Exists = info.Exists, Length = info.Exists ? info.Length : 0 });
        });

        return app;
    }
}

/*
 * Downloads a file from a URL to a local path, either in one GET or, when the declared file size
 * exceeds the chunk size, as a series of byte-range GETs saved as separate pieces. StartAsync sets
 * the cursor and prepares a piece folder derived from the target path. It then calls
 * TransferChunkAsync until the cursor reaches the file size or a chunk fails. Each chunk records
 * its failure in Error instead of throwing, and complete pieces are merged by ChunkService into
 * the target.
 */
using Newtonsoft.Json;
using Welronix.AspNetCore.FileTransfer.Contracts;
using Welronix.AspNetCore.FileTransfer.Contract;
using Welronix.AspNetCore.FileTransfer.Services;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Welronix.AspNetCore.FileTransfer
{
    public class DownloadFileOptions
    {
        /// <summary>
        /// 20971520 bytes is 20 × 1024 × 1024, the value the getter falls back to when no size is
        /// set.
        /// </summary>
        private const int defaultChunkSize = 20971520;
        private int _chunkSize;

        // default to 20MB
        public int ChunkSize
        {
            // A zero chunk size, which is what a new options object holds, reads back as the 20 MB
            // default rather than 0.
            get => _chunkSize == 0 ? defaultChunkSize : _chunkSize;
            set => _chunkSize = value;
        }

        /// <summary>
        /// Left at 0, the file size is never larger than the chunk size, so the client makes a
        /// single request.
        /// </summary>
        public long FileSize { get; set; }
    }

    public class DownloadFileClient
    {
        #region private members
        private readonly string _fileTransferUrl;
        private readonly string _targetFilePath;
        private readonly NameValueCollection _httpHeaders;

        private readonly int _chunkSize;
        private readonly long _fileSize;

        private long _fileCursor;
        private FileChunkSpec _fileChunkSpec;
        #endregion

        #region public properties
        /// <summary>
        /// Set to true by StartAsync and cleared by the first failed chunk, which also stops the
        /// chunk loop.
        /// </summary>
        public bool IsGoodState { get; private set; }
        public Exception Error { get; private set; }
        #endregion

        /// <summary>
        /// Fixed at construction: true only when FileSize is strictly larger than ChunkSize, so a
        /// 20 MB file with the 20 MB default is fetched in one request.
        /// </summary>
        public bool IsChunkModeEnabled { get; }

        public DownloadFileClient(
            string dstUrl,
            NameValueCollection httpHeaders,
            DownloadFileOptions options,
            string targetFilePath
            )
        {
            // at the least, no exception
            options = options ?? new DownloadFileOptions();

            _chunkSize = options.ChunkSize;
            _fileSize = options.FileSize;

            _fileTransferUrl = dstUrl;
            _targetFilePath = targetFilePath;
            _httpHeaders = httpHeaders ?? new NameValueCollection();

            IsChunkModeEnabled = _fileSize > _chunkSize;
        }


        private async Task TransferChunkAsync()
        {
            try
            {

                using (var httpClient = new HttpClient())
                {

                    foreach (var key in _httpHeaders.AllKeys)
                    {
                        httpClient.DefaultRequestHeaders.Add(key, _httpHeaders[key]);
                    }

                    string finalOrTmpFilePath = _targetFilePath;
                    if (this.IsChunkModeEnabled )
                    {
                        // The last chunk is clipped to the bytes left. Example: size 50, chunk 20,
                        // cursor 40 gives 10, so Start 40, End 49, and the cursor moves to 50,
                        // which ends the loop.
                        var chunkSize = (_fileCursor + _chunkSize > _fileSize) ? (_fileSize - _fileCursor) : _chunkSize;

                        _fileChunkSpec.Start = _fileCursor;
                        // HTTP byte ranges include their end offset, hence the minus one.
                        _fileChunkSpec.End = chunkSize + _fileCursor - 1;
                        _fileCursor += chunkSize;
                        var range = string.Format(CultureInfo.InvariantCulture,
                            "bytes={0}-{1}",
                            _fileChunkSpec.Start,
                            _fileChunkSpec.End);
                        httpClient.DefaultRequestHeaders.Add("Range", range);

                        // In chunk mode the bytes go to the piece path from the spec; otherwise
                        // they go straight to the target.
                        finalOrTmpFilePath = _fileChunkSpec.StreamOutputPath();
                    }

  
                    using (var result = await httpClient.GetAsync(_fileTransferUrl))
                    {

                        // CreateNew throws if the file already exists, so rerunning over leftover
                        // pieces or an existing target fails instead of overwriting. A status that
                        // is not a success fails the chunk before any file is created.
                        result.EnsureSuccessStatusCode();
                        using (var fs = new FileStream(finalOrTmpFilePath, FileMode.CreateNew))
                        {
                            await result.Content.CopyToAsync(fs);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // Any failure, from adding headers, the request or the file, is kept in Error
                // rather than thrown, so callers must check IsGoodState after StartAsync.
                IsGoodState = false;
                Error = ex;
            }          
        }

        public async Task StartAsync(long startIndex = 0)
        {

            _fileCursor = startIndex;

            IsGoodState = true;
            if (this.IsChunkModeEnabled)
            {
                // The piece folder name is the target file name without extension followed by the
                // hex SHA-256 of the UTF-8 target path, then prefixed with two underscores.
                var chunkDirName = Path.GetFileNameWithoutExtension(_targetFilePath);
                // A hash of the target path that is the same in every process, so a resume after a
                // restart finds the pieces already on disk.
                chunkDirName = chunkDirName + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_targetFilePath)));
                _fileChunkSpec = new FileChunkSpec
                {
                    Size = this._fileSize,
                    ChunkDirName = "__" + chunkDirName,
                    TargetFileDir = Path.GetDirectoryName(_targetFilePath),
                    TrustedFileNameForFileStorage = Path.GetFileName(_targetFilePath)
                };

                if (!Directory.Exists(_fileChunkSpec.ChunkDirPath))
                {
                    Directory.CreateDirectory(_fileChunkSpec.ChunkDirPath);
                }

                // Resuming with startIndex skips earlier ranges, so the merge only succeeds if
                // those pieces are already on disk; otherwise the download fails.
                while (_fileCursor < _fileSize && IsGoodState)
                {
                    await TransferChunkAsync();
                }

                if (IsGoodState && ChunkService.ChunksComplete(_fileChunkSpec, out FileInfo[] chunkFiles))
                {
                    await ChunkService.MergeChunks(chunkFiles, _fileChunkSpec.OutputFilePath);

                    // A failed cleanup is ignored, because the target has already been merged at
                    // this point.
                    try
                    {
                        System.IO.Directory.Delete(_fileChunkSpec.ChunkDirPath, true);
                    }
                    catch (Exception)
                    {
                    }
 
                }
                else if (IsGoodState)
                {
                    // The loop ended but the pieces on disk do not cover the file, so the target
                    // was never written.
                    IsGoodState = false;
                    Error = new IOException("The pieces in " + _fileChunkSpec.ChunkDirPath + " do not cover the whole file.");
                }
            }
            else
            {
                // Single request: headers are copied, no Range header is sent, and the response is
                // written to the target path.
                await TransferChunkAsync();
            }    
        }

        public void Start(long startIndex = 0)
        {
            // Blocks the caller until the download ends; exceptions thrown outside
            // TransferChunkAsync surface wrapped in an AggregateException.
            Task.Run(async () => await this.StartAsync(startIndex)).Wait();
        }
    }
}

/*
 * Uploads a local file as multipart form posts: one post when the file fits in the chunk size,
 * otherwise one post per chunk carrying a Content-Range header. StartAsync positions the cursor,
 * then calls TransferChunkAsync until the cursor reaches the file length or a post fails. Each
 * call reads its slice from the shared file stream and adds the caller's form fields, the
 * overwrite flag and the bytes under a fixed part name. The client owns the stream only when it
 * opened it from a path.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Welronix.AspNetCore.FileTransfer.Services;
using System.Web;
using System.Globalization;
using System.Collections.Specialized;

namespace Welronix.AspNetCore.FileTransfer
{
    public class UploadFileOptions
    {
        /// <summary>
        /// This is the same 20 MB default as the download options; a zero value falls back to it.
        /// </summary>
        private const int defaultChunkSize = 20971520;
        private int _chunkSize;

        public UploadFileOptions()
        {
 
        }

        // default to 20MB
        public int ChunkSize
        {
            get => _chunkSize == 0 ? defaultChunkSize : _chunkSize;
            set => _chunkSize = value;
        }

        /// <summary>
        /// When this is empty or null, a new GUID is used, so two uploads of the same file get
        /// different names unless an id is given.
        /// </summary>
        public string FileUniqueId { get; set; }

        public bool Overwrite { get; set; }
    }

	public class UploadFileClient : IDisposable
	{
        #region private members
        private readonly string _fileTransferUrl;
        private readonly int _chunkSize;
        /// <summary>
        /// True only when the path constructor opened the stream; a stream passed in stays the
        /// caller's to close.
        /// </summary>
        private readonly bool _disposeFileStream;

        private readonly FileInfo _fileInfo;
        private readonly FileStream _fileStream;
        private readonly NameValueCollection _postParams;
        private readonly NameValueCollection _httpHeaders;
        /// <summary>
        /// Built once per client, so every chunk of one upload uses the same multipart boundary.
        /// </summary>
        private readonly string _boundary;
        private readonly bool _overwrite;

        private long _fileCursor;
        #endregion

        #region public properties
        public bool IsGoodState { get; private set; }
        public string SuccessId { get; private set; }
        public string UniqueFileName { get; }
        #endregion

        public UploadFileClient(
            string sourceFilePath,
            NameValueCollection postParams,
            UploadFileOptions options,
            string dstUrl,
            NameValueCollection httpHeaders):
            this(postParams, options, dstUrl, httpHeaders)
        {
            _fileInfo = new FileInfo(sourceFilePath);
            // Opening fails at construction if the file is missing or cannot be read.
            _fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);
            _disposeFileStream = true;
            // Chunk mode applies only when the file is strictly longer than one chunk; a file of
            // exactly chunk length goes in a single post without Content-Range.
            IsChunkModeEnabled = (_fileInfo.Length > _chunkSize);
        }

        public UploadFileClient(
            FileInfo info,
            FileStream fileStream,
            NameValueCollection postParams,
            UploadFileOptions options,
            string dstUrl,
            NameValueCollection httpHeaders) :
            this(postParams, options, dstUrl, httpHeaders)
        {
            _fileInfo = info;
            _fileStream = fileStream;
            _disposeFileStream = false;
            IsChunkModeEnabled = (_fileInfo.Length > _chunkSize);
        }

        /// <summary>
        /// Runs before either public constructor body, so _chunkSize is already set when they
        /// compute IsChunkModeEnabled.
        /// </summary>
        protected UploadFileClient(
        NameValueCollection postParams,
        UploadFileOptions options,
        string dstUrl,
        NameValueCollection httpHeaders)
        {
            // at the least, no exception
            options = options ?? new UploadFileOptions();

            _fileTransferUrl = dstUrl;
            _chunkSize = options.ChunkSize;
            _postParams = postParams ?? new NameValueCollection();
            _httpHeaders = httpHeaders ?? new NameValueCollection();
            _overwrite = options.Overwrite;

            if (!String.IsNullOrEmpty(options.FileUniqueId))
            {
                this.UniqueFileName = options.FileUniqueId;
            }
            else
            {
                this.UniqueFileName = Guid.NewGuid().ToString();
            }

            // The boundary is the current tick count in hex after a run of dashes.
            _boundary = "----------------------------" +
                DateTime.Now.Ticks.ToString("x", CultureInfo.InvariantCulture);
        }

        public bool IsChunkModeEnabled { get; }

        private async Task TransferChunkAsync()
        {
            try
            {


                using (var clientHandler = new HttpClientHandler())
                using (var httpClient = new HttpClient(clientHandler))
                {


                    foreach (var key in _httpHeaders.AllKeys)
                    {
                        httpClient.DefaultRequestHeaders.Add(key, _httpHeaders[key]);
                    }



                    // Clipped at the file end. Example: length 50, chunk 20, cursor 40 gives 10
                    // bytes. The cast is safe here because the result is never larger than
                    // _chunkSize.
                    var readingSize = (_fileCursor + _chunkSize > _fileInfo.Length) ? 
                        (int)(_fileInfo.Length - _fileCursor) :
                        _chunkSize;

                    string range = string.Empty;
                    if (this.IsChunkModeEnabled)
                    {
                        // Unlike the download's Range request, this is a Content-Range carrying
                        // the total length. Example: cursor 40, 10 bytes and length 50 give bytes
                        // 40-49/50.
                        range = String.Format(CultureInfo.InvariantCulture,
                            "bytes {0}-{1}/{2}",
                            _fileCursor,
                            readingSize + _fileCursor - 1,
                            _fileInfo.Length);
                    }

                    var toUpload = new byte[readingSize];
                    _fileStream.Seek(_fileCursor, SeekOrigin.Begin);
                    var len = _fileStream.Read(toUpload, 0, readingSize);
                    // The cursor moves by the count actually read, so the next chunk starts where
                    // this read ended.
                    _fileCursor += len;


                    using (var formData = new MultipartFormDataContent(this._boundary))
                    {
                        if (this.IsChunkModeEnabled)
                        {
                            // The header goes on the multipart content itself, not on the request
                            // headers.
                            formData.Headers.Add("Content-Range", range);
                        }


                        foreach (var key in _postParams.AllKeys)
                        {
                            formData.Add(new StringContent(_postParams[key]), key);
                        }
                        // The overwrite flag is sent as a text field on every post, after the
                        // caller's fields.
                        formData.Add(new StringContent(_overwrite ? "true" : "false"), "overwrite");
                        // The file bytes go in a part named uplTheFile with UniqueFileName as its
                        // file name, which is the same for every chunk of this client.
                        formData.Add(new ByteArrayContent(toUpload), "uplTheFile", UniqueFileName);

                        using (var httpResponseMessage = await httpClient.PostAsync(this._fileTransferUrl, formData))
                        {
                            // A non-success status stops the loop in StartAsync without throwing,
                            // and no error detail is kept.
                            if (!httpResponseMessage.IsSuccessStatusCode)
                            {
                                this.IsGoodState = false;
                                return;
                            }

                            var stream = await httpResponseMessage.Content.ReadAsStreamAsync();

                            if (stream == null)
                            {
                                this.IsGoodState = false;
                                throw new NullReferenceException();
                            }

                            using (var sr = new StreamReader(stream))
                            {
                                var json = sr.ReadToEnd();
                                if (json == null)
                                {
                                    this.IsGoodState = false;
                                    throw new NullReferenceException();
                                }

                                // The body is read but not kept, and success leaves IsGoodState
                                // unchanged.
                                return;
                            }

                        }
                    }

                }

            }
            catch (Exception)
            {
                // Any exception, including a failed read of the source stream, only clears
                // IsGoodState.
                this.IsGoodState = false;
            }          
        }

        public async Task StartAsync(long startIndex = 0)
        {

            // Reposition the pointer
            _fileCursor = startIndex;

            // Stream the file
            this.IsGoodState = true;
            _fileStream.Seek(_fileCursor, SeekOrigin.Begin);

            // Resume by passing the offset the server already holds. An offset at or past the end
            // of a file that is not empty sends nothing.
            while (_fileCursor < _fileInfo.Length && this.IsGoodState)
            {

                await TransferChunkAsync();
            }

            // An empty file still goes in one post, so the server holds it as well.
            if (_fileInfo.Length == 0)
            {
                // For length 0, readingSize works out to 0 and chunk mode is off, so the post
                // carries an empty file part with no Content-Range.
                await TransferChunkAsync();
            }
    
        }

        public void Start(long startIndex = 0)
        {
            // Blocking wrapper: the async work runs on the thread pool and the caller waits until
            // StartAsync finishes.
            Task.Run(async () => await this.StartAsync(startIndex)).Wait();
        }

        public void Dispose()
        {
            // Only a stream opened by this client is disposed.
            if (_disposeFileStream)
            {
                this._fileStream?.Dispose();
            }
        }

    }
}

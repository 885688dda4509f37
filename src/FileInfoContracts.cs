namespace Welronix.AspNetCore.FileTransfer.Contracts
{
    /// <summary>
    /// Asks the server about one stored file, by its stored name (UploadFileClient.UniqueFileName).
    /// </summary>
    public class FileInfoRequest
    {
        public string FileName { get; set; }
    }

    /// <summary>
    /// The server's reply to a FileInfoRequest. Length is zero when the file does not exist.
    /// </summary>
    public class FileInfoResponse
    {
        public bool Exists { get; set; }

        public long Length { get; set; }
    }
}

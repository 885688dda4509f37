/*
 * Posts a FileInfoRequest as JSON through PostClientbase and turns the reply into a
 * FileInfoResponse, in an async and a blocking form.
 */
using Newtonsoft.Json;
using Welronix.AspNetCore.FileTransfer.Contracts;
using System;
using System.Collections.Specialized;
using System.Text;
using System.Threading.Tasks;

namespace Welronix.AspNetCore.FileTransfer
{

    public class FileSystemOpClient : PostClientbase
    {

        public FileSystemOpClient(
            string dstUrl,
            NameValueCollection httpHeaders)
        : base(dstUrl, httpHeaders)
        {

        }

        public async Task<FileInfoResponse> FileInfoAsync(FileInfoRequest request)
        {
            try
            {
                var reqJson = JsonConvert.SerializeObject(request);
                var content = new System.Net.Http.StringContent(reqJson, Encoding.UTF8, "application/json");
                // A non-success reply still returns its body here, and only IsGoodState on the
                // base tells it apart; a body that is not the expected JSON throws and yields
                // null.
                var json = await base.PostInternalAsync(content);
                return JsonConvert.DeserializeObject<FileInfoResponse>(json);

            }
            catch (Exception)
            {
                return null;
            }
            
        }

        public FileInfoResponse FileInfo(FileInfoRequest request)
        {
            try
            {
                var reqJson = JsonConvert.SerializeObject(request);
                var content = new System.Net.Http.StringContent(reqJson, Encoding.UTF8, "application/json");
                // The post runs on the thread pool and the caller blocks on it; any failure,
                // wrapped in an AggregateException by Wait, ends in the null return.
                var postTask = Task.Run(async () => await base.PostInternalAsync(content));
                postTask.Wait();

                return JsonConvert.DeserializeObject<FileInfoResponse>(postTask.Result);

            }
            catch (Exception)
            {
                return null;
            }


        }

    }

}

/*
 * Shared base for clients that send one GET to a fixed URL with caller-supplied headers and return
 * the response body as a string.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Welronix.AspNetCore.FileTransfer
{
    public abstract class GetClientbase
    {
        private readonly string _dstUrl;

        private readonly NameValueCollection _httpHeaders;

        /// <summary>
        /// False until the first request completes; afterwards it reflects the status of the latest
        /// response.
        /// </summary>
        public bool IsGoodState { get; private set; }

        public GetClientbase(string dstUrl, NameValueCollection httpHeaders)
        {
            _dstUrl = dstUrl;

            _httpHeaders = httpHeaders ?? new NameValueCollection();

        }
        /// <summary>
        /// Nothing is caught here, so network errors and invalid header names propagate to the
        /// caller.
        /// </summary>
        public async Task<string> GetInternalAsync()
        {


                // A new HttpClient is made for each call, so headers added below never carry over
                // to another request.
                using (var httpClient = new HttpClient())
                {
                    foreach (var key in _httpHeaders.AllKeys)
                    {
                        // DefaultRequestHeaders.Add rejects content headers such as Content-Type
                        // by throwing InvalidOperationException.
                        httpClient.DefaultRequestHeaders.Add(key, _httpHeaders[key]);
                    }

               
                    using (var httpResponseMessage = await httpClient.GetAsync(_dstUrl))
                    {
                        IsGoodState = httpResponseMessage.IsSuccessStatusCode;

                        var stream = await httpResponseMessage.Content.ReadAsStreamAsync();

                        if (stream == null)
                        {
                            IsGoodState = false;
                            throw new NullReferenceException();
                        }

                        using (var sr = new StreamReader(stream))
                        {
                            // The whole body is read into one string, so a large reply is held
                            // entirely in memory.
                            var json = sr.ReadToEnd();
                            if (json == null)
                            {
                                IsGoodState = false;
                                throw new NullReferenceException();
                            }

                            // After a non-success status the error body is returned as the
                            // result; IsGoodState, set from the status above, tells the failure.
                            return json;
                        }
                    }
                }

            }
    }
}

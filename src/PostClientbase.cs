/*
 * Shared base for clients that POST prepared string content to a fixed URL with caller-supplied
 * headers and hand back the response body as text; FileSystemOpClient builds on it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Welronix.AspNetCore.FileTransfer
{
    public abstract class PostClientbase
    {
        private readonly string _dstUrl;

        private readonly NameValueCollection _httpHeaders;

        /// <summary>
        /// Starts false and is rewritten by every call from the status code of that call's
        /// response.
        /// </summary>
        public bool IsGoodState { get; private set; }

        public PostClientbase(string dstUrl, NameValueCollection httpHeaders)
        {
            _dstUrl = dstUrl;

            _httpHeaders = httpHeaders ?? new NameValueCollection();

        }
        /// <summary>
        /// Errors from the request or from adding headers are not caught and reach the caller; the
        /// content comes from the caller, for example the JSON built by FileSystemOpClient.
        /// </summary>
        public async Task<string> PostInternalAsync(StringContent content)
        {


                // Headers are applied to a fresh HttpClient on each call, so nothing is shared
                // between posts.
                using (var httpClient = new HttpClient())
                {
                    foreach (var key in _httpHeaders.AllKeys)
                    {
                        httpClient.DefaultRequestHeaders.Add(key, _httpHeaders[key]);
                    }

                    using (var httpResponseMessage = await httpClient.PostAsync(_dstUrl, content))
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
                            // The full body is loaded into one string, so its size is bounded only
                            // by memory.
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

/*
 * Posts the login credentials, device id and registration as JSON to the directory service and
 * returns the response text only after it has decoded as a directory. A linked cancellation source
 * limits the whole exchange to 10 seconds and aborts the request when it fires. A non-200 status
 * becomes Failure carrying the code, a TLS failure becomes AuthenticationException, and other
 * network errors become IOException or cancellation.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EllaVan
{
    internal static class DirectoryHttp
    {
        internal static async Task<string> FetchAsync(string username, string password,
            string deviceId, long registration, CancellationToken cancel)
        {
            // The registration number must be positive, or nothing is sent.
            if (registration < 1) throw new ArgumentException("Registration required");
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new
            {
                username,
                password,
                deviceId,
                registration,
                version = 1
            }));
            // The size check sits inside the try, so the serialized bytes, which include the
            // password, are cleared even when the request is refused or fails.
            try
            {
                if (body.Length > 4096) throw new ArgumentException("Oversized request");
                var request = (HttpWebRequest)WebRequest.Create("https://api.nodes.example/server-directory");
                // With redirects off, a redirect comes back as a non-200 status instead of being
                // followed.
                request.Proxy = null; request.AllowAutoRedirect = false; request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8"; request.Accept = "application/json";
                request.ContentLength = body.Length; request.Timeout = 10000; request.ReadWriteTimeout = 5000;
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                using (var deadlineSource = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                    // The deadline fires after 10 seconds or on caller cancellation. The
                    // registered Abort is what stops GetRequestStreamAsync and GetResponseAsync,
                    // because neither takes a token.
                    deadlineSource.CancelAfter(10000);
                    var deadline = deadlineSource.Token;
                    using (deadline.Register(request.Abort))
                    {
                        try
                        {
                            using (var output = await request.GetRequestStreamAsync().ConfigureAwait(false))
                                await output.WriteAsync(body, 0, body.Length, deadlineSource.Token).ConfigureAwait(false);
                            using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                            {
                                if (response.StatusCode != HttpStatusCode.OK)
                                    throw new Failure((int)response.StatusCode);
                                if (response.ContentType == null ||
                                    !response.ContentType.Split(';')[0].Trim().Equals("application/json",
                                        StringComparison.OrdinalIgnoreCase))
                                    throw new IOException("Unexpected response type");
                                using (var responseStream = response.GetResponseStream())
                                using (var memory = new MemoryStream())
                                {
                                    byte[] buffer = new byte[4096]; int read;
                                    while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length,
                                        deadlineSource.Token).ConfigureAwait(false)) != 0)
                                    {
                                        // Checked before writing, so the body never grows past
                                        // 262144 bytes: 262000 already stored plus a 4096-byte
                                        // read throws.
                                        if (memory.Length + read > 262144) throw new IOException("Oversized directory");
                                        memory.Write(buffer, 0, read);
                                    }
                                    // The throwing UTF-8 decoder rejects invalid byte sequences
                                    // instead of replacing them.
                                    var value = new UTF8Encoding(false, true).GetString(memory.ToArray());
                                    // Decodes into a throwaway state at time 0 only to validate
                                    // the text. Any exception it raises propagates, so undecodable
                                    // text is never returned.
                                    DirectoryDecoder.Accept(new DirectoryState(false), value, 0);
                                    // Stops a result from being returned after the deadline fired
                                    // during the final read.
                                    deadline.ThrowIfCancellationRequested();
                                    return value;
                                }
                            }
                        }
                        catch (WebException error)
                        {
                            if (error.Status == WebExceptionStatus.TrustFailure ||
                                error.Status == WebExceptionStatus.SecureChannelFailure)
                                throw new AuthenticationException("Directory TLS validation failed");
                            // A WebException that carries a response, such as a 4xx or 5xx,
                            // becomes Failure with that status, and the response is disposed.
                            if (error.Response != null)
                                using (var response = (HttpWebResponse)error.Response)
                                    throw new Failure((int)response.StatusCode);
                            // An abort caused by the deadline surfaces as cancellation here rather
                            // than as "Directory unavailable".
                            deadline.ThrowIfCancellationRequested();
                            throw new IOException("Directory unavailable");
                        }
                    }
                }
            }
            finally { Array.Clear(body, 0, body.Length); }
        }

        /// <summary>
        /// Carries the HTTP status, so callers can tell rejected credentials such as 401 or 403
        /// from other failures.
        /// </summary>
        internal sealed class Failure : IOException
        {
            internal readonly int Status;
            internal Failure(int status) : base("Directory request failed") { Status = status; }
        }
    }
}

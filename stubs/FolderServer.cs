// Stand-in for the servers the launcher talks to, which can't be had here: the update server
// (latest.dx9, latest.launcher, chunks/<sha256>.bin) and the guard provider (<channel>/crclist,
// <channel>/<name>.lz). An HttpMessageHandler that answers GET from a folder per host, where a test
// puts the files that a publisher would upload: 200 with the file's bytes, 206 for a Range request,
// 404 where there is no file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CalveTia.Stubs
{
    public sealed class FolderServer : HttpMessageHandler
    {
        public readonly string Root;
        /// <summary>Each request as "host/path", with " from N" for a Range request.</summary>
        public readonly List<string> Requests = new List<string>();

        public FolderServer(string root) { Root = root; }

        public void Put(string host, string path, byte[] data)
        {
            string file = Path.Combine(Root, host, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Uri uri = request.RequestUri;
            RangeItemHeaderValue range = request.Headers.Range?.Ranges.FirstOrDefault();
            lock (Requests) Requests.Add(uri.Host + uri.AbsolutePath + (range?.From != null ? " from " + range.From : ""));
            var response = new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };
            string file = Path.Combine(Root, uri.Host, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            if (File.Exists(file))
            {
                byte[] data = File.ReadAllBytes(file);
                long from = range?.From ?? 0, to = Math.Min(range?.To ?? data.Length - 1, data.Length - 1);
                if (range?.From == null) { response.StatusCode = HttpStatusCode.OK; response.Content = new ByteArrayContent(data); }
                else if (from >= data.Length || from > to) response.StatusCode = HttpStatusCode.RequestedRangeNotSatisfiable;
                else
                {
                    response.StatusCode = HttpStatusCode.PartialContent;
                    response.Content = new ByteArrayContent(data, (int)from, (int)(to - from + 1));
                    response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, data.Length);
                }
            }
            return Task.FromResult(response);
        }
    }
}

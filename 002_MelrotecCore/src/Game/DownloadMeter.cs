/*
 * Counts downloaded bytes: each response body is swapped for a wrapper that adds every chunk it
 * copies to one total kept by the handler.
 */
namespace Melrotec.Core.Game;

/// <summary>A handler over the given one that counts the response bytes it carries.</summary>
public sealed class DownloadMeter(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    /// <summary>
    /// Written through Interlocked, so bodies of several responses read at once add up without
    /// losing counts.
    /// </summary>
    private long _bytes;

    public long Bytes => Interlocked.Read(ref _bytes);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Bytes are counted only as the body is read, so a response whose body is never read adds
        // nothing.
        response.Content = new CountingContent(response.Content, this);
        return response;
    }

    private sealed class CountingContent : HttpContent
    {
        private readonly HttpContent inner;
        private readonly DownloadMeter meter;

        public CountingContent(HttpContent inner, DownloadMeter meter)
        {
            this.inner = inner;
            this.meter = meter;
            // Content headers are copied so the length and type still reach the caller after the
            // swap.
            foreach (var header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
        {
            var source = await inner.ReadAsStreamAsync().ConfigureAwait(false);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                // Counted before the write, so bytes already read stay in the total even if the
                // write fails.
                Interlocked.Add(ref meter._bytes, read);
                await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = inner.Headers.ContentLength ?? -1;
            return length >= 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}

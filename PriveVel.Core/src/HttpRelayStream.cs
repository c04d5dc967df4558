using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace PriveVel.Core;

/// <summary>
/// Stream over a hosted relay: reads come from long-poll GET responses, writes are batched into
/// POSTs. Both loops start in the constructor and end through Fail, which faults every pending
/// read, write and flush with one IOException.
/// </summary>
internal sealed class HttpRelayStream : Stream
{
    private const int ChunkBytes = 16 * 1024;
    private const int BatchBytes = 256 * 1024;

    private readonly CancellationTokenSource _stop = new();
    private readonly HttpClient _http;
    private readonly string _query;
    private readonly string _key;
    /// <summary>
    /// Holds at most 8 poll bodies, so a slow reader stalls the poller instead of buffering without
    /// limit.
    /// </summary>
    private readonly Channel<byte[]> _incoming = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8)
    {
        SingleWriter = true,
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    /// <summary>
    /// Many callers may write, but only WriteLoopAsync reads. Items are chunks of at most
    /// ChunkBytes or flush markers with null Bytes.
    /// </summary>
    private readonly Channel<WriteItem> _outgoing = Channel.CreateBounded<WriteItem>(new BoundedChannelOptions(128)
    {
        SingleWriter = false,
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private readonly Task _poller;
    private readonly Task _writer;
    private readonly SemaphoreSlim _readLock = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource> _flushes = new();
    /// <summary>
    /// AsyncLocal, so a test override only affects OpenAsync calls in the same async flow.
    /// </summary>
    private static readonly AsyncLocal<Uri?> TestEndpoint = new();

    private byte[]? _readBuffer;
    private int _readOffset;
    private int _disposed;
    private long _nextFlush;
    private Exception? _failure;
    private Task _cleanup = Task.CompletedTask;

    private HttpRelayStream(HttpClient http, string room, string role, string key)
    {
        _http = http;
        // Role is not escaped because OpenAsync only lets "host" or "viewer" through.
        _query = "?room=" + Uri.EscapeDataString(room) + "&role=" + role;
        _key = key;
        _poller = PollLoopAsync();
        _writer = WriteLoopAsync();
    }

    internal static async Task<HttpRelayStream> OpenAsync(
        string host,
        int port,
        string room,
        string role,
        CancellationToken token)
    {
        ConnectionInvitation.ValidateHost(host);
        if (port is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        // Room must decode to exactly 16 bytes, the same size RelayProtocol puts in the preamble.
        if (Base64Url.Decode(room, 16).Length != 16 || role is not ("host" or "viewer"))
            throw new FormatException("Invalid hosted relay endpoint.");

        var endpoint = TestEndpoint.Value ?? new UriBuilder(Uri.UriSchemeHttps, host, port).Uri;
        // Plain HTTP is accepted only for a loopback endpoint, which only the test override can
        // produce.
        if (endpoint.Scheme != Uri.UriSchemeHttps
            && (!endpoint.IsLoopback || endpoint.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("The hosted relay requires HTTPS.");
        }

#if NET
        var socketHandler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            MaxConnectionsPerServer = 4,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
#else
        var socketHandler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            MaxConnectionsPerServer = 4
        };
#endif
        var http = new HttpClient(socketHandler)
        {
            BaseAddress = endpoint,
            Timeout = Timeout.InfiniteTimeSpan
        };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/privevel/open")
            {
                Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(new
                {
                    room,
                    role
                }))
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw RelayError(response.StatusCode);
            }
            // The open response is capped at 1,024 bytes, which is enough for a small JSON object
            // holding the key.
            var body = await ReadBoundedAsync(response.Content, 1_024, timeout.Token).ConfigureAwait(false);
            using var document = JsonDocument.Parse(body);
            var key = document.RootElement.GetProperty("key").GetString() ?? "";
            // The key must decode to 32 bytes. A missing string becomes "", which fails this
            // check.
            if (Base64Url.Decode(key, 32).Length != 32)
                throw new IOException("The hosted relay returned an invalid channel key.");
            return new HttpRelayStream(http, room, role, key);
        }
        catch
        {
            // The client is only handed to the stream on success, so every failure path disposes
            // it here.
            http.Dispose();
            throw;
        }
    }

    internal static IDisposable UseLoopbackEndpointForTests(Uri endpoint)
    {
        // Only an HTTP URI with a literal loopback IP and no path, query or user info is accepted,
        // so a host name can't resolve elsewhere.
        if (endpoint.Scheme != Uri.UriSchemeHttp
            || !IPAddress.TryParse(endpoint.Host, out var address)
            || !IPAddress.IsLoopback(address)
            || endpoint.AbsolutePath != "/"
            || endpoint.Query != ""
            || endpoint.UserInfo != "")
        {
            throw new ArgumentException(
                "Tests may only use an HTTP endpoint on a literal loopback IP.",
                nameof(endpoint));
        }
        var previous = TestEndpoint.Value;
        TestEndpoint.Value = endpoint;
        // Disposing the result restores the previous value, so nested overrides unwind in order.
        return new RestoreEndpoint(() => TestEndpoint.Value = previous);
    }

    private async Task PollLoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                using var request = Request(HttpMethod.Get, "/privevel/poll" + _query);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // Each long poll is cut off after 25 seconds. That cancellation falls into the
                // catch and fails the whole stream.
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                using var response = await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token).ConfigureAwait(false);
                // 204 means no data arrived during this poll, so it polls again at once.
                if (response.StatusCode == HttpStatusCode.NoContent) continue;
                if (response.StatusCode != HttpStatusCode.OK)
                    throw RelayError(response.StatusCode);
                var body = await ReadBoundedAsync(response.Content, BatchBytes, timeout.Token)
                    .ConfigureAwait(false);
                // An empty 200 body is rejected, because a zero-length buffer would look like end
                // of stream to ReadAsync.
                if (body.Length == 0)
                    throw new IOException("The hosted relay returned an empty data response.");
                await _incoming.Writer.WriteAsync(body, _stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception) { Fail(exception); }
    }

    private async Task WriteLoopAsync()
    {
        // An item that did not fit in the last batch is carried here and starts the next one.
        WriteItem? pending = null;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var item = pending ?? await _outgoing.Reader.ReadAsync(_stop.Token)
                    .ConfigureAwait(false);
                pending = null;
                // A flush with nothing queued ahead of it is completed without a request.
                if (item.Bytes is null) { CompleteFlush(item.FlushId); continue; }
                var batch = new byte[BatchBytes];
                var count = item.Bytes.Length;
                item.Bytes.CopyTo(batch, 0);
                long flushId = 0;
                // A short wait lets concurrent writes queue up so they can share one POST.
                await Task.Delay(2, _stop.Token).ConfigureAwait(false);
                while (_outgoing.Reader.TryRead(out var next))
                {
                    // A flush marker ends the batch and is completed only after this batch's POST
                    // succeeds. Items queued after it wait for the next batch.
                    if (next.Bytes is null) { flushId = next.FlushId; break; }
                    // Example: with 250 KiB batched, a 16 KiB chunk would exceed 256 KiB, so it
                    // becomes pending.
                    if (count + next.Bytes.Length > BatchBytes)
                    {
                        pending = next;
                        break;
                    }
                    next.Bytes.CopyTo(batch, count);
                    count += next.Bytes.Length;
                    if (count == BatchBytes) break;
                }
                using var request = Request(HttpMethod.Post, "/privevel/write" + _query);
                request.Content = new ByteArrayContent(batch, 0, count);
                request.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                using var response = await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token).ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.NoContent)
                    throw RelayError(response.StatusCode);
                // Flush ids start at 1 from Interlocked.Increment, so 0 means no flush in this
                // batch.
                if (flushId is not 0) CompleteFlush(flushId);
            }
        }
        catch (Exception exception) { Fail(exception); }
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-PriveVel-Key", _key);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        return request;
    }

    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        int maximum,
        CancellationToken token)
    {
        // Rejects early on a declared length. The loop below also enforces the cap when the length
        // is absent or wrong.
        if (content.Headers.ContentLength > maximum)
            throw new IOException("The hosted relay exceeded its response limit.");
#if NET
        await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
#else
        using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
#endif
        using var buffer = new MemoryStream();
        // One byte over the maximum is enough to detect overflow on tiny limits. Example: with a
        // maximum of 1,024 the chunk is 1,025 bytes, and otherwise it is 16 KiB.
        var chunk = new byte[Math.Min(maximum + 1, ChunkBytes)];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, token).ConfigureAwait(false);
            if (read == 0) break;
            if (buffer.Length + read > maximum)
                throw new IOException("The hosted relay exceeded its response limit.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static IOException RelayError(HttpStatusCode status) => new(status switch
    {
        HttpStatusCode.NotFound or HttpStatusCode.Gone =>
            "This sharing session has ended or is unavailable. Create a new invitation.",
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
            "The hosted relay rejected the connection credentials.",
        HttpStatusCode.Conflict =>
            "This sharing session is already connected or busy.",
#if NET
        HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable =>
#else
        (HttpStatusCode)429 or HttpStatusCode.ServiceUnavailable =>
#endif
            "The hosted relay is at capacity. Try again shortly.",
        _ => $"The hosted relay returned HTTP {(int)status}. Check that the PriveVel relay is deployed at this address."
    });

    private void CompleteFlush(long id)
    {
        if (_flushes.TryRemove(id, out var completion)) completion.TrySetResult();
    }

    private void Fail(Exception cause)
    {
        // Only the first failure is kept. Later causes are dropped, so every waiter sees the same
        // exception.
        var failure = cause as IOException
            ?? new IOException("The hosted relay connection closed.", cause);
        Interlocked.CompareExchange(ref _failure, failure, null);
        _incoming.Writer.TryComplete(_failure);
        _outgoing.Writer.TryComplete(_failure);
        // Removes each entry before faulting it, so a flush completed concurrently by the writer
        // is not completed twice.
        foreach (var pair in _flushes)
            if (_flushes.TryRemove(pair.Key, out var completion))
                completion.TrySetException(_failure);
        _stop.Cancel();
    }

#if NET
    public override async ValueTask<int> ReadAsync(
#else
    public async ValueTask<int> ReadAsync(
#endif
        Memory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        if (buffer.Length == 0) return 0;
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Serialises readers, because _readBuffer and _readOffset are shared state.
        await _readLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A new poll body is taken only once the current one is fully consumed. Large bodies
            // are handed out over several reads.
            if (_readBuffer is null || _readOffset == _readBuffer.Length)
            {
                try { _readBuffer = await _incoming.Reader.ReadAsync(cancellationToken) .ConfigureAwait(false); }
                catch (ChannelClosedException exception)
                {
                    throw new IOException("The hosted relay connection closed.", exception.InnerException ?? exception);
                }
                _readOffset = 0;
            }
            var count = Math.Min(buffer.Length, _readBuffer.Length - _readOffset);
            _readBuffer.AsMemory(_readOffset, count).CopyTo(buffer);
            _readOffset += count;
            return count;
        }
        finally { _readLock.Release(); }
    }

#if NET
    public override async ValueTask WriteAsync(
#else
    public async ValueTask WriteAsync(
#endif
        ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        try
        {
            while (!buffer.IsEmpty)
            {
                // Splits into 16 KiB chunks so each one fits in a batch alongside others.
                var count = Math.Min(buffer.Length, ChunkBytes);
                await _outgoing.Writer.WriteAsync(
                    new WriteItem(buffer.Slice(0, count).ToArray()),
                    cancellationToken).ConfigureAwait(false);
                buffer = buffer.Slice(count);
            }
        }
        catch (ChannelClosedException exception)
        {
            throw new IOException("The hosted relay connection closed.", exception.InnerException ?? exception);
        }
    }

    public override async Task FlushAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var id = Interlocked.Increment(ref _nextFlush);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the marker is queued, so a writer that completes it early still finds
        // the entry.
        _flushes[id] = completion;
        try
        {
            await _outgoing.Writer.WriteAsync(new WriteItem(null, id), cancellationToken).ConfigureAwait(false);
            // Cancelling this wait leaves the marker queued. The finally removes the entry, so
            // CompleteFlush later finds nothing.
            await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException exception)
        {
            throw new IOException("The hosted relay connection closed.", exception.InnerException ?? exception);
        }
        finally { _flushes.TryRemove(id, out _); }
    }

    protected override void Dispose(bool disposing)
    {
        // The exchange makes disposal run once, even if Dispose is called concurrently or
        // repeatedly.
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Fail(new ObjectDisposedException(nameof(HttpRelayStream)));
            // The remote close is started but not awaited here. DisposeAsync awaits it.
            _cleanup = CloseRemoteAsync();
        }
        base.Dispose(disposing);
    }

    private async Task CloseRemoteAsync()
    {
        try
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            using (var request = Request(HttpMethod.Delete, "/privevel/close" + _query))
            using (await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false))
            {
            }
        }
        catch (Exception exception)
            when (exception is HttpRequestException or OperationCanceledException
                or ObjectDisposedException)
        {
        }
        finally
        {
            // The client is disposed even if the close request fails, and before the loops are
            // awaited, which unblocks any request still in flight.
            _http.Dispose();
        }
        try
        {
            // Loop exceptions were already routed through Fail, so they are ignored here.
            await Task.WhenAll(_poller, _writer).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

#if NET
    public override async ValueTask DisposeAsync()
#else
    public async ValueTask DisposeAsync()
#endif
    {
        Dispose();
        await _cleanup.ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
    public override bool CanRead => Volatile.Read(ref _disposed) == 0;
    public override bool CanWrite => CanRead;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    private sealed record WriteItem(byte[]? Bytes, long FlushId = 0);
    private sealed class RestoreEndpoint(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}

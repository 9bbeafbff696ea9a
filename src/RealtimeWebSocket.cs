using System.Net.WebSockets;
using System.Text;

namespace ObbeDor;

/// <summary>The seam under the channel: connect, send a text frame, and
/// receive a whole text message.</summary>
public interface IRealtimeSocket : IDisposable
{
    Task Connect(Uri url, CancellationToken ct);
    Task Send(string text, CancellationToken ct);
    Task<string> Receive(CancellationToken ct);
}

public sealed class ClientRealtimeSocket : IRealtimeSocket
{
    readonly ClientWebSocket ws = new();
    public Task Connect(Uri url, CancellationToken ct) => ws.ConnectAsync(url, ct);
    /// <summary>
    /// The whole text is sent as one frame. ClientWebSocket allows only one send in flight, so
    /// callers must not overlap Send calls.
    /// </summary>
    public Task Send(string text, CancellationToken ct) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, ct);

    /// <summary>Null on a close frame. Reassembles the message from 8KB reads
    /// before returning, and refuses messages over 1MB.</summary>
    public async Task<string> Receive(CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var part = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            // Any partial message already read is dropped on close.
            if (part.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, part.Count);
            // Checked after each write, so a message of exactly 1MB passes.
            if (message.Length > 1 << 20) throw new InvalidDataException("message too large");
            // Decoding waits for the end of the message, so a UTF-8 character split across two
            // reads stays intact.
            if (part.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }

    public void Dispose() => ws.Dispose();
}

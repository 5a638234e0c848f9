/*
 * Round-trips each packet type through RealtimeTransport: delta frames whose magic depends on tile
 * format, H.264 frames written as FXH4 but still readable from the older FXH3 layout, and raw
 * image frames. It also checks that cut, out-of-range or oversized input is refused. The WebSocket
 * tests pair a client and a server WebSocket over a loopback TCP connection from ConnectAsync,
 * then drive ReceiveAsync: fragments join into one message, a peer close yields null, and a
 * message past DeltaFrameEncoder.MaxRealtimePacketBytes makes the receiver close with
 * MessageTooBig.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Lanveto.Core.Realtime;
using Xunit;

namespace RenriLia.Tests;

/// <summary>
/// The realtime packet formats and the WebSocket receive loop.
/// </summary>
public sealed class RealtimeTransportTests
{
    [Fact]
    public void DeltaPacketsRoundTripAsFxd2OrFxd3ByTileFormat()
    {
        // The same frame is packed once with format 0 tiles, which must carry magic FXD2, and once
        // with format 1 tiles, which must carry FXD3.
        foreach (var (format, magic) in new[] { (0, "FXD2"), (1, "FXD3") })
        {
            var frame = new DeltaScreenFrame(640, 480, false, [new TileUpdate(256, 0, 256, 256, [1, 2, 3], format), new TileUpdate(0, 256, 64, 32, [4], format)]);
            var packet = RealtimeTransport.PackFrame(frame);
            Assert.Equal(magic, Encoding.ASCII.GetString(packet, 0, 4));
            Assert.True(RealtimeTransport.TryUnpackDeltaFrame(packet, out var unpacked));
            Assert.Equal((640, 480, false), (unpacked.Width, unpacked.Height, unpacked.IsFull));
            // Tile bytes are joined into strings so the sequence comparison checks contents rather
            // than array references.
            Assert.Equal(
                frame.Tiles.Select(tile => (tile.X, tile.Y, tile.Width, tile.Height, tile.Format, string.Join(",", tile.ImageBytes))),
                unpacked.Tiles.Select(tile => (tile.X, tile.Y, tile.Width, tile.Height, tile.Format, string.Join(",", tile.ImageBytes))));
        }
    }

    [Fact]
    public void DeltaPacketsThatAreCutShortOrReachOutsideTheFrameAreRefused()
    {
        var packet = RealtimeTransport.PackFrame(new DeltaScreenFrame(300, 200, true, [new TileUpdate(0, 0, 300, 200, [9, 9, 9, 9], 1)]));
        // A packet missing its last byte and one cut to its first 23 bytes must both be refused
        // instead of read past their end.
        Assert.False(RealtimeTransport.TryUnpackDeltaFrame(packet[..^1], out _));
        Assert.False(RealtimeTransport.TryUnpackDeltaFrame(packet[..23], out _));

        // A tile at x 256 that is 256 wide reaches x 512, past the 300-pixel frame width, so
        // unpacking fails even though the packet is complete.
        var outside = RealtimeTransport.PackFrame(new DeltaScreenFrame(300, 200, false, [new TileUpdate(256, 0, 256, 200, [1], 1)]));
        Assert.False(RealtimeTransport.TryUnpackDeltaFrame(outside, out _));
    }

    [Fact]
    public void H264PacketsCarryHeaderAndPayloadInFxh4AndAreReadFromFxh3()
    {
        var packet = RealtimeTransport.PackFrame(new H264VideoPacket(1280, 720, [0, 0, 0, 1, 7], 42, 123456789, true));
        Assert.Equal("FXH4", Encoding.ASCII.GetString(packet, 0, 4));
        Assert.True(RealtimeTransport.TryReadH264Header(packet, out var header));
        // Besides the packed fields, the header reports the payload length, 5, without reading the
        // payload.
        Assert.Equal(new H264VideoPacketHeader(1280, 720, 42, 123456789, true, 5), header);
        Assert.True(RealtimeTransport.TryUnpackH264Frame(packet, out var frame));
        Assert.Equal([0, 0, 0, 1, 7], frame.Payload);
        // Reading the header alone still needs the whole payload present, so a packet one byte
        // short fails.
        Assert.False(RealtimeTransport.TryReadH264Header(packet[..^1], out _));

        // An FXH3 packet is built by hand: magic, then width, height and an int matching the 4
        // payload bytes, then the payload. It has no sequence or key-frame field, which read as 0
        // and false.
        var v3 = new MemoryStream();
        using (var writer = new BinaryWriter(v3))
        {
            // The u8 literal writes the 4 ASCII bytes as raw span bytes; Write(string) would add a
            // length prefix and shift every field after it.
            writer.Write("FXH3"u8);
            writer.Write(640);
            writer.Write(360);
            writer.Write(4);
            writer.Write(new byte[] { 1, 2, 3, 4 });
        }

        Assert.True(RealtimeTransport.TryUnpackH264Frame(v3.ToArray(), out var old));
        Assert.Equal((640, 360, 0L, false), (old.Width, old.Height, old.Sequence, old.IsKeyFrame));
        Assert.Equal([1, 2, 3, 4], old.Payload);
    }

    [Fact]
    public void RawFramesRoundTripAndShortPacketsGiveAnEmptyFrame()
    {
        var unpacked = RealtimeTransport.UnpackFrame(RealtimeTransport.PackFrame(new ScreenFrame([0xFF, 0xD8, 0xFF], 800, 600)));
        Assert.Equal((800, 600), (unpacked.Width, unpacked.Height));
        Assert.Equal([0xFF, 0xD8, 0xFF], unpacked.ImageBytes);

        // An 8-byte packet holds no frame; UnpackFrame returns a 1x1 frame with no image bytes
        // instead of failing.
        var empty = RealtimeTransport.UnpackFrame(new byte[8]);
        Assert.Equal((1, 1, 0), (empty.Width, empty.Height, empty.ImageBytes.Length));
    }

    [Fact]
    public async Task ReceiveJoinsFragmentsAndReturnsNullOnClose()
    {
        var (sender, receiver, connection) = await ConnectAsync();
        using (connection)
        {
            // The first fragment has endOfMessage false, so ReceiveAsync must wait for the second
            // and return both as one message.
            await sender.SendAsync(new byte[] { 1, 2 }, WebSocketMessageType.Binary, false, default);
            await sender.SendAsync(new byte[] { 3 }, WebSocketMessageType.Binary, true, default);
            var message = await RealtimeTransport.ReceiveAsync(receiver, default);
            Assert.Equal(WebSocketMessageType.Binary, message!.Value.Type);
            Assert.Equal([1, 2, 3], message.Value.Payload);

            await sender.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
            // Once the peer has closed, ReceiveAsync returns null instead of a message.
            Assert.Null(await RealtimeTransport.ReceiveAsync(receiver, default));
        }
    }

    [Fact]
    public async Task ReceiveClosesAMessageOverTheSizeCap()
    {
        var (sender, receiver, connection) = await ConnectAsync();
        using (connection)
        {
            // The receive starts before any sending, so the receiver reads, and can reject, while
            // the chunks are still going out.
            var receiving = RealtimeTransport.ReceiveAsync(receiver, default);
            var chunk = new byte[1_000_000];
            // Sends 1,000,000-byte fragments, none marked as the message end, until the total
            // first exceeds MaxRealtimePacketBytes.
            for (var sent = 0; sent <= DeltaFrameEncoder.MaxRealtimePacketBytes; sent += chunk.Length)
            {
                await sender.SendAsync(chunk, WebSocketMessageType.Binary, false, default);
            }

            // The receiver's close waits for the sender's answer.
            var reply = await sender.ReceiveAsync(new byte[16], default);
            Assert.Equal(WebSocketMessageType.Close, reply.MessageType);
            // CloseStatus holds the status from the receiver's close frame.
            Assert.Equal(WebSocketCloseStatus.MessageTooBig, sender.CloseStatus);
            // Answering the close completes the handshake, after which the pending receive
            // finishes with null.
            await sender.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
            Assert.Null(await receiving);
        }
    }

    /// <summary>
    /// Two WebSockets over a loopback TCP connection.
    /// </summary>
    private static async Task<(WebSocket Sender, WebSocket Receiver, IDisposable Connection)> ConnectAsync()
    {
        // Port 0 lets the system choose a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        // Only the single accepted connection is needed, so the listener stops; the accepted
        // client stays open.
        listener.Stop();
        // IsServer decides which side masks its frames under the WebSocket protocol; here the
        // client end sends and the server end receives.
        var sender = WebSocket.CreateFromStream(client.GetStream(), new WebSocketCreationOptions { IsServer = false });
        var receiver = WebSocket.CreateFromStream(server.GetStream(), new WebSocketCreationOptions { IsServer = true });
        // The WebSockets are not disposed on their own; disposing Connection closes both TCP
        // clients and the streams beneath them.
        return (sender, receiver, new Connection(client, server));
    }

    private sealed class Connection(TcpClient client, TcpClient server) : IDisposable
    {
        public void Dispose()
        {
            client.Dispose();
            server.Dispose();
        }
    }
}

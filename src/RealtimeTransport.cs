/*
 * Defines the byte layouts of three realtime frame kinds and reads whole WebSocket messages. Raw
 * frames use an 8-byte BitConverter header. Delta and H.264 frames use BinaryWriter fields after a
 * four-byte ASCII tag that the readers use to tell versions apart: FXD2 or FXD3 for tiles, and
 * FXH3 or FXH4 for video, of which only FXH4 is written. The Try readers check declared sizes and
 * lengths against the packet before reading payloads and return false instead of throwing.
 * ReceiveAsync reassembles fragmented messages under a byte ceiling.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using Lanveto.Core.Realtime;

namespace RenriLia;

public static class RealtimeTransport
{
    private static readonly byte[] DeltaMagic = "FXD2"u8.ToArray();
    private static readonly byte[] DeltaMagicV3 = "FXD3"u8.ToArray();
    private static readonly byte[] H264Magic = "FXH3"u8.ToArray();
    private static readonly byte[] H264MagicV4 = "FXH4"u8.ToArray();

    public static byte[] PackFrame(ScreenFrame frame)
    {
        // Width and height are written in the machine's byte order, unlike the BinaryWriter
        // layouts below, which are always little-endian.
        var packet = new byte[frame.ImageBytes.Length + 8];
        BitConverter.GetBytes(frame.Width).CopyTo(packet, 0);
        BitConverter.GetBytes(frame.Height).CopyTo(packet, 4);
        Buffer.BlockCopy(frame.ImageBytes, 0, packet, 8, frame.ImageBytes.Length);
        return packet;
    }

    public static byte[] PackFrame(DeltaScreenFrame frame)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // The wider FXD3 layout, with a per-tile format field, is used as soon as any tile has a
        // nonzero format; tiles from DeltaFrameEncoder carry format 1.
        var wide = frame.Tiles.Any(tile => tile.Format != 0);
        writer.Write(wide ? DeltaMagicV3 : DeltaMagic);
        writer.Write(frame.Width);
        writer.Write(frame.Height);
        // The tag and the five int32 header fields take 24 bytes; each tile then adds 20 bytes, or
        // 24 in FXD3, before its image bytes.
        writer.Write(TileSizeForTransport(frame));
        writer.Write(frame.IsFull ? 1 : 0);
        writer.Write(frame.Tiles.Count);
        foreach (var tile in frame.Tiles)
        {
            writer.Write(tile.X);
            writer.Write(tile.Y);
            writer.Write(tile.Width);
            writer.Write(tile.Height);
            if (wide) writer.Write(tile.Format);
            writer.Write(tile.ImageBytes.Length);
            writer.Write(tile.ImageBytes);
        }
        return stream.ToArray();
    }

    public static byte[] PackFrame(H264VideoPacket frame)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // The header holds the tag, width, height, an int64 sequence, an int64 capture tick, an
        // int32 key flag and an int32 payload length: 36 bytes before the payload.
        writer.Write(H264MagicV4);
        writer.Write(frame.Width);
        writer.Write(frame.Height);
        writer.Write(frame.Sequence);
        writer.Write(frame.CapturedAtTick);
        writer.Write(frame.IsKeyFrame ? 1 : 0);
        writer.Write(frame.Payload.Length);
        writer.Write(frame.Payload);
        return stream.ToArray();
    }

    public static bool TryReadH264Header(byte[] packet, out H264VideoPacketHeader header)
    {
        header = default;
        // FXH3 carries only width, height and length; an FXH4 packet must be at least 40 bytes,
        // four more than its header.
        var v3 = packet.Length >= 20 && packet.AsSpan(0, 4).SequenceEqual(H264Magic);
        var v4 = packet.Length >= 40 && packet.AsSpan(0, 4).SequenceEqual(H264MagicV4);
        if (!v3 && !v4) return false;
        using var stream = new MemoryStream(packet, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        reader.ReadBytes(4);
        var width = reader.ReadInt32();
        var height = reader.ReadInt32();
        // Fields that FXH3 lacks are read as zero sequence, zero tick and not a key frame.
        var sequence = v4 ? reader.ReadInt64() : 0L;
        var capturedAtTick = v4 ? reader.ReadInt64() : 0L;
        var keyFrame = v4 && reader.ReadInt32() == 1;
        var length = reader.ReadInt32();
        // The length must be positive and fit within the packet; bytes after the payload are not
        // rejected.
        if (width <= 0 || height <= 0 || length <= 0 || stream.Position + length > stream.Length) return false;
        header = new H264VideoPacketHeader(width, height, sequence, capturedAtTick, keyFrame, length);
        return true;
    }

    public static bool TryUnpackH264Frame(byte[] packet, out H264VideoPacket frame)
    {
        // On failure the caller gets a 1x1 frame with an empty payload rather than null.
        frame = new H264VideoPacket(1, 1, [], 0L, 0L, false);
        if (!TryReadH264Header(packet, out var header)) return false;
        // The header was already validated, so this pass only skips the same fields to reach the
        // payload.
        var v4 = packet.AsSpan(0, 4).SequenceEqual(H264MagicV4);
        using var stream = new MemoryStream(packet, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        reader.ReadBytes(4);
        reader.ReadInt32(); reader.ReadInt32();
        if (v4) { reader.ReadInt64(); reader.ReadInt64(); reader.ReadInt32(); }
        reader.ReadInt32();
        frame = new H264VideoPacket(header.Width, header.Height, reader.ReadBytes(header.PayloadLength), header.Sequence, header.CapturedAtTick, header.IsKeyFrame);
        return true;
    }

    public static bool TryUnpackDeltaFrame(byte[] packet, out DeltaScreenFrame frame)
    {
        frame = new DeltaScreenFrame(1, 1, true, Array.Empty<TileUpdate>());
        // 24 bytes is the tag plus the five header fields, so a frame with zero tiles is accepted.
        if (packet.Length < 24) return false;

        var v2 = packet.AsSpan(0, 4).SequenceEqual(DeltaMagic);
        var v3 = packet.AsSpan(0, 4).SequenceEqual(DeltaMagicV3);
        if (!v2 && !v3) return false;
        using var stream = new MemoryStream(packet, writable: false);
        using var reader = new BinaryReader(stream);
        reader.ReadBytes(4);
        var width = reader.ReadInt32();
        var height = reader.ReadInt32();
        // The transported tile size is skipped, since each tile carries its own dimensions.
        reader.ReadInt32();
        var full = reader.ReadInt32() == 1;
        var count = reader.ReadInt32();
        if (width <= 0 || height <= 0 || count < 0) return false;
        // Bounds the tile count by the smallest possible tile record before the list is allocated,
        // so a large declared count cannot force a huge allocation.
        if (count > (stream.Length - stream.Position) / (v3 ? 24 : 20)) return false;
        var tiles = new List<TileUpdate>(count);
        for (var i = 0; i < count; i++)
        {
            if (stream.Position + (v3 ? 24 : 20) > stream.Length) return false;
            var x = reader.ReadInt32();
            var y = reader.ReadInt32();
            var w = reader.ReadInt32();
            var h = reader.ReadInt32();
            var format = v3 ? reader.ReadInt32() : 0;
            var length = reader.ReadInt32();
            // Long arithmetic keeps x + w from overflowing; with x near int.MaxValue and w of 10,
            // int addition would wrap negative and pass the check.
            if (x < 0 || y < 0 || w <= 0 || h <= 0 || (long)x + w > width || (long)y + h > height) return false;
            // Zero-length tile data is allowed as long as it lies within the packet.
            if (length < 0 || stream.Position + length > stream.Length) return false;
            tiles.Add(new TileUpdate(x, y, w, h, reader.ReadBytes(length), format));
        }
        frame = new DeltaScreenFrame(width, height, full, tiles);
        return true;
    }

    public static ScreenFrame UnpackFrame(byte[] packet)
    {
        // Fewer than 9 bytes means no image data and gives an empty 1x1 frame; otherwise width and
        // height are taken unchecked.
        if (packet.Length < 9) return new ScreenFrame([], 1, 1);
        var width = BitConverter.ToInt32(packet, 0);
        var height = BitConverter.ToInt32(packet, 4);
        return new ScreenFrame(packet[8..], width, height);
    }

    /// <summary>
    /// The largest tile side, so a full 1920x1080 frame reports 1920 and a frame with no tiles
    /// reports 0.
    /// </summary>
    private static int TileSizeForTransport(DeltaScreenFrame frame) => frame.Tiles.Count == 0 ? 0 : frame.Tiles.Max(tile => Math.Max(tile.Width, tile.Height));

    public static async Task<RealtimeMessage?> ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        // Fragments are received into a 64 KB buffer and appended until EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var stream = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            // A close frame yields null without answering the close.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            // The limit is checked before appending, so the stored total never exceeds 32,000,000
            // bytes; a larger message closes the socket with MessageTooBig.
            if (stream.Length + result.Count > DeltaFrameEncoder.MaxRealtimePacketBytes)
            {
                await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too large", token);
                return null;
            }

            stream.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                // The returned message takes its text or binary type from the last fragment.
                return new RealtimeMessage(result.MessageType, stream.ToArray());
            }
        }
    }
}

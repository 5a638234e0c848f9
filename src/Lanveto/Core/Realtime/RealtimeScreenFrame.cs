/*
 * Immutable records describing screen frames in three forms: a whole encoded image, a set of
 * changed tiles, or an H.264 video packet with a matching header-only form.
 */
using System.IO.Compression;
using System.Buffers;
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;

namespace Lanveto.Core.Realtime;

/// <summary>
/// One rectangle of the frame at X,Y with its own encoded bytes; Format is 0 unless given.
/// </summary>
public sealed record TileUpdate(int X, int Y, int Width, int Height, byte[] ImageBytes, int Format = 0);

/// <summary>
/// A whole frame as one encoded image (JPEG or PNG) with its size in pixels.
/// </summary>
public sealed record ScreenFrame(byte[] ImageBytes, int Width, int Height);

/// <summary>
/// Tiles holds the changed rectangles within a frame of the given width and height.
/// </summary>
public sealed record DeltaScreenFrame(int Width, int Height, bool IsFull, IReadOnlyList<TileUpdate> Tiles);

public sealed record H264VideoPacket(
    int Width,
    int Height,
    byte[] Payload,
    long Sequence = 0,
    long CapturedAtTick = 0,
    bool IsKeyFrame = false);

/// <summary>
/// Has the same metadata as H264VideoPacket, but stores only the payload's length instead of its
/// bytes.
/// </summary>
public readonly record struct H264VideoPacketHeader(
    int Width,
    int Height,
    long Sequence,
    long CapturedAtTick,
    bool IsKeyFrame,
    int PayloadLength);

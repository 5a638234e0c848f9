/*
 * Holds shared JSON settings and a JPEG encoder that keeps a frame under a byte limit. The encoder
 * re-encodes the bitmap at falling qualities until one fits the limit, or it runs out of
 * qualities. It reports the quality it used and whether it had to lower it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Rectangle = System.Drawing.Rectangle;
using Microsoft.Win32;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Velopack;
using Velopack.Sources;

namespace RenriLia;

public static class FoxDeskJson
{
    /// <summary>
    /// Web defaults use camelCase property names and match names case-insensitively when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
    };
}

public static class RealtimeFullFrameStream
{
    public static byte[] EncodeJpegCapped(
        Bitmap bitmap,
        long preferredQuality,
        int maxJpegBytes,
        out long usedQuality,
        out bool capped)
    {
        // With a preferred quality of 90, the list starts 90,90,90,90,88; Distinct removes the
        // repeats, leaving 90,88,84,78,72,66. No candidate is ever above the preferred quality.
        long[] qualities = new long[]
        {
            preferredQuality,
            Math.Min(preferredQuality, 96),
            Math.Min(preferredQuality, 94),
            Math.Min(preferredQuality, 92),
            Math.Min(preferredQuality, 88),
            Math.Min(preferredQuality, 84),
            Math.Min(preferredQuality, 78),
            Math.Min(preferredQuality, 72),
            Math.Min(preferredQuality, 66)
        }
            .Where((quality) => quality > 0)
            .Distinct()
            .ToArray();
        byte[]? last = null;
        usedQuality = qualities[0];
        capped = false;
        foreach (long candidate in qualities)
        {
            byte[] jpeg = ScreenCapture.EncodeJpeg(bitmap, candidate);
            last = jpeg;
            usedQuality = candidate;
            if (jpeg.Length <= maxJpegBytes)
            {
                // If the first candidate fits, this stays false.
                capped = candidate != preferredQuality;
                return jpeg;
            }
        }

        // If no quality fits, the lowest-quality encoding is returned even though it is still over
        // the limit.
        capped = true;
        return last ?? Array.Empty<byte>();
    }
}

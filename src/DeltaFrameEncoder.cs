/*
 * Turns successive captured bitmaps into tile-level updates. Encode cuts each bitmap into
 * 256-pixel tiles and hashes each one. It compares the hashes with those kept from the last frame
 * it returned, so only changed tiles are compressed and returned. A single whole-bitmap update is
 * sent instead when the size or the profile width changes, after ForceNextFullFrame, or
 * periodically while the screen is idle. Hashes, dimensions, profile and timing fields persist
 * between calls with no locking, so one instance serves one capture stream at a time.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Lanveto.Core.Realtime;

namespace RenriLia;

public sealed class DeltaFrameEncoder
{
    /// <summary>
    /// RealtimeTransport.ReceiveAsync also uses this as the ceiling for one incoming message.
    /// </summary>
    public const int MaxRealtimePacketBytes = 32_000_000;
    public const long FallbackFullJpegQuality = 42L;

    private const int TileSize = 256;
    private static readonly TimeSpan InitialFullFrameInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SteadyFullFrameInterval = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Holds one hash per row-major tile index, as of the last frame that was returned; an empty
    /// map makes every tile count as changed.
    /// </summary>
    private readonly Dictionary<int, ulong> _tileHashes = [];
    private readonly DateTime _startedAt = DateTime.Now;
    /// <summary>
    /// Moved 1.6 seconds ahead whenever a delta goes out; periodic full frames wait until it
    /// passes, so they come only after activity settles.
    /// </summary>
    private DateTime _fastUntil = DateTime.MinValue;
    private DateTime _lastFullSentAt = DateTime.MinValue;
    private int _lastWidth;
    private int _lastHeight;
    private int _lastProfileMaxWidth;
    private long _lastProfileQuality;

    private static readonly CaptureProfile StableProfile = new(1920, 98L, 45);

    public CaptureProfile CurrentProfile => StableProfile;
    /// <summary>
    /// Zeroing the stored size makes the next Encode take the full-frame path; clearing the last
    /// full time switches off periodic full frames until that frame is sent.
    /// </summary>
    public void ForceNextFullFrame()
    {
        _tileHashes.Clear();
        _lastWidth = 0;
        _lastHeight = 0;
        _lastProfileMaxWidth = 0;
        _lastProfileQuality = 0;
        _lastFullSentAt = DateTime.MinValue;
        _fastUntil = DateTime.MinValue;
    }

    public DeltaScreenFrame? Encode(Bitmap bitmap, CaptureProfile profile)
    {
        var now = DateTime.Now;
        // Zero means no frame has been returned yet, so the first call is not treated as a profile
        // change; quality is never compared.
        var profileChanged = _lastProfileMaxWidth > 0 && _lastProfileMaxWidth != profile.MaxWidth;
        // Periodic full frames are due every 2 seconds during the first 12 seconds after
        // construction and every 12 seconds afterwards.
        var currentFullFrameInterval = now - _startedAt < TimeSpan.FromSeconds(12)
            ? InitialFullFrameInterval
            : SteadyFullFrameInterval;
        var needsFull = _lastWidth == 0 || _lastHeight == 0 || bitmap.Width != _lastWidth || bitmap.Height != _lastHeight || profileChanged;
        // Requires that a full frame was already sent, that the post-activity window has closed
        // and that the interval has elapsed; it only takes effect when no tile changed.
        var periodicFullDue = _lastFullSentAt != DateTime.MinValue && now >= _fastUntil && now - _lastFullSentAt > currentFullFrameInterval;
        if (needsFull)
        {
            _tileHashes.Clear();
            _lastWidth = bitmap.Width;
            _lastHeight = bitmap.Height;
        }

        var dirty = new List<Rectangle>();
        var next = new Dictionary<int, ulong>();
        List<TileUpdate>? tiles = null;
        // Pixels are read in the bitmap's own format; the finally block releases the lock even
        // when hashing or tile encoding throws.
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            var bytesPerPixel = BytesPerPixel(bitmap.PixelFormat);
            var index = 0;
            // Tiles are numbered row by row and edge tiles shrink to what remains. For example,
            // 1920x1080 gives 8 columns by 5 rows, 40 tiles, with the last column 128 wide and the
            // last row 56 tall.
            for (var y = 0; y < bitmap.Height; y += TileSize)
            {
                for (var x = 0; x < bitmap.Width; x += TileSize)
                {
                    var width = Math.Min(TileSize, bitmap.Width - x);
                    var height = Math.Min(TileSize, bitmap.Height - y);
                    var rect = new Rectangle(x, y, width, height);
                    var hash = HashTile(data.Scan0, data.Stride, bytesPerPixel, rect);
                    next[index] = hash;
                    if (needsFull || !_tileHashes.TryGetValue(index, out var previous) || previous != hash)
                    {
                        dirty.Add(rect);
                    }
                    index++;
                }
            }

            var hasChangedTiles = dirty.Count > 0;
            if (hasChangedTiles && !needsFull)
            {
                _fastUntil = now.AddMilliseconds(1600);
            }

            // When any tile changed, a due periodic full frame yields to the delta.
            var sendFull = needsFull || (!hasChangedTiles && periodicFullDue);
            if (!hasChangedTiles && !sendFull)
            {
                // Nothing changed and no full frame is due, so the stored hashes stay as they are
                // and the caller gets null.
                return null;
            }

            tiles = new List<TileUpdate>(sendFull ? 1 : dirty.Count);
            if (sendFull)
            {
                var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                tiles.Add(new TileUpdate(0, 0, bitmap.Width, bitmap.Height, ScreenCapture.EncodeBgr32DeflateTile(data.Scan0, data.Stride, bytesPerPixel, rect), 1));
            }
            else
            {
                foreach (var rect in dirty)
                {
                    tiles.Add(new TileUpdate(rect.X, rect.Y, rect.Width, rect.Height, ScreenCapture.EncodeBgr32DeflateTile(data.Scan0, data.Stride, bytesPerPixel, rect), 1));
                }
            }

            if (sendFull)
            {
                _lastFullSentAt = now;
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        if (tiles is null)
        {
            return null;
        }

        // Hashes are replaced only after a frame has been built, so the next call compares against
        // what was last sent.
        _tileHashes.Clear();
        foreach (var tile in next)
        {
            _tileHashes[tile.Key] = tile.Value;
        }
        _lastProfileMaxWidth = profile.MaxWidth;
        _lastProfileQuality = profile.Quality;

        // IsFull is derived from the tiles, so a bitmap that fits in one tile, such as 200x150,
        // reports full even when it goes out as a delta.
        return new DeltaScreenFrame(bitmap.Width, bitmap.Height, tiles.Count == 1 && tiles[0].X == 0 && tiles[0].Y == 0 && tiles[0].Width == bitmap.Width && tiles[0].Height == bitmap.Height, tiles);
    }

    /// <summary>
    /// Bits per pixel divided by 8, at least 1: 32bpp gives 4 and 24bpp gives 3.
    /// </summary>
    private static int BytesPerPixel(PixelFormat format) => Math.Max(1, System.Drawing.Image.GetPixelFormatSize(format) / 8);

    /// <summary>
    /// Computes 64-bit FNV-1a over every byte of the tile's pixels, walking rows through the
    /// stride, then mixes in the tile's X, Y and area.
    /// </summary>
    private static unsafe ulong HashTile(nint scan0, int stride, int bytesPerPixel, Rectangle rect)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        var hash = offset;
        var basePtr = (byte*)scan0;
        for (int y = rect.Top; y < rect.Bottom; y++)
        {
            var row = basePtr + (y * stride);
            for (int x = rect.Left; x < rect.Right; x++)
            {
                var pixel = row + (x * bytesPerPixel);
                for (int i = 0; i < bytesPerPixel; i++)
                {
                    hash ^= pixel[i];
                    hash *= prime;
                }
            }
        }

        hash ^= (ulong)rect.X;
        hash *= prime;
        hash ^= (ulong)rect.Y;
        hash *= prime;
        hash ^= (ulong)(rect.Width * rect.Height);
        return hash;
    }
}

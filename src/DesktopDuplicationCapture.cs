/*
 * Captures the monitor at desktop origin through DXGI desktop duplication. Create searches the
 * adapters and outputs, builds a Direct3D 11 device on the adapter that drives that output, and
 * starts duplication. The constructor adds a CPU-readable staging texture the size of the desktop,
 * reused for every frame. CaptureBitmap acquires a frame, rejects floating-point formats, copies
 * the frame into the staging texture and releases it. CopyStagingToBitmap then maps that texture
 * and copies it row by row into a fresh bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Rectangle = System.Drawing.Rectangle;

namespace RenriLia;

/// <summary>
/// DXGI desktop duplication of the primary output. Each frame is copied through a staging texture
/// into a new 32bpp Bitmap that belongs to the caller.
/// </summary>
public sealed class DesktopDuplicationCapture : IDisposable
{
    /// <summary>
    /// Longest wait in each AcquireNextFrame call before CaptureBitmap reports a timeout.
    /// </summary>
    private const int FrameWaitMilliseconds = 100;
    private readonly Device _device;
    private readonly OutputDuplication _duplication;
    private readonly Texture2D _staging;
    private readonly int _width;
    private readonly int _height;

    private DesktopDuplicationCapture(Device device, OutputDuplication duplication, int width, int height)
    {
        _device = device;
        _duplication = duplication;
        _width = width;
        _height = height;
        // Only a staging texture with CPU read access can be mapped, so each frame is copied here
        // first; its BGRA format matches the 32bpp bitmap.
        _staging = new Texture2D(device, new Texture2DDescription
        {
            Width = width,
            Height = height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CpuAccessFlags = CpuAccessFlags.Read,
            OptionFlags = ResourceOptionFlags.None
        });
    }

    /// <summary>
    /// The primary output is the one whose desktop starts at (0, 0), on whichever adapter drives it.
    /// </summary>
    public static DesktopDuplicationCapture Create()
    {
        using var factory = new Factory1();
        for (var adapterIndex = 0; adapterIndex < factory.GetAdapterCount1(); adapterIndex++)
        {
            using var adapter = factory.GetAdapter1(adapterIndex);
            for (var outputIndex = 0; outputIndex < adapter.GetOutputCount(); outputIndex++)
            {
                using var output = adapter.GetOutput(outputIndex);
                var bounds = output.Description.DesktopBounds;
                // Only the primary output starts at the origin; for example, a monitor placed left
                // of it at (-1920, 0) is skipped.
                if (bounds.Left != 0 || bounds.Top != 0)
                {
                    continue;
                }

                using var output1 = output.QueryInterface<Output1>();
                // The device is made on the adapter that owns the output, because duplication
                // needs a device from the same adapter.
                var device = new Device(adapter);
                try
                {
                    // The size comes from the bounds; for example, Left 0 and Right 2560 give a
                    // width of 2560.
                    return new DesktopDuplicationCapture(device, output1.DuplicateOutput(device), bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
                }
                catch
                {
                    // If duplication or the staging texture fails, the new device is released and
                    // the error is passed on.
                    device.Dispose();
                    throw;
                }
            }
        }

        // Reached only when no output on any adapter starts at (0, 0).
        throw new InvalidOperationException("Kein primärer DXGI-Ausgang gefunden.");
    }

    /// <summary>
    /// Throws TimeoutException when no new frame came within the wait.
    /// </summary>
    public Bitmap CaptureBitmap()
    {
        SharpDX.DXGI.Resource resource;
        try
        {
            // The frame information is discarded; only the desktop resource is used.
            _duplication.AcquireNextFrame(FrameWaitMilliseconds, out _, out resource);
        }
        catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
        {
            // Turns the DXGI wait timeout into TimeoutException so callers can tell "no new frame"
            // from a failure.
            throw new TimeoutException("Kein neues Bild innerhalb von " + FrameWaitMilliseconds + " ms.");
        }

        try
        {
            using (resource)
            using (var texture = resource.QueryInterface<Texture2D>())
            {
                var format = texture.Description.Format;
                // Float HDR frames use 8 or 16 bytes per pixel and would not match the 4-byte
                // bitmap copy.
                if (format is Format.R16G16B16A16_Float or Format.R32G32B32A32_Float)
                {
                    throw new HdrDesktopDuplicationFrameException("HDR-Desktopformat " + format);
                }

                _device.ImmediateContext.CopyResource(texture, _staging);
            }
        }
        finally
        {
            // The frame must be released before the next acquire; the finally block also runs when
            // the HDR check throws.
            _duplication.ReleaseFrame();
        }

        // Reads the staging copy, so this runs after the duplicated frame is released.
        return CopyStagingToBitmap();
    }

    public void Dispose()
    {
        _staging.Dispose();
        _duplication.Dispose();
        _device.Dispose();
    }

    private unsafe Bitmap CopyStagingToBitmap()
    {
        var box = _device.ImmediateContext.MapSubresource(_staging, 0, MapMode.Read, MapFlags.None);
        var bitmap = new Bitmap(_width, _height, PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            // Row by row, because the texture's row pitch and the bitmap's stride may differ.
            for (var y = 0; y < _height; y++)
            {
                // Copies width × 4 bytes per row, so 1920 pixels give 7680 bytes; long offsets
                // keep large screens from overflowing int.
                System.Buffer.MemoryCopy((byte*)box.DataPointer + (long)y * box.RowPitch, (byte*)data.Scan0 + (long)y * data.Stride, data.Stride, _width * 4);
            }
        }
        finally
        {
            // Unlocks and unmaps even if a row copy throws, so the staging texture can be mapped
            // again for the next frame.
            bitmap.UnlockBits(data);
            _device.ImmediateContext.UnmapSubresource(_staging, 0);
        }

        return bitmap;
    }
}

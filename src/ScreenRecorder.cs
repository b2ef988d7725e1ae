using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;

namespace Hangshot;

/// <summary>
/// Records a display region with Windows.Graphics.Capture and transcodes the
/// frames to an H.264 MP4 on the GPU.
///
/// Frames are copied to a texture we own right away and handed to the media
/// pipeline on demand.
/// </summary>
internal sealed partial class ScreenRecorder
{
    static readonly System.Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    readonly ID3D11Device d3d;
    readonly IDirect3DDevice device;
    readonly GraphicsCaptureItem item;
    readonly Direct3D11CaptureFramePool pool;
    readonly GraphicsCaptureSession session;
    readonly BlockingCollection<(IDirect3DSurface surface, TimeSpan time)> frames;
    readonly System.Threading.CancellationTokenSource stop = new();
    readonly int x, y, width, height;
    readonly object contextLock = new();
    readonly TaskCompletionSource ready = new();
    readonly uint? bitrate;

    (IDirect3DSurface surface, TimeSpan time)? pending;

    public Task Finished { get; }

    /// <summary>Finishes once the first frame is in the pipeline and capture is running.</summary>
    public Task Ready => ready.Task;

    public static Task<ScreenRecorder> StartAsync(Screen screen, Native.RECT region, string path,
        bool captureCursor = true, uint? bitrate = null)
    {
        return Task.Run(async () =>
        {
            var recorder = new ScreenRecorder(screen, region, path, captureCursor, bitrate);
            // Waits at most five seconds; the recorder is returned even if neither the first frame
            // nor a failure has happened by then.
            await Task.WhenAny(recorder.Ready, recorder.Finished, Task.Delay(TimeSpan.FromSeconds(5)));

            // Failed before the first frame: surface the exception.
            if (recorder.Finished.IsFaulted)
                await recorder.Finished;
            return recorder;
        });
    }

    /// <summary>Asks capture to finish; the output file is complete once Finished resolves.</summary>
    public void Stop() => stop.Cancel();

    async Task Encode(string path)
    {
        var video = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8,
            (uint)width, (uint)height);
        // No buffering: frames are handed over as they are requested, and the
        // live source cannot seek.
        var source = new MediaStreamSource(new VideoStreamDescriptor(video))
        {
            BufferTime = TimeSpan.Zero,
            CanSeek = false
        };
        TimeSpan? start = null;

        source.Starting += (_, e) =>
        {
            // Anything queued before encoding began is already outdated, and
            // spending time on it leaves the first delivered frames a stale
            // copy of the screen.
            var frame = Next();
            // Keeps only the newest queued frame, disposing each older surface it replaces; a null
            // first frame means capture was stopped before any frame arrived.
            while (frame is { } f && frames.TryTake(out var newer))
            {
                f.surface?.Dispose();
                frame = newer;
            }

            if (frame is { } opening)
            {
                // The first frame's timestamp becomes the stream's actual start, so later absolute
                // timestamps line up with it.
                start = opening.time;
                e.Request.SetActualStartPosition(opening.time);
                pending = opening;
            }

            // Set even when no frame was taken, so Ready also finishes after a stop during
            // startup.
            ready.TrySetResult();
        };

        source.SampleRequested += (_, e) =>
        {
            // The frame chosen in Starting is delivered first; after that each request blocks
            // until a frame arrives or Stop is called.
            var frame = pending ?? Next();
            pending = null;

            // Timestamps stay absolute with actual start matching the first
            // sample, so frames keep their capture cadence.
            e.Request.Sample = frame is { } f
                ? MediaStreamSample.CreateFromDirect3D11Surface(f.surface, f.time)
                : null;
        };

        var profile = new MediaEncodingProfile
        {
            Container = new ContainerEncodingProperties { Subtype = MediaEncodingSubtypes.Mpeg4 },
            Video = VideoEncodingProperties.CreateH264()
        };
        profile.Video.Width = (uint)width;
        profile.Video.Height = (uint)height;
        // With no bitrate given, six bits per pixel per second, kept between 2 and 40 Mbit/s;
        // 1920x1080 gives 12,441,600.
        profile.Video.Bitrate = bitrate ?? (uint)Math.Clamp((long)width * height * 60 / 10, 2_000_000, 40_000_000);
        profile.Video.FrameRate.Numerator = 60;
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.PixelAspectRatio.Numerator = 1;
        profile.Video.PixelAspectRatio.Denominator = 1;

        try
        {
            // GetFileFromPathAsync needs an existing file; creating it also empties an earlier file
            // at the same path.
            File.Create(path).Dispose();
            var file = await StorageFile.GetFileFromPathAsync(path);
            using (IRandomAccessStream output = await file.OpenAsync(FileAccessMode.ReadWrite))
            {
                var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
                // Capture starts only once the source and profile exist, so no frame is queued before
                // Starting can drain it.
                session.StartCapture();

                PrepareTranscodeResult prepared =
                    await transcoder.PrepareMediaStreamSourceTranscodeAsync(source, output, profile);
                if (!prepared.CanTranscode)
                    throw new InvalidOperationException($"Cannot record: {prepared.FailureReason}");
                await prepared.TranscodeAsync();
            }
        }
        finally
        {
            // Reached once the transcode completes, which happens when a request returns a null
            // sample, or when preparing or running it fails; either way capture must end here.
            session.Dispose();
            pool.Dispose();
            d3d.Dispose();
        }
    }

    (IDirect3DSurface surface, TimeSpan time)? Next()
    {
        try { return frames.Take(stop.Token); }
        catch (OperationCanceledException) { return null; }
    }

    void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using Direct3D11CaptureFrame frame = sender.TryGetNextFrame();
        // Frames arriving after Stop are not queued, so the queue drains and Next then returns
        // null.
        if (frame == null || stop.IsCancellationRequested)
            return;

        try
        {
            using ID3D11Texture2D raw = Texture(frame.Surface);

            // The frame pool reuses its buffers, so hand off a copy we own.
            var copy = d3d.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
            });

            // Clamp to the captured buffer so the copy never reads outside it.
            Texture2DDescription captured = raw.Description;
            // If the region runs past the captured buffer, only the part inside is copied and the
            // rest of the owned texture stays unset.
            int right = Math.Min(x + width, (int)captured.Width);
            int bottom = Math.Min(y + height, (int)captured.Height);

            // The immediate context is shared with the media pipeline's use of the device, so
            // copies are serialised on contextLock.
            lock (contextLock)
                d3d.ImmediateContext.CopySubresourceRegion(copy, 0, 0, 0, 0, raw, 0,
                    new Vortice.Mathematics.Box(x, y, 0, right, bottom, 1));

            IDirect3DSurface surface = Surface(copy);
            // The surface wrapper holds its own reference, so the managed texture can be released
            // here.
            copy.Dispose();

            // Before encoding starts and the queue is full, drop the oldest
            // frame rather than the new one.
            if (!ready.Task.IsCompleted && frames.Count >= frames.BoundedCapacity && frames.TryTake(out var stale))
                stale.surface?.Dispose();
            // Once encoding has started a full queue rejects the new frame instead, and its
            // surface is disposed.
            if (!frames.TryAdd((surface, frame.SystemRelativeTime)))
                surface?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("Recording frame failed: " + ex.Message);
        }
    }

    static GraphicsCaptureItem CaptureItemForMonitor(IntPtr monitor)
    {
        var interop = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem")
            .AsInterface<IGraphicsCaptureItemInterop>();
        System.Guid iid = GraphicsCaptureItemIid;
        IntPtr abi = interop.CreateForMonitor(monitor, ref iid);
        var item = WinRT.MarshalInterface<GraphicsCaptureItem>.FromAbi(abi);
        // FromAbi takes its own reference; releasing the one returned by CreateForMonitor keeps
        // the count balanced.
        Marshal.Release(abi);
        return item;
    }

    static ID3D11Texture2D Texture(IDirect3DSurface surface)
    {
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        System.Guid iid = typeof(ID3D11Texture2D).GUID;
        return new ID3D11Texture2D(access.GetInterface(ref iid));
    }

    static IDirect3DSurface Surface(ID3D11Texture2D texture)
    {
        using IDXGISurface dxgi = texture.QueryInterface<IDXGISurface>();
        Check(CreateDirect3D11SurfaceFromDXGISurface(dxgi.NativePointer, out IntPtr abi));
        var surface = WinRT.MarshalInterface<IDirect3DSurface>.FromAbi(abi);
        // Same reference balance as in CaptureItemForMonitor.
        Marshal.Release(abi);
        return surface;
    }

    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11SurfaceFromDXGISurface(IntPtr dxgiSurface, out IntPtr graphicsSurface);

    static void Check(int hr)
    {
        // Negative HRESULTs are failures; positive success codes pass through.
        if (hr < 0)
            Marshal.ThrowExceptionForHR(hr);
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface(ref System.Guid iid);
    }

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow(IntPtr window, ref System.Guid iid);
        IntPtr CreateForMonitor(IntPtr monitor, ref System.Guid iid);
    }
}

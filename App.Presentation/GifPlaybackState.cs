using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace App.Presentation;

/// <summary>
/// Plays an animated GIF as an actual animation. The WPF Image control renders only a
/// GIF's first frame, so we decompose the GIF with GifBitmapDecoder, read each frame's
/// left/top placement, per-frame delay and disposal method, composite the frames onto a
/// full-size canvas, and swap the Image source on a DispatcherTimer.
/// </summary>
public sealed class GifPlaybackState
{
    private readonly Image _image;
    private readonly DispatcherTimer _timer = new();

    private BitmapSource[]? _frames;
    private int[]? _delaysMs;
    private int _currentFrame;
    /// <summary>
    /// Records the caller's intent separately from the timer, so a Play issued before LoadAsync
    /// finishes still starts playback once frames arrive.
    /// </summary>
    private bool _wantsToPlay;

    public GifPlaybackState(Image image)
    {
        _image = image;
        _timer.Tick += (_, _) => AdvanceFrame();
    }

    /// <summary>True once the decoded first frame is available as the Image source.</summary>
    public bool IsFirstFrameReady => _frames is { Length: > 0 };

    public async Task LoadAsync(string absolutePath)
    {
        (BitmapSource[] frames, int[] delaysMs) decoded;
        try
        {
            // Decoding runs off the UI thread; every frame is frozen inside DecodeFrames so the
            // bitmaps can be handed back and used by the Image on the dispatcher thread.
            decoded = await Task.Run(() => DecodeFrames(absolutePath));
        }
        catch (Exception)
        {
            // Undecodable or moved GIF: keep whatever the Image currently shows.
            return;
        }

        _frames = decoded.frames;
        _delaysMs = decoded.delaysMs;
        _currentFrame = 0;
        if (decoded.frames.Length > 0)
        {
            _image.Source = decoded.frames[0];
        }

        // Play may have been called while decoding was in flight; honour it now that frames exist.
        if (_wantsToPlay)
        {
            Play();
        }
    }

    public void Play()
    {
        _wantsToPlay = true;
        // A single-frame GIF has nothing to animate, so the timer is never started, but the play
        // intent is still kept.
        if (_frames is not { Length: > 1 } || _delaysMs is null)
        {
            return;
        }

        // Resumes with the delay of the frame currently shown, so after a rewind frame 0 stays up
        // for its own delay.
        _timer.Interval = TimeSpan.FromMilliseconds(_delaysMs[_currentFrame]);
        _timer.Start();
    }

    public void PauseAndRewind()
    {
        _wantsToPlay = false;
        _timer.Stop();
        // Rewinding while paused means the next Play restarts from the first frame rather than
        // mid-loop.
        _currentFrame = 0;
        if (_frames is { Length: > 0 })
        {
            _image.Source = _frames[0];
        }
    }

    private void AdvanceFrame()
    {
        if (_frames is null || _delaysMs is null)
        {
            return;
        }

        // Wraps to frame 0 after the last frame, so the GIF loops forever while playing.
        _currentFrame = (_currentFrame + 1) % _frames.Length;
        _image.Source = _frames[_currentFrame];
        // Each tick sets the interval for the frame just shown; e.g. delays [50, 200] show frame 1
        // for 200 ms before wrapping back.
        _timer.Interval = TimeSpan.FromMilliseconds(_delaysMs[_currentFrame]);
    }

    private static (BitmapSource[] frames, int[] delaysMs) DecodeFrames(string path)
    {
        using var stream = File.OpenRead(path);
        var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var (screenWidth, screenHeight) = GetLogicalScreenSize(decoder);
        // Canvas is BGRA32, 4 bytes per pixel; a 100x50 screen gives stride 400 and a 20,000-byte
        // buffer.
        int stride = screenWidth * 4;
        var canvas = new byte[stride * screenHeight];

        var composite = new BitmapSource[decoder.Frames.Count];
        var delays = new int[decoder.Frames.Count];

        for (int index = 0; index < decoder.Frames.Count; index++)
        {
            BitmapFrame frame = decoder.Frames[index];
            var (left, top, disposal) = GetFrameGeometry(frame);
            delays[index] = GetFrameDelayMs(frame);

            // Keep a copy of the prior composite before overwriting it, for the
            // "restore to previous" disposal method.
            byte[]? restoreSnapshot = disposal == 3 ? (byte[])canvas.Clone() : null;

            // Frames are drawn cumulatively onto one canvas, so each snapshot shows everything
            // still visible from earlier frames.
            BlitFrame(frame, canvas, screenWidth, screenHeight, left, top);

            var snapshot = BitmapSource.Create(
                screenWidth,
                screenHeight,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                canvas,
                stride);
            // Freezing is required so the bitmap, built on a worker thread, can be used by the UI
            // thread.
            snapshot.Freeze();
            composite[index] = snapshot;

            // Disposal is applied after the snapshot: it affects what the next frame is drawn
            // over, not how this frame looks.
            if (disposal == 2)
            {
                ClearRect(canvas, screenWidth, screenHeight, left, top, frame.PixelWidth, frame.PixelHeight);
            }
            else if (restoreSnapshot is not null)
            {
                // Disposal 3 discards this frame's pixels by reverting to the canvas as it was
                // before the blit.
                canvas = restoreSnapshot;
            }
        }

        return (composite, delays);
    }

    private static (int width, int height) GetLogicalScreenSize(GifBitmapDecoder decoder)
    {
        if (decoder.Metadata is { } metadata)
        {
            try
            {
                // Both dimensions must be present and non-zero; otherwise the canvas size is
                // worked out from the frames instead.
                if (metadata.GetQuery("/logscrdesc/Width") is ushort width and > 0
                    && metadata.GetQuery("/logscrdesc/Height") is ushort height and > 0)
                {
                    return (width, height);
                }
            }
            catch (NotSupportedException)
            {
                // Unreadable logical-screen descriptor — infer the canvas from frame geometry.
            }
        }

        // Starts at 1x1 so a GIF with no usable frame geometry still yields a non-empty canvas.
        int inferredWidth = 1;
        int inferredHeight = 1;
        foreach (BitmapFrame frame in decoder.Frames)
        {
            var (left, top, _) = GetFrameGeometry(frame);
            // The canvas must cover each frame's far edge; a 30-pixel frame at left 80 needs a
            // width of at least 110.
            inferredWidth = Math.Max(inferredWidth, left + frame.PixelWidth);
            inferredHeight = Math.Max(inferredHeight, top + frame.PixelHeight);
        }

        return (inferredWidth, inferredHeight);
    }

    /// <summary>Reads a frame's placement and disposal method from its GCE/ID sub-blocks.</summary>
    private static (int left, int top, int disposal) GetFrameGeometry(BitmapFrame frame)
    {
        int left = 0;
        int top = 0;
        // Any field that is missing or unreadable falls back to 0, meaning the top-left position
        // and no disposal.
        int disposal = 0;
        if (frame.Metadata is BitmapMetadata metadata)
        {
            try
            {
                if (metadata.GetQuery("/imgdesc/Left") is ushort l)
                {
                    left = l;
                }
            }
            catch (NotSupportedException)
            {
            }

            try
            {
                if (metadata.GetQuery("/imgdesc/Top") is ushort t)
                {
                    top = t;
                }
            }
            catch (NotSupportedException)
            {
            }

            try
            {
                if (metadata.GetQuery("/grctlext/Disposal") is byte d)
                {
                    disposal = d;
                }
            }
            catch (NotSupportedException)
            {
            }
        }

        return (left, top, disposal);
    }

    /// <summary>Copies one GIF frame's non-transparent pixels onto the composite canvas at its offset.</summary>
    private static void BlitFrame(BitmapFrame frame, byte[] canvas, int screenWidth, int screenHeight, int left, int top)
    {
        // Normalize every frame to BGRA32 so transparency is carried in the alpha byte.
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        // The stride is width*4, matching the Bgra32 conversion, so pixels are read tightly packed
        // with no row padding.
        var pixels = new byte[width * height * 4];
        converted.CopyPixels(pixels, width * 4, 0);

        for (int y = 0; y < height; y++)
        {
            int destY = top + y;
            // Rows or columns outside the logical screen are skipped, so a frame larger than or
            // offset past the canvas cannot write out of bounds.
            if (destY < 0 || destY >= screenHeight)
            {
                continue;
            }

            for (int x = 0; x < width; x++)
            {
                int destX = left + x;
                if (destX < 0 || destX >= screenWidth)
                {
                    continue;
                }

                int source = (y * width + x) * 4;
                // Opaque in GIF = exact source pixel; transparent = leave canvas untouched.
                if (pixels[source + 3] == 0)
                {
                    continue;
                }

                int dest = (destY * screenWidth + destX) * 4;
                canvas[dest] = pixels[source];
                canvas[dest + 1] = pixels[source + 1];
                canvas[dest + 2] = pixels[source + 2];
                // Alpha is forced to 255 rather than copied, matching the on/off rule above.
                canvas[dest + 3] = 255;
            }
        }
    }

    /// <summary>Disposal method 2 (restore to background): erase the frame rect to transparent.</summary>
    private static void ClearRect(byte[] canvas, int screenWidth, int screenHeight, int left, int top, int width, int height)
    {
        for (int y = 0; y < height; y++)
        {
            int destY = top + y;
            if (destY < 0 || destY >= screenHeight)
            {
                continue;
            }

            // The span is clamped to the canvas, so a rectangle partly off-screen only clears its
            // visible part.
            int start = Math.Max(left, 0);
            int end = Math.Min(left + width, screenWidth);
            if (end <= start)
            {
                continue;
            }

            Array.Clear(canvas, (destY * screenWidth + start) * 4, (end - start) * 4);
        }
    }

    /// <summary>The GIF spec's delay field is in centiseconds; some encoders write zero.</summary>
    private static int GetFrameDelayMs(BitmapFrame frame)
    {
        if (frame.Metadata is BitmapMetadata metadata)
        {
            try
            {
                if (metadata.GetQuery("/grctlext/Delay") is ushort delay and > 0)
                {
                    // Centiseconds to milliseconds: a stored delay of 4 becomes 40 ms.
                    return delay * 10;
                }
            }
            catch (NotSupportedException)
            {
            }
        }

        // A zero or missing delay falls back to 100 ms, so a frame is never shown for zero time.
        return 100;
    }
}

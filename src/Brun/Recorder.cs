/*
 * Renders the demo offscreen one frame at a time and feeds the pixels into a Media Foundation sink
 * writer that encodes H.264. When music is given, the matching slice of 16-bit PCM goes in too and
 * is encoded as AAC. The constructor creates a GPU render target and a CPU-readable staging copy,
 * starts Media Foundation, and declares each stream's encoded output type and raw input type
 * before BeginWriting. Each WriteFrame call draws at NextTime, reads the pixels back, scales the
 * audio by the song's gain, and then advances the frame counter that timestamps both streams.
 * Dispose finalizes the file before shutting Media Foundation down.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace Brun;

/// <summary>Writes the demo, frame by frame with its audio, into a video file.</summary>
internal sealed class Recorder : IDisposable
{
    /// <summary>The AAC stream's average bytes per second, declared to the encoder.</summary>
    private const int AacBytesPerSecond = 24000;

    private readonly Renderer _renderer;
    private readonly Music? _music;
    private readonly ID3D11Texture2D _frame;
    private readonly ID3D11Texture2D _staging;
    private readonly ID3D11RenderTargetView _frameView;
    private readonly Vortice.MediaFoundation.IMFSinkWriter _writer;
    private readonly int _videoStream;
    private readonly int _audioStream;
    private readonly int _width, _height, _fps;
    /// <summary>
    /// Count of frames written so far; it sets NextTime and the timestamps of both streams.
    /// </summary>
    private long _index;

    public Recorder(Renderer renderer, Music? music, string path, int width, int height, int fps)
    {
        _renderer = renderer;
        _music = music;
        _width = width;
        _height = height;
        _fps = fps;

        var description = new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = Vortice.DXGI.SampleDescription.Default,
            BindFlags = BindFlags.RenderTarget,
        };
        _frame = renderer.Device.CreateTexture2D(description);
        _frameView = renderer.Device.CreateRenderTargetView(_frame);
        // The staging twin has the same size and format but CPU read access, because the render
        // target itself cannot be mapped for reading.
        description.BindFlags = BindFlags.None;
        description.Usage = ResourceUsage.Staging;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        _staging = renderer.Device.CreateTexture2D(description);

        MediaFactory.MFStartup(false).CheckError();
        using var attributes = MediaFactory.MFCreateAttributes(1);
        // Lets the writer pick hardware encoders when they are available.
        attributes.Set(MediaGuids.EnableHardwareTransforms, 1u);
        _writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attributes);

        using (var output = MediaFactory.MFCreateMediaType())
        using (var input = MediaFactory.MFCreateMediaType())
        {
            output.Set(MediaGuids.MajorType, MediaGuids.Video);
            output.Set(MediaGuids.Subtype, MediaGuids.H264);
            // The video bitrate is width × height × fps / 8 bits per second: 1920 × 1080 at 60 fps
            // gives 15,552,000.
            output.Set(MediaGuids.AvgBitrate, (uint)(width * height * fps / 8));
            output.Set(MediaGuids.InterlaceMode, 2u);        // MFVideoInterlace_Progressive
            output.Set(MediaGuids.FrameSize, MediaGuids.Pack(width, height));
            output.Set(MediaGuids.FrameRate, MediaGuids.Pack(fps, 1));
            output.Set(MediaGuids.PixelAspectRatio, MediaGuids.Pack(1, 1));
            _videoStream = _writer.AddStream(output);

            input.Set(MediaGuids.MajorType, MediaGuids.Video);
            input.Set(MediaGuids.Subtype, MediaGuids.Rgb32);
            input.Set(MediaGuids.InterlaceMode, 2u);
            input.Set(MediaGuids.FrameSize, MediaGuids.Pack(width, height));
            input.Set(MediaGuids.FrameRate, MediaGuids.Pack(fps, 1));
            input.Set(MediaGuids.PixelAspectRatio, MediaGuids.Pack(1, 1));
            // Rows are declared tightly packed at 4 bytes per pixel, matching the B8G8R8A8
            // texture; WriteFrame packs its buffer to this stride.
            input.Set(MediaGuids.DefaultStride, (uint)(width * 4));
            _writer.SetInputMediaType(_videoStream, input, null);
        }

        // Without music no audio stream is added, and WriteFrame skips audio entirely.
        if (music != null)
        {
            using var output = MediaFactory.MFCreateMediaType();
            using var input = MediaFactory.MFCreateMediaType();
            output.Set(MediaGuids.MajorType, MediaGuids.Audio);
            output.Set(MediaGuids.Subtype, MediaGuids.Aac);
            output.Set(MediaGuids.AudioBitsPerSample, 16u);
            output.Set(MediaGuids.AudioSamplesPerSecond, (uint)music.SampleRate);
            output.Set(MediaGuids.AudioNumChannels, (uint)music.Channels);
            output.Set(MediaGuids.AudioAvgBytesPerSecond, (uint)AacBytesPerSecond);
            _audioStream = _writer.AddStream(output);

            input.Set(MediaGuids.MajorType, MediaGuids.Audio);
            input.Set(MediaGuids.Subtype, MediaGuids.Pcm);
            input.Set(MediaGuids.AudioBitsPerSample, 16u);
            input.Set(MediaGuids.AudioSamplesPerSecond, (uint)music.SampleRate);
            input.Set(MediaGuids.AudioNumChannels, (uint)music.Channels);
            input.Set(MediaGuids.AudioBlockAlignment, (uint)music.BlockAlign);
            // PCM bytes per second are rate × block alignment: 44100 Hz with 16-bit stereo (4
            // bytes) gives 176,400.
            input.Set(MediaGuids.AudioAvgBytesPerSecond, (uint)(music.SampleRate * music.BlockAlign));
            _writer.SetInputMediaType(_audioStream, input, null);
        }

        _writer.BeginWriting();
    }

    /// <summary>
    /// Seconds at which the next frame is drawn: index 90 at 30 fps gives 3.0.
    /// </summary>
    public float NextTime => (float)((double)_index / _fps);

    public unsafe void WriteFrame()
    {
        _renderer.Draw(_frameView, _width, _height, NextTime);
        var context = _renderer.Context;
        context.CopyResource(_staging, _frame);
        var stride = _width * 4;

        using (var buffer = NewBuffer(stride * _height, out var destination))
        {
            var mapped = context.Map(_staging, 0, MapMode.Read);
            // Copied row by row because the mapped RowPitch can be wider than stride; one block
            // copy would shear the picture.
            for (var row = 0; row < _height; row++)
                Buffer.MemoryCopy(
                    (void*)(mapped.DataPointer + mapped.RowPitch * (uint)row),
                    destination + row * stride, stride, stride);
            context.Unmap(_staging, 0);
            // Times are in 100 ns units: frame 3 at 30 fps starts at 3 × 10,000,000 / 30 =
            // 1,000,000 (0.1 s) and lasts 333,333.
            Submit(_videoStream, buffer, stride * _height, _index * 10_000_000 / _fps, 10_000_000 / _fps);
        }

        // The song's samples inside this frame's span, each scaled by the
        // song's gain at its own time.
        if (_music != null)
        {
            // Each frame's boundaries are computed separately, so consecutive slices tile with no
            // gap or overlap. At 44100 Hz and 24 fps, frame 0 covers 0..1837 and frame 1 covers
            // 1837..3675.
            var first = _index * _music.SampleRate / _fps;
            var last = (_index + 1) * _music.SampleRate / _fps;
            var samples = _music.Samples(first, last - first);
            // An empty slice writes no audio sample for this frame.
            if (samples.Length > 0)
            {
                // The song's 16-bit PCM, written into the buffer sample by sample.
                using (var buffer = NewBuffer(samples.Length, out var destination))
                {
                    // The bytes are read as 16-bit values. i / Channels is the sample-frame index,
                    // so every channel of one frame gets the same gain; in stereo, i = 5 uses
                    // frame first + 2.
                    var shorts = MemoryMarshal.Cast<byte, short>(samples);
                    var target = new Span<short>(destination, shorts.Length);
                    for (var i = 0; i < shorts.Length; i++)
                        target[i] = (short)(shorts[i]
                            * _music.Gain((double)(first + i / _music.Channels) / _music.SampleRate));
                    // Audio times come from sample-frame positions: first = 1837 at 44100 Hz
                    // starts at 416,553.
                    Submit(_audioStream, buffer, samples.Length,
                        first * 10_000_000 / _music.SampleRate,
                        (last - first) * 10_000_000 / _music.SampleRate);
                }
            }
        }

        // Incremented only after both streams are written, so video and audio for one call share
        // one index.
        _index++;
    }

    /// <summary>A media buffer of the given size, locked, with where to write into it.</summary>
    private static unsafe Vortice.MediaFoundation.IMFMediaBuffer NewBuffer(int bytes, out byte* destination)
    {
        var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
        // The buffer stays locked and writable until Submit unlocks it, so all writes through
        // destination must happen before Submit.
        buffer.Lock(out var data, out _, out _);
        destination = (byte*)data;
        return buffer;
    }

    /// <summary>Written into one of the writer's streams, at its place on the timeline.</summary>
    private void Submit(int stream, Vortice.MediaFoundation.IMFMediaBuffer buffer, int bytes, long time, long duration)
    {
        buffer.Unlock();
        // Marks how many bytes of the buffer hold data for the writer.
        buffer.CurrentLength = bytes;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;     // 100 ns
        sample.SampleDuration = duration;
        _writer.WriteSample(stream, sample);
    }

    public void Dispose()
    {
        _writer.Finalize();            // writes the MP4 index
        _writer.Dispose();
        // Pairs with MFStartup in the constructor; it runs only after the writer has finished the
        // file.
        MediaFactory.MFShutdown();
        _frameView.Dispose();
        _frame.Dispose();
        _staging.Dispose();
    }
}

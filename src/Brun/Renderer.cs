using System.Text.Json;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;

namespace Brun;

/// <summary>
/// The window and what it shows: a swap chain, and a pixel shader fed one
/// fullscreen triangle. Everything else lives in the shader itself.
/// </summary>
internal sealed class Renderer : IDisposable
{
    private const Format BackBufferFormat = Format.B8G8R8A8_UNorm;
    private const uint BufferCount = 2;

    // The shader and its settings, looked up by these names.
    private const string ShaderPath = "Shaders/demo.hlsl";
    /// <summary>
    /// The shader's settings file; its save time counts the same as the shader's for reloading.
    /// </summary>
    private const string SettingsPath = "Shaders/demo.hlsl.json";

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGISwapChain1 _swapChain;
    private readonly ID3D11Buffer _globals;
    private readonly ID3D11SamplerState _clampSampler, _linearSampler;

    // Scale `_frame` into the back buffer when the render size differs from
    // the window's.
    private readonly ID3D11VertexShader _scaleVertexShader;
    private readonly ID3D11PixelShader _scalePixelShader;
    /// <summary>
    /// Set by CreateBackBufferView in the constructor before any draw.
    /// </summary>
    private ID3D11RenderTargetView _backBufferView = null!;
    /// <summary>
    /// Assigned by the first ReloadShadersIfChanged; the constructor throws if that load fails.
    /// </summary>
    private ID3D11VertexShader _vertexShader = null!;
    private ID3D11PixelShader _pixelShader;
    private ID3D11PixelShader? _endTimeShader;
    private ID3D11Texture2D? _frame;
    private ID3D11RenderTargetView? _frameView;
    private ID3D11ShaderResourceView? _frameResource;
    /// <summary>
    /// The newest save time seen when a load was last attempted; null until the first attempt, so
    /// that attempt always runs.
    /// </summary>
    private DateTime? _shaderStamp;
    private int _width, _height;
    private (float EndTime, float FadeOutStart)? _timeline;
    /// <summary>
    /// Keeps a failed Present from being reported once per frame.
    /// </summary>
    private bool _presentFailed;

    /// <summary>The device, for putting its outputs somewhere else (recording)</summary>
    public ID3D11Device Device => _device;

    public ID3D11DeviceContext Context => _context;

    /// <summary>
    /// The size the shader draws at, when it differs from the window's: the
    /// frame is then scaled into the window, keeping its ratio.
    /// </summary>
    public (int Width, int Height)? RenderSize { get; set; }

    /// <summary>The shader's textures, bound from slot 0 on every draw.</summary>
    public ID3D11ShaderResourceView?[] Textures { get; set; } = [];

    public unsafe Renderer(nint hwnd, int width, int height)
    {
        var flags = DeviceCreationFlags.BgraSupport;
        D3D11CreateDevice(null, DriverType.Hardware, flags,
            [Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0],
            out _device, out _context).CheckError();

        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
        _swapChain = factory.CreateSwapChainForHwnd(_device, hwnd, new SwapChainDescription1
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = BackBufferFormat,
            BufferCount = BufferCount,
            BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = Vortice.DXGI.SampleDescription.Default,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            // The picture is opaque: its alpha is ignored.
            AlphaMode = AlphaMode.Ignore,
        });

        // DXGI does not switch the window to fullscreen on Alt+Enter.
        factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);

        // The shader's per-frame globals, in its constant buffer slot 0.
        _globals = _device.CreateBuffer(
            (uint)sizeof(Globals), BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic, CpuAccessFlags.Write);

        _clampSampler = _device.CreateSamplerState(SamplerDescription.AnisotropicClamp);
        // The linear resampling between the frame at its render size and the
        // window at its own.
        _linearSampler = _device.CreateSamplerState(SamplerDescription.LinearClamp);

        // The scaling shaders are built in and compiled once.
        _scaleVertexShader = _device.CreateVertexShader(Compile(ScaleShader, "VS", "vs_5_0", "scale")!, null);
        _scalePixelShader = _device.CreatePixelShader(Compile(ScaleShader, "PS", "ps_5_0", "scale")!, null);

        _width = width;
        _height = height;
        CreateBackBufferView();
        // Loads the shader for the first time; a failure here leaves _pixelShader null and aborts
        // construction below.
        ReloadShadersIfChanged();

        if (_pixelShader == null)
            throw new InvalidOperationException($"Could not compile {ShaderPath}");
    }

    /// <summary>
    /// The demo's timeline, read from the shader and kept: where it ends, and
    /// where its fadeout starts. The cache drops whenever the shader reloads.
    /// </summary>
    public float EndTime => (_timeline ??= QueryTimeline()).EndTime;

    /// <summary>See EndTime: infinite where the shader has no EndTime entry point.</summary>
    public float FadeOutStart => (_timeline ??= QueryTimeline()).FadeOutStart;

    /// <summary>
    /// Draws the time. A size that differs from the window's is resized to;
    /// otherwise the frame is the window's back buffer, no copy at all.
    /// </summary>
    public void Render(int width, int height, float time)
    {
        // The swap chain buffers follow the window size before anything is drawn into them.
        if (width != _width || height != _height)
            Resize(width, height);

        // Checked every frame, so a saved shader shows on the next frame drawn.
        ReloadShadersIfChanged();

        // A render size other than the window's draws into the frame, which
        // is then scaled into the window.
        if (RenderSize is (int frameWidth, int frameHeight)
            && (frameWidth != _width || frameHeight != _height))
        {
            EnsureFrame(frameWidth, frameHeight);
            // The globals report the frame's size, not the window's, so the shader lays itself out
            // for the render size.
            Draw(_frameView!, frameWidth, frameHeight, time);
            ScaleToBackBuffer(frameWidth, frameHeight);
        }
        else
            Draw(_backBufferView, _width, _height, time);

        // Waits for one vertical blank, which holds the demo to the display's refresh rate.
        var result = _swapChain.Present(1);
        if (result.Failure && !_presentFailed)
        {
            // Reported once: after a device loss every present fails the same way.
            _presentFailed = true;
            Console.Error.WriteLine($"Present failed: {result}");
        }
    }

    /// <summary>Draws the frame at the given size into the target.</summary>
    public void Draw(ID3D11RenderTargetView target, int width, int height, float time)
    {
        DrawWith(_pixelShader, target, width, height, time);
    }

    /// <summary>
    /// The frame and the uniforms, with any pixel shader: drawing for real, and
    /// drawing EndTime's one-pixel program into a target it keeps for itself.
    /// </summary>
    private unsafe void DrawWith(ID3D11PixelShader pixelShader, ID3D11RenderTargetView target,
        int width, int height, float time)
    {
        // The globals the shader reads this frame.
        var mapped = _context.Map(_globals, MapMode.WriteDiscard, 0);
        *(Globals*)mapped.DataPointer = new Globals
        {
            Resolution = new System.Numerics.Vector2(width, height),
            Time = time,
        };
        // The shader reads the globals only after unmap; WriteDiscard gives a fresh buffer, so a
        // draw still in flight keeps its own values.
        _context.Unmap(_globals, 0);

        _context.OMSetRenderTargets(target);
        _context.RSSetViewport(new Viewport(width, height));
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vertexShader);
        _context.PSSetShader(pixelShader);
        _context.PSSetConstantBuffer(0, _globals);
        // The shader's textures, from slot 0.
        _context.PSSetShaderResources(0, Textures);
        // Every texture read goes through the clamping sampler.
        _context.PSSetSampler(0, _clampSampler);
        // Three vertices with no vertex buffer: the vertex shader builds the triangle from
        // SV_VertexID.
        _context.Draw(3, 0);

    }

    /// <summary>
    /// Copies the frame, centered and scaled to fit the window: as much as the
    /// window holds at the frame's ratio, and the rest a black bar, like a
    /// widescreen picture letterboxed on a narrower display.
    /// </summary>
    private void ScaleToBackBuffer(int frameWidth, int frameHeight)
    {
        // The smaller ratio fits both sides: a 1920x1080 frame in a 1280x1024 window scales by
        // 0.667 to 1280x720, leaving 152-pixel bars above and below.
        var scale = Math.Min((float)_width / frameWidth, (float)_height / frameHeight);
        var shownWidth = frameWidth * scale;
        var shownHeight = frameHeight * scale;

        _context.OMSetRenderTargets(_backBufferView);
        // Cleared black first, so the area outside the viewport becomes the bars.
        _context.ClearRenderTargetView(_backBufferView, new Color4(0, 0, 0, 1));
        _context.RSSetViewport(new Viewport(
            (_width - shownWidth) / 2, (_height - shownHeight) / 2, shownWidth, shownHeight));
        _context.VSSetShader(_scaleVertexShader);
        _context.PSSetShader(_scalePixelShader);
        _context.PSSetShaderResource(0, _frameResource!);
        _context.PSSetSampler(0, _linearSampler);
        _context.Draw(3, 0);

        // Unbound so that the frame can be bound as a render target again next time without a
        // read/write hazard.
        _context.PSSetShaderResource(0, null);
    }

    private void EnsureFrame(int width, int height)
    {
        // Rebuilt only when the render size changes; otherwise the same frame is reused every
        // draw.
        if (_frame != null && _frame.Description.Width == width && _frame.Description.Height == height)
            return;

        DisposeFrame();
        _frame = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = BackBufferFormat,
            SampleDescription = Vortice.DXGI.SampleDescription.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
        });
        _frameView = _device.CreateRenderTargetView(_frame);
        _frameResource = _device.CreateShaderResourceView(_frame);
    }

    private void DisposeFrame()
    {
        _frameResource?.Dispose();
        _frameView?.Dispose();
        _frame?.Dispose();
    }

    /// <summary>
    /// The timeline, read by drawing the shader's EndTime entry point into a
    /// one-texel target and reading it back: the end time in its first
    /// channel, the fadeout start in its second.
    /// </summary>
    private unsafe (float EndTime, float FadeOutStart) QueryTimeline()
    {
        // Without an EndTime entry point the demo has no end and never fades out.
        if (_endTimeShader == null)
            return (float.PositiveInfinity, float.PositiveInfinity);

        var description = new Texture2DDescription
        {
            Width = 1, Height = 1, MipLevels = 1, ArraySize = 1,
            Format = Vortice.DXGI.Format.R32G32_Float,
            SampleDescription = Vortice.DXGI.SampleDescription.Default,
            BindFlags = BindFlags.RenderTarget,
        };
        using var texture = _device.CreateTexture2D(description);
        using var target = _device.CreateRenderTargetView(texture);

        description.BindFlags = BindFlags.None;
        description.Usage = ResourceUsage.Staging;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        using var staging = _device.CreateTexture2D(description);

        // The EndTime program draws at time 0 into a 1x1 target; its red and green channels carry
        // the two values.
        DrawWith(_endTimeShader, target, 1, 1, 0);
        _context.CopyResource(staging, texture);

        var mapped = _context.Map(staging, 0, MapMode.Read);
        var result = (End: *(float*)mapped.DataPointer, Fadeout: ((float*)mapped.DataPointer)[1]);
        _context.Unmap(staging, 0);
        return result;
    }

    private void Resize(int width, int height)
    {
        _width = width;
        _height = height;
        // The swap chain cannot resize while its buffers are bound or views to them still exist,
        // so both are released first.
        _context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        _backBufferView?.Dispose();
        _swapChain.ResizeBuffers(BufferCount, (uint)width, (uint)height, BackBufferFormat,
            SwapChainFlags.None).CheckError();
        CreateBackBufferView();
    }

    private void CreateBackBufferView()
    {
        using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        _backBufferView = _device.CreateRenderTargetView(backBuffer);
    }

    /// <summary>
    /// Reloads the shader when demo.hlsl or its .hlsl.json have been saved - and
    /// only then. Anything wrong leaves the last version running, with the
    /// reason on the console.
    /// </summary>
    private void ReloadShadersIfChanged()
    {
        // If either file cannot be found the stamp stays at its default, and the load below
        // reports the missing file once.
        var stamp = default(DateTime);
        if (Content.FilePath(ShaderPath) is { } path)
            if (Content.FilePath(SettingsPath) is { } settings)
            {
                stamp = File.GetLastWriteTimeUtc(path);
                if (File.GetLastWriteTimeUtc(settings) is var settingsStamp && settingsStamp > stamp)
                    stamp = settingsStamp;
            }
        // Unchanged files skip the reload; this runs every frame, so only the two stamp reads are
        // paid then.
        if (_shaderStamp == stamp)
            return;

        string source;
        try
        {
            source = ShaderSettings.Apply(Content.ReadText(ShaderPath), Content.ReadText(SettingsPath));
        }
        catch (IOException error) when (error is not FileNotFoundException)
        {
            // Saved in the middle of being written: retry on the next check
            return;
        }
        catch (Exception error) when (error is JsonException
                                           or InvalidDataException
                                           or FileNotFoundException)
        {
            // A bad settings file or a missing file records the stamp, so the error is printed
            // once and not again each frame until the next save.
            _shaderStamp = stamp;
            Console.Error.WriteLine($"{Path.GetFileName(SettingsPath)}: {error.Message}");
            return;
        }

        // Recorded before compiling so that a shader that fails to compile is not recompiled every
        // frame until it is saved again.
        _shaderStamp = stamp;
        var vertexShader = Compile(source, "VSMain", "vs_5_0");
        var pixelShader = Compile(source, "PSMain", "ps_5_0");
        // Both main entry points must compile or the running shaders stay unchanged; EndTime is
        // optional.
        if (vertexShader is null || pixelShader is null)
            return;
        var endTimeShader = Compile(source, "EndTime", "ps_5_0");

        _vertexShader?.Dispose();
        _pixelShader?.Dispose();
        _endTimeShader?.Dispose();
        _vertexShader = _device.CreateVertexShader(vertexShader, null)!;
        _pixelShader = _device.CreatePixelShader(pixelShader, null)!;
        _endTimeShader = endTimeShader != null ? _device.CreatePixelShader(endTimeShader, null)! : null;
        // A new shader may end at a different time, so the timeline is read again when next asked
        // for.
        _timeline = null;

        // A reload that happened says so, and when.
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Loaded {Path.GetFileName(ShaderPath)}");
    }

    private byte[]? Compile(string source, string entryPoint, string profile, string? name = null)
    {
        var result = Vortice.D3DCompiler.Compiler.Compile(
            source, entryPoint, name ?? Content.FilePath(ShaderPath) ?? ShaderPath, profile,
            out var code, out var errors);

        using (code)
        using (errors)
        {
            if (result.Failure || code == null)
            {
                Console.Error.WriteLine(errors?.AsString() ?? $"{entryPoint}: compile failed ({result})");
                return null;
            }

            return code.AsBytes();
        }
    }

    public void Dispose()
    {
        // Unbinds everything from the pipeline before the objects it holds are released.
        _context.ClearState();
        _vertexShader?.Dispose();
        _pixelShader?.Dispose();
        _endTimeShader?.Dispose();
        _scaleVertexShader.Dispose();
        _scalePixelShader.Dispose();
        DisposeFrame();
        _backBufferView?.Dispose();
        _clampSampler.Dispose();
        _linearSampler.Dispose();
        _globals.Dispose();
        _swapChain.Dispose();
        _context.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// Draws the frame over the viewport it is given, sampled smoothly: one
    /// triangle covering the viewport, with texture coordinates spanning it.
    /// </summary>
    private const string ScaleShader = """
        Texture2D Frame : register(t0);
        SamplerState Smooth : register(s0);
        struct Vertex { float4 position : SV_Position; float2 uv : TEXCOORD0; };
        Vertex VS(uint id : SV_VertexID)
        {
            Vertex v;
            v.uv = float2((id << 1) & 2, id & 2);
            v.position = float4(v.uv * float2(2, -2) + float2(-1, 1), 0, 1);
            return v;
        }
        float4 PS(Vertex v) : SV_Target { return Frame.Sample(Smooth, v.uv); }
        """;
}

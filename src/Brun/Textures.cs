using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using SharpGen.Runtime.Win32;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.WIC;
using Bitmap = Vortice.Direct2D1.ID2D1Bitmap;
using Bitmap1 = Vortice.Direct2D1.ID2D1Bitmap1;

namespace Brun;

/// <summary>
/// Builds GPU textures with Direct2D: vector art comes from an in-memory SVG document, everything
/// else is decoded by WIC and drawn as a bitmap. Either way the result is an ordinary premultiplied
/// BGRA texture the shaders sample.
///
/// The Direct2D device is created on top of our Direct3D 11 device, so Direct2D draws straight
/// into a texture that device owns.
/// </summary>
internal static partial class Textures
{
    public static ID3D11ShaderResourceView FromSvg(ID3D11Device device, ID3D11DeviceContext context, byte[] svgFile, int height)
    {
        // Width is derived from the viewBox aspect so the SVG scales by a single factor with no
        // crop or stretch.
        var size = ExactSize(ViewBoxSize(svgFile), height);
        return Render(device, context, size, dc =>
        {
            using var stream = NativeStream.FromBytes(svgFile);
            // The document viewport is the whole target size, so the viewBox is fitted to exactly
            // the texture's pixels.
            using var document = dc.CreateSvgDocument(stream, size);
            dc.DrawSvgDocument(document);
        });
    }

    public static ID3D11ShaderResourceView FromImage(ID3D11Device device, ID3D11DeviceContext context, byte[] imageFile)
    {
        using var wic = new IWICImagingFactory();
        using var stream = NativeStream.FromBytes(imageFile);
        using var decoder = wic.CreateDecoderFromStream(stream, DecodeOptions.CacheOnLoad);
        using var frame = decoder.GetFrame(0);
        using var converter = wic.CreateFormatConverter();
        // Converting to premultiplied BGRA here matches the Direct2D bitmap format below, so the
        // bitmap can be created from the converter directly.
        converter.Initialize(frame, PixelFormat.Format32bppPBGRA);
        var size = frame.Size;

        return Render(device, context, new Size(size.Width, size.Height), dc =>
        {
            using var bitmap = dc.CreateBitmapFromWicBitmap(converter,
                new BitmapProperties(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), 96, 96));
            // At one source pixel per target pixel, nearest-neighbor copies pixels unchanged
            // instead of blending neighbors.
            dc.DrawBitmap(bitmap, 1f, BitmapInterpolationMode.NearestNeighbor);
        });
    }

    /// <summary>
    /// Rasterizes one line of text at its natural size. The font file is held in memory and
    /// loaded through a DirectWrite in-memory collection, so it can be a family the system does
    /// not have, or stranger still a color font.
    /// </summary>
    public static ID3D11ShaderResourceView FromText(ID3D11Device device, ID3D11DeviceContext context,
        string text, byte[] fontFile, float fontSize, float lineSpacing = 1f,
        TextAlignment alignment = TextAlignment.Center)
    {
        using var dwrite = DWrite.DWriteCreateFactory<IDWriteFactory6>();
        using var loader = dwrite.CreateInMemoryFontFileLoader();
        // The loader must stay registered while the font collection and layout use it, so it is
        // unregistered only after the inner call has finished rendering.
        dwrite.RegisterFontFileLoader(loader);
        try
        {
            return FromText(device, context, dwrite, LoadFont(dwrite, loader, fontFile),
                text, fontSize, lineSpacing, alignment);
        }
        finally
        {
            dwrite.UnregisterFontFileLoader(loader);
        }
    }

    private static ID3D11ShaderResourceView FromText(ID3D11Device device, ID3D11DeviceContext context,
        IDWriteFactory6 dwrite, IDWriteFontCollection1 fontCollection, string text,
        float fontSize, float lineSpacing, TextAlignment alignment)
    {
        // The inner method takes ownership of the collection and releases it on every path.
        using var fonts = fontCollection;
        using var family = fonts.GetFontFamily(0);
        using var names = family.FamilyNames;

        using var format = dwrite.CreateTextFormat(names.GetString(0), fonts, FontWeight.Normal, FontStyle.Normal,
            FontStretch.Normal, fontSize, "en-us");
        format.WordWrapping = WordWrapping.NoWrap;
        // A baseline at 0.8 of the line height keeps glyphs in the same place within the line as
        // the spacing changes.
        format.SetLineSpacing(LineSpacingMethod.Proportional, lineSpacing, lineSpacing * 0.8f);

        // The huge box only measures the line; it is then shrunk to the measured size so alignment
        // works inside the text's own extent.
        using var layout = dwrite.CreateTextLayout(text, format, 100000, 100000);
        layout.MaxWidth = layout.Metrics.WidthIncludingTrailingWhitespace;
        layout.MaxHeight = layout.Metrics.Height;
        layout.TextAlignment = alignment;

        // Color glyphs (Segoe UI Emoji) overhang the layout's own box — an emoji's bitmap sits above
        // the line's ascent — and Direct2D clips outside that box. Grow the box by how much the
        // glyphs stick out, plus a small margin, so nothing is cut off.
        var overhang = layout.OverhangMetrics;
        // For example, at a 40-pixel font the margin is 4 pixels on each side.
        var pad = fontSize * 0.1f;
        // Overhang is negative when the glyphs sit inside the box, so only positive overhang grows
        // the texture.
        var left = MathF.Max(0, overhang.Left) + pad;
        var top = MathF.Max(0, overhang.Top) + pad;
        // Rounding up keeps the last fractional pixel of ink inside the texture.
        var size = new Size(
            MathF.Ceiling(layout.Metrics.Width + left + MathF.Max(0, overhang.Right) + pad),
            MathF.Ceiling(layout.Metrics.Height + top + MathF.Max(0, overhang.Bottom) + pad));

        return Render(device, context, size, dc =>
        {
            using var brush = dc.CreateSolidColorBrush(new Color4(1, 1, 1, 1));
            // Without EnableColorFont, color glyphs are drawn as plain shapes in the brush color.
            dc.DrawTextLayout(new Vector2(left, top), layout, brush, DrawTextOptions.EnableColorFont);
        });
    }

    private static unsafe IDWriteFontCollection1 LoadFont(IDWriteFactory6 dwrite, IDWriteInMemoryFontFileLoader loader, byte[] fontFile)
    {
        using var builder = dwrite.CreateFontSetBuilder();
        // The pinned bytes only need to live while the reference is built; the in-memory loader is
        // given the pointer here and is relied on to hold its own copy afterwards.
        fixed (byte* data = fontFile)
        using (var file = loader.CreateInMemoryFontFileReference(dwrite, (nint)data, (uint)fontFile.Length, null))
            builder.AddFontFile(file);

        using var set = builder.CreateFontSet();
        var collection = dwrite.CreateFontCollectionFromFontSet(set);
        // An empty collection would make the family lookup in FromText fail with a less useful
        // error.
        if (collection.FontFamilyCount == 0)
        {
            collection.Dispose();
            throw new InvalidDataException("No usable font in the font file.");
        }
        return collection;
    }

    private static ID3D11ShaderResourceView Render(ID3D11Device device, ID3D11DeviceContext context,
        Size size, Action<ID2D1DeviceContext5> draw)
    {
        // Callers always pass whole-pixel sizes, so this truncation drops nothing.
        var width = (uint)size.Width;
        var height = (uint)size.Height;

        using var target = device.CreateTexture2D(new Texture2DDescription
        {
            Width = width,
            Height = height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = SampleDescription.Default,
            BindFlags = BindFlags.RenderTarget
        });

        using (var d2d = D2D1.D2D1CreateFactory<ID2D1Factory1>())
        using (var dxgi = device.QueryInterface<IDXGIDevice>())
        using (var d2dDevice = d2d.CreateDevice(dxgi))
        using (var dc1 = d2dDevice.CreateDeviceContext(DeviceContextOptions.None))
        using (var dc = dc1.QueryInterface<ID2D1DeviceContext5>())
        {
            using var surface = target.QueryInterface<IDXGISurface>();
            // Premultiplied, to match the texture format.
            using Bitmap1 bitmap = dc.CreateBitmapFromDxgiSurface(surface,
                new BitmapProperties1(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
                    96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
            dc.Target = bitmap;
            dc.BeginDraw();
            // Starting fully transparent leaves uncovered areas with zero alpha once blended.
            dc.Clear(new Color4(0, 0, 0, 0));
            draw(dc);
            dc.EndDraw().CheckError();
            // Detaching the target releases Direct2D's reference to the surface before the texture
            // is copied.
            dc.Target = null;
        }

        // The target cannot be sampled directly: it has a single mip, and feeding an SVG's vector
        // strokes to the minifier skips most of them. Copy it into a texture that keeps every mip
        // level and let the GPU build the rest.
        using var sampled = device.CreateTexture2D(new Texture2DDescription
        {
            Width = width,
            Height = height,
            MipLevels = 0,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = SampleDescription.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            MiscFlags = ResourceOptionFlags.GenerateMips
        });
        // Only mip 0 is filled by the copy; GenerateMips derives the rest from it.
        context.CopySubresourceRegion(sampled, 0, 0, 0, 0, target, 0);

        var view = device.CreateShaderResourceView(sampled);
        context.GenerateMips(view);
        return view;
    }

    /// <summary>The box an SVG declares for itself; that is where its coordinates live.</summary>
    private static (double Width, double Height) ViewBoxSize(byte[] svgFile)
    {
        foreach (Match match in ViewBox().Matches(System.Text.Encoding.UTF8.GetString(svgFile)))
        {
            var numbers = match.Groups[1].Value
                .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture))
                .ToArray();
            // The viewBox is min-x, min-y, width, height, so only the last two give the size. The
            // first attribute found wins.
            return (numbers[2], numbers[3]);
        }
        throw new InvalidDataException("The SVG has no viewBox.");
    }

    [GeneratedRegex("viewBox\\s*=\\s*\"([^\"]*)\"\\s*")]
    private static partial Regex ViewBox();

    /// <summary>
    /// Direct2D scales the drawing to fit its target and one scale factor to fit both directions —
    /// cropping whatever the rounding leaves over rather than stretching. Choose the width too, at
    /// the first multiple of the height that lands on a whole pixel, so it does not.
    /// </summary>
    private static Size ExactSize((double Width, double Height) viewBox, int height)
    {
        var scale = viewBox.Width / viewBox.Height;
        // The search goes up to one and a half times the requested height. For example, a 100 by
        // 30 viewBox at height 40 gives 133.3; at 42 it gives exactly 140, so the result is 140 by
        // 42.
        for (var h = height; h <= height * 3 / 2; h++)
        {
            var width = h * scale;
            // The tolerance of a thousandth of a pixel absorbs floating-point error in the ratio.
            if (Math.Abs(width - Math.Round(width)) < 1e-3)
                return new Size((float)Math.Round(width), h);
        }
        // No whole multiple near enough: a fraction of a pixel of stretch is all that is left.
        return new Size(MathF.Round((float)(height * scale)), height);
    }
}

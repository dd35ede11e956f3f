using System.Numerics;
using System.Runtime.InteropServices;

namespace Brun;

/// <summary>
/// Per-frame numbers handed to every shader.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Globals
{
    /// <summary>Pixel size of the render target the current pass draws into.</summary>
    public Vector2 Resolution;

    /// <summary>Elapsed time in seconds.</summary>
    public float Time;

    // A cbuffer rounds to sixteen bytes.
    private float _pad;
}

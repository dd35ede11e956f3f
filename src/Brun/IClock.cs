namespace Brun;

/// <summary>
/// The one place time comes from, so pausing and seeking are a single switch rather than
/// scattered <c>+= delta</c>s that drift apart.
/// </summary>
internal interface IClock
{
    /// <summary>Elapsed time in seconds.</summary>
    double Time { get; }

    /// <summary>Toggle the pause state.</summary>
    void TogglePause();

    /// <summary>Jump by <paramref name="delta"/> seconds; negative values go back.</summary>
    void Seek(double delta);
}

using System;

namespace wellevia.Services
{
    /// <summary>
    /// The values are Win32's MOD_ALT, MOD_CONTROL and MOD_SHIFT, as RegisterHotKey takes them.
    /// </summary>
    [Flags]
    public enum KeyModifier
    {
        None = 0,
        Alt = 1,
        Ctrl = 2,
        Shift = 4
    }
}

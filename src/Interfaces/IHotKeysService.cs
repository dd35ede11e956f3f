using System;
using System.Collections.Generic;

namespace wellevia.Interfaces
{
    public interface IHotKeysService
    {
        event EventHandler<string> HotKeyPressed;
        Dictionary<string, int> Keys { get; }
        bool Register(string hotKeyString);
        void Unregister(string hotKeyString);
        void UnregisterAll();
    }
}

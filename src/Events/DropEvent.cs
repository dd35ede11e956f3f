using System.Windows;
using wellevia.Data;

namespace wellevia.Events
{
    class DropEvent
    {
        internal DropEvent(IDataObject data, Shortcut target, int index)
        {
            Data = data;
            Target = target;
            Index = index;
        }

        internal IDataObject Data { get; }
        /// <summary>Null drops at the top level.</summary>
        internal Shortcut Target { get; }
        /// <summary>int.MinValue drops into Target, at its end.</summary>
        internal int Index { get; }
    }
}

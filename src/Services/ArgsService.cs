using System;
using wellevia.Interfaces;

namespace wellevia.Services
{
    /// <summary>
    /// Reads the command-line switches: "-name" or "-name=value"; "-i=name" names the instance.
    /// </summary>
    internal class ArgsService : IArgsService
    {
        private readonly string[] _args;

        internal ArgsService(string[] args)
        {
            _args = args ?? [];
            InstanceName = GetArgValue("-i");
        }

        public string InstanceName { get; }

        public string GetArgValues()
        {
            return string.Join(" ", _args);
        }

        public string GetArgValue(string name)
        {
            foreach (var arg in _args)
            {
                var parts = arg.Split('=', 2);
                if (string.Equals(parts[0], name, StringComparison.OrdinalIgnoreCase))
                {
                    return parts.Length == 2 ? parts[1] : string.Empty;
                }
            }
            return null;
        }
    }
}

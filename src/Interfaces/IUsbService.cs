using System;

namespace wellevia.Interfaces
{
    public interface IUsbService : IDisposable
    {
    }
}

using System.Net.Http;

namespace wellevia.Interfaces
{
    public interface IUtilsService
    {
        string CurrentFolder { get; }
        string CurrentFile { get; }
        string CurrentVersion { get; }
        string CurrentProduct { get; }
        string CurrentProductCode { get; }
        string CurrentInstance { get; }
        HttpClient HttpClient { get; }
        void Restart(int timeout, string parameter);
        void Execute(string url);
    }
}

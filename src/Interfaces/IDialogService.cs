namespace wellevia.Interfaces
{
    public interface IDialogService
    {
        string BrowseForFile(string filter, string title, string directory);
        string BrowseForFolder(string description);
        string SaveFileLocation(string filter, string title, string fileName);
    }
}

namespace wellevia.Enums
{
    public enum ShortcutType
    {
        NotSet,
        Unknown,
        None,
        Executable,
        File,
        Folder,
        Url,
        NetworkExecutable,
        NetworkFile,
        NetworkFolder,
        Search
    }
}

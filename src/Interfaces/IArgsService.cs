namespace wellevia.Interfaces
{
    public interface IArgsService
    {
        string InstanceName { get; }
        string GetArgValues();
        string GetArgValue(string name);
    }
}

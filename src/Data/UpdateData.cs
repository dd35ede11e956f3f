namespace wellevia.Data
{
    /// <summary>
    /// The update server's answer: Error is set on every failure, Response holds what came back.
    /// </summary>
    public class UpdateData
    {
        public string Response { get; set; }
        public string Error { get; set; }
        public bool IsValidResponse => string.IsNullOrEmpty(Error);
    }
}

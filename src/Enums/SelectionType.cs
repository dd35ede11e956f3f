namespace wellevia.Enums
{
    public enum SelectionType
    {
        ExportXml,
        ExportHtml,
        ImportXml,
        ImportCfg,
        ImportHtml
    }
}

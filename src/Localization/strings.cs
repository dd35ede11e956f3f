using wellevia.Services;

#pragma warning disable CS8981 // the name is the one the code reads through nameof
namespace wellevia.Localization
{
    /// <summary>
    /// Names of the translation keys that the code reads through nameof.
    /// </summary>
    internal static class strings
    {
        internal static string AccentColor => TranslationService.GetValue(nameof(AccentColor));
        internal static string Confirmation => TranslationService.GetValue(nameof(Confirmation));
        internal static string ExportTitle => TranslationService.GetValue(nameof(ExportTitle));
        internal static string ImportTitle => TranslationService.GetValue(nameof(ImportTitle));
        internal static string NewVersionAvailable => TranslationService.GetValue(nameof(NewVersionAvailable));
        internal static string NewVersionAvailableMessage => TranslationService.GetValue(nameof(NewVersionAvailableMessage));
        internal static string RemoveShortcutMessage => TranslationService.GetValue(nameof(RemoveShortcutMessage));
        internal static string Shortcuts => TranslationService.GetValue(nameof(Shortcuts));
    }
}

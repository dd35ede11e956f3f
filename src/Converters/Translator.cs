using System.ComponentModel;
using wellevia.Services;

namespace wellevia.Converters
{
    /// <summary>
    /// Gives XAML the translated texts: {Binding [Key], Source={x:Static conv:Translator.Instance}}.
    /// </summary>
    public class Translator : INotifyPropertyChanged
    {
        public static Translator Instance { get; } = new Translator();

        public event PropertyChangedEventHandler PropertyChanged;

        public string this[string key] => TranslationService.GetValue(key);

        public void Invalidate()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}

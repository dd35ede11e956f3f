using System.Windows.Controls;

namespace wellevia.Views
{
    /// <summary>
    /// Interaction logic for UpdatesView.xaml
    /// </summary>
    public partial class UpdatesView : UserControl
    {
        /// <summary>
        /// Builds the controls declared in UpdatesView.xaml; the view has no other code.
        /// </summary>
        public UpdatesView()
        {
            InitializeComponent();
        }
    }
}

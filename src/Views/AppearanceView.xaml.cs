/*
 * Code-behind for the appearance view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace wellevia.Views
{
    public partial class AppearanceView
    {
        public AppearanceView()
        {
            InitializeComponent();
        }
    }
}

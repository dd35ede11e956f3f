/*
 * Code-behind that only loads this view's XAML layout.
 */
using System.Windows.Controls;

namespace wellevia.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}

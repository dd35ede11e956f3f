/*
 * Code-behind that only loads the XAML-defined confirmation content.
 */
using System.Windows;
using System.Windows.Controls;

namespace wellevia.Views
{
  public partial class ConfirmationView : UserControl
  {
    public ConfirmationView()
    {
      InitializeComponent();
    }
  }
}

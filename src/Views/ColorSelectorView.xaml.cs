/*
 * Code-behind that only loads the XAML-defined color selector content.
 */
using System.Windows;
using System.Windows.Controls;

namespace wellevia.Views
{
  public partial class ColorSelectorView : UserControl
  {
    public ColorSelectorView()
    {
      InitializeComponent();
    }
  }
}

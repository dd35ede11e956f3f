/*
 * Code-behind for a control that only loads its markup.
 */
using System.Windows.Controls;

namespace wellevia.Views;

public partial class SelectionView : UserControl
{
    public SelectionView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind that handles keyboard and mouse navigation for a search view. It works directly on
 * the FindViewModel it finds in its DataContext. Escape and the arrow keys move focus between the
 * search box and the results list. Releasing the mouse over a result runs its Execute action.
 */
using System.Windows.Controls;
using System.Windows.Input;
using wellevia.Data;
using wellevia.ViewModels;

namespace wellevia.Views;

public partial class FindView : UserControl
{
    public FindView()
    {
        InitializeComponent();

        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                // Escape in the search box clears both the selection and the search text. Escape
                // anywhere else returns focus to the search box.
                if (SearchBox.IsFocused)
                {
                    if (DataContext is FindViewModel viewModel)
                    {
                        viewModel.SelectedShortcut = null;
                        viewModel.SearchText = string.Empty;
                    }
                }
                else
                {
                    SearchBox.Focus();
                }
                break;

            case Key.Up:
            case Key.Down:
                if (SearchBox.IsFocused)
                {
                    // Focuses the list and then the container of its selected item.
                    // ContainerFromItem gives null when nothing is selected or the item has no
                    // generated container, hence the null check.
                    ResultsListBox.Focus();
                    var item = ResultsListBox.ItemContainerGenerator.ContainerFromItem(ResultsListBox.SelectedItem) as ListBoxItem;
                    item?.Focus();
                }
                break;
        }
    }

    private void ListBoxItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A result item released under the mouse is selected and its "Execute" action run.
        if (ResultsListBox.SelectedItem is Shortcut shortcut)
            if (DataContext is FindViewModel viewModel)
            {
                viewModel.SelectedShortcut = shortcut;
                viewModel.ExecuteActionCommand("Execute");
            }
    }
}

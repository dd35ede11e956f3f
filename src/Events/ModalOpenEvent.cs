namespace wellevia.Events
{
    class ModalOpenEvent
    {
        internal ModalOpenEvent(object viewModel)
        {
            ViewModel = viewModel;
        }

        internal object ViewModel { get; }
    }
}

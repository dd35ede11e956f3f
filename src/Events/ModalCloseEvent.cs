namespace wellevia.Events
{
    class ModalCloseEvent
    {
        internal ModalCloseEvent(object viewModel, bool result = false)
        {
            ViewModel = viewModel;
            Result = result;
        }

        internal object ViewModel { get; }
        internal bool Result { get; }
    }
}

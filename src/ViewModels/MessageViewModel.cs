/*
 * Backs a simple message box. It carries a fixed header and message, and its OK command publishes
 * a close event for itself through the event aggregator.
 */
using System.Windows.Input;
using wellevia.Common;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class MessageViewModel
    {
        private readonly IEventAggregator _eventAggregator;

        //constructor
        #region Constructor

        internal MessageViewModel(IEventAggregator eventAggregator, string header, string message)
        {
            _eventAggregator = eventAggregator;
            Header = header;
            Message = message;
        }

        #endregion

        //properties
        #region Properties

        public string Header { get; }

        public string Message { get; }

        /// <summary>
        /// A new command object is created on each read of this property.
        /// </summary>
        public ICommand OkCommand => new RelayCommand(ExecuteOkCommand);

        #endregion

        //private methods
        #region Private

        private void ExecuteOkCommand()
        {
            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        #endregion
    }
}

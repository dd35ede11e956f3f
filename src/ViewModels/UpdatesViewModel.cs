using wellevia.Common;
using wellevia.Interfaces;
using wellevia.Logging;

namespace wellevia.ViewModels
{
    internal class UpdatesViewModel : ObservableObject
    {
        internal UpdatesViewModel(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IUtilsService utilsService, IUpdateService updateService)
        {
        }
    }
}

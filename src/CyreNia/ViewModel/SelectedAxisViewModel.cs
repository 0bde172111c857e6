/*
 * Gives the name of the data service's selected axis, or null when no axis is selected, reading it
 * again on every get.
 */
using GalaSoft.MvvmLight;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
    public class SelectedAxisViewModel : ObservableObject
    {
        private IDataService dataService;

        public SelectedAxisViewModel(IDataService dataService)
        {
            this.dataService = dataService;
        }

        public string Name
        {
            get { return dataService.SelectedAxis == null ? null : dataService.SelectedAxis.Name; }
        }
    }
}

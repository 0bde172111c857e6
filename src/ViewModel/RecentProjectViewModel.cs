/*
 * Binds one entry of the recent project list: the file name given at construction is captured by
 * RecentProjectOpenCommand, which passes it to the data service's ProjectLoad when run.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Services;


namespace CyreNia.ViewModel
{
    public class RecentProjectViewModel : MyViewModelBase
    {
        private string fileName;

        public RecentProjectViewModel(string fileName, IDataService dataService, IDialogService dialogService) : base(dataService, dialogService)
        {
            this.fileName = fileName;

            RecentProjectOpenCommand = new RelayCommand(() => dataService.ProjectLoad(fileName));
        }

        public RelayCommand RecentProjectOpenCommand { get; private set; }
    }
}

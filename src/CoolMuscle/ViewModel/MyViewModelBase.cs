/*
 * Base for view models that share the data and dialog services. The constructor rejects either
 * service when null and subscribes to the data service's PropertyChanged. Changes to five named
 * properties are then routed to virtual hooks, empty by default, that subclasses override. Cleanup
 * removes the subscription.
 */
using GalaSoft.MvvmLight;
using log4net;
using System;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
    public abstract class MyViewModelBase : ViewModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MyViewModelBase));

        protected readonly IDataService dataService;
        protected readonly IDialogService dialogService;

        protected MyViewModelBase(IDataService dataService, IDialogService dialogService)
        {
            // A null data service throws without logging; a null dialog service is logged as fatal
            // first.
            if (dataService == null)
                throw new ArgumentNullException("dataService", "Data Service is null");

            if (dialogService == null)
            {
                Log.Fatal("Dialog Service null");
                throw new ArgumentNullException("dialogService", "Dialog Service is null");
            }

            this.dataService = dataService;
            this.dialogService = dialogService;

            // The data service holds a reference to this model through this handler until Cleanup
            // removes it.
            dataService.PropertyChanged += dataService_PropertyChanged;
        }


        private void dataService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Property names must match exactly; any other name, or a null name, matches no case
            // and is ignored.
            switch (e.PropertyName)
            {
                case "Mode":
                    ModeChanged();
                    break;
                case "SelectedProject":
                    SelectedProjectChanged();
                    break;
                case "SelectedShow":
                    SelectedShowChanged();
                    break;
                case "SelectedProfile":
                    SelectedProfileChanged();
                    break;
                case "TestMode":
                    TestModeChanged();
                    break;
            }
        }

        /// <summary>
        /// Hooks run synchronously on whatever thread raised the data service's PropertyChanged.
        /// </summary>
        protected virtual void ModeChanged()
        {
        }

        protected virtual void SelectedProjectChanged()
        {
        }

        protected virtual void SelectedShowChanged()
        {
        }

        protected virtual void SelectedProfileChanged()
        {
        }

        protected virtual void TestModeChanged()
        {
        }

        /// <summary>
        /// Overrides must call this so the data service subscription is removed.
        /// </summary>
        public override void Cleanup()
        {
            dataService.PropertyChanged -= dataService_PropertyChanged;
            base.Cleanup();
        }
    }
}

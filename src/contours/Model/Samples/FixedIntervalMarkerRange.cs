/*
 * Fills a property-grid dropdown with the marker intervals allowed for the selected profile's
 * fixed-interval sample frequency. The data service is fetched through the service locator on
 * every call.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using CyreNia.Services;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CyreNia.Model
{
	internal class FixedIntervalMarkerRange : IItemsSource
	{
		#region Implementation of IItemsSource

		public ItemCollection GetValues()
		{
			var markerRange = new ItemCollection();
			IDataService _data = ServiceLocator.Current.GetInstance<IDataService>();
			// With no selected profile or no fixed-interval sample, the dropdown is left empty.
			if (_data.SelectedProfile != null && _data.SelectedProfile.Fis != null)
			{
				var range = FrequencySample.MarkerIntervals(_data.SelectedProfile.Fis.Frequency);
				range.ForEach(x => markerRange.Add(x));
			}

			return markerRange;
		}
		#endregion
	}
}

using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The grid a take's points are edited in, as the points collection tells it of its changes.
    /// </summary>
    public interface IPointGrid
    {
        /// <summary>A change to the points is about to be made.</summary>
        void BeforeChange();

        /// <summary>The points were replaced as a whole.</summary>
        void AfterReset();

        /// <summary>The selection changed in the collection rather than in the grid.</summary>
        void SelectionChangedInModel();

        /// <summary>Brings a point into view.</summary>
        void ScrollTo(DataGridPoint point);
    }
}

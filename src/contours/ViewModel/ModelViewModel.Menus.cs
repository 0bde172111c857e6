using System;
using System.Collections.Generic;
using Media = System.Windows.Media;

namespace CyreNia.ViewModel
{
    /// <summary>One entry of a right-click menu on the 3-D view.</summary>
    public sealed class ModelMenuItem
    {
        #region Constructors

        /// <summary>
        /// Private so that only Separator builds an item without a header. Every item starts
        /// enabled, with an empty submenu.
        /// </summary>
        private ModelMenuItem()
        {
            IsEnabled = true;
            Items = new List<ModelMenuItem>();
        }

        public ModelMenuItem(string header, string icon, Action run) : this()
        {
            Header = header;
            Icon = icon;
            Run = run;
        }

        /// <summary>
        /// A separator has no header, icon or action; ToString shows it as "-".
        /// </summary>
        public static ModelMenuItem Separator() => new ModelMenuItem { IsSeparator = true };

        #endregion

        #region Properties

        public string Header { get; private set; }
        public string Icon { get; private set; }

        /// <summary>The item's axis colour, when it has one: both menus' axis entries carry it.</summary>
        public Media.Brush Dot { get; set; }
        public Action Run { get; private set; }
        public bool IsEnabled { get; set; }
        public bool IsSeparator { get; private set; }

        /// <summary>Filled by the handler: a submenu opens where one is given.</summary>
        public IList<ModelMenuItem> Items { get; private set; }

        #endregion
        #region Methods

        public override string ToString() => IsSeparator ? "-" : Header;

        #endregion
    }

    /// <summary>
    /// What the view is about to show, handed to the handler that fills it: the menu
    /// items, between the fixed ones that go last. A clone for each press: the view's
    /// binding strips Items and IsEnabled in place, so the real list is never bound.
    /// </summary>
    public sealed class ModelMenuEventArgs : EventArgs
    {
        #region Constructors

        /// <summary>
        /// The list is kept as given, not copied, so the handler's additions land in the caller's
        /// list.
        /// </summary>
        public ModelMenuEventArgs(IList<ModelMenuItem> items)
        {
            Items = items;
        }

        #endregion

        #region Properties

        public IList<ModelMenuItem> Items { get; private set; }

        #endregion
    }
}

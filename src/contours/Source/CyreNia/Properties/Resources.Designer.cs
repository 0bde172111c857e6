namespace CyreNia.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode]
    public class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("CyreNia.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string Application_Axis_Ext
        {
            get { return ResourceManager.GetString("Application_Axis_Ext", resourceCulture); }
        }

        public static string Application_Ext
        {
            get { return ResourceManager.GetString("Application_Ext", resourceCulture); }
        }

        public static string Application_Name
        {
            get { return ResourceManager.GetString("Application_Name", resourceCulture); }
        }

        public static string AxisFileDialog_Ext_Filter
        {
            get { return ResourceManager.GetString("AxisFileDialog_Ext_Filter", resourceCulture); }
        }

        public static string ProfileFileDialog_Ext_Filter
        {
            get { return ResourceManager.GetString("ProfileFileDialog_Ext_Filter", resourceCulture); }
        }

        public static string ProjectFileDialog_Ext_Filter
        {
            get { return ResourceManager.GetString("ProjectFileDialog_Ext_Filter", resourceCulture); }
        }
    }
}

/*
 * A XAML markup extension that returns the DisplayName of the LocalizedDisplayAttribute on a named
 * property of the given Type, or an empty string when no such attribute is found.
 */
using System;
using System.Windows.Markup;

namespace CyreNia.Helpers
{
    public class LocalizedDisplayNameExtension : MarkupExtension
    {
        public LocalizedDisplayNameExtension()
        {
        }

        public LocalizedDisplayNameExtension(string propertyName)
        {
            PropertyName = propertyName;
        }

        public Type Type { get; set; }

        public string PropertyName { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            string name = string.Empty;

            // Both inputs must be set. This is the only failure that throws; the ones below all
            // end in an empty string.
            if (PropertyName == null || Type == null)
            {
                throw new InvalidOperationException("Inputs cannot be blank");
            }

            try
            {
                System.Reflection.PropertyInfo propInfo = Type.GetProperty(PropertyName);
                if (propInfo == null)
                {
                    throw new ArgumentException("Property does not exist");
                }

                // Reads only attributes declared on the property itself (inherit is false), and
                // uses the first if there are several.
                object[] attributes = propInfo.GetCustomAttributes(typeof(LocalizedDisplayAttribute), false);
                return attributes.Length > 0 ?
                    (attributes[0] as LocalizedDisplayAttribute).DisplayName : name;
            }
            catch
            {
                // This catch also takes the ArgumentException thrown above for a missing property,
                // so that case returns the empty string as well.
                return name;
            }
        }
    }
}

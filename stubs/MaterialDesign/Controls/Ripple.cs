// Stand-in for MaterialDesignThemes.Wpf.Ripple and RippleAssist (MaterialDesignInXaml toolkit), not the real
// library: written from how Contours uses them (RippleClipAssist finds the Ripple inside a button and refreshes
// its Clip binding; RowRipple sets RippleAssist.IsDisabled on a row). The stand-in Ripple draws no ripple: it
// only presents its content. IsDisabled is kept (and inherited down the tree) for whoever reads it.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class Ripple : ContentControl
    {
    }

    public static class RippleAssist
    {
        public static readonly DependencyProperty IsDisabledProperty = DependencyProperty.RegisterAttached(
            "IsDisabled", typeof(bool), typeof(RippleAssist),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetIsDisabled(DependencyObject element, bool value)
        {
            element.SetValue(IsDisabledProperty, value);
        }

        public static bool GetIsDisabled(DependencyObject element)
        {
            return (bool)element.GetValue(IsDisabledProperty);
        }
    }
}

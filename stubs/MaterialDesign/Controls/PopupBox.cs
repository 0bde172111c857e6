// Stand-in for MaterialDesignThemes.Wpf.PopupBox (MaterialDesignInXaml toolkit), not the real library: written
// from how Contours uses it (PopupBoxAssist reads IsPopupOpen and closes it through IsPopupOpenProperty;
// RowRipple tests `is PopupBox`). A plain toggle button showing the Content; while IsPopupOpen it opens a popup
// below it with the PopupContent. Clicking elsewhere closes the popup.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MaterialDesignThemes.Wpf
{
    public class PopupBox : ContentControl
    {
        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
            "IsPopupOpen", typeof(bool), typeof(PopupBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(
            "PopupContent", typeof(object), typeof(PopupBox), new PropertyMetadata(null));

        public PopupBox()
        {
            Template = MakeTemplate();
        }

        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }

        /// <summary>What the popup shows.</summary>
        public object PopupContent
        {
            get { return GetValue(PopupContentProperty); }
            set { SetValue(PopupContentProperty, value); }
        }

        private static ControlTemplate MakeTemplate()
        {
            var toggle = new FrameworkElementFactory(typeof(ToggleButton));
            toggle.SetValue(ContentControl.ContentProperty, new TemplateBindingExtension(ContentProperty));
            toggle.SetBinding(ToggleButton.IsCheckedProperty, OpenBinding());

            var popupContent = new FrameworkElementFactory(typeof(ContentPresenter));
            popupContent.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(PopupContentProperty));

            var box = new FrameworkElementFactory(typeof(Border));
            box.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey);
            box.SetResourceReference(Border.BorderBrushProperty, SystemColors.ActiveBorderBrushKey);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(Border.PaddingProperty, new Thickness(4));
            box.AppendChild(popupContent);

            var popup = new FrameworkElementFactory(typeof(Popup));
            // With StaysOpen false, this stub closes the popup only on a click outside it, so
            // clicking a button inside PopupContent leaves it open; the toolkit's PopupBox also
            // closes on such a click unless its own StaysOpen is set.
            popup.SetValue(Popup.StaysOpenProperty, false);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetBinding(Popup.IsOpenProperty, OpenBinding());
            popup.AppendChild(box);

            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(toggle);
            grid.AppendChild(popup);

            var template = new ControlTemplate(typeof(PopupBox));
            template.VisualTree = grid;
            return template;
        }

        private static Binding OpenBinding()
        {
            return new Binding("IsPopupOpen")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            };
        }
    }
}

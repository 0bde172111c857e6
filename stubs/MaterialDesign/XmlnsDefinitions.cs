// Stand-in for MaterialDesignThemes.Wpf (MaterialDesignInXaml toolkit), not the real library: the library is not
// served here. Maps the toolkit's XAML namespace onto the stand-in controls, so views can write
// xmlns:materialDesign="http://materialdesigninxaml.net/winfx/xaml/themes".
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

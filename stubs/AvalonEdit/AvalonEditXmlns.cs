// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), not the real library: the library is not served here.
// Maps the XAML namespace that AxisMotorView.xaml uses for avalonEdit:TextEditor.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

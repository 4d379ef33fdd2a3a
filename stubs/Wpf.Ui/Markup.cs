// STAND-IN for the WPF-UI library (Wpf.Ui.Markup and the XAML namespace mapping). The WPF-UI
// package is not served by the package registry here; written from the app's XAML and calls.
using System.Windows;
using System.Windows.Markup;
using Wpf.Ui.Controls;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
// Default styles of the controls live in Themes/Generic.xaml (it merges ControlsDictionary).
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Wpf.Ui.Markup;

/// <summary><c>{ui:SymbolIcon ArrowClockwise24}</c>: a new <see cref="Controls.SymbolIcon"/>.</summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension() { }

    public SymbolIconExtension(SymbolRegular symbol) => Symbol = symbol;

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    public bool Filled { get; set; }

    public double FontSize { get; set; } = 14;

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(Symbol, FontSize, Filled);
}

/// <summary>Default styles (keyed by type) of the Wpf.Ui controls; defined in ControlsDictionary.xaml.</summary>
public partial class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary() => InitializeComponent();
}

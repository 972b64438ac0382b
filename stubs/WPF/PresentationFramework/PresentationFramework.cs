// Stand-in for WPF's PresentationFramework: windows exist as a type so that code which may open
// one loads; no window can be shown here (no renderer).
namespace System.Windows
{
    public class Window : DependencyObject { }
}

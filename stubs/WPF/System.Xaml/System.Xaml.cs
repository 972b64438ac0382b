// Stand-in for WPF's System.Xaml: the interface that compiled XAML windows implement.
namespace System.Windows.Markup
{
    public interface IComponentConnector
    {
        void Connect(int connectionId, object target);
        void InitializeComponent();
    }
}

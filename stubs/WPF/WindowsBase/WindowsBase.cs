// Stand-in for WPF's WindowsBase: geometry values, freezable objects and a dispatcher that runs
// what it is given at once (no message loop here).
namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class DependencyObject { }

    public abstract class Freezable : DependencyObject
    {
        public bool IsFrozen { get; private set; }
        /// <summary>
        /// Freezing here always succeeds and setters keep working afterwards; WPF throws when an
        /// object can't freeze or a frozen one is changed.
        /// </summary>
        public void Freeze() => IsFrozen = true;
    }
}

namespace System.Windows.Threading
{
    public sealed class DispatcherOperation { }

    public sealed class Dispatcher
    {
        [ThreadStatic] private static Dispatcher _current;

        public static Dispatcher CurrentDispatcher => _current ??= new Dispatcher();

        public DispatcherOperation BeginInvoke(Delegate method, params object[] args)
        {
            method.DynamicInvoke(args);
            return new DispatcherOperation();
        }
    }
}

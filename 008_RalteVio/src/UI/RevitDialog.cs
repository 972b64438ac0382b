/*
 * Shows a WPF window as a modal dialog, owned either by a native window handle or by another WPF
 * window. Each overload centres the window through Theme.EnsureCentered and returns the ShowDialog
 * result.
 */
namespace RalteVio.UI
{
    internal static class RevitDialog
    {
        public static bool? Show(System.Windows.Window window, System.IntPtr ownerHandle)
        {
            if (window == null) throw new System.ArgumentNullException(nameof(window));
            // A raw handle cannot go into Window.Owner, so it is attached through
            // WindowInteropHelper. A zero handle, like a null owner below, leaves the dialog
            // without an owner.
            if (ownerHandle != System.IntPtr.Zero)
            {
                new System.Windows.Interop.WindowInteropHelper(window).Owner = ownerHandle;
            }
            Theme.EnsureCentered(window);
            return window.ShowDialog();
        }

        public static bool? Show(System.Windows.Window window, System.Windows.Window owner)
        {
            if (window == null) throw new System.ArgumentNullException(nameof(window));
            if (owner != null)
            {
                window.Owner = owner;
            }
            Theme.EnsureCentered(window);
            return window.ShowDialog();
        }
    }
}

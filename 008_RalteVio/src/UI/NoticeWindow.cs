using System;
using System.Windows;

namespace RalteVio.UI;

public partial class NoticeWindow : Window
{
    public NoticeWindow(string title, string message)
    {
        InitializeComponent();
        // A blank or whitespace-only title falls back to the fixed caption; otherwise it is
        // trimmed, so "  Error " shows as "Error".
        Title = string.IsNullOrWhiteSpace(title) ? "ZALLAVEL.BIM" : title.Trim();
        // A null message shows as empty text.
        MessageText.Text = message ?? string.Empty;
    }

    public static void Show(nint ownerHandle, string title, string message)
    {
        RevitDialog.Show(new NoticeWindow(title, message), ownerHandle);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            // Модальные диалоги Revit/WPF иногда закрываются иначе. Не роняем команду из-за закрытия окна.
        }

        // Close runs even when setting DialogResult threw, so the window still shuts.
        Close();
    }
}

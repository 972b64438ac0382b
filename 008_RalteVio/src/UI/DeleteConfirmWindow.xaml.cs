using System;
using System.Windows;

namespace RalteVio.UI;

/// <summary>Asks before a protected delete goes on; Cancel (the default) keeps the elements.</summary>
public partial class DeleteConfirmWindow : Window
{
    public DeleteConfirmWindow(string[] reasons)
    {
        InitializeComponent();
        ReasonsList.ItemsSource = reasons ?? Array.Empty<string>();
    }

    public static bool Confirm(nint ownerHandle, string[] reasons)
    {
        return RevitDialog.Show(new DeleteConfirmWindow(reasons), ownerHandle) == true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}

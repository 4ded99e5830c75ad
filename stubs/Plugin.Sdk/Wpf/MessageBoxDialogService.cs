/*
 * Stand-in for the maker's SDK (WPF part): a dialog service that shows a message box. The WPF call
 * sits in a nested class, so creating the service loads no WPF type; only showing a message does.
 */
using System.Windows;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.Sdk.Wpf.Services;

/// <summary>Shows messages in a WPF message box.</summary>
public sealed class MessageBoxDialogService : IDialogService
{
    /// <inheritdoc />
    public void ShowMessage(string message, string title = null) => Box.Show(message, title ?? string.Empty);

    private static class Box
    {
        public static void Show(string message, string title) => MessageBox.Show(message, title);
    }
}

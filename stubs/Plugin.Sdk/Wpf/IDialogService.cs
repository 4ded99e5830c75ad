/*
 * Stand-in for the maker's SDK (WPF part): the interface of a service that shows messages to the
 * user. It names no WPF type, so it can be passed around where WPF does not run.
 */
namespace Plugin.Sdk.Wpf.Interfaces;

/// <summary>Shows messages to the user.</summary>
public interface IDialogService
{
    /// <summary>Shows a message and waits until the user closes it.</summary>
    void ShowMessage(string message, string title = null);
}

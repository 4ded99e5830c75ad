/*
 * Stand-in for the maker's SDK (WPF part): the ReactiveUI screen behind an AppRouter window. The
 * window is kept in an untyped field, so this class can be created where WPF does not run.
 */
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels;

/// <summary>A routing screen whose view is an <see cref="AppRouter"/> window.</summary>
public class AppRouterScreen : IScreen
{
    private object _view;

    /// <inheritdoc />
    public RoutingState Router { get; } = new();

    /// <summary>The window showing this screen, or null.</summary>
    public AppRouter View
    {
        get => (AppRouter)_view;
        set => _view = value;
    }
}

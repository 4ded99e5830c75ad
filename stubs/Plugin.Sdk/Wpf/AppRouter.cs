/*
 * Stand-in for the maker's SDK (WPF part): a window that shows the view of the router's current
 * view model, found through ReactiveUI's view locator. Code only, no XAML.
 */
using System;
using System.Windows;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Views;

/// <summary>A window hosting the screens of an <see cref="AppRouterScreen"/>.</summary>
public class AppRouter : Window
{
    private readonly IDisposable _subscription;

    /// <summary>Creates the window for the screen and makes it the screen's view.</summary>
    public AppRouter(AppRouterScreen screen)
    {
        Screen = screen ?? throw new ArgumentNullException(nameof(screen));
        screen.View = this;
        Width = 800;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _subscription = screen.Router.CurrentViewModel.Subscribe(new ViewModelObserver(this));
        Closed += (_, _) => _subscription.Dispose();
    }

    /// <summary>The screen whose router this window follows.</summary>
    public AppRouterScreen Screen { get; }

    private void Show(IRoutableViewModel viewModel)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => Show(viewModel));
            return;
        }

        if (viewModel == null)
        {
            Content = null;
            DataContext = null;
            return;
        }

        var view = ViewLocator.Current.ResolveView(viewModel)
                   ?? throw new InvalidOperationException($"No view registered for {viewModel.GetType()}.");
        view.ViewModel = viewModel;
        DataContext = viewModel;
        Content = view;
    }

    private sealed class ViewModelObserver : IObserver<IRoutableViewModel>
    {
        private readonly AppRouter _window;

        public ViewModelObserver(AppRouter window) => _window = window;

        public void OnNext(IRoutableViewModel value) => _window.Show(value);

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}

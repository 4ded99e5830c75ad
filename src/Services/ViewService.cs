using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Plugin.App.Exceptions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Services
{
    /// <summary>
    /// The plugin's windows. Each window runs on its own STA thread and the caller is blocked until
    /// it closes. WPF does not run everywhere the plugin does, so this class holds no WPF-typed
    /// field and every WPF call sits in the nested <see cref="WindowHost"/> class, which is loaded only
    /// when a window is shown.
    /// </summary>
    public class ViewService : IViewService
    {
        #region Поля

        private const string Caption = "Coupon service";

        private readonly ILogger _logger;
        private readonly RemoteConfigurationService<PluginConfiguration> _configurationService;

        #endregion

        #region Конструктор

        /// <param name="logger">Логгер</param>
        /// <param name="configurationService">Настройки плагина; сохраняются окном настроек</param>
        public ViewService(ILogger logger, RemoteConfigurationService<PluginConfiguration> configurationService)
        {
            _logger = logger;
            _configurationService = configurationService;
        }

        #endregion

        #region IViewService

        /// <inheritdoc />
        public string ShowScanWindow()
        {
            try
            {
                return WindowHost.ShowScan();
            }
            catch (Exception e)
            {
                _logger?.Error(e, "[{class}.{method}] failed", nameof(ViewService), nameof(ShowScanWindow));
                return null;
            }
        }

        /// <inheritdoc />
        public AddPositionResult ShowAddPositionWindow(IOperationService operationService, IOrder order,
            ICredentials credentials, IReadOnlyList<CouponDetail> couponDetails, Coupon coupon)
        {
            AddPositionResult result = null;
            Exception error = null;
            // The first callback decides the outcome; the window is closed right after it.
            var aggregate = new AddedProductAggregate
            {
                Order = order,
                CouponDetailList = couponDetails,
                Result = r => result ??= r,
                OnError = e => error ??= e
            };

            WindowHost.ShowAddPosition("Coupon " + coupon?.Number, _logger, operationService, credentials, aggregate);

            if (error != null && result == null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return result ?? throw new CancelOperationException("The window was closed without a choice");
        }

        /// <inheritdoc />
        public void ShowErrorWindow(string message) => ShowMessage(message, true);

        /// <inheritdoc />
        public void ShowAttentionWindow() =>
            ShowMessage("The order was brought back to the dishes picked for the coupon.", false);

        /// <inheritdoc />
        public void ShowConfigurationWindow()
        {
            try
            {
                var configuration = WindowHost.ShowConfiguration(_configurationService.Get());
                if (configuration == null)
                    return;
                // Saved on the caller's thread once the window is gone: Save raises Changed, and
                // MessageBusHandler reconnects in its subscriber.
                _configurationService.Save(configuration);
                _logger?.Information("[{class}.{method}] configuration saved", nameof(ViewService),
                    nameof(ShowConfigurationWindow));
            }
            catch (Exception e)
            {
                _logger?.Error(e, "[{class}.{method}] failed", nameof(ViewService), nameof(ShowConfigurationWindow));
                ShowErrorWindow("The configuration was not saved: " + e.Message);
            }
        }

        private void ShowMessage(string message, bool isError)
        {
            try
            {
                WindowHost.ShowMessage(message, Caption, isError);
            }
            catch (Exception e)
            {
                _logger?.Error(e, "[{class}.{method}] failed to show: {message}", nameof(ViewService),
                    nameof(ShowMessage), message);
            }
        }

        #endregion

        #region Windows

        /// <summary>
        /// All WPF work. Its methods are not inlined, so the service's own methods reference no WPF
        /// type and fail (and log) only when a window is asked for where WPF is missing.
        /// </summary>
        private static class WindowHost
        {
            private static readonly object InitLock = new object();
            /// <summary>
            /// SimpleResourceService, kept untyped so loading this class needs no WPF type
            /// </summary>
            private static object _resourceService;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string ShowScan()
            {
                string code = null;
                ShowRouted("Scan coupon", (screen, close) => new ScanHandlingViewModel(screen,
                    value => { code = value; close(); }, close));
                return code;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void ShowAddPosition(string title, ILogger logger, IOperationService operationService,
                ICredentials credentials, AddedProductAggregate aggregate)
            {
                ShowRouted(title, (screen, close) =>
                {
                    // The view model reports through the callbacks and its Close does not close the
                    // window, so the window is closed here after either callback.
                    var result = aggregate.Result;
                    var onError = aggregate.OnError;
                    aggregate.Result = r => { result(r); close(); };
                    aggregate.OnError = e => { onError(e); close(); };
                    return new AddedProductToOrderViewModel(screen, logger, operationService, credentials, aggregate);
                });
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static PluginConfiguration ShowConfiguration(PluginConfiguration current)
            {
                PluginConfiguration saved = null;
                ShowRouted("Coupon service configuration", (screen, close) => new ConfigurationViewModel(screen,
                    current, configuration => { saved = configuration; close(); }, close));
                return saved;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void ShowMessage(string message, string caption, bool isError)
            {
                RunSta(() => MessageBox.Show(message ?? string.Empty, caption, MessageBoxButton.OK,
                    isError ? MessageBoxImage.Error : MessageBoxImage.Warning));
            }

            /// <summary>
            /// Shows an AppRouter window navigated to the view model that <paramref name="create"/>
            /// builds; the view model gets a close action that closes the window after the current
            /// command.
            /// </summary>
            private static void ShowRouted(string title, Func<IScreen, Action, IRoutableViewModel> create)
            {
                RunSta(() =>
                {
                    Initialize();
                    // Without the WPF part of ReactiveUI the main thread scheduler is the thread
                    // pool; commands must raise CanExecuteChanged on this window's thread.
                    var previousScheduler = RxApp.MainThreadScheduler;
                    RxApp.MainThreadScheduler = new System.Reactive.Concurrency.DispatcherScheduler(Dispatcher.CurrentDispatcher);
                    IRoutableViewModel viewModel = null;
                    try
                    {
                        var screen = new AppRouterScreen();
                        var window = new AppRouter(screen)
                        {
                            Title = title,
                            Topmost = true,
                            SizeToContent = SizeToContent.WidthAndHeight
                        };
                        Exception failure = null;
                        var closed = false;
                        window.Closed += (_, _) => closed = true;
                        void Close() => window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!closed) window.Close();
                        }));
                        viewModel = create(screen, Close);
                        using (screen.Router.Navigate.ThrownExceptions.Subscribe(e => { failure = e; Close(); }))
                        {
                            screen.Router.Navigate.Execute(viewModel).Subscribe(_ => { }, _ => { });
                            window.ShowDialog();
                        }

                        if (failure != null)
                            ExceptionDispatchInfo.Capture(failure).Throw();
                    }
                    finally
                    {
                        (viewModel as IDisposable)?.Dispose();
                        RxApp.MainThreadScheduler = previousScheduler;
                    }
                });
            }

            /// <summary>
            /// On first show: the resources, and the views registered for the view locator.
            /// </summary>
            private static void Initialize()
            {
                lock (InitLock)
                {
                    if (_resourceService != null)
                        return;
                    Locator.CurrentMutable.Register(() => new ScanHandlingView(), typeof(IViewFor<ScanHandlingViewModel>));
                    Locator.CurrentMutable.Register(() => new AddedProductToOrderView(),
                        typeof(IViewFor<AddedProductToOrderViewModel>));
                    Locator.CurrentMutable.Register(() => new ConfigurationView(), typeof(IViewFor<ConfigurationViewModel>));
                    _resourceService = new SimpleResourceService();
                }
            }

            /// <summary>
            /// Runs the action on a new STA thread, waits for it and rethrows its exception.
            /// </summary>
            private static void RunSta(Action action)
            {
                Exception error = null;
                var thread = new Thread(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        Dispatcher.CurrentDispatcher.InvokeShutdown();
                    }
                }) { IsBackground = true, Name = "Plugin window" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                if (error != null)
                    ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        #endregion
    }
}

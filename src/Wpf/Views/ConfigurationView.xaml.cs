using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Configuration editor. PasswordBox.Password cannot be bound, so it is copied from the view
    /// model when set and back on every change.
    /// </summary>
    public partial class ConfigurationView : UserControl, IViewFor<ConfigurationViewModel>
    {
        private ConfigurationViewModel _viewModel;

        public ConfigurationView()
        {
            InitializeComponent();
            // The router window may set only DataContext; the view model is taken from it then.
            DataContextChanged += (_, e) =>
            {
                if (e.NewValue is ConfigurationViewModel vm && vm != _viewModel)
                    ViewModel = vm;
            };
        }

        /// <inheritdoc />
        public ConfigurationViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                _viewModel = value;
                DataContext = value;
                PasswordBox.Password = value?.MessageBusPassword ?? string.Empty;
            }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ConfigurationViewModel)value;
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
                _viewModel.MessageBusPassword = PasswordBox.Password;
        }
    }
}

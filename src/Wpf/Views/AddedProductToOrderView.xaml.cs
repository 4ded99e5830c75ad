using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Dishes granted by a coupon: per campaign its description and positions with select, minus
    /// and plus; Apply and Cancel end the window through the view model's callbacks.
    /// </summary>
    public partial class AddedProductToOrderView : UserControl, IViewFor<AddedProductToOrderViewModel>
    {
        private AddedProductToOrderViewModel _viewModel;

        public AddedProductToOrderView()
        {
            InitializeComponent();
        }

        /// <inheritdoc />
        public AddedProductToOrderViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                _viewModel = value;
                DataContext = value;
            }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (AddedProductToOrderViewModel)value;
        }
    }
}

using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Coupon code entry; the text box takes focus so a keyboard-wedge scanner types into it and
    /// its trailing Enter presses OK.
    /// </summary>
    public partial class ScanHandlingView : UserControl, IViewFor<ScanHandlingViewModel>
    {
        private ScanHandlingViewModel _viewModel;

        public ScanHandlingView()
        {
            InitializeComponent();
            Loaded += (_, _) => ScanBox.Focus();
        }

        /// <inheritdoc />
        public ScanHandlingViewModel ViewModel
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
            set => ViewModel = (ScanHandlingViewModel)value;
        }
    }
}

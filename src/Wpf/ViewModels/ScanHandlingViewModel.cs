using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Screen that takes a coupon code, typed or read by a keyboard-wedge scanner; OK hands the
    /// trimmed code to the callback, Cancel calls the cancel callback.
    /// </summary>
    public class ScanHandlingViewModel : ReactiveObject, IRoutableViewModel
    {
        #region Property

        private string _scanValue;

        /// <summary>
        /// Введённый или отсканированный код
        /// </summary>
        public string ScanValue
        {
            get => _scanValue;
            set => this.RaiseAndSetIfChanged(ref _scanValue, value);
        }

        public ReactiveCommand<Unit, Unit> OkCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public IScreen HostScreen { get; }
        public string UrlPathSegment { get; } = "ScanHandlingViewModel";

        #endregion

        #region Constructor

        /// <param name="screen">Экран окна</param>
        /// <param name="onOk">Получает код</param>
        /// <param name="onCancel">Отмена</param>
        public ScanHandlingViewModel(IScreen screen, Action<string> onOk, Action onCancel)
        {
            HostScreen = screen;
            // OK stays disabled until something other than blanks is entered.
            var canOk = this.WhenAnyValue(x => x.ScanValue).Select(x => !string.IsNullOrWhiteSpace(x));
            OkCommand = ReactiveCommand.Create(() => onOk?.Invoke(ScanValue.Trim()), canOk);
            CancelCommand = ReactiveCommand.Create(() => onCancel?.Invoke());
        }

        #endregion
    }
}

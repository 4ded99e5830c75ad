using System;
using System.Reactive;
using System.Reactive.Linq;
using Plugin.App.Helpers;
using Plugin.App.Models.Client;
using ReactiveUI;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Screen that edits the plugin configuration. Save is enabled only while the host name passes
    /// StringHelper.TryNormalize and the port is 1..65535; it hands a copy of the configuration, with
    /// the terminal identifiers kept, to the save callback.
    /// </summary>
    public class ConfigurationViewModel : ReactiveObject, IRoutableViewModel
    {
        #region Property

        private readonly PluginConfiguration _source;
        private string _hostName;
        private string _messageBusAddress;
        private string _messageBusPort;
        private string _messageBusLogin;
        private string _messageBusPassword;
        private bool _isDebug;
        private string _errorMessage;

        /// <summary>Адрес сервера купонов</summary>
        public string HostName
        {
            get => _hostName;
            set => this.RaiseAndSetIfChanged(ref _hostName, value);
        }

        /// <summary>Адрес шины сообщений</summary>
        public string MessageBusAddress
        {
            get => _messageBusAddress;
            set => this.RaiseAndSetIfChanged(ref _messageBusAddress, value);
        }

        /// <summary>Порт шины сообщений, как введён</summary>
        public string MessageBusPort
        {
            get => _messageBusPort;
            set => this.RaiseAndSetIfChanged(ref _messageBusPort, value);
        }

        /// <summary>Логин шины сообщений</summary>
        public string MessageBusLogin
        {
            get => _messageBusLogin;
            set => this.RaiseAndSetIfChanged(ref _messageBusLogin, value);
        }

        /// <summary>Пароль шины сообщений</summary>
        public string MessageBusPassword
        {
            get => _messageBusPassword;
            set => this.RaiseAndSetIfChanged(ref _messageBusPassword, value);
        }

        /// <summary>Отладочное логирование</summary>
        public bool IsDebug
        {
            get => _isDebug;
            set => this.RaiseAndSetIfChanged(ref _isDebug, value);
        }

        /// <summary>Ошибка ввода; пусто, если всё верно</summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            private set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
        }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public IScreen HostScreen { get; }
        public string UrlPathSegment { get; } = "ConfigurationViewModel";

        #endregion

        #region Constructor

        /// <param name="screen">Экран окна</param>
        /// <param name="configuration">Текущие настройки; не изменяются</param>
        /// <param name="onSave">Получает новые настройки</param>
        /// <param name="onCancel">Отмена</param>
        public ConfigurationViewModel(IScreen screen, PluginConfiguration configuration,
            Action<PluginConfiguration> onSave, Action onCancel)
        {
            HostScreen = screen;
            _source = configuration ?? new PluginConfiguration();
            _hostName = _source.HostName;
            _messageBusAddress = _source.MessageBusAddress;
            _messageBusPort = _source.MessageBusPort.ToString();
            _messageBusLogin = _source.MessageBusLogin;
            _messageBusPassword = _source.MessageBusPassword;
            _isDebug = _source.IsDebug;

            var canSave = this.WhenAnyValue(x => x.HostName, x => x.MessageBusPort, Validate)
                .Do(error => ErrorMessage = error)
                .Select(string.IsNullOrEmpty);
            SaveCommand = ReactiveCommand.Create(() => onSave?.Invoke(BuildConfiguration()), canSave);
            CancelCommand = ReactiveCommand.Create(() => onCancel?.Invoke());
        }

        #endregion

        #region Handler

        /// <summary>Текст ошибки ввода или null</summary>
        public static string Validate(string hostName, string port)
        {
            if (!StringHelper.TryNormalize(hostName, out _, out _))
                return "Coupon service address is not a valid host name or URL.";
            if (!int.TryParse(port, out var value) || value < 1 || value > 65535)
                return "Message bus port must be a number from 1 to 65535.";
            return null;
        }

        /// <summary>
        /// Copy of the source configuration with the edited fields; the host name is stored as its
        /// normalized URI (scheme added when missing), without the trailing slash.
        /// </summary>
        public PluginConfiguration BuildConfiguration()
        {
            var hostName = StringHelper.TryNormalize(HostName, out var uri, out _)
                ? uri.ToString().TrimEnd('/')
                : HostName;
            return new PluginConfiguration
            {
                HostName = hostName,
                MessageBusAddress = MessageBusAddress?.Trim(),
                MessageBusPort = int.TryParse(MessageBusPort, out var port) ? port : _source.MessageBusPort,
                MessageBusLogin = MessageBusLogin,
                MessageBusPassword = MessageBusPassword,
                IsDebug = IsDebug,
                SalePointId = _source.SalePointId,
                TerminalGroupId = _source.TerminalGroupId,
                TerminalId = _source.TerminalId
            };
        }

        #endregion
    }
}

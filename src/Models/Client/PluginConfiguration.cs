using System;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// Настройки плагина.
    /// </summary>
    public class PluginConfiguration
    {
        /// <summary>
        /// Адрес сервера маркетинговых услуг
        /// </summary>
        public string? HostName { get; set; }

        /// <summary>
        /// FQDN шины сообщений для получения событий.
        /// </summary>
        public string? MessageBusAddress { get; set; }

        /// <summary>
        /// Номер порта шины сообщений для получения событий.
        /// </summary>
        public int MessageBusPort { get; set; }

        /// <summary>
        /// Логин шины сообщений для получения событий.
        /// </summary>
        public string? MessageBusLogin { get; set; }

        /// <summary>
        /// Пароль шины сообщений для получения событий.
        /// </summary>
        public string? MessageBusPassword { get; set; }

        /// <summary>
        /// Id точки продаж
        /// </summary>
        public Guid SalePointId { get; set; }

        /// <summary>
        /// Id тергминальной группы.
        /// </summary>
        public Guid TerminalGroupId { get; set; }

        /// <summary>
        /// Id терминала.
        /// </summary>
        public Guid TerminalId { get; set; }

        /// <summary>
        /// Debug
        /// </summary>
        public bool IsDebug { get; set; }
    }
}

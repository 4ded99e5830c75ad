/*
 * Provides the plugin configuration under the file name coupon_service_conf.json, with defaults
 * built from the terminal information. The defaults point at the production host and message bus,
 * set debug logging off, and take the sale point, terminal group and terminal ids from
 * GeneralTerminalInfo.
 */
using System;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services
{
    public class PluginConfigurationService : RemoteConfigurationService<PluginConfiguration>
    {
        private readonly GeneralTerminalInfo _terminalInfo;
        private readonly IOperationService _operationService;

        public PluginConfigurationService(GeneralTerminalInfo terminalInfo, IOperationService operationService)
        {
            _terminalInfo = terminalInfo;
            _operationService = operationService;
        }

        protected override string ConfigFileName => "coupon_service_conf.json";

        protected override PluginConfiguration GetDefaultConfig()
        {
            _operationService.GetHostRestaurant();
            
            // A missing RestaurantDepartmentId becomes Guid.Empty. That value is then used as the
            // sale point id in the MessageBusHandler routing key and client properties.
            return new PluginConfiguration
            {
                HostName = @"https://refill.prod.braleria.example",
                MessageBusAddress = @"refill.prod.braleria.example",
                MessageBusPassword = @"<message-bus-password>",
                MessageBusPort = 5524,
                SalePointId = _terminalInfo.RestaurantDepartmentId ?? Guid.Empty,
                TerminalGroupId = _terminalInfo.TerminalsGroupId,
                TerminalId = _terminalInfo.TerminalId,
                MessageBusLogin = "refill",
                IsDebug = false
            };
        }
    }
}

/*
 * Stand-in for the maker's SDK: the terminal's identity as read from the host, and the options of
 * an external data write.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace Plugin.Sdk.Models
{
    /// <summary>Identity of the terminal the plugin runs on.</summary>
    public sealed class GeneralTerminalInfo
    {
        /// <summary>Reads the identity from the host's restaurant.</summary>
        public GeneralTerminalInfo(IOperationService operationService)
        {
            var restaurant = (operationService ?? throw new ArgumentNullException(nameof(operationService)))
                .GetHostRestaurant();
            RestaurantDepartmentId = restaurant.DepartmentId;
            TerminalsGroupId = restaurant.TerminalGroupId;
            TerminalId = restaurant.TerminalId;
        }

        /// <summary>Department (sale point) id, or null.</summary>
        public Guid? RestaurantDepartmentId { get; }

        /// <summary>Terminal group id.</summary>
        public Guid TerminalsGroupId { get; }

        /// <summary>Terminal id.</summary>
        public Guid TerminalId { get; }
    }
}

namespace Plugin.Sdk.Models.CacheOptions
{
    /// <summary>How an external data value is written.</summary>
    public sealed class ExternalDataCacheOptions
    {
        /// <summary>Whether the value is public (visible outside the plugin); default false.</summary>
        public bool IsPublic { get; set; }

        /// <summary>Operation service to write through; null for the service's default.</summary>
        public IOperationService OperationService { get; set; }

        /// <summary>Credentials to submit with; null for the service's default.</summary>
        public ICredentials Credentials { get; set; }
    }
}

/*
 * Stand-in for the host's API: small data types (entity change arguments, credentials, point of
 * sale and restaurant).
 */
using System;

namespace Resto.Front.Api.Data.Common
{
    /// <summary>Carries an entity that changed.</summary>
    public sealed class EntityChangedEventArgs<T>
    {
        /// <summary>Creates the arguments.</summary>
        public EntityChangedEventArgs(T entity) => Entity = entity;

        /// <summary>The entity after the change.</summary>
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    /// <summary>Proof that a user signed in; needed to change orders.</summary>
    public interface ICredentials
    {
        /// <summary>Name of the signed-in user.</summary>
        string UserName { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    /// <summary>A point of sale (cash register).</summary>
    public interface IPointOfSale
    {
        /// <summary>Point of sale id.</summary>
        Guid Id { get; }

        /// <summary>Point of sale name.</summary>
        string Name { get; }
    }

    /// <summary>The restaurant the host runs in, with the terminal's identity.</summary>
    public interface IRestaurant
    {
        /// <summary>Restaurant id.</summary>
        Guid Id { get; }

        /// <summary>Restaurant name.</summary>
        string Name { get; }

        /// <summary>Department (sale point) id, or null.</summary>
        Guid? DepartmentId { get; }

        /// <summary>Terminal group id.</summary>
        Guid TerminalGroupId { get; }

        /// <summary>Terminal id.</summary>
        Guid TerminalId { get; }
    }
}

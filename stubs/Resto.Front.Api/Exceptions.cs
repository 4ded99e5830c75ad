/*
 * Stand-in for the host's API: the exception thrown when an order is held by someone else.
 */
using System;

namespace Resto.Front.Api.Exceptions;

/// <summary>Thrown when an entity is being changed elsewhere.</summary>
public class EntityAlreadyInUseException : Exception
{
    /// <summary>Creates the exception.</summary>
    public EntityAlreadyInUseException(Guid entityId)
        : base($"Entity {entityId} is already in use.")
    {
        EntityId = entityId;
    }

    /// <summary>Id of the entity in use.</summary>
    public Guid EntityId { get; }
}

/*
 * Exception that can carry the id and type of the entity it concerns. Only the two-argument
 * constructor sets them; the other constructors leave both null.
 */
using System;

namespace Plugin.App.Exceptions;

/// <summary>
/// Ошибка сущности
/// </summary>
public class EntityException : Exception
{
    /// <summary>
    /// Идентификатор сущности
    /// </summary>
    public object EntityId { get; }

    /// <summary>
    /// Тип сущности
    /// </summary>
    public Type EntityType { get; }

    /// <inheritdoc />
    public EntityException()
    {
    }

    /// <inheritdoc />
    public EntityException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public EntityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <param name="entityId">Идентификатор сущности</param>
    /// <param name="entityType">Тип сущности</param>
    /// <inheritdoc />
    public EntityException(object entityId, Type entityType)
        : base($"Entity [{entityType.Name}] with id [{entityId}] is failed")
    {
        // entityType must not be null, because its Name is read to build the message before these
        // assignments.
        EntityId = entityId;
        EntityType = entityType;
    }
}

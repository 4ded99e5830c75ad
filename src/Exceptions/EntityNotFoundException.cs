/*
 * Same shape as EntityException but for a missing entity, with a message ending in "not found". It
 * derives from Exception directly, so catching EntityException does not catch it.
 */
using System;

namespace Plugin.App.Exceptions;

/// <summary>
/// Ошибка в случае когда сущность не найдена
/// </summary>
public class EntityNotFoundException : Exception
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
    public EntityNotFoundException()
    {
    }

    /// <inheritdoc />
    public EntityNotFoundException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public EntityNotFoundException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <param name="entityId">Идентификатор сущности</param>
    /// <param name="entityType">Тип сущности</param>
    /// <inheritdoc />
    public EntityNotFoundException(object entityId, Type entityType)
        : base($"Entity [{entityType.Name}] with id [{entityId}] not found")
    {
        // Set only here; with the other constructors EntityId and EntityType stay null, and a null
        // entityType throws while the message is built.
        EntityId = entityId;
        EntityType = entityType;
    }
}

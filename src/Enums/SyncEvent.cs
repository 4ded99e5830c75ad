namespace Plugin.App.Enums;

/// <summary>
/// Типы событий
/// </summary>
public enum SyncEvent
{
    /// <summary>
    /// Создание
    /// </summary>
    Create,

    /// <summary>
    /// Обновление
    /// </summary>
    Update,

    /// <summary>
    /// Удаление
    /// </summary>
    Delete
}

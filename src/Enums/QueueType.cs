namespace Plugin.App.Enums;

/// <summary>
/// Типы запросов
/// </summary>
public enum QueueType
{
    /// <summary>
    /// Запрос на создание
    /// </summary>
    Create,

    /// <summary>
    /// Запрос на обновление
    /// </summary>
    Update,

    /// <summary>
    /// Запрос на возврат
    /// </summary>
    Refund
}

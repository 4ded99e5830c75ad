namespace Plugin.App.Enums;

/// <summary>
/// Тип ошибки
/// </summary>
public enum ErrorType
{
    /// <summary>
    /// Создаваемая сущность уже существует
    /// </summary>
    DocumentAlreadyExistsException,
}

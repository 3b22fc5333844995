namespace PelmeTro.Communication.Core;

/// <summary>
/// P12-10: настройки хранилища вложений — корневой каталог файлов и изображений.
/// </summary>
public class FileStorageOptions
{
    public string RootPath { get; set; } = string.Empty;
}

namespace PelmeTro.Communication.Core;

/// <summary>
/// Настройки хранилища вложений — корневой каталог файлов и изображений.
/// </summary>
public class FileStorageOptions
{
    /// <summary>
    /// Base directory; the files and images subfolders are created beneath it.
    /// </summary>
    public string RootPath { get; set; } = string.Empty;
}

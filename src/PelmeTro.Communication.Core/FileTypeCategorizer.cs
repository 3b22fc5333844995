/*
 * Maps a file name to a FileType category by its last extension, ignoring case.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Core;

/// <summary>Определяет категорию файла по расширению.</summary>
public static class FileTypeCategorizer
{
    public static FileType Categorize(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return FileType.Other;

        // Only the last extension counts, and it is lowercased, so "Photo.JPG" is Image and
        // "backup.tar.gz" is Archive via ".gz". A name with no extension gives an empty string and
        // falls through to Other.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".ico" or ".jpeg" or ".webp" => FileType.Image,
            ".pdf" or ".ppt" or ".doc" or ".txt" or ".rtf" or ".odt" or ".xls"
                or ".csv" or ".docx" or ".xlsx" or ".pptx" or ".md" => FileType.Document,
            ".bz2" or ".tar" or ".rar" or ".zip" or ".7z" or ".gz" or ".xz" => FileType.Archive,
            ".jar" or ".ps1" or ".bat" or ".scr" or ".dll" or ".reg" or ".cmd"
                or ".com" or ".exe" or ".vbs" or ".msi" or ".apk" or ".lnk" or ".sh" or ".js" => FileType.Executable,
            _ => FileType.Other
        };
    }

    public static bool IsImage(FileType type) => type == FileType.Image;
}

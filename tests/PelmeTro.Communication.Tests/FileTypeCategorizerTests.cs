/*
 * Checks that the categorizer picks a FileType from the file name's extension regardless of case,
 * handles a double extension such as backup.tar.gz, and falls back to Other for unknown, missing
 * or blank extensions.
 */
using PelmeTro.Communication.Core;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Tests;

public class FileTypeCategorizerTests
{
    [Theory]
    [InlineData("photo.JPG", FileType.Image)]
    [InlineData("notes.md", FileType.Document)]
    [InlineData("backup.tar.gz", FileType.Archive)]
    [InlineData("setup.exe", FileType.Executable)]
    [InlineData("data.bin", FileType.Other)]
    [InlineData("README", FileType.Other)]
    [InlineData(" ", FileType.Other)]
    public void CategorizesByExtension(string fileName, FileType expected)
        => Assert.Equal(expected, FileTypeCategorizer.Categorize(fileName));
}

/*
 * Tests the file and image services of one TestNode end to end. The tests save, open, write and
 * delete files, and check the returned metadata and the bytes stored under the node's temporary
 * root. Each service is resolved through the node's dependency-injection container, as a host
 * would resolve it.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using PelmeTro.Communication.Core;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Tests;

public class FileStorageTests
{
    /// <summary>
    /// Wraps the UTF-8 bytes of the text in a stream, so "pdf body" gives 8 bytes, which is the
    /// Size asserted for the saved file.
    /// </summary>
    private static MemoryStream Content(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The reader owns the stream and disposes it, so each opened content can be read only once.
    /// </summary>
    private static async Task<string> ReadAsync(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    [Fact]
    public async Task FilesAreSavedOpenedWrittenAndDeleted()
    {
        var node = new TestNode("a.test");
        using var scope = node.Services.CreateScope();
        var files = scope.ServiceProvider.GetRequiredService<IFileService>();
        var owner = Guid.NewGuid();

        var saved = await files.SaveAsync(owner, "report.pdf", "application/pdf", Content("pdf body"));
        var opened = await files.OpenAsync(saved.Id);
        var written = new FileMetadata { Id = Guid.NewGuid(), Name = "a.txt", Path = Path.Combine("files", "a.txt"), OwnerAgentId = owner };
        await files.WriteAsync(written, Content("written"));

        // Within one scope, IFileStore resolves to the very same object as IFileService.
        Assert.Same(files, scope.ServiceProvider.GetRequiredService<IFileStore>());
        // The saved file is stored under "files" as its id plus the uploaded extension, not under
        // the uploaded name.
        Assert.True(File.Exists(Path.Combine(node.Root, "files", saved.Id + ".pdf")));
        Assert.Equal((8L, FileType.Document, owner), (saved.Size, saved.FileType, saved.OwnerAgentId));
        Assert.Equal("report.pdf", opened!.Value.Metadata.Name);
        Assert.Equal("pdf body", await ReadAsync(opened.Value.Content));
        Assert.Equal("written", await ReadAsync((await files.OpenAsync(written.Id))!.Value.Content));
        // WriteAsync keeps the caller's metadata object itself, not a copy, so GetMetadataAsync
        // returns the same instance.
        Assert.Same(written, await files.GetMetadataAsync(written.Id));

        Assert.True(await files.DeleteAsync(saved.Id));
        // saved.Path is relative to node.Root, and deletion removes the file from disk as well as
        // its metadata.
        Assert.False(File.Exists(Path.Combine(node.Root, saved.Path)));
        Assert.Null(await files.GetMetadataAsync(saved.Id));
        // A second delete of the same id reports false instead of failing.
        Assert.False(await files.DeleteAsync(saved.Id));
        Assert.Null(await files.OpenAsync(Guid.NewGuid()));
        // Deleting only the disk file leaves the metadata in place, yet OpenAsync then returns
        // null rather than a stream.
        File.Delete(Path.Combine(node.Root, written.Path));
        Assert.Null(await files.OpenAsync(written.Id));
    }

    [Fact]
    public async Task ImagesAreSavedUnderTheirOwnFolder()
    {
        var images = new TestNode("a.test").Get<IImageService>();

        var saved = await images.SaveAsync(Guid.NewGuid(), "scan.bin", "image/png", Content("png"));
        var opened = await images.OpenAsync(saved.Id);

        Assert.Equal(Path.Combine("images", saved.Id + ".bin"), saved.Path);
        Assert.Equal(FileType.Image, saved.FileType);
        Assert.Equal("png", await ReadAsync(opened!.Value.Content));
        Assert.True(await images.DeleteAsync(saved.Id));
        Assert.Null(await images.GetMetadataAsync(saved.Id));
    }
}

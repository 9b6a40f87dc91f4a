/*
 * Tests the app's local storage provider and an S3StorageProvider that points at ExampleHost.S3.
 * Saves go into a folder named after today's date, and the file names are made unique with GUIDs.
 * The tests check the returned paths, serving through the host, listings, zip archives, validation
 * by content, name and size, removal, and the change notification. EntryNames opens an archive and
 * reads every entry, so the name lists it returns come only from archives that read completely.
 */
using System.IO.Compression;
using BelraNo.Supports;
using BelraNo.Supports.StorageProvider;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BelraNo.Tests;

[Collection(ExampleHostCollection.Name)]
public class StorageTests
{
    /// <summary>
    /// Png passes the provider's default content check and Unknown fails it. Jpeg is checked
    /// against an explicit list.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2];
    private static readonly byte[] Unknown = [0x00, 0x01, 0x02, 0x03];

    private readonly ExampleHost host;
    private readonly IStorageProvider storage;

    public StorageTests(ExampleHost host)
    {
        this.host = host;
        storage = host.Services.GetRequiredService<IStorageProvider>();
    }

    /// <summary>
    /// A GUID in "N" form plus the extension, so no two saves share a name.
    /// </summary>
    private static string Unique(string ext) => $"{Guid.NewGuid():N}.{ext}";

    /// <summary>
    /// The date folder that both providers put today's saves into.
    /// </summary>
    private static string Today => DateTime.Now.ToString("yyyy/MM/dd");

    private static string[] EntryNames(byte[] zipBytes)
    {
        using var zip = new ZipArchive(new MemoryStream(zipBytes));
        return zip.Entries.Select(e =>
        {
            // Reading every entry proves the archive is complete, not only its directory.
            using var s = e.Open();
            s.CopyTo(Stream.Null);
            return e.Name;
        }).OrderBy(n => n).ToArray();
    }

    [Fact]
    public async Task Local_save_writes_dated_files_that_are_served_at_the_access_path()
    {
        var png = Unique("png");
        var txt = Unique("txt");
        // A local save goes to uploads/<date>/<name> under the current directory. SavePath is the
        // full file path, RelativePath is "/<date>/<name>", and AccessPath adds "/uploads" in
        // front.
        var saved = await storage.Save(new MemoryStream(Png), png);
        var text = await storage.Save(new MemoryStream("hello"u8.ToArray()), txt);

        var dir = Path.Combine(Directory.GetCurrentDirectory(), "uploads", Today);
        Assert.Equal(Path.Combine(dir, png), saved.SavePath);
        Assert.Equal(Png, File.ReadAllBytes(saved.SavePath));
        Assert.Equal($"/{Today}/{png}", saved.RelativePath);
        Assert.Equal($"/uploads/{Today}/{png}", saved.AccessPath);
        Assert.Equal(png, saved.FileName);
        Assert.True(File.Exists(text.SavePath));

        // The host serves saved files at their AccessPath, byte for byte.
        Assert.Equal(Png, await host.Client.GetByteArrayAsync(saved.AccessPath));
        Assert.Equal("hello", await host.Client.GetStringAsync(text.AccessPath));
    }

    [Fact]
    public async Task Local_save_refuses_names_that_leave_the_date_folder()
    {
        // A parent reference, a name with no file part and an empty name are all refused with
        // ArgumentException.
        foreach (var name in new[] { "../escape.txt", "./", "" })
        {
            await Assert.ThrowsAsync<ArgumentException>(() => storage.Save(new MemoryStream(Png), name));
        }
    }

    [Fact]
    public async Task File_kind_name_and_size_are_checked_by_the_settings()
    {
        // The abstract provider is resolved as a separate service to reach Validate and
        // IsAllowedSize.
        var provider = host.Services.GetRequiredService<AbsStorageProvider>();
        var maxSize = host.Services.GetRequiredService<IOptions<StorageSettingsOptions>>().Value.MaxSize;

        var png = new MemoryStream(Png);
        Assert.True(await provider.Validate(png));
        // Validate rewinds, so the whole file can be saved afterwards.
        Assert.Equal(0, png.Position);
        // Content the provider does not recognise fails validation.
        Assert.False(await provider.Validate(new MemoryStream(Unknown)));

        // GetFileTypeMetaData returns a string taken from the stream's first bytes. When a list is
        // passed to IsAllowedExtension it replaces the configured one, so Png fails against a list
        // holding only the Jpeg value.
        Assert.Equal("13780", storage.GetFileTypeMetaData(new MemoryStream(Png)));
        Assert.Equal("255216", storage.GetFileTypeMetaData(new MemoryStream(Jpeg)));
        Assert.True(storage.IsAllowedExtension(new MemoryStream(Png)));
        Assert.False(storage.IsAllowedExtension(new MemoryStream(Unknown)));
        Assert.True(storage.IsAllowedExtension(new MemoryStream(Jpeg), ["255216"]));
        Assert.False(storage.IsAllowedExtension(new MemoryStream(Png), ["255216"]));

        // Given a file name, the check accepts an upper-case ".PNG" and refuses "tool.png.exe",
        // whose last extension is not allowed.
        Assert.True(storage.IsAllowedExtension(Stream.Null, "photo.PNG"));
        Assert.False(storage.IsAllowedExtension(Stream.Null, "tool.png.exe"));

        // The limit is exclusive: MaxSize - 1 is allowed, and MaxSize itself is refused.
        Assert.True(provider.IsAllowedSize(maxSize - 1));
        Assert.False(provider.IsAllowedSize(maxSize));
    }

    [Fact]
    public async Task Local_files_are_listed_zipped_and_removed()
    {
        var a = await storage.Save(new MemoryStream(Png), Unique("png"));
        var b = await storage.Save(new MemoryStream("text"u8.ToArray()), Unique("txt"));

        // Today's folder may also hold other tests' files, so the directory zip below is compared
        // with this same listing rather than with just a and b.
        var listed = storage.GetDirectoryContents(Today).Where(f => !f.IsDirectory).Select(f => f.Name).OrderBy(n => n).ToArray();
        Assert.Contains(a.FileName, listed);
        Assert.Contains(b.FileName, listed);
        // GetFileInfo takes the RelativePath and reports the file's stored length.
        Assert.Equal(Png.Length, storage.GetFileInfo(a.RelativePath).Length);

        Assert.Equal(listed, EntryNames(storage.GetDirectoryZipBytes(Today)));
        Assert.Equal(new[] { a.FileName, b.FileName }.OrderBy(n => n), EntryNames(storage.GetBatchZipBytes([a.RelativePath, b.RelativePath])));
        // The files read into the archives are closed again.
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget), t => t == a.SavePath || t == b.SavePath);

        // An access path with "/Uploads" in a different case loses that prefix and its leading
        // slash. A path outside uploads only gains a leading slash.
        Assert.Equal($"{Today}/{a.FileName}", storage.GetRelativeSaveRootPath($"/Uploads/{Today}/{a.FileName}"));
        Assert.Equal("/other/x.png", storage.GetRelativeSaveRootPath("other/x.png"));

        // The watch is set up before the removal so that the change token can see it. The loop
        // then polls for at most 50 × 100 ms = 5 seconds.
        var change = storage.Watch(a.RelativePath.TrimStart('/', '\\'));
        Assert.True(await ((AbsStorageProvider)storage).Remove(a.SavePath));
        Assert.False(File.Exists(a.SavePath));
        Assert.False(storage.GetFileInfo(a.RelativePath).Exists);
        for (var i = 0; i < 50 && !change.HasChanged; i++) await Task.Delay(100);
        Assert.True(change.HasChanged);
    }

    /// <summary>
    /// Builds an S3 provider directly from the options, outside the container, with the given root
    /// folder.
    /// </summary>
    private static S3StorageProvider S3(string saveRootPath) => new(Options.Create(new StorageSettingsOptions
    {
        SaveRootPath = saveRootPath,
        S3Options = new() { ServiceURL = ExampleHost.S3, UseHttp = true, BucketName = "belrano-test", AccessKey = "test", SecretKey = "test" }
    }));

    [Fact]
    public async Task S3_files_are_saved_listed_read_zipped_and_removed()
    {
        // A root of its own per run keeps the listing to this test's files.
        var root = $"run-{Guid.NewGuid():N}";
        // The root folder goes at the front of SavePath but not of RelativePath.
        var s3 = S3(root);
        // Folder parts and "..", with either "/" or "\" separators, are dropped, and only the file
        // name is kept.
        var a = await s3.Save(new MemoryStream(Png), "../some/folder/a.png");
        var b = await s3.Save(new MemoryStream("hello s3"u8.ToArray()), @"..\win\b.txt");

        Assert.Equal("a.png", a.FileName);
        Assert.Equal($"{root}/{Today}/a.png", a.SavePath);
        Assert.Equal($"/{Today}/a.png", a.RelativePath);
        Assert.Equal("b.txt", b.FileName);

        Assert.Equal(new[] { "a.png", "b.txt" }, s3.GetDirectoryContents(Today).Select(f => f.Name).OrderBy(n => n));
        var info = s3.GetFileInfo(b.RelativePath);
        Assert.True(info.Exists);
        // "hello s3" is 8 bytes, and the stream reads back the same text.
        Assert.Equal(8, info.Length);
        Assert.Equal("hello s3", new StreamReader(info.CreateReadStream()).ReadToEnd());

        Assert.Equal(new[] { "a.png", "b.txt" }, EntryNames(s3.GetDirectoryZipBytes(Today)));
        Assert.Equal(new[] { "a.png", "b.txt" }, EntryNames(s3.GetBatchZipBytes([a.RelativePath, b.RelativePath])));

        // After the removal, a is gone and the listing holds only b.
        Assert.True(await s3.Remove(a.SavePath));
        Assert.False(s3.GetFileInfo(a.RelativePath).Exists);
        Assert.Equal(new[] { "b.txt" }, s3.GetDirectoryContents(Today).Select(f => f.Name));
    }

    [Fact]
    public async Task S3_lists_a_folder_of_more_than_one_page()
    {
        // S3 answers a listing in pages of 1,000 objects.
        var s3 = S3($"run-{Guid.NewGuid():N}");
        // 1,001 files, one more than a full page, so the listing has to fetch a second page.
        var saved = new StorageResult[1001];
        // Uploads run in parallel, and each one writes only its own array slot.
        await Parallel.ForAsync(0, saved.Length, async (i, _) => saved[i] = await s3.Save(new MemoryStream(Png), $"{i}.png"));
        try
        {
            Assert.Equal(saved.Length, s3.GetDirectoryContents(Today).Count());
        }
        finally
        {
            // Cleanup runs in finally, so the uploaded objects are removed even when the count
            // check fails.
            await Parallel.ForEachAsync(saved, async (file, _) => await s3.Remove(file.SavePath));
        }
    }

    [Fact]
    public async Task S3_refuses_missing_settings_and_names_without_a_file()
    {
        // Without S3Options the constructor throws, with the message checked here.
        var missing = Assert.ThrowsAny<Exception>(() => new S3StorageProvider(Options.Create(new StorageSettingsOptions())));
        Assert.Equal("s3配置不存在！", missing.Message);

        var s3 = S3("refused");
        // Both ".." and "folder/" leave no file name once the folder parts are stripped, and each
        // is refused with the same message.
        foreach (var name in new[] { "..", "folder/" })
        {
            var bad = await Assert.ThrowsAnyAsync<Exception>(() => s3.Save(new MemoryStream(Png), name));
            Assert.Equal("文件名无效！", bad.Message);
        }
    }
}

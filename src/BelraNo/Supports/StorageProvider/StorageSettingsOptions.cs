/*
 * Binds the "StorageSettings" configuration section into storage paths and upload limits: where
 * files are saved and served from, which leading-byte signatures and suffixes are accepted, and
 * the maximum upload size. PostConfigure fills in fallback values for properties left null, and
 * OnListener copies part of a changed configuration into the live instance.
 */
using BelraNo.ConfigurableOptions;
using Microsoft.Extensions.Configuration;
using BelraNo;
namespace BelraNo.Supports.StorageProvider;
/// <summary>
/// 存储选项
/// </summary>
[OptionsSettings("StorageSettings")]
public class StorageSettingsOptions : IConfigurableOptionsListener<StorageSettingsOptions>
{
    /// <summary>
    /// 文件存储物理根路径路径(没有指定S3的时候作用)
    /// </summary>
    public string SaveRootPath { get; set; } = "";


    /// <summary>
    /// 文件访问根路径（没有指定S3 和 NginxFileServer的时候作用）
    /// </summary>
    public string AccessRootPath { get; set; } = "";

    /// <summary>
    /// 允许的文件头：前两个字节的十进制值相连，如 "255216"（JPEG）、"13780"（PNG）
    /// </summary>
    public string[] FileTypes { get; set; } = new string[]
        {
            "4946",
            "104116",
            "7173",
            "255216",
            "13780",
            "6677",
            "208207",
            "6063",
            "4742",
            "8075",
            "8297",
            "5666"
        };

    /// <summary>
    /// 允许访问的文件的后缀
    /// </summary>
    public string[] AllowSuffix { get; set; } = new string[] { "txt", "gif",
                                                              "jpg", "png",
                                                              "bmp", "xls",
                                                              "doc", "ppt",
                                                              "xlsx", "zip",
                                                              "pptx", "mmap",
                                                              "rar", "psd" };

    /// <summary>
    /// Null unless the configuration supplies S3 settings; the path comments above say the local
    /// paths apply only when it is absent.
    /// </summary>
    public StorageS3Options? S3Options { get; set; }

    /// <summary>
    /// 允许上传的最大文件大小（字节），默认 10MB
    /// </summary>
    public long MaxSize { get; set; } = 10 * 1024 * 1024;


    /// <inheritdoc />
    public void OnListener(StorageSettingsOptions settingsOptions, IConfiguration configuration)
    {
        // Only the two paths and S3Options follow a changed configuration; FileTypes, AllowSuffix
        // and MaxSize keep the values this instance already had.
        SaveRootPath = settingsOptions.SaveRootPath;
        AccessRootPath = settingsOptions.AccessRootPath;

        S3Options = settingsOptions.S3Options;
    }
    /// <inheritdoc />
    public void PostConfigure(StorageSettingsOptions settingsOptions, IConfiguration configuration)
    {
        // Each ??= fills a value only when it is null, so an empty string such as the default ""
        // is kept; because the initializers are non-null, these fallbacks apply only if binding
        // leaves a property null.
        settingsOptions.SaveRootPath ??= "uploads";
        settingsOptions.AccessRootPath ??= "/uploads";
        // This fallback signature list is not the same as the FileTypes initializer.
        settingsOptions.FileTypes ??= new string[]
        {
            "3780",
            "70105",
            "104116",
            "7173",
            "7373",
            "255216",
            "13780",
            "6677",
            "208207",
            "6063",
            "4742",
            "8075",
            "8297",
            "5666",
            "6033"
        };
        // This fallback list differs from the AllowSuffix initializer: it adds pdf, log, tiff and
        // htm and drops txt and mmap.
        settingsOptions.AllowSuffix ??= new string[] { "pdf", "log", "gif",
                                                              "jpg", "png",
                                                              "tiff","bmp",
                                                              "xls", "doc",
                                                              "ppt", "xlsx",
                                                              "zip","pptx",
                                                              "zip", "rar",
                                                              "psd", "htm" };
    }
}

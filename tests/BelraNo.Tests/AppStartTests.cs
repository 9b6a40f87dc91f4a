/*
 * These tests check what starting the example app leaves behind and how its settings and file
 * logging behave at run time. The first test compares the static SysaLio members with the services
 * of the shared host's container and fetches a page of the example site. The second changes an
 * environment variable and reloads configuration to see an options instance change in place. The
 * third writes to a temporary folder through two file logger providers and checks the files they
 * leave.
 */
using BelraNo.DependencyInjection;
using BelraNo.Logging;
using Example;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace BelraNo.Tests;

/// <summary>
/// The xUnit collection shares one ExampleHost with the other test classes in it and keeps them
/// from running in parallel, which matters because these tests change process-wide state such as
/// environment variables and configuration.
/// </summary>
[Collection(ExampleHostCollection.Name)]
public class AppStartTests
{
    private readonly ExampleHost host;

    public AppStartTests(ExampleHost host) => this.host = host;

    [Fact]
    public async Task Start_fills_the_app_class_and_the_example_serves()
    {
        // Start must set SysaLio to the same configuration and root services that the host's
        // container serves, not copies of them.
        Assert.Same(host.Services.GetRequiredService<IConfiguration>(), SysaLio.Configuration);
        Assert.Same(host.Services.GetService<IHostApplicationLifetime>(), SysaLio.RootServices.GetService<IHostApplicationLifetime>());
        Assert.Contains(typeof(Program), SysaLio.EffectiveTypes);
        Assert.Contains(typeof(AppSettingsOptions), SysaLio.EffectiveTypes);
        // Types marked with SuppressSnifferAttribute are expected to be left out of the scanned
        // types.
        Assert.DoesNotContain(SysaLio.EffectiveTypes, t => t.IsDefined(typeof(SuppressSnifferAttribute), false));
        Assert.IsType<ExampleModule>(Assert.Single(SysaLio.AppModules));
        Assert.True(SysaLio.Settings.UseDebug);

        var page = await host.Client.GetStringAsync("/site/");
        Assert.Contains("BelraNo example site", page);
    }

    [Fact]
    public void Configurable_options_are_told_of_a_reload()
    {
        // The options value is taken once, before the reload, so the assertions show that this
        // same instance is updated.
        var options = host.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<BelraNo.Supports.StorageProvider.StorageSettingsOptions>>().Value;
        try
        {
            // A double underscore is the key separator for environment variables, so this becomes
            // StorageSettings:AccessRootPath once Reload reads the sources again.
            Environment.SetEnvironmentVariable("StorageSettings__AccessRootPath", "/reloaded");
            ((IConfigurationRoot)SysaLio.Configuration).Reload();
            // The value served through IOptions is the one OnListener updated.
            Assert.Equal("/reloaded", options.AccessRootPath);
        }
        finally
        {
            // Clearing the variable and reloading inside finally restores the configured
            // "/uploads" even when the assertion above fails, so later tests on the shared host
            // see the usual value.
            Environment.SetEnvironmentVariable("StorageSettings__AccessRootPath", null);
            ((IConfigurationRoot)SysaLio.Configuration).Reload();
        }
        Assert.Equal("/uploads", options.AccessRootPath);
    }

    [Fact]
    public void File_logger_filters_rolls_and_falls_back_on_a_write_error()
    {
        // Each run gets a new folder, so files from earlier runs never count toward the
        // assertions.
        var dir = Path.Combine(Path.GetTempPath(), "belrano-log-" + Guid.NewGuid().ToString("N"));
        // A folder where the file should be makes every write to it fail.
        Directory.CreateDirectory(Path.Combine(dir, "blocked.log"));
        using (var factory = Log.CreateLoggerFactory(builder =>
        {
            builder.AddFile(Path.Combine(dir, "{0}.log"), o =>
            {
                // The rule fills the {0} placeholder, so the base file is app.log.
                o.FileNameRule = name => string.Format(name, "app");
                o.WriteFilter = m => m.LogLevel == LogLevel.Warning;
                // With a 150-byte limit, the ten warnings fill several files, and keeping three
                // means that only app.log, app_1.log and app_2.log remain. The earliest warnings,
                // including warning 0, are dropped, and warning 9 ends up in app.log.
                o.FileSizeLimitBytes = 150;
                o.MaxRollingFiles = 3;
            });
            // The path of this provider is a folder, so every write fails and the handler sends
            // the entries to fallback.log. It has no WriteFilter, so info entries arrive there
            // too.
            builder.AddFile(Path.Combine(dir, "blocked.log"), o => o.HandleWriteError = e => e.UseRollbackFileName("fallback.log"));
        }))
        {
            var logger = factory.CreateLogger("T");
            for (var i = 0; i < 10; i++)
            {
                logger.LogWarning("warning {N}", i);
                logger.LogInformation("info {N}", i);
            }
        }

        // Ordinal order puts app.log first, because '.' sorts before '_', so texts[0] below is
        // app.log.
        var files = Directory.GetFiles(dir, "app*.log").Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(["app.log", "app_1.log", "app_2.log"], files);
        var texts = files.Select(f => File.ReadAllText(Path.Combine(dir, f))).ToArray();
        Assert.All(texts, t => Assert.DoesNotContain("info", t));
        Assert.All(files, f => Assert.InRange(new FileInfo(Path.Combine(dir, f)).Length, 1, 150));
        Assert.Contains("warning 9", texts[0]);
        Assert.DoesNotContain(texts, t => t.Contains("warning 0"));
        Assert.Contains("info 9", File.ReadAllText(Path.Combine(dir, "fallback.log")));
    }
}

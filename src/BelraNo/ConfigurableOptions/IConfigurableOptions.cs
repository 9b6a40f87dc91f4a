using Microsoft.Extensions.Configuration;

namespace BelraNo.ConfigurableOptions;

/// <summary>Options bound from a configuration section by AddConfigurableOptions.</summary>
public interface IConfigurableOptions
{
}

/// <summary>Options with a step that runs after binding.</summary>
public interface IConfigurableOptions<TOptions> : IConfigurableOptions
{
    void PostConfigure(TOptions options, IConfiguration configuration);
}

/// <summary>Options told of each reload of their section.</summary>
public interface IConfigurableOptionsListener<TOptions> : IConfigurableOptions<TOptions>
{
    void OnListener(TOptions options, IConfiguration configuration);
}

/// <summary>The configuration section that the options class binds from.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class OptionsSettingsAttribute : Attribute
{
    public OptionsSettingsAttribute(string path)
    {
        Path = path;
    }

    public string Path { get; }
}

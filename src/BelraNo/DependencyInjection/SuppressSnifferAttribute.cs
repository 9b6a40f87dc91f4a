namespace BelraNo.DependencyInjection;

/// <summary>Leaves the class out of SysaLio.EffectiveTypes.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct | AttributeTargets.Enum)]
public sealed class SuppressSnifferAttribute : Attribute
{
}

/*
 * Holds one shared constant, the ".DynamicDv" suffix for dynamic dataview assembly names.
 */
namespace BelraNo.BasicMs;
static class DataviewConstants
{
    public const string DynamicDvAssemblySuffixName = ".DynamicDv";
}

namespace BelraNo;

/// <summary>
/// indicate dependence of app(include the author of use this lib)
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class AppDependAttribute : Attribute
{
    /// <summary>
    /// root namespace of the app or project which need this lib
    /// </summary>
    public string DependNamespace { get; set; }
    public AppDependAttribute(string dependNamespace)
    {
        // Stored unchecked, so null, empty or whitespace namespaces are kept exactly as given.
        DependNamespace = dependNamespace;
    }
}

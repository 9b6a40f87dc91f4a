using BelraNo;

namespace Example;

/// <summary>The example's app module: its dataviews' routes go under "example".</summary>
[AppModuleName("example")]
public class ExampleModule : IAppStartup
{
}

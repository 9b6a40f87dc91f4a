namespace BelraNo;

/// <summary>An app module: the start creates one instance of each class implementing it.</summary>
public interface IAppStartup
{
}

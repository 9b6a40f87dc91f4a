/*
 * Property marker with no data; Inherited lets overriding properties keep it.
 */
namespace BelraNo.Dataview;

[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class MarkCreator : Attribute {

}

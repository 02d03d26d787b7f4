// Stand-in for the Reinforced.Typings attributes (the package is not served here): markers only,
// no TypeScript is generated.
namespace Reinforced.Typings.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class TsInterfaceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
    public class TsIgnoreAttribute : Attribute
    {
    }
}

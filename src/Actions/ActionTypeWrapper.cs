/*
 * Pairs an action type with its ActivityActionAttribute. Equality and hashing use only the type,
 * so two wrappers for one type with different attributes count as one key in sets and
 * dictionaries.
 */
using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Actions;

public class ActionTypeWrapper
{
    public ActionTypeWrapper(Type type, ActivityActionAttribute actionAttribute)
    {
        Type = type;
        ActionAttribute = actionAttribute;
    }

    public Type Type { get; set; }
    public ActivityActionAttribute ActionAttribute { get; set; }
    /// <summary>
    /// Falls back to the type's short name when the attribute gives no display name.
    /// </summary>
    public string DisplayName => ActionAttribute.DisplayName ?? Type.Name;

    public override bool Equals(object obj)
    {
        return obj is ActionTypeWrapper wrapper && this.Type == wrapper.Type;
    }

    public override int GetHashCode()
    {
        return Type.GetHashCode();
    }

    public override string ToString()
    {
        return Type.ToString();
    }
}

// Stand-in for the shared model interfaces of Talrenia.Common.Models: only what this library uses.
namespace Talrenia.Common.Models
{
    /// <summary>Audit fields every record carries.</summary>
    public interface IAudit
    {
        string? AddUser { get; set; }
        DateTime? AddDate { get; set; }
        string? ChangeUser { get; set; }
        DateTime? ChangeDate { get; set; }
    }

    /// <summary>A system code row; the library only holds references to it.</summary>
    public interface ISysCode
    {
    }

    /// <summary>A user code row; the library only holds references to it.</summary>
    public interface ICode
    {
    }
}

namespace Talrenia.Common.Attribute
{
    /// <summary>Display label of a property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LabelAttribute : System.Attribute
    {
        public LabelAttribute(string? text = null) => Text = text;

        public string? Text { get; }
    }
}

/*
 * Read-only name and value of one XML attribute.
 */
namespace SolnoLor.Common.Interfaces
{
    public interface IXmlAttribute
    {
        string Name { get; }

        string Value { get; }
    }
}

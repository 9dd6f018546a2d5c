/*
 * Where a sheet file comes from; File is an alias of Local.
 */
namespace SolnoLor.Common.Enums
{
    public enum FileSource
    {
        Local,
        Pelledex,
        File = Local
    }
}

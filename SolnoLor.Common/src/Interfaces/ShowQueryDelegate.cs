/*
 * Callback requesting a query of the given type, together with its data.
 */
using SolnoLor.Common.Enums;


namespace SolnoLor.Common.Interfaces
{
    public delegate void ShowQueryDelegate(QueryType type, object data);
}

/*
 * Produces new objects, typed only as object, for an object pool to hand out.
 */
namespace SolnoLor.Common.Collections.ObjectPool
{
    public interface IPoolObjectFactory
    {
        object createNewPoolObject();
    }
}

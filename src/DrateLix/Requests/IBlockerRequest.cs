/*
 * Blocker checks on a parent, optionally with a context, each able to describe the blocker in
 * text.
 */
namespace DrateLix.Requests
{
    public interface IBlockerRequest<T>
    {
        bool Check(T parent);
        string GetBlockerDescription();
    }

    public interface IBlockerRequest<T,C>
    {
        bool Check(T parent, C context);
        string GetBlockerDescription();
    }
}

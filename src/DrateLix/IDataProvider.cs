using System.Collections.Generic;

namespace DrateLix
{
    /// <summary>
    /// Interface, which provides a list of abstract type objects
    /// </summary>
    /// <typeparam name="T">Type of data in the list</typeparam>
    public interface IDataProvider<T>
    {
        /// <summary>
        /// Returns an IList, so callers get indexed access to the items.
        /// </summary>
        IList<T> GetData();
    }
}

/*
 * Transforms a sequence of items into a new sequence.
 */
using System.Collections.Generic;

namespace UI
{
    public interface ISequenceChanger<T>
    {
        IEnumerable<T> Apply(IEnumerable<T> source);
    }
}

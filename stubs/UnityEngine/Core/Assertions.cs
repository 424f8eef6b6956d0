// Stand-in for UnityEngine.Assertions (engine core). src only imports the namespace; its
// failure exception is all that is needed to hold it.
using System;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
    }
}

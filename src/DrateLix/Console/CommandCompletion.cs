namespace DrateLix.Console
{
    /// <summary>
    /// Function that provide a list of strings that are to be presented 
    /// with one of them inserted into the input line, possibly replacing 
    /// a chunk of text.
    /// </summary>
    /// <param name="args">
    /// The array containing tokens of the partial input. 
    /// The last element of the array is expected to be the current completion target.
    /// </param>
    /// <param name="argIndex">Index of the argument which has to be completed.</param>
    public delegate string CompletionHandler(string[] args, int argIndex);

    /// <summary>
    /// Provides possible completions of the current input.
    /// </summary>
    public interface ICompletionProvider
    {
        /// <summary>
        /// Returns a handler providing completion options for the argument of a given index.
        /// </summary>
        /// <param name="argumentIndex">Order of an argument.</param>
        /// <returns>Handler</returns>
        CompletionHandler CompletionHandler(int argumentIndex);
    }
}

using System.Collections.Generic;

namespace DrateLix.Console
{
    /// <summary>
    /// Token delegate receives the tokens found by the tokenizer.
    /// </summary>
    public interface ITokenizerDelegate
    {
        /// <summary>
        /// Receives result of a token recognition.
        /// </summary>
        /// <param name="token">The recognized token.</param>
        /// <param name="start">Start index of the recognized token.</param>
        /// <param name="end">End index of the recognized token.</param>
        void TokenFound(string token, int start, int end);
    }

    //The class is destined to separate a string of input text to words and provide 
    //info necessary for its colorized presentation applying applying the rules of tokenization.
    /// <summary>
    /// Interface of tokenizer that analyzes text, searchs for words, and provides the words mentioned.
    /// </summary>
    public interface ITokenizer
    {
        /// <summary>
        ///  Returns an array of tokens of a text.
        /// </summary>
        /// <param name="text">Text to be analyzed.</param>
        /// <returns>Tokens</returns>
        List<string> Tokenize(string text);
    }
}

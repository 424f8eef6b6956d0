/*
 * Splits a command line into tokens on whitespace, and treats text between double quotes as one
 * token with the quotes removed. Tokenize walks the text one character at a time and hands each
 * character to the parser for the current state. That parser returns a finished token or an empty
 * string and chooses the next state. The start index of the pending token is shared between
 * parsers through a ref argument, and each finished token is also reported with its position to
 * the optional delegate.
 */
using System.Collections.Generic;

namespace DrateLix.Console
{
    public class QuoteTokenizer : ITokenizer
    {
        private enum State
        {
            Invalid = 0,
            Start,
            Space,
            Word,
            Quoted,
        };

        delegate string StateParser(string text, int current, out State newState, ref int prev);

        ITokenizerDelegate m_tokenizerDelegate;
        Dictionary<State, StateParser> m_stateParsers = new Dictionary<State, StateParser>();

        public QuoteTokenizer(ITokenizerDelegate tokenizerDelegate)
        {
            m_tokenizerDelegate = tokenizerDelegate;
            // Space reuses the start parser, so runs of whitespace are skipped; Invalid has no
            // parser.
            m_stateParsers[State.Start] = StartStateParse;
            m_stateParsers[State.Word] = WordParse;
            m_stateParsers[State.Space] = StartStateParse;
            m_stateParsers[State.Quoted] = QuotedParse;
        }
    
        /// <summary>
        /// Example: say "hi there" now yields say, hi there and now. Empty tokens are never added,
        /// so "" produces no token, although the delegate is still told of it.
        /// </summary>
        public List<string> Tokenize(string text)
        {
            State currentState = State.Start;
            int previousStateIndex = 0;
            List<string> parsedText = new List<string>();
            for (int index = 0; index < text.Length; index++)
            {
                char ch = text[index];
                string tokenToWrite = string.Empty;
                State newState = State.Invalid;
                tokenToWrite = m_stateParsers[currentState](text, index, out newState, ref previousStateIndex);
                if (!string.IsNullOrEmpty(tokenToWrite))
                {
                    parsedText.Add(tokenToWrite);
                }

                currentState = newState;
            }

            return parsedText;
        }

        string StartStateParse(string text, int current, out State newState, ref int previousIndex)
        {
            string retValue = string.Empty;
            if (char.IsWhiteSpace(text[current]))
            {
                previousIndex = current;
                newState = State.Space;
            }
            else if (IsQuote(text[current]))
            {
                previousIndex = current;
                newState = State.Quoted;
            }
            else if (text.Length == current + 1)
            {
                retValue = text.Substring(current, 1);
                m_tokenizerDelegate?.TokenFound(retValue, current, current + 1);
                newState = State.Word;
            }
            else
            {
                previousIndex = current;
                newState = State.Word;
            }

            return retValue;
        }

        string WordParse(string text, int current, out State newState, ref int previousIndex)
        {
            string retValue = string.Empty;
            var ch = text[current];
            var oldIndex = previousIndex;
            if (char.IsWhiteSpace(ch))
            {
                retValue = text.Substring(previousIndex, current - previousIndex);
                previousIndex = current;
                newState = State.Space;
            }
            else if (IsQuote(text[current]))
            {
                retValue = text.Substring(previousIndex, current - previousIndex);
                previousIndex = current;
                newState = State.Quoted;
            }
            else if (text.Length == current + 1)
            {
                retValue = text.Substring(previousIndex, current + 1 - previousIndex);
                previousIndex = current;
                newState = State.Space;
            }
            else
            {
                newState = State.Word;
            }

            if (!string.IsNullOrEmpty(retValue))
            {
                m_tokenizerDelegate?.TokenFound(retValue, oldIndex, oldIndex+retValue.Length);
            }
            return retValue;
        }

        string QuotedParse(string text, int current, out State newState, ref int previousIndex)
        {
            string retValue = string.Empty;
            var ch = text[current];
            if (IsQuote(text[current]))
            {
                retValue = text.Substring(previousIndex + 1, current - (previousIndex + 1));
                m_tokenizerDelegate?.TokenFound(retValue, previousIndex+1, current);
                previousIndex = current;
                newState = State.Start;
            }
            else if (text.Length == current + 1)
            {
                newState = State.Invalid;
            }
            else
            {
                newState = State.Quoted;
            }

            return retValue;
        }

        bool IsQuote(char ch)
        {
            return ch == '"';
        }
    }

}

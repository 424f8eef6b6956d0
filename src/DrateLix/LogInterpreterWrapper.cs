using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.QuadalioConsole.Scripts;
using DrateLix.Console;

namespace DrateLix
{
    /// <summary>
    /// This class is used to override commands from other scripts.
    /// If the wrapper is overrided at the start of the console, it can receive every commands before send it to the normal executer.
    /// </summary>
	public class LogInterpreterWrapper : IConsoleInterpreter
	{
		//Action to use to send the new text
		Action<string> m_logFunction;

		//Current interpreter
		IConsoleInterpreter m_activeInterpreter;

		//List of the interpreters stored to change it easily and return from the changes
		Stack<IConsoleInterpreter> m_interpreters;

		/// <summary>
		/// Stack depth: 1 means only the interpreter given to the constructor is active.
		/// </summary>
		public int currentInterpreterIndex { get { return m_interpreters.Count; } }

        public LogInterpreterWrapper(IConsoleInterpreter interpreter, Action<string> logFunction)
        {
            m_interpreters = new Stack<IConsoleInterpreter>();
            m_interpreters.Push(interpreter);
            // m_activeInterpreter caches the top of the stack and must be refreshed after every
            // push and pop.
            m_activeInterpreter = m_interpreters.Peek();
            m_logFunction = logFunction;
        }

		//Get arguments to display them
        public (string[], int) GetArguments(string text, int carretPosition)
		{
            return m_activeInterpreter.GetArguments(text, carretPosition);
        }

        //Interprete the text
        public void InterpreteText(string text)
		{
			// Only text sent while the base interpreter is active reaches the log function. Text
			// for pushed interpreters is not logged.
			if (currentInterpreterIndex == 1)
			{
                // The text is logged before it is interpreted, so the log keeps the input ahead of
                // any output it produces.
                m_logFunction(text);
            }

			m_activeInterpreter.InterpreteText(text);
		}

        public bool IsReadyForNext()
        {
            return m_activeInterpreter.IsReadyForNext();
        }

		public void PushInterpreter(IConsoleInterpreter interpreter)
		{
			m_interpreters.Push(interpreter);
			m_activeInterpreter = m_interpreters.Peek();
		}

		public void PopInterpreter()
		{
			// Popping the last interpreter leaves the stack empty, and Peek then throws. At least
			// two entries are needed.
			m_interpreters.Pop();
			m_activeInterpreter = m_interpreters.Peek();
		}

        public CompletionHandler GetCompletionHandler(string commandName, int argumentIndex)
        {
            return m_activeInterpreter.GetCompletionHandler(commandName, argumentIndex);
        }
    }
}

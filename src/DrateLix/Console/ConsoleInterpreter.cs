/*
 * Parses console input lines, dispatches them to registered commands and supplies completion for
 * command names and arguments. Each AddCommand overload wraps a callback in an executor keyed by
 * command name and argument count, and appends a help line. InterpreteText tokenizes a line and
 * picks the first executor whose argument count equals the token count minus one. It converts the
 * string arguments through reflection-based TryParse lookups and runs the executor. The Waiter the
 * executor returns is kept, so IsReadyForNext can report whether the previous command has
 * finished. For completion, GetArguments tokenizes with a caret position so TokenFound can mark
 * the argument under the caret, and GetCompletionHandler picks a handler for that argument index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.QuadalioConsole.Scripts;
using UnityEngine;
using static Global;
using Debug = UnityEngine.Debug;

namespace DrateLix.Console
{
    /// <summary>
    /// The QuoteTokenizer created in the constructor reports every token back to this object
    /// through TokenFound, which is how the argument under the caret is located.
    /// </summary>
    public class ConsoleInterpreter : IConsoleInterpreter, ITokenizerDelegate
    {
        //it contains ALL available commands. exepect that all commnads are unique
        Dictionary<string, List< IExecutorWrapper>> m_commands = new Dictionary<string, List<IExecutorWrapper>>();
        //contains all commands and help in the format for curtain display.
        List<string> m_helpers = new List<string>();

        /// <summary>
        /// Holds the Waiter of the last command run by InterpreteText. It is null when the executor
        /// failed to convert or threw, or when the command itself returned no waiter;
        /// IsReadyForNext treats null as finished.
        /// </summary>
        Waiter m_currentWaiter;
        ITokenizer m_tokenizer;

        /// <summary>
        /// Receives the list of candidates when more than one variant matches in a ListCompletion
        /// handler.
        /// </summary>
        Action<List<string>> m_printConsole;

        /// <summary>
        /// GetArguments sets these before tokenizing and TokenFound writes them during tokenizing,
        /// so they only hold meaning for the GetArguments call in progress.
        /// </summary>
        int m_caretPosition = 0;
        string m_caretsArgument = string.Empty;

        /// <summary>
        /// Registers four built-in commands under a General group. clearConsole and exitConsole are
        /// captured and invoked later, while quit may be null.
        /// </summary>
        public ConsoleInterpreter(Action clearConsole, Action exitConsole, Action<List<string>> printConsole, Action quit = null)
        {
            m_tokenizer = new QuoteTokenizer(this);
            m_printConsole = printConsole;
            AddGroup("General");
        
            AddCommand("help", () =>
            {
                // Writes every stored help line to the Unity log rather than through printConsole;
                // each group contributes a newline entry that separates it from the previous
                // group.
                m_helpers.ForEach(x =>
                {
                    Debug.Log(x);
                });
            }, "list all available commands");
        
            AddCommand("clear", () =>
            {
                clearConsole.Invoke();
            }, "clear console");
        
            AddCommand("exit", () =>
            {
                exitConsole.Invoke();
            }, "exit from console");

            AddCommand("quit", () =>
            {
                // Without a quit callback the application itself is asked to quit; with one, only
                // the callback runs.
                if (quit == null)
                {
                    Application.Quit();
                }
                
                quit?.Invoke();
            }, "quit from the application");
        }
        /// <summary>
        /// Groups exist only as help text. Header lines are appended in call order, so commands
        /// registered afterwards are listed under this group; command lookup is unaffected.
        /// </summary>
        public void AddGroup(string name)
        {
            m_helpers.Add("\n");
            m_helpers.Add("Group: "+name);
        }

        void AddCommandHelper(string name, string help)
        {
            m_helpers.Add("    "+name + ": " + help);
        }

        public void AddCommand(string name, Executor0 lambda, string help)
        {
            IExecutorWrapper wrapper = new CommandExecutor(name, lambda);
            
            AddCommandHelper(name, help);   

            AddExecutorWrapper(name, wrapper);
        }

        /// <summary>
        /// Appends rather than replaces, so one name can hold an executor for each argument count.
        /// A second executor with an already used count is still added after the error log.
        /// InterpreteText stops at the first match and the OrderBy in GetCompletionHandler keeps
        /// equal counts in order, so the earlier executor keeps winning.
        /// </summary>
        void AddExecutorWrapper(string name, IExecutorWrapper wrapper)
        {
            if (m_commands.TryGetValue(name, out List<IExecutorWrapper> wrappers) == false)
            {
                wrappers = new List<IExecutorWrapper>();
                m_commands[name] = wrappers;
            }
            else if (wrappers.Find(x => x.agrumentsNumber == wrapper.agrumentsNumber) != null)
            {
                Debug.LogError($"already has a command with the same name and number of arguments, only first one will be used. name:{name} arguments:{wrapper.agrumentsNumber}");
            }

            wrappers.Add(wrapper);
        }


        public void AddCommand<T>(string name, Executor1<T> lambda, string help)
        {
            IExecutorWrapper wrapper = new CommandExecutor1<T>(name, lambda);
            AddCommandHelper(name, help);   
            AddExecutorWrapper(name, wrapper);
        }

        public void AddCommand<T>(string name, Executor1<T> lambda, string help, CompletionHandler completionHandler)
        {
            IExecutorWrapper wrapper = new CommandExecutor1<T>(name, lambda, completionHandler);
            AddCommandHelper(name, help);
            AddExecutorWrapper(name, wrapper);
        }

        public void AddCommand<T,U>(string name, Executor2<T,U> lambda, string help)
        {
            // Passes a null array, so the executor holds no completion handlers and its
            // CompletionHandler returns null for every index.
            AddCommand(name, lambda, help, null);
        }

        /// <summary>
        /// Handlers are matched by position: the first completes argument 1, the second argument 2.
        /// Only this overload trims the name for the lookup key; the help line keeps the name as
        /// given.
        /// </summary>
        public void AddCommand<T, U>(string name, Executor2<T, U> lambda, string help, params CompletionHandler[] completionHandlers)
        {
           IExecutorWrapper wrapper = new CommandExecutor2<T,U>(name, lambda, completionHandlers);
           AddCommandHelper(name, help);
           AddExecutorWrapper(name.Trim(),wrapper);
        }
    
        public void AddCommand<T, U, V>(string name, Executor3<T,U,V> lambda, string help)
        {
            // Same as above: null handlers, so no argument of this command completes.
            AddCommand(name, lambda, help, null);
        }

        public void AddCommand<T, U, V>(string name, Executor3<T, U, V> lambda, string help, params CompletionHandler[] completionHandlers)
        {
            IExecutorWrapper wrapper = new CommandExecutor3<T,U,V>(name, lambda, completionHandlers);
            AddCommandHelper(name, help);
            AddExecutorWrapper(name, wrapper);
        }

        public void AddCommand<T, U, V, W>(string name, Executor4<T, U, V, W> lambda, string help)
        {
            AddCommand(name, lambda, help, null);
        }

        public void AddCommand<T, U, V,W>(string name, Executor4<T, U, V,W> lambda, string help, params CompletionHandler[] completionHandlers)
        {
            IExecutorWrapper wrapper = new CommandExecutor4<T, U, V,W>(name, lambda, completionHandlers);
            AddCommandHelper(name, help);
            AddExecutorWrapper(name, wrapper);
        }

        /// <summary>
        /// Waiting variants hand back the Waiter returned by the callback, so IsReadyForNext
        /// reports the command as busy until that Waiter returns true.
        /// </summary>
        public void AddCommand(string name,WaitingExecutor0 lambda, string help)
        {
            IExecutorWrapper wrapper = new WaitingCommandExecutor(name, lambda);
            AddCommandHelper(name, help);
            AddExecutorWrapper(name, wrapper);
        }

        public void AddCommand<T>(string name, WaitingExecutor1<T> lambda, string help)
        {
            // Resolves to the overload below with a null handler, so the argument has no
            // completion.
            AddCommand(name,lambda, help,null);
        }

        public void AddCommand<T>(string name, WaitingExecutor1<T> lambda, string help, CompletionHandler completionHandler)
        {
            IExecutorWrapper wrapper = new WaitingCommandExecutor1<T>(name, lambda, completionHandler);
            AddCommandHelper(name, help);
            AddExecutorWrapper(name, wrapper);
        }

        public void AddCommand<T,U>(string name, WaitingExecutor2<T,U> lambda, string help)
        {
            AddCommand(name, lambda, help, null);
        }

        public void AddCommand<T, U>(string name, WaitingExecutor2<T, U> lambda, string help, params CompletionHandler[] completionHandlers)
        {
            IExecutorWrapper wrapper = new WaitingCommandExecutor2<T, U>(name, lambda, completionHandlers);
            AddCommandHelper(name, help);
            AddExecutorWrapper(name, wrapper);
        }

        /// <summary>
        /// These executors take no completion handlers and do not implement ICompletionProvider.
        /// </summary>
        public void AddCommand<T, U, V>(string name, WaitingExecutor3<T, U, V> lambda, string help)
        {
            IExecutorWrapper wrapper = new WaitingCommandExecutor3<T,U,V>(name, lambda);
            AddCommandHelper(name, help);
            AddExecutorWrapper(name, wrapper);
        }

        public void AddCommand<T, U, V,W>(string name, WaitingExecutor4<T, U, V,W> lambda, string help)
        {
            IExecutorWrapper wrapper = new WaitingCommandExecutor4<T, U, V,W>(name, lambda);
            AddCommandHelper(name, help);
            AddExecutorWrapper(name, wrapper);
        }

        /// <summary>
        /// Returns the tokens of text and the index of the token holding the caret, where index 0
        /// is the command name. When no token contains the caret, an empty token is appended and
        /// its index returned. For example, "spawn " with caret 6 yields ["spawn", ""] and 1, while
        /// caret 3 yields ["spawn"] and 0.
        /// </summary>
        public (string[], int) GetArguments(string text, int caretPosition)
        {
            m_caretPosition = caretPosition;
            m_caretsArgument = string.Empty;
            List<string> args = m_tokenizer.Tokenize(text);
            // IndexOf returns the first token with matching text, so when the same text appears
            // twice the earlier index is returned.
            int index = args.IndexOf(m_caretsArgument);
            if (string.IsNullOrEmpty(m_caretsArgument))
            {
                index = args.Count;
                args.Add(string.Empty);
            }

            return (args.ToArray(), index);
        }

        /// <summary>
        /// Index 0 always completes the command name. For later indices the command's executors are
        /// ordered by argument count, and the first one that provides completion is asked. A
        /// one-argument executor returns its single handler for any index, so it answers even for
        /// later arguments. Unknown commands give null.
        /// </summary>
        public CompletionHandler GetCompletionHandler(string commandName, int argumentIndex)
        {
            if (argumentIndex == 0)
            {
                return CommandsCompletionHandler;
            }
            else if (m_commands.TryGetValue(commandName, out var commands))
            {
                return commands.OrderBy(x=>x.agrumentsNumber).OfType<ICompletionProvider>().FirstOrDefault()?.CompletionHandler(argumentIndex);
            }

            return null;
        }

        /// <summary>
        /// The argument count is the token count minus one, so "give sword 3" needs an executor
        /// registered with two arguments. Executors are tried in registration order.
        /// </summary>
        public void InterpreteText(string text)
        {
            List<string> tokens = m_tokenizer.Tokenize(text);
        
            if (tokens.Count == 0)
            {
                Debug.Log("No command to execute");
                return;
            }

            // Cleared only after the empty-input check, so a blank line leaves the previous waiter
            // in place. An unknown command or a wrong argument count leaves it null.
            m_currentWaiter = null;
            var command = tokens[0];
            if (m_commands.TryGetValue(command, out List<IExecutorWrapper> executorWrappers))
            {
                IExecutorWrapper selectedExecutor = null;
                foreach (var executor in executorWrappers)
                {
                    if (tokens.Count -1 == executor.agrumentsNumber)
                    {
                        selectedExecutor = executor;
                        break;
                    }
                }

                if (selectedExecutor != null)
                {
                    // With the DontCatchExceptions toggle set, an exception from a command
                    // propagates to the caller instead of being logged here.
                    if(featureToggles.HasFlag(FeatureToggle.DontCatchExceptions))
                    {
                        m_currentWaiter = selectedExecutor.Execute(tokens.ToArray());
                    }
                    else 
                    {
                        try
                        {
                            m_currentWaiter = selectedExecutor.Execute(tokens.ToArray());
                        }
                        catch (Exception e)
                        {
                            Debug.LogError("Error occured while executing " + command + " command:" + e);
                        }
                    }
                }           
                else
                {
                    Debug.LogWarning("None of executors has requested number of argumets");
                } 
            }
            else
            {
                Debug.LogWarning("Couldn't find executor for command " + command);
            }
        }

        public bool IsReadyForNext()
        {
            // Invokes the waiter on every call, so the command's completion check runs each time
            // this is polled.
            return m_currentWaiter == null || m_currentWaiter();
        }

        /// <summary>
        /// The tokenizer calls this once for each token. Both ends are inclusive, so a caret just
        /// after a token's last character still selects it; if two tokens touch the caret, the
        /// later call wins.
        /// </summary>
        public void TokenFound(string token, int start, int end)
        {
            if (m_caretPosition >= start && m_caretPosition <= end)
            {
                m_caretsArgument = token;
            }
        }


        /// <summary>
        /// The variants are fetched again on each completion request. Example: with apple, apricot
        /// and banana, typing "a" prints apple and apricot and returns "ap", typing "b" returns
        /// banana and typing "c" returns an empty string.
        /// </summary>
        public CompletionHandler ListCompletion(Func<IList<string>> fetchVariants)
        {
            return delegate (string[] args, int argIndex)
            {
                var variants = fetchVariants();
                var s = args[argIndex];
                var candidates = variants.Where(x => x.StartsWith(s)).ToList();
                if (candidates.Count == 0)
                {
                    return "";
                }
                else if (candidates.Count == 1)
                {
                    return candidates[0];
                }
                else
                {
                    m_printConsole(candidates);
                    return BestCommonPrefix(s, candidates, a => a);
                }
            };
        }

        string CommandsCompletionHandler(string[] args, int argIndex)
        {
            string s = args[argIndex];
            return BestCommonPrefix(s, m_commands.Keys.ToList(), k => k);
        }

        /// <summary>
        /// Extends baseString one character at a time along the first entry that starts with it and
        /// is longer. It stops before the character where another entry starting with baseString
        /// diverges. With fewer than two entries, baseString comes back unchanged. Example: "c"
        /// over clear, exit, cls takes clear as the guide and accepts "cl". It then finds that cls
        /// does not start with "cle" and returns "cl".
        /// </summary>
        public static string BestCommonPrefix<T>(string baseString, IReadOnlyList<T> suitableObjects, Func<T, string> stringConv)
        {
            if (suitableObjects.Count <= 1)
            {
                return baseString;
            }

            string maxString = baseString;
            foreach (T obj in suitableObjects)
            {
                var s = stringConv(obj);
                if (s.StartsWith(baseString) && s.Length > baseString.Length)
                {
                    maxString = stringConv(obj);
                    break;
                }
            }
            //growing current result
            
            var autoComplete = baseString;
            // If no entry was longer than baseString, maxString equals it and this loop does not
            // run.
            while (autoComplete.Length < maxString.Length)
            {
                autoComplete += maxString[autoComplete.Length];
                // Entries are checked from the second one onward; entries not starting with
                // baseString are skipped.
                for (int i = 1; i < suitableObjects.Count; i++)
                {
                    if (stringConv(suitableObjects[i]).StartsWith(baseString) && !stringConv(suitableObjects[i]).StartsWith(autoComplete))
                    {
                        //removing last char
                        return autoComplete.Substring(0, autoComplete.Length-1);
                    }
                }
            }
            return autoComplete;
        }

        
        /// <summary>
        /// Every executor exposes the argument count used for dispatch. Execute receives all
        /// tokens, with the command name at index 0, and returns a Waiter or null.
        /// </summary>
        interface IExecutorWrapper
        {
            int agrumentsNumber { get; }
            Waiter Execute(string[] args);
        }

        /// <summary>
        /// Runs the callback and returns a Waiter that is always true, so the command counts as
        /// finished at once. None of the executor constructors store the name.
        /// </summary>
        class CommandExecutor : IExecutorWrapper
        {
            Executor0 m_executor;
            public int agrumentsNumber => 0;

            public CommandExecutor(string name, Executor0 ex)
            {
                m_executor = ex;
            }

            public Waiter Execute(string[] args)
            {
                if (args.Length < 1)
                {
                    Debug.LogWarning($"Not enough arguments {args.Length} should be 1");
                    return null;
                }
           
                m_executor();
                return new Waiter(() => { return true; });
            }
        }

        /// <summary>
        /// The single handler is returned for every argument index, not only index 1.
        /// </summary>
        class CommandExecutor1<T> : IExecutorWrapper, ICompletionProvider
        {
            Executor1<T> m_executor;

            readonly CompletionHandler m_completionHandler;
            public int agrumentsNumber => 1;

            public CommandExecutor1(string name, Executor1<T> ex)
            {
                m_executor = ex;
                m_completionHandler = null;
            }
            public CommandExecutor1(string name, Executor1<T> ex, CompletionHandler completionHandler):this(name,ex)
            {
                m_completionHandler = completionHandler;
            }
            public CompletionHandler CompletionHandler(int argumentIndex) {return m_completionHandler;}

            public Waiter Execute(string[] args)
            {
                if (args.Length < 2)
                {
                    Debug.LogWarning("Not enough arguments "+args.Length+" should be 2");
                    return null;
                }
            
                // args[1] is the first argument after the command name. If conversion fails, the
                // callback is skipped and null is returned, so IsReadyForNext reports ready.
                if (Converter<T>.ConvertFromString(args[1], out T convertedParam))
                {
                    m_executor(convertedParam);
                    return new Waiter(() => { return true; });
                }
                else
                {
                    Debug.LogWarning("couldn't convert 1 parameter " + args[1] + " to " + typeof(T));
                }
            
                return null;
            }
        }

        class CommandExecutor2<T,U> : IExecutorWrapper, ICompletionProvider
        {
            Executor2<T,U> m_executor;
            CompletionHandler[] m_completionHandlers;
            public int agrumentsNumber => 2;

            public CommandExecutor2(string name, Executor2<T,U> ex)
            {
                m_executor = ex;
            }

            public CommandExecutor2(string name, Executor2<T, U> ex, CompletionHandler[] completionHandlers) : this(name,ex)
            {
                m_completionHandlers = completionHandlers;
            }

            /// <summary>
            /// Has no length check: InterpreteText only calls an executor when the token count is
            /// its argument count plus one, so args[1] and args[2] exist. The &amp;&amp; stops at
            /// the first failed conversion, which returns null without a log entry and without
            /// running the callback.
            /// </summary>
            public Waiter Execute(string[] args)
            {
                if (Converter<T>.ConvertFromString(args[1], out T convertedParam1) &&
                    Converter<U>.ConvertFromString(args[2], out U convertedParam2))
                {
                    m_executor(convertedParam1, convertedParam2);
                    return new Waiter(() => { return true; });
                }

                return null;
            }

            public CompletionHandler CompletionHandler(int argumentIndex)
            {
                // The index is decremented first because index 0 is the command name, so argument
                // 1 maps to handlers[0].
                if (m_completionHandlers == null || (--argumentIndex) >= m_completionHandlers.Length)
                {
                    return null;
                }

                return m_completionHandlers[argumentIndex];
            }
        }
    
        class CommandExecutor3<T,U,V> : IExecutorWrapper, ICompletionProvider
        {
            Executor3<T,U,V> m_executor;
            CompletionHandler[] m_completionHandlers;
            public int agrumentsNumber => 3;

            public CommandExecutor3(string name, Executor3<T,U,V> ex)
            {
                m_executor = ex;
            }

            public CommandExecutor3(string name, Executor3<T,U,V> ex, CompletionHandler[] completionHandlers):this(name,ex)
            {
                m_completionHandlers = completionHandlers;
            }

            public Waiter Execute(string[] args)
            {
                if (Converter<T>.ConvertFromString(args[1], out var param1) &&
                    Converter<U>.ConvertFromString(args[2], out var param2) &&
                    Converter<V>.ConvertFromString(args[3], out var param3))
                {
                    m_executor(param1, param2, param3);
                    return new Waiter(() => { return true; });
                }

                return null;
            }

            public CompletionHandler CompletionHandler(int argumentIndex)
            {
                if (m_completionHandlers == null || (--argumentIndex) >= m_completionHandlers.Length)
                {
                    return null;
                }

                return m_completionHandlers[argumentIndex];
            }
        }
    
        class CommandExecutor4<T,U,V,W> : IExecutorWrapper, ICompletionProvider
        {
            Executor4<T,U,V,W> m_executor;
            CompletionHandler[] m_completionHandlers;
            public int agrumentsNumber => 4;

            public CommandExecutor4(string name, Executor4<T,U,V,W> ex)
            {
                m_executor = ex;
            }

            public CommandExecutor4(string name, Executor4<T,U,V,W> ex, CompletionHandler[] completionHandlers):this(name,ex)
            {
                m_completionHandlers = completionHandlers;
            }

            public Waiter Execute(string[] args)
            {
                if (Converter<T>.ConvertFromString(args[1], out var param1) &&
                    Converter<U>.ConvertFromString(args[2], out var param2) &&
                    Converter<V>.ConvertFromString(args[3], out var param3) &&
                    Converter<W>.ConvertFromString(args[4], out var param4))
                {
                    m_executor(param1, param2, param3, param4);
                    return new Waiter(() => { return true; });
                }

                return null;
            }

            public CompletionHandler CompletionHandler(int argumentIndex)
            {
                // Index 0, the command name, becomes -1 here and returns null; argument 1 maps to
                // handlers[0].
                argumentIndex--;
                if (m_completionHandlers == null || argumentIndex < 0 || argumentIndex >= m_completionHandlers.Length)
                {
                    return null;
                }

                return m_completionHandlers[argumentIndex];
            }
        }

        /// <summary>
        /// Returns the callback's Waiter unchanged; a null from the callback means the command
        /// counts as already finished.
        /// </summary>
        class WaitingCommandExecutor : IExecutorWrapper
        {
            WaitingExecutor0 m_executor;
            public int agrumentsNumber => 0;

            public WaitingCommandExecutor(string name, WaitingExecutor0 ex)
            {
                m_executor = ex;
            }

            public Waiter Execute(string[] args)
            {
                if (args.Length < 1)
                {
                    Debug.LogWarning($"Not enough arguments {args.Length} should be 1");
                    return null;
                }
           
                return m_executor();
            }
        }

        class WaitingCommandExecutor1<T> : IExecutorWrapper, ICompletionProvider
        {
            WaitingExecutor1<T> m_executor;

            readonly CompletionHandler m_completionHandler;
            public int agrumentsNumber => 1;

            public WaitingCommandExecutor1(string name, WaitingExecutor1<T> ex, CompletionHandler completionHandler)
            {
                m_executor = ex;
                m_completionHandler = completionHandler;
            }
            public CompletionHandler CompletionHandler(int argumentIndex) {return m_completionHandler;}

            public Waiter Execute(string[] args)
            {
                if (args.Length < 2)
                {
                    Debug.LogWarning($"Not enough arguments {args.Length} should be 2");
                    return null;
                }
            
                if (Converter<T>.ConvertFromString(args[1], out T convertedParam))
                {
                    // The callback's Waiter is returned as is, so the command stays pending until
                    // that Waiter returns true.
                    return m_executor(convertedParam);
                }
                else
                {
                    Debug.LogWarning("couldn't convert 1 parameter " + args[1] + " to " + typeof(T));
                }
            
                return null;
            }
        }
    
        class WaitingCommandExecutor2<T,U> : IExecutorWrapper, ICompletionProvider
        {
            WaitingExecutor2<T,U> m_executor;
            CompletionHandler[] m_completionHandlers;

            public int agrumentsNumber => 2;
            public WaitingCommandExecutor2(string name, WaitingExecutor2<T,U> ex, CompletionHandler[] completionHandlers)
            {
                m_completionHandlers = completionHandlers;
                m_executor = ex;
            }

            public CompletionHandler CompletionHandler(int argumentIndex)
            {
                if (m_completionHandlers == null || (--argumentIndex) >= m_completionHandlers.Length)
                {
                    return null;
                }

                return m_completionHandlers[argumentIndex];
            }

            public Waiter Execute(string[] args)
            {
                // More than two tokens means the command name plus at least two arguments.
                if (args.Length > 2)
                {
                    if (Converter<T>.ConvertFromString(args[1], out T convertedParam1) &&
                        Converter<U>.ConvertFromString(args[2], out U convertedParam2))
                    {
                        return m_executor(convertedParam1, convertedParam2);
                    }
                }
                else
                {
                    Debug.LogError("Too few arguments");
                }

                return null;
            }
        }

        class WaitingCommandExecutor3<T,U,V> : IExecutorWrapper
        {
            WaitingExecutor3<T,U,V> m_executor;
            public int agrumentsNumber => 3;
        
            public WaitingCommandExecutor3(string name, WaitingExecutor3<T,U,V> ex)
            {
                m_executor = ex;
            }
            public Waiter Execute(string[] args)
            {
                if (Converter<T>.ConvertFromString(args[1], out var param1) &&
                    Converter<U>.ConvertFromString(args[2], out var param2) &&
                    Converter<V>.ConvertFromString(args[3], out var param3))
                {
                    return m_executor(param1, param2, param3);
                }

                return null;
            }
        }
    
        class WaitingCommandExecutor4<T,U,V,W> : IExecutorWrapper
        {
            WaitingExecutor4<T,U,V,W> m_executor;
            public int agrumentsNumber => 4;
        
            public WaitingCommandExecutor4(string name, WaitingExecutor4<T,U,V,W> ex)
            {
                m_executor = ex;
            }
            public Waiter Execute(string[] args)
            {
                if (Converter<T>.ConvertFromString(args[1], out var param1) &&
                    Converter<U>.ConvertFromString(args[2], out var param2) &&
                    Converter<V>.ConvertFromString(args[3], out var param3) && 
                    Converter<W>.ConvertFromString(args[4], out var param4))
                {
                    return m_executor(param1, param2, param3, param4);
                }

                return null;
            }
        }

        
        /// <summary>
        /// Converts one argument string to T by reflection. Enums use the generic Enum.TryParse,
        /// and other types use a public TryParse(string, out T) on T itself, such as int or float.
        /// A string has no such method and is passed through as is, and any other type fails
        /// conversion. The method is looked up again on every call.
        /// </summary>
        class Converter<T>
        {
            public static bool ConvertFromString(string arg, out T result)
            {
                var method = typeof(T).IsEnum ? 
                    typeof(Enum).GetMethods().FirstOrDefault(mi => mi.Name=="TryParse" && mi.IsGenericMethodDefinition && mi.GetParameters().Length == 2)
                    : typeof(T).GetMethod("TryParse", new[] { typeof(string), typeof(T).MakeByRefType() });

                if (typeof(T).IsEnum)
                {
                    // The generic Enum.TryParse must be closed over T before it can be invoked.
                    method = method.MakeGenericMethod(typeof(T));
                }

                if (method != null)
                {
                    // Invoke writes the out parameter back into args[1], which is where the parsed
                    // value is read from.
                    var args = new object[] { arg, null };
                    if (((bool)method.Invoke(null, args)) == true)
                    {
                        result = (T)args[1];
                        return true;
                    }

                    result = default(T);
                    return false;
                }
                else if (typeof(T) == typeof(string))
                {
                    result = (T)(object)(arg);
                    return true;
                }
            
                result = default(T);
                return false;
            }
        }

        /// <summary>
        /// Splits on single spaces only, so consecutive spaces give empty tokens: "a  b" becomes a,
        /// empty, b. Quotes stay as ordinary characters, and no positions are reported to
        /// TokenFound.
        /// </summary>
        class SimpleTokenizer:ITokenizer
        {
            public List<string> Tokenize(string text)
            {
                var args = text.Split(' ');
                for (int a = 0; a < args.Length; a++)
                {
                    args[a] = args[a].Trim();
                }

                return args.ToList();
            }
        }
    }
}

/*
 * Builds a console interpreter whose commands run the test methods of a strategy type. The
 * constructor ties the interpreter to the console's clear, close, options and quit callbacks, then
 * finds every method carrying StrategyTestCaseAttribute by reflection and registers one command
 * per method. A method with no parameters gets a command that creates a fresh strategy on each
 * run, assigns it to the agent's AirfieldStrategyStaff and invokes it. A method with parameters is
 * bound once, at build time, to a single strategy instance. It is registered through the
 * AddCommand overload matching its arity, with name completion for enum parameters.
 */
using DrateLix.Console;
using DrateLix.Game.Staff;
using System;
using System.Linq;
using UnityEngine;
using static DrateLix.Game.Staff.AirfieldStrategyStaff;

namespace Assets.QuadalioConsole.Scripts {
    public class StrategyTestApp : IConsoleApp {

        public StrategyTestApp(QuadalioConsole console, GameObject targetAgent, Type strategyType) {
            // Clear takes an argument, so it is wrapped in a lambda; the other callbacks are
            // passed as method groups.
            m_appInterpreter = new ConsoleInterpreter(() => console.Clear(false), console.Close, console.ShowOptions, console.QuitCurrentApplication);
            m_targetAgent    = targetAgent;
            m_strategyType   = strategyType;
            BuildInterpreterForStrategy(m_appInterpreter);
        }

        // -----------------------------------------------------------------------------
        // --- Interface
        // -----------------------------------------------------------------------------

        public IConsoleInterpreter GetInterpreter() {
            return m_appInterpreter;
        }

        // -----------------------------------------------------------------------------
        // --- Internals
        // -----------------------------------------------------------------------------

        void BuildInterpreterForStrategy(ConsoleInterpreter interpreter) {

            // The predicate accepts every attribute instance, so every marked method becomes a
            // command.
            System.Reflection.MethodInfo[] methodInfos = TypesUtils.GetMethodsThatHasAttribute<StrategyTestCaseAttribute>(m_strategyType, a => {
                return true;
            });

            // With no marked methods, only a warning is logged and the interpreter gets no
            // strategy commands.
            if(methodInfos == null || methodInfos.Length == 0) {
                Debug.LogWarning($"Strategy '{m_strategyType}' has no available test methods");
                return;
            }

            // Picks the interpreter's AddCommand overloads, skipping those whose second parameter
            // type name starts with "Waiting".
            bool addCommandFilter(System.Reflection.MethodInfo q) {
                var paramCount = q.GetParameters().Length;
                var rez        = q.Name == "AddCommand" && q.IsGenericMethodDefinition && paramCount == 4 || !q.IsGenericMethodDefinition && paramCount == 3;
                if(!rez) {
                    return false;
                }

                rez = !q.GetParameters()[1].ParameterType.Name.StartsWith("Waiting");
                return rez;
            }

            var methodsAddCommand = interpreter.GetType().GetMethods().Where(addCommandFilter).ToList();
            // The list is later indexed by the test method's parameter count, so this ascending
            // order decides which overload each arity gets.
            methodsAddCommand.Sort((a, b) => a.GetParameters().Length.CompareTo(b.GetParameters().Length));

            // Slot n holds the executor delegate type for n parameters; slot 0 is unused because
            // parameterless methods take the other branch.
            var genericCommandTypes = new Type[] { null, typeof(Executor1<>), typeof(Executor2<,>), typeof(Executor3<,,>), typeof(Executor4<,,,>) };
            foreach(var methodInfo in methodInfos) {
                var parameters = methodInfo.GetParameters();
                if(parameters.Length == 0) {
                    interpreter.AddCommand(methodInfo.Name, () => {
                        // The component is looked up on each run, so it must be on the target
                        // agent when the command executes, not when it is built.
                        var strategyStaff = m_targetAgent.GetComponent<AirfieldStrategyStaff>();
                        var strategy      = (Strategy)Activator.CreateInstance(m_strategyType, new object[] { strategyStaff, null });
                        strategyStaff.strategy = strategy;
                        methodInfo.Invoke(strategy, null);
                    }, BuildHelpStringForMethodInfo(methodInfo));
                }
                else {
                    var paramCount      = parameters.Length;
                    var strategyStaff   = m_targetAgent.GetComponent<AirfieldStrategyStaff>();
                    // Here the strategy is created once while building, so every run of this
                    // command reuses the same instance.
                    var strategy        = (Strategy)Activator.CreateInstance(m_strategyType, new object[] { strategyStaff, RegularJobs.TransferCargo.AsJobType() });
                    var paramTypes      = parameters.Select(pi => pi.ParameterType).ToArray();
                    var delegateType    = genericCommandTypes[paramCount].MakeGenericType(paramTypes);
                    // Binds the test method to that instance; this throws if the method's
                    // signature doesn't fit the chosen executor type.
                    var executor        = Delegate.CreateDelegate(delegateType, strategy, methodInfo);
                    var methodAddOption = methodsAddCommand[paramCount].MakeGenericMethod(paramTypes);
                    var completions     = BuildCompletionHandlers(methodInfo, interpreter);
                    object _completions = completions;
                    // Console does things with this argument type check, it causes an exception in methodAddOption.Invoke
                    if(completions.Length == 1) {
                        _completions = completions[0];
                    }
                    methodAddOption.Invoke(interpreter, new object[] { methodInfo.Name, executor, BuildHelpStringForMethodInfo(methodInfo), _completions });
                }
            }
        }

        /// <summary>
        /// Produces usage text such as "Fly &lt;count&gt; &lt;mode&gt;" for a method Fly(count,
        /// mode), or just the name when there are no parameters.
        /// </summary>
        string BuildHelpStringForMethodInfo(System.Reflection.MethodInfo methodInfo) {
            var parameters = methodInfo.GetParameters();
            if(parameters.Length == 0) {
                return methodInfo.Name;
            }

            var helpString = new System.Text.StringBuilder(255);
            helpString.Append(methodInfo.Name);
            foreach(var pi in parameters) {
                helpString.AppendFormat(" <{0}>", pi.Name);
            }

            return helpString.ToString();
        }

        /// <summary>
        /// Returns one handler per parameter, in parameter order: enum parameters complete from
        /// their value names, others get null.
        /// </summary>
        private CompletionHandler[] BuildCompletionHandlers(System.Reflection.MethodInfo methodInfo, ConsoleInterpreter consoleInterpreter) {
            var parameters = methodInfo.GetParameters();
            if(parameters.Length == 0) {
                return null;
            }

            var completions = new CompletionHandler[parameters.Length];
            for(int i = 0; i < parameters.Length; ++i) {
                var param = parameters[i];
                if(param.ParameterType.IsEnum) {
                    // param is declared inside the loop, so each lambda captures its own
                    // parameter; the names are read on each completion request.
                    completions[i] = consoleInterpreter.ListCompletion(() => Enum.GetNames(param.ParameterType));
                }
                else {
                    completions[i] = null;
                }
            }

            return completions;
        }

        private ConsoleInterpreter            m_appInterpreter;
        private GameObject                    m_targetAgent;
        private Type                          m_strategyType;
        private Strategy                      m_strategy;
    }
}

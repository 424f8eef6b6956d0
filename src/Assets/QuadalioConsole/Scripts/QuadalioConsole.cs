using Assets.QuadalioConsole.Scripts;
using DrateLix;
using DrateLix.Console;
using DrateLix.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TypeReferences;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.QuadalioConsole.Scripts
{
    /// <summary>
    /// This class implements a simple in-game console. It has an input field for commands and
    /// shows past commands and results in a list view above the input field.
    /// 
    /// Some customization features are available:
    /// - Tweakable setting from the inspector
    /// </summary>
    public class QuadalioConsole : MonoBehaviour
    {
        public QuadalioConsole()
        {

        }



        //---- Customization ----
        [HeaderAttribute("Customization")]
        [SerializeField] float closedWindowPosition = 1f;

        [SerializeField] float smallWindowPosition = 0.8f;

        [SerializeField] float fullWindowPosition = 0.0f;
        /// <summary>
        /// How fast the console moves towards the target position
        /// </summary>
        [SerializeField] float positionLerpSpeed = 10f;

        /// <summary>
        /// How fast the console arrives to its target color
        /// </summary>
        [SerializeField] float caretColorLerpSpeed = 5f;

        /// <summary>
        /// The width of the command input caret
        /// </summary>
        [SerializeField] int caretWidth = 10;

        [SerializeField] Color commandInputColor = new Color(1, 1, 1, 200f / 255f);

        [SerializeField] Color commandInputBackgroundColor = new Color(0, 0, 0, 200f / 255f);

        [SerializeField] Color historyBackgroundColor = new Color(0, 0, 0, 150f / 255);

        /// <summary>
        /// Caret color #1: full white
        /// </summary>
        [SerializeField] Color primaryCaretColor = Color.white;


        /// <summary>
        /// Caret color #2: middle gray
        /// </summary>
        [SerializeField] Color secondaryCaretColor = new Color(128f / 255, 128f / 255, 128f / 255, 200f / 255);


        /// <summary>
        /// Caret color #3: low gray
        /// </summary>
        [SerializeField] Color tertiaryCaretColor = new Color(64f / 255, 64f / 255, 64f / 255, 200f / 255);

        [SerializeField] private bool m_ignoredups;

        List<string> m_commandHistory = new List<string>();
        List<ConsoleEntry> m_historyList = new List<ConsoleEntry>();

        //---- Exposed messages ----

        /// <summary>
        /// Exposes a message to let other scripts know the console was opened (shown)
        /// </summary>
        public event Action OnConsoleOpened;

        /// <summary>
        /// Exposes a message to let other scripts know the console was closed (hidden)
        /// </summary>
        public event Action OnConsoleClosed;

        //---- Public accessors ----

        /// <summary>
        /// Returns whether the console is enabled or not
        /// </summary>
        public bool isShown { get; private set; }

        public void SetInterpreter(IConsoleInterpreter interpreter)
        {
            m_interpreter = interpreter;
        }

        public void SetInput(IInput input)
        {
            m_input = input;
        }


        //---- Private fields ----
        #region UI Elements
        [HeaderAttribute("References")]
        [SerializeField] Image commandInputBackgroundImage = null;
        [SerializeField] InputField commandInput = null;
        [SerializeField] Image historyBackgroundImage = null;
        [SerializeField] ConsoleLineView lineViewPrefab = null;
        [SerializeField] ScrollRect m_messagesScroll = null;


        #endregion

        float targetPosition;
        RectTransform tf;
        Color targetCaretColor;
        bool navigating;
        int m_currentIndex;
        IEnumerable<string> m_currentOptions;

        // Interpretation
        KeyCode[] keyCodes = new KeyCode[]
        {
            KeyCode.Alpha1,
            KeyCode.Alpha2,
            KeyCode.Alpha3,
            KeyCode.Alpha4,
            KeyCode.Alpha5,
            KeyCode.Alpha6,
            KeyCode.Alpha7,
            KeyCode.Alpha8,
            KeyCode.Alpha9,
            KeyCode.Alpha0,
        };
        /// <summary>
        /// Both separators are tried so either line ending splits; "\r\n" comes first so it is
        /// taken whole where it occurs and no stray '\r' is left.
        /// </summary>
        string[] m_newLine = new string[] { Environment.NewLine, "\n" };

        IConsoleInterpreter m_interpreter;
        IInput m_input;

        #region Virtual Scrolling
        SmartScrollList<ConsoleLineView> m_scrollList;

        int m_lastUpdated;

        #endregion


        int m_caretArgument = -1;
        string[] m_arguments;

        //---- Logic ----

        void InterceptDebugLog(string text, string stackTrace, LogType type)
        {
            var etype = ConsoleLineView.Type.Info;

            switch (type)
            {
                case LogType.Warning:
                    {
                        etype = ConsoleLineView.Type.Warning;
                        break;
                    }
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    {
                        etype = ConsoleLineView.Type.Error;
                        break;
                    }
            }
            // StringSplitOptions.None keeps empty lines, so blank lines in a log message stay
            // visible.
            foreach (string line in text.Split(m_newLine, StringSplitOptions.None))
            {
                m_historyList.Add(new ConsoleEntry { type = etype, text = line });
            }
        }

        public void LogMessage(string message)
        {
            m_historyList.Add(new ConsoleEntry { type = ConsoleLineView.Type.Info, text = message });
        }

        /// <summary>
        /// Options are shown from 1, while GetNumberKey returns 0 for the 1 key, so Ctrl+1 picks
        /// the first option and Ctrl+0 the tenth.
        /// </summary>
        public void ShowOptions(IEnumerable<string> options)
        {
            int i = 1;
            var sb = new StringBuilder(256);
            foreach (var option in options)
            {
                sb.Append(i++);
                sb.Append(": ");
                sb.Append(option);
                sb.Append(" ");
                LogMessage(sb.ToString());
                sb.Clear();
            }
            // Kept so a later Ctrl+digit press can pick from this list.
            m_currentOptions = options;
        }



        // This is how the submit of a command is done
        void Submit(string newText)
        {
            // onEndEdit also fires when the field merely loses focus, so only the submit key
            // counts as a submit here.
            if (!m_input.GetKeyDown(Classes.Core.Input.Binding.KeyActions.ConsoleSubmit)) return;
            // While the interpreter is busy the typed text stays in the field and nothing is
            // recorded.
            if (!m_interpreter.IsReadyForNext()) return;

            // Debug log output from here on is copied into the history view; LateUpdate unhooks it
            // once the interpreter is ready and the field has to be refocused.
            Application.logMessageReceived += InterceptDebugLog;
            commandInput.text = "";
            // Removing the earlier copy moves a repeated command to the newest slot instead of
            // storing it twice.
            if (m_ignoredups)
            {
                int index = m_commandHistory.FindIndex(x => x == newText);
                if (index >= 0) m_commandHistory.RemoveAt(index);

            }
            m_commandHistory.Add(newText);
            // An index equal to Count means "past the newest entry", which navigation shows as an
            // empty line.
            m_currentIndex = m_commandHistory.Count;
            // Show command in command history
            m_historyList.Add(new ConsoleEntry { type = ConsoleLineView.Type.Command, text = newText });

            // Pass the string to the interpreter
            m_interpreter.InterpreteText(newText);
            UpdateHistoryText();
        }

        /// <summary>
        /// Closes the console immediately
        /// </summary>
        public void Close()
        {
            // Position to closed window, set console state to closed
            targetPosition = closedWindowPosition;

            // Check if we have delegates registered for this
            OnConsoleClosed?.Invoke();

            // Registered delegate may call in here or some reason, so do state change afterward
            isShown = false;

            // Make sure we unfocus the console input
            commandInput.DeactivateInputField();

            // We have to do this to prevent the input field from still blinking after being inactive
            StartCoroutine(SetFocus(false));
        }

        /// <summary>
        /// Shows the console
        /// </summary>
        public void ShowConsole(bool fullWindow)
        {
            // Set position based on window type and set visibility state
            targetPosition = fullWindow ? fullWindowPosition : smallWindowPosition;
            isShown = true;

            // Check if we have delegates registered for this
            OnConsoleOpened?.Invoke();

            // We have to do this to prevent the input field from still blinking after being inactive 
            StartCoroutine(SetFocus(true));
        }

        public void TriggerSmallWindow()
        {
            // Asking for the size that is already targeted toggles the console closed.
            if (targetPosition == smallWindowPosition)
            {
                Close();
                return;
            }

            isShown = true;
            targetPosition = smallWindowPosition;
            OnConsoleOpened?.Invoke();
        }

        public void TriggerFullWindow()
        {
            if (targetPosition == fullWindowPosition)
            {
                Close();
                return;
            }

            isShown = true;
            targetPosition = fullWindowPosition;
            OnConsoleOpened?.Invoke();
        }

        /// <summary>
        /// Handle input and update caret coloration
        /// </summary>
        void LateUpdate()
        {
            // Moves the history cursor, clamped to 0..Count; Count clears the field. The caret is
            // hidden and navigating stays set until MoveTextEnd, so OnValueChanged ignores the
            // text set here.
            void navigate(int k)
            {
                navigating = true;
                commandInput.caretColor = Color.clear;
                int n = m_currentIndex + k;
                if (n <= 0)
                {
                    m_currentIndex = 0;
                } else if (n >= m_commandHistory.Count)
                {
                    m_currentIndex = m_commandHistory.Count;
                } else
                {
                    m_currentIndex = n;
                }
                if (m_currentIndex < m_commandHistory.Count)
                {
                    commandInput.text = m_commandHistory[m_currentIndex];
                } else
                {
                    commandInput.text = "";
                }
                UpdateHistoryText();
                StartCoroutine(MoveTextEnd());
            }

            try
            { // make sure nothing errors
                if (isShown)
                {
                    // fetches the debug messages while console is open
                    if (!commandInput.isFocused && m_interpreter.IsReadyForNext())
                    {
                        // Refocusing also ends log interception started in Submit.
                        commandInput.ActivateInputField();
                        Application.logMessageReceived -= InterceptDebugLog;
                    }
                    // bug fix for when input gets swallowed by busy interpreter, e.g. when game pauses while user is typing input
                    else if (commandInput.isFocused && !m_interpreter.IsReadyForNext())
                    {
                        commandInput.DeactivateInputField();
                    }

                    // The scroll list is rebuilt only when entries were added or removed since the
                    // last refresh.
                    if (m_lastUpdated != m_historyList.Count)
                    {
                        m_scrollList.SetCount(m_historyList.Count);
                        m_scrollList.UpdateVisibleItems();
                        m_lastUpdated = m_historyList.Count;
                    }
                }

                /// Handle movement

                // Get current min and max
                var min = tf.anchorMin;
                var max = tf.anchorMax;

                // Linear lerp towards target
                var y = Mathf.Lerp(min.y, targetPosition, positionLerpSpeed * Time.deltaTime);
                // Clamp to target if really close already (prevents never-ending low-level lerp after it has basically arrived at target)
                if (Mathf.Abs(y - targetPosition) < 0.001f) y = targetPosition;
                min.y = y;

                // The console is always one parent height tall: anchorMin.y 1 puts it fully above
                // the parent (closed), 0.8 shows its lower 20%, 0 covers the parent.
                max.y = min.y + 1;

                // Update min and max
                tf.anchorMin = min;
                tf.anchorMax = max;

                // Handle inputs regarding modifier keys
                if (m_input == null)
                {
                    // Update returns early while no input is set, so this fallback is also what
                    // lets Update start working.
                    Debug.LogError("no input was setup for the console. setting the default input");
                    m_input = new DefaultInput();
                }

                if (m_input.GetKeyDown(Classes.Core.Input.Binding.KeyActions.ConsoleNavigateUp))
                {
                    navigate(-1);
                }
                else if (m_input.GetKeyDown(Classes.Core.Input.Binding.KeyActions.ConsoleNavigateDown))
                {
                    navigate(1);
                }

                if (m_input.GetKey(Classes.Core.Input.Binding.KeyActions.Ctrl))
                {
                    if (m_input.GetKeyDown(Classes.Core.Input.Binding.KeyActions.ConsoleCaretLeft))
                    {
                        // Deletes from the caret back to just after the previous space: "spawn
                        // orc" with the caret at 9 becomes "spawn ".
                        string text = commandInput.text;
                        // Find first space before current caret position and remove everything up until after that space

                        int i = commandInput.caretPosition;
                        int from = i;
                        for (; i >= 0; i--)
                        {
                            // Stop at first space
                            if (i == 0 || text[i - 1] == ' ')
                            {
                                commandInput.text = text.Remove(i, from - i);
                                commandInput.caretPosition = i;
                                break;
                            }
                        }
                    }
                    else if (m_input.GetKeyDown(Classes.Core.Input.Binding.KeyActions.ConsoleCaretRight))
                    {
                        // Moves the caret to the end of the text.
                        commandInput.caretPosition = Math.Max(commandInput.text.Length, 0);
                    }
                }

                // Handle caret pulsate
                var normalized = (Mathf.Sin(Time.time * caretColorLerpSpeed) + 1) / 2;
                targetCaretColor = Color.Lerp(secondaryCaretColor, tertiaryCaretColor, normalized);
                // While navigating, the caret stays clear until MoveTextEnd restores it.
                if (!navigating)
                {
                    commandInput.caretColor = Color.Lerp(commandInput.caretColor, targetCaretColor, caretColorLerpSpeed * Time.deltaTime);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Something went wrong with quadalio console late update " + e.Message);
            }

        }

        void UpdateHistoryText()
        {
            m_scrollList.SetCount(m_historyList.Count);
            m_scrollList.UpdateVisibleItems();
            m_lastUpdated = m_historyList.Count;
        }

        /// <summary>
        /// Hack to prevent the input field from still blinking after being inactive
        /// </summary>
        /// <param name="focus"></param>
        /// <returns></returns>
        IEnumerator SetFocus(bool focus)
        {
            // Waiting for end of frame makes this change land after the input field's own update
            // for the frame.
            yield return new WaitForEndOfFrame();

            // Activate the input field if we should focus it
            if (focus)
            {
                commandInput.ActivateInputField();
            }
            else
            {
                // Otherwise set console state to needed and deactivate it
                isShown = false;
                commandInput.DeactivateInputField();
            }
        }

        /// <summary>
        /// Hack to show the full string that is now in the input field
        /// </summary>
        /// <returns></returns>
        IEnumerator MoveTextEnd()
        {
            // The caret move must wait until the field has taken the new text.
            yield return new WaitForEndOfFrame();

            commandInput.MoveTextEnd(false);
            commandInput.caretColor = primaryCaretColor;
            navigating = false;
        }

        void OnValueChanged(string text)
        {
            // A user edit resets the history cursor to past the newest entry and reparses the
            // arguments; Tab completion relies on m_arguments and m_caretArgument.
            if (!navigating)
            {
                commandInput.caretColor = primaryCaretColor;

                int index = m_currentIndex;
                m_currentIndex = m_commandHistory.Count;
                if (index != m_currentIndex) UpdateHistoryText();

                var args = m_interpreter.GetArguments(text, commandInput.caretPosition);
                m_arguments = args.Item1;
                m_caretArgument = args.Item2;
            }
        }

        void Awake()
        {
            // Registered for lookup by other code; removed again in OnDestroy.
            DependencyResolver.Add(this);

            m_scrollList = new SmartScrollList<ConsoleLineView>(m_messagesScroll, lineViewPrefab, LinesProvider, SmartScrollList<ConsoleLineView>.Setup.Vertical);

            LogMessage($"Type \"help\" to show all commands");
            LogMessage("<Up/Down arrows> — to navigate through the command history");
            LogMessage("<Tab> — completes command/argument");
            LogMessage("<Ctrl-W> — erases to the beginning of the current word");
        }

        /// <summary>
        /// Set references and initialize everything
        /// </summary>
        void Start()
        {
            // Set initial pos
            targetPosition = closedWindowPosition;

            // Fetch our transform
            tf = GetComponent<RectTransform>();

            // Set caret width
            commandInput.caretWidth = caretWidth;

            // Hook on change event from input field, and submit on user pressing enter
            commandInput.onValidateInput += OnValidateInput;
            commandInput.onValueChanged.AddListener(OnValueChanged);
            commandInput.onEndEdit.AddListener(Submit);

            // Setup colors for UI Elements. We don't use properties for *everything* because in case
            // of the command input we need to delegate it to multiple UI elements
            // It doesn't account for runtime changes because it turns out to look ugly if you do it
            // anyway, e.g. the caret color still fades to the initial color, because that's the whole 
            // point.
            commandInput.textComponent.color = commandInputColor;
            commandInputBackgroundImage.color = commandInputBackgroundColor;
            historyBackgroundImage.color = historyBackgroundColor;

            // in odred for get arguments to work with empty input
            // we need to do this for first run
            m_arguments = new string[] { string.Empty };
            m_caretArgument = 0;
        }

        private int GetNumberKey()
        {
            for (int i = 0; i < keyCodes.Length; i++)
            {
                if (m_input.GetKeyDown(keyCodes[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        private void InsertCompletionResult(string completionResult)
        {
            // Completion assumes the result starts with the partial argument under the caret;
            // equal lengths mean there is nothing to add.
            string lastArg = m_arguments[m_caretArgument];
            string text = commandInput.text;

            if (lastArg.Length == completionResult.Length) return;

            int caretPos = commandInput.caretPosition;

            int insertPos = caretPos - lastArg.Length;

            string str;

            // True when the partial argument already follows an opening quote.
            bool afterOpeningQuote = insertPos > 0 ? text[insertPos - 1] == '"' : false;

            // Plain results, or results inside an open quote, only get the missing suffix: "hel"
            // completed to "help" inserts "p" and puts the caret at 4.
            if (completionResult.IndexOf(' ') < 0 || afterOpeningQuote)
            {
                str = completionResult.Substring(lastArg.Length);
                text = text.Insert(caretPos, str);
            }
            else
            {
                // A result with spaces replaces the partial argument with a quoted one, and text
                // after the caret is dropped: "give Iron" with "Iron Sword" becomes "give \"Iron
                // Sword\"", caret at 17.
                caretPos = insertPos;
                text = text.Substring(0, caretPos);
                str = $"\"{completionResult}\"";

                text += str;
            }

            commandInput.text = text;
            commandInput.caretPosition = caretPos + str.Length;
        }

        void Update()
        {
            if (m_input == null) return;

            if (m_input.GetKeyDown(Classes.Core.Input.Binding.KeyActions.Tab))
            {
                // The handler is chosen by command name (first argument) and by which argument the
                // caret is in.
                DrateLix.Console.CompletionHandler comletion = m_interpreter.GetCompletionHandler(m_arguments[0], m_caretArgument);
                // The caret argument can lie past the parsed arguments, in which case there is
                // nothing to complete.
                if (m_caretArgument < m_arguments.Length)
                {
                    string token = comletion?.Invoke(m_arguments, m_caretArgument);
                    // A null handler or an empty result means no completion.
                    if (string.IsNullOrEmpty(token))
                    {
                        return;
                    }
                    InsertCompletionResult(token);
                }
            }
            else if (m_currentOptions != null)
            {
                // ignore if no option modifier key
                if (!m_input.GetKey(Classes.Core.Input.Binding.KeyActions.Ctrl)) { return; }
                int n = GetNumberKey();
                if (n < 0 || n >= m_currentOptions.Count()) { return; }

                InsertCompletionResult(m_currentOptions.ElementAt(n));
            }
        }

        char OnValidateInput(string text, int charindex, char addedchar)
        {
            return addedchar;
        }

        /// <summary>
        /// Hack for resizing list view content
        /// </summary>
        /// <returns></returns>
        void OnEnable()
        {
            StartCoroutine(UpdateViewRectHeight());
        }

        /// <summary>
        /// Hack for resizing list view content
        /// </summary>
        /// <returns></returns>
        IEnumerator UpdateViewRectHeight()
        {
            // Two frames pass so layout has sized the content before the scroll is reset.
            yield return null;
            yield return null;

            m_scrollList.ResetScroll(false);
        }

        void OnDestroy()
        {
            DependencyResolver.Remove(this);
        }

        #region Console Interpret interface

        /// <summary>
        /// Clears all console text, including the history
        /// </summary>
        public void Clear(bool commandsToo = false)
        {
            // Typed commands survive unless commandsToo is set; only the displayed lines are
            // always cleared.
            if (commandsToo) m_commandHistory.Clear();
            m_historyList.Clear();
            m_currentIndex = 0;
            m_lastUpdated = 0;
            UpdateHistoryText();
        }

        /// <summary>
        /// Called by the scroll list to fill a recycled line view with entry index.
        /// </summary>
        void LinesProvider(int index, ConsoleLineView t)
        {
            var it = m_historyList[index];
            var type = it.type;
            t.Setup(type, it.text);
        }

        public void LoadHistory(List<string> history)
        {
            if (m_ignoredups)
            {
                // Keeps the last occurrence of each command in order: [a, b, a] becomes [b, a].
                m_commandHistory = history.AsEnumerable().Reverse().Distinct().Reverse().ToList();
            }
            else
            {
                m_commandHistory = history.ToList();
            }

            m_currentIndex += history.Count;
        }

        public void LaunchConsoleApp(IConsoleApp strategyTestApp)
        {
            // Only the wrapper can stack interpreters; the app's interpreter takes over input
            // until QuitCurrentApplication pops it.
            if (!(m_interpreter is DrateLix.LogInterpreterWrapper interpreterWrapper))
            {
                Debug.Log($"{strategyTestApp.GetType()} - console app launch failed, because console interpreter is incompatible");
                return;
            }


            interpreterWrapper.PushInterpreter(strategyTestApp.GetInterpreter());
        }

        public void QuitCurrentApplication()
        {
            if (!(m_interpreter is DrateLix.LogInterpreterWrapper interpreterWrapper))
            {
                Debug.Log($"Current console interpreter doesn't support applications");
                return;
            }

            interpreterWrapper.PopInterpreter();
        }
        #endregion
    }
}

/*
 * A finite state machine over states of type T that passes one shared Data object to every
 * handler. Handlers registered for a state run when that state is entered, or for the current
 * state when Run is called. The first transition out of the current state with no broken
 * constraint is taken. When a constrained transition is closed, the machine subscribes to its
 * constraints' stateChanged so that a later change re-runs TryTransitionForward. Transitions must
 * be added before their constraints, because AddConstraint only attaches to transitions already
 * stored.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using static DrateLix.Utilities.EnumUtils;

#endregion

namespace DrateLix.Utilities.DataStructures
{
    [Serializable]
    public class FSM<T, Data>
    {
        #region Types

        public delegate void StateHandler(Data data);

        [Serializable]
        public class Transition
        {
            #region Fields

            public T from;
            public T to;     

            #endregion
        }

        public class ValidationError
        {
            #region Types

            public enum Type
            {
                NoTransition,
                MoreThanOneTransition
            }

            #endregion

            #region Fields

            public Type type;
            public T state1;
            public T state2;

            #endregion
        }

        #endregion

        #region Fields

        private Data m_data;
        private Dictionary<T, List<StateHandler>> m_states = new Dictionary<T, List<StateHandler>>();
        private HashSet<Transition> m_transitions = new HashSet<Transition>();
        /// <summary>
        /// Keyed by the Transition instances held in m_transitions. Transition defines no equality
        /// of its own, so lookups match those exact objects, not equal from/to values.
        /// </summary>
        private Dictionary<Transition, List<IConstraint>> m_constraints = new Dictionary<Transition, List<IConstraint>>();

        public T state;
        /// <summary>
        /// Holds the constraint list of the last closed transition met during a scan. Entering a
        /// state that has handlers unsubscribes from it.
        /// </summary>
        public List<IConstraint> currentConstraints;

        #endregion

        #region Constructor / Initialization

        public FSM(Data data) { m_data = data; }

        public void SetState(T state) { this.state = state; }

        public void AddStateHandler(T state, StateHandler handler) { m_states.GetOrCreate(state).Add(handler); }

        public void AddTransition(T from, T to) { m_transitions.Add(new Transition { from = from, to = to }); }

        /// <summary>
        /// Attaches the constraint to each stored transition with matching endpoints. If no such
        /// transition exists yet, the call does nothing.
        /// </summary>
        public void AddConstraint(IConstraint constraint, T from, T to)
        {
            foreach (var transition in m_transitions)
            {
                if (transition.from.Equals(from) && transition.to.Equals(to))
                    m_constraints.GetOrCreate(transition).Add(constraint);
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Handlers for the current state run first, then the machine advances, so handlers of
        /// every state reached during the advance run too.
        /// </summary>
        public void Run()
        {
            if (m_states.TryGetValue(state, out var handlers))
            {
                foreach (var handler in handlers)
                    handler.Invoke(m_data);
            }

            TryTransitionForward();
        }

        public void Update() { TryTransitionForward(); }

        /// <summary>
        /// Keeps stepping until no transition out of the current state is open, so one call may
        /// pass through several states, each at most once. A transition whose target equals the
        /// current state, or a state already entered in this call, ends the loop.
        /// </summary>
        public void TryTransitionForward()
        {
            bool endState = false;
            var entered = new HashSet<T> { state };
            while (!endState)
            {
                var to = state;
                // A transition with no entry in m_constraints counts as open. The first open one
                // wins, so when several leave the same state the set's enumeration order decides.
                foreach (var transition in m_transitions)
                {
                    if (transition.from.Equals(state))
                    {
                        m_constraints.TryGetValue(transition, out var constraints);

                        if (constraints == null || !constraints.Any(x => x.broken))
                        {
                            to = transition.to;
                            break;
                        }

                        // The transition is closed, so subscribe to its constraints; any
                        // constraint change then calls TryTransitionForward again through
                        // OnConstraintChanged.
                        if (constraints != null)
                        {
                            currentConstraints = constraints;
                            foreach (var constraint in currentConstraints)
                                constraint.stateChanged += OnConstraintChanged; 
                        }
                    }
                }

                // Example: with open transitions A→B, B→C and C→A and state A, the loop enters B,
                // then C, and stops at C because A is already in entered.
                if (!to.Equals(state) && entered.Add(to))
                {
                    state = to;

                    if (m_states.TryGetValue(state, out var handlers))
                    {
                        // Subscriptions made during the scan are dropped before the new state's
                        // handlers run. A state without handlers keeps them.
                        if (currentConstraints != null)
                        {
                            foreach (var constraint in currentConstraints)
                                constraint.stateChanged -= OnConstraintChanged;  
                        }

                        foreach (var handler in handlers)
                            handler.Invoke(m_data);
                    }
                }
                else
                    endState = true;
            }
        }

        /// <summary>
        /// The constraint and its broken flag are ignored; every change simply retries the
        /// transition scan.
        /// </summary>
        private void OnConstraintChanged(IConstraint constraint, bool broken) { TryTransitionForward(); }

        public List<ValidationError> Validate()
        {
            return new List<ValidationError>();
        }

        #endregion
    }
}

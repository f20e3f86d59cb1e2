/*
 * Holds an enum-valued current state and keeps enter, exit and update callbacks for each state in
 * a dictionary keyed by the supplied comparer. ChangeState runs the old state's exit callbacks,
 * switches CurrentState, then runs the new state's enter callbacks.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;

public class SimpleStateMachine<T> where T : struct, IConvertible
{
    /// <summary>
    /// Assigning this field directly skips all exit and enter callbacks.
    /// </summary>
    public T CurrentState;

    private IEqualityComparer<T> m_comparer;
    private Dictionary<T, StateDelegates> m_states;
    protected bool isVerbose;

    public SimpleStateMachine(T startingState, IEqualityComparer<T> comparer)
    {
        // The generic constraint cannot require an enum, so other struct IConvertible types such
        // as int are rejected here at runtime.
        if (!typeof(T).IsEnum)
        {
            throw new ArgumentException("SimpleStateMachine type must be enum");
        }

        m_comparer = comparer;
        m_states = new Dictionary<T, StateDelegates>(comparer);
        CurrentState = startingState;
    }

    /// <summary>
    /// Adds an entry on first use, with callbacks that start as empty lambdas, so invoking them
    /// never hits a null delegate.
    /// </summary>
    private StateDelegates GetOrCreateDelegates(T state)
    {
        StateDelegates sd;
        if (!m_states.TryGetValue(state, out sd))
        {
            sd = new StateDelegates();
            m_states[state] = sd;
        }
        return sd;
    }

    /// <summary>
    /// Returns the delegate as it is now; delegates are immutable, so later AddOnEnter calls do not
    /// change the returned value.
    /// </summary>
    public Action<SimpleStateMachine<T>> GetOnEnter(T state)
    {
        var states = GetOrCreateDelegates(state);
        return states.OnEnter;
    }

    public Action<SimpleStateMachine<T>> GetOnExit(T state)
    {
        var states = GetOrCreateDelegates(state);
        return states.OnExit;
    }

    public Action<SimpleStateMachine<T>> GetOnUpdate(T state)
    {
        var states = GetOrCreateDelegates(state);
        return states.OnUpdate;
    }

    public void AddOnEnter(T state, Action action)
    {
        var states = GetOrCreateDelegates(state);
        states.OnEnter += (t) => action();
    }

    public void AddOnExit(T state, Action action)
    {
        var states = GetOrCreateDelegates(state);
        states.OnExit += (t) => action();
    }

    public void ChangeState(T newState)
    {
        if (isVerbose)
        {
            Jot.Out("ChangeState", newState, "current", CurrentState);
        }
        // Changing to the current state does nothing, and no exit or enter callback runs. Exit
        // runs before CurrentState changes, so exit callbacks still see the old state.
        if (m_comparer.Equals(newState, CurrentState))
        {
            return;
        }

        var oldStates = GetOrCreateDelegates(CurrentState);
        oldStates.OnExit(this);
        CurrentState = newState;
        var newStates = GetOrCreateDelegates(newState);
        newStates.OnEnter(this);
    }

    class StateDelegates
    {
        public Action<SimpleStateMachine<T>> OnEnter = (ssm) => { };
        public Action<SimpleStateMachine<T>> OnExit = (ssm) => { };
        public Action<SimpleStateMachine<T>> OnUpdate = (ssm) => { };
    }
}

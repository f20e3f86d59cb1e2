/*
 * Implements a callback-driven task model: a task is created, then finished with either success or
 * a fault, and finishing runs every handler registered through OnComplete. SetChild makes one
 * task's outcome finish another, while ChainOnSuccess and Convert build follow-up tasks.
 * UTaskCollection waits for a set of tasks, UTaskSequence runs factories one after another,
 * MutexUTask queues factories so that only one runs at a time, and UTaskCoroutine finishes as its
 * IEnumerator is stepped. Handlers run synchronously inside whichever call finishes the task.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Smooth.Algebraics;
using VeldeNia.Common;
using System.Linq;

public class UTask : IEnumerable {

  /// <summary>
  /// Lets a task be stepped like a coroutine: MoveNext stays true until the task finishes, and
  /// Current is always null.
  /// </summary>
  public struct UTaskEnumerator : IEnumerator
  {
    UTask _task;

    public UTaskEnumerator(UTask t)
    {
      _task = t;
    }

    public object Current
    {
      get { return null; }
    }

    public bool MoveNext()
    {
      return !_task.IsCompleted;
    }

    public void Reset() { }
  }

  public enum UTaskStatus
  {
    Created,
    Running,
    RanToCompletion,
    Faulted
  }

  /// <summary>
  /// The order of this enum matters, because CompleteFault treats every value after Running as
  /// finished.
  /// </summary>
  public UTaskStatus Status;
  protected Exception _fault;
  protected List<Action<UTask>> _onCompletes;
  protected string _debugInfo;
  //For debugging purposes: which other task is it waiting for
  protected UTask _parent;

  public enum ExceptionReactionType
  {
    LogError,
    Ignore
  }
  private ExceptionReactionType _exceptionReaction;

  public UTask(ExceptionReactionType exceptionReaction = ExceptionReactionType.LogError)
  {
    _exceptionReaction = exceptionReaction;
  }

  public UTask(string debugInfo, ExceptionReactionType exceptionReaction = ExceptionReactionType.LogError)
  {
    _debugInfo = debugInfo;
    _exceptionReaction = exceptionReaction;
  }

  public static string UnfinishedTasksDebugInfo()
  {
    return "disabled";
  }

  public bool IsCompleted
  {
    get { return Status == UTaskStatus.RanToCompletion || Status == UTaskStatus.Faulted; }
  }

  public bool IsFaulted
  {
    get { return Status == UTaskStatus.Faulted; }
  }

  //Invoked on any completion, not just RanToCompletion. Invokes right away if task's already complete
  public event Action<UTask> OnComplete
  {
    add
    {
      if (IsCompleted)
        value(this);
      else
      {
        if (_onCompletes == null)
        {
          _onCompletes = new List<Action<UTask>>();
        }
        _onCompletes.Add(value);
      }
    }
    remove
    {
      if (_onCompletes == null)
        return;
      _onCompletes.Remove(value);
    }
  }

  public Exception Fault { get { return _fault; } }

  virtual public IEnumerator GetEnumerator()
  {
    return new UTaskEnumerator(this);
  }

  /// <summary>
  /// Makes tChild finish with this task's outcome: a fault is copied, and success completes tChild
  /// without a result. The child must still be pending and may have only one parent; if the child
  /// has already finished when this task completes, the handler throws, and CallOnCompletes catches
  /// that exception.
  /// </summary>
  public void SetChild(UTask tChild)
  {
    if (tChild.IsCompleted)
      throw new ArgumentException("Don't call SetChild with completed task");
    
    if (tChild._parent!=null)
      throw new ArgumentException("Making task a child for a second time " + tChild);
    
    tChild._parent = this;

    OnComplete += parent => {
      if (tChild.IsCompleted)
        throw new ArgumentException("SetChild completed but its child is already completed as well");
      if (parent.IsFaulted)
        tChild.CompleteFault(parent.Fault);
      else
        tChild.Complete();
    };
  }

  public void CompleteFault(Exception fault)
  {
    // Created and Running sort below both finished states, so a task that has already finished
    // keeps its first outcome and does not run its handlers again.
    if (Status > UTaskStatus.Running)
      return;

    _fault = fault;
    Status = UTaskStatus.Faulted;
    
    CallOnCompletes();
  }

  protected void Complete()
  {
    Status = UTaskStatus.RanToCompletion;
    CallOnCompletes();
  }

  //static completed task
  public static UTask CreateCompleted()
  {
    var t = new UTask("CreateCompleted");
    t.Complete();
    return t;
  }

  //static faulted task
  public static UTask CreateFaulted(Exception fault)
  {
    var t = new UTask("CreateFaulted");
    t.CompleteFault(fault);
    return t;
  }

  //static faulted task with a result type
  public static UTask<T> CreateFaulted<T>(Exception fault)
  {
    var t = new UTask<T>("CreateFaulted");
    t.CompleteFault(fault);
    return t;
  }

  protected void CallOnCompletes()
  {
    if (_onCompletes == null)
      return;

    // Each handler runs in its own try block, so a handler that throws does not stop the rest; its
    // exception goes to the Unity log only under LogError.
    for (int i = 0; i < _onCompletes.Count; i++)
    {
      try
      {
        _onCompletes[i](this);
      }
      catch (Exception e)
      {
        if (_exceptionReaction == ExceptionReactionType.LogError)
          UnityEngine.Debug.LogException(e);
      }
    }
  }

  protected int OnCompletesCount
  {
    get { if(_onCompletes==null) return 0; return _onCompletes.Count;  }
  }

  //converting with passthrough of faults
  public UTask ChainOnSuccess(Func<UTask, UTask> taskFactoy)
  {
    var result = new UTask();
    OnComplete += t =>
    {
      if (t.IsFaulted)
      {
        result.CompleteFault(t.Fault);
      }
      else
      {
        UTask t2 = taskFactoy(this);
        t2.SetChild(result);
      }
    };
    return result;
  }

  public override string ToString()
  {
    if (IsFaulted)
      return string.Format("Faulted UTask({0}, {1}, {2}, parent {3}, {4})", _debugInfo, Status, OnCompletesCount, _parent, _fault);
    return string.Format("UTask({0}, {1}, {2}, parent {3})", _debugInfo, Status, OnCompletesCount, _parent);
  }
}

public class UTask<TResult> : UTask
{
  protected TResult _result;

  public UTask(string debugInfo=null) : base(ExceptionReactionType.LogError) { _debugInfo = debugInfo; }

  /// <summary>
  /// Rethrows the stored fault for a faulted task and throws ArgumentException while the task is
  /// pending, so check IsCompleted before reading.
  /// </summary>
  public TResult Result
  {
    get
    {
      if (Status == UTaskStatus.RanToCompletion)
        return _result;
      else if (Status == UTaskStatus.Faulted)
        throw _fault;
      else
        throw new ArgumentException("No completion in task " + typeof(TResult) + " Status " + Status);
    }
  }

  public void CompleteResult(TResult result)
  {
    _result = result;
    Status = UTaskStatus.RanToCompletion;
    CallOnCompletes();
  }

  public static UTask<TResult> CreateFaultedT(Exception fault)
  {
    var t = new UTask<TResult>("CreateFaulted");
    t.CompleteFault(fault);
    return t;
  }

  public static UTask<TResult> CreateCompletedT(TResult result)
  {
    var t = new UTask<TResult>("CreateCompleted");
    t.CompleteResult(result);
    return t;
  }

  /// <summary>
  /// Applies convert to the result: a completed UTask&lt;int&gt; holding 3 with x =&gt; x * 2
  /// yields a completed task holding 6. A fault passes through without calling convert, and a
  /// pending task is converted when it completes.
  /// </summary>
  public UTask<TTResult> Convert<TTResult>(Func<TResult, TTResult> convert)
  {
    var tTask = new UTask<TTResult>();
    if (IsFaulted)
    {
      tTask.CompleteFault(Fault);
    }
    else if (IsCompleted)
    {
      var result = convert(Result);
      tTask.CompleteResult(result);
    }
    else
    {
      OnComplete += parent =>
      {
        if (parent.IsFaulted)
        {
          tTask.CompleteFault(parent.Fault);
        }
        else
        {
          var result = convert(Result);
          tTask.CompleteResult(result);
        }
      };
    }
    return tTask;
  }

  /// <summary>
  /// Unlike the base overload, this one passes the result on, and it neither records _parent nor
  /// refuses a task that already has a parent.
  /// </summary>
  public void SetChild(UTask<TResult> t)
  {
    if (t.IsCompleted)
      throw new ArgumentException("Don't call SetChild with completed task");

    OnComplete += parent =>
    {
      if (t.IsCompleted)
        throw new ArgumentException("SetChild completed but its child is already completed as well");

      if (parent.IsFaulted)
        t.CompleteFault(parent.Fault);
      else
        t.CompleteResult(Result);
    };
  }

  public override string ToString()
  {
    if (IsFaulted)
      return string.Format("UTask<{5}>({0}, {1}, {2}, parent {3}, {4})", _debugInfo, Status, OnCompletesCount, _parent, _fault, typeof(TResult).Name);
    if(IsCompleted)
      return string.Format("UTask<{4}>({0}, {1}, {2}, parent {3}, {5})", _debugInfo, Status, OnCompletesCount, _parent, typeof(TResult).Name, Result);
    return string.Format("UTask<{4}>({0}, {1}, {2}, parent {3})", _debugInfo, Status, OnCompletesCount, _parent, typeof(TResult).Name);
  }
}

/// Task that includes others and finishes when every other one is finished
public class UTaskCollection : UTask
{
  List<UTask> _tasks;

  public UTaskCollection(List<UTask> tasks) : base(ExceptionReactionType.LogError)
  {
    _tasks = tasks;
    // Subscribing to a task that has already finished runs CompleteCallback immediately, so the
    // collection can complete during construction.
    foreach (var task in _tasks)
      task.OnComplete += CompleteCallback;
    // An empty list completes at once, because no callback would ever fire.
    if (tasks.Count == 0)
      Complete();
  }

  void CompleteCallback(UTask t)
  {
    CheckForCompletion();
  }

  /// <summary>
  /// Rescans every task on each completion. The collection finishes only when all tasks have
  /// finished, and if several faulted, it uses the fault of the last one in list order.
  /// </summary>
  void CheckForCompletion()
  {
    bool ready = true;
    Exception fault = null;
    int ready0 = 0;
    foreach (var task in _tasks)
    {
      if (task.IsCompleted)
        ready0++;
      ready = ready && task.IsCompleted;
      if (task.IsFaulted)
        fault = task.Fault;
    }
    if (ready)
    {
      if (fault != null)
        CompleteFault( fault);
      else
        Complete();
    }
  }

  public override string ToString()
  {
    if (_tasks == null || _tasks.Count == 0)
      return "UTaskCollection([empty])";
    var sb = new StringBuilder();
    sb.Append("UTaskCollection( ");
    sb.Append(_tasks.Count);
    sb.AppendLine();
    for (int i = 0; i < _tasks.Count; i++)
      sb.AppendLine(_tasks[i].ToString());
    sb.AppendLine(")");
    return sb.ToString();
  }
}

/// <summary>
/// Starts in the Running state and finishes only while something steps its enumerator.
/// </summary>
public class UTaskCoroutine : UTask
{
  IEnumerator _coro;

  public UTaskCoroutine(IEnumerator coro) : base(ExceptionReactionType.LogError)
  {
    Status = UTaskStatus.Running;
    _coro = coro;
  }

  public override IEnumerator GetEnumerator()
  {
    return new UTaskCoroutineEnumerator(this);
  }

  public class UTaskCoroutineEnumerator : IEnumerator
  {
    UTaskCoroutine _task;
    public UTaskCoroutineEnumerator(UTaskCoroutine task)
    {
      _task = task;
    }

    public object Current
    {
      get { return _task._coro.Current;  }
    }
    /// <summary>
    /// Stepping the wrapped coroutine drives the task: running out completes it, and an exception
    /// faults it and is then rethrown to the code doing the stepping.
    /// </summary>
    public bool MoveNext()
    {
      try
      {
        var res = _task._coro.MoveNext();
        if (!res)
          _task.Complete();
        return res;
      }
      catch (Exception e)
      {
        _task.CompleteFault(e);
        throw e;
      }
    }
    public void Reset()
    {
      _task._coro.Reset();
    }
  }
}

//Allow for queueing actions to finish one after the other, but advancing from one to the next asynchronously
public class MutexUTask 
{
  /// <summary>
  /// Holds the queue of pending factories, each paired with the task given back to its caller;
  /// current is the task now running, or a finished placeholder when the mutex is idle.
  /// </summary>
  List<Smooth.Algebraics.Tuple<Func<UTask>, UTask>> blocked;
  UTask current;
  public Action OnAdvance;

  public MutexUTask()
  {
    current = UTask.CreateCompleted();
    blocked = new List<Smooth.Algebraics.Tuple<Func<UTask>, UTask>>();
  }

  //Queue an action; it starts once the previous one has completed
  public UTask Block(Func<UTask> func)
  {
    var resultTask = new UTask("ResultTask");
    blocked.Add(Smooth.Algebraics.Tuple.Create(func, resultTask));
    // When nothing is running, the queued entry starts at once; otherwise it waits for the
    // OnComplete handler on current.
    if (current.IsCompleted)
      CurrentCompleted(current);
    return resultTask;
  }

  /// <summary>
  /// Starts the next queued factory, links its outcome to that entry's result task, and subscribes
  /// itself so the following entry starts when this one finishes. The factory must return a pending
  /// task, because SetChild rejects a finished one.
  /// </summary>
  void CurrentCompleted(UTask t)
  {
    if (OnAdvance != null)
      OnAdvance();
    if (blocked.Count > 0)
    {
      var tObj = blocked[0];
      blocked.RemoveAt(0);
      var resultTask = tObj.Item2;
      try
      {
        var next = tObj.Item1();
        current = next;
        next.SetChild(resultTask);
        next.OnComplete += CurrentCompleted;
      }
      catch (Exception e)
      {
        resultTask.CompleteFault(e);
        CurrentCompleted(current);
      }
    }
    else
      current = UTask.CreateCompleted();
  }

  public int NumBlocked
  {
    get { return blocked.Count; }
  }

  public bool IsInstantlyReady
  {
    get { return current.IsCompleted; }
  }

  /// <summary>
  /// Faults every queued result task with one shared exception and empties the queue; the task
  /// already running is left alone.
  /// </summary>
  public void Reset()
  {
    var e = new Exception("Reset Mutex");
    for (int i = 0; i < blocked.Count; i++)
    {
      blocked[i].Item2.CompleteFault(e);
    }
    blocked.Clear();
  }

  public override string ToString()
  {
    var sb = new StringBuilder();
    sb.Append("MutexUTask( ");
    sb.Append(blocked.Count);
    sb.Append(" ");
    sb.Append(current);
    sb.AppendLine();
    for (int i = 0; i < blocked.Count; i++)
      sb.AppendLine(blocked[i].ToString());
    sb.AppendLine(")");
    return sb.ToString();
  }
}

/// same as collection, but waits for progressively for one task complete one after another in strict order.
public class UTaskSequence : UTask
{
  /// <summary>
  /// Each factory receives the previous step's task, or null for the first step. Factories are
  /// removed from this list, which is the caller's own list, as they start.
  /// </summary>
  List<Func<UTask,UTask>> _tasks;

  public UTaskSequence(List<Func<UTask,UTask>> tasks) :base(ExceptionReactionType.LogError)
  {
    _tasks = tasks;

    StartNextTask(null);
  }

  void StartNextTask(UTask prevTask)
  {
    // Running out of factories, including an empty list at construction, completes the sequence.
    if (_tasks.Count == 0)
    {
      Complete();
      return;
    }

    var taskF = _tasks[0];
    _tasks.RemoveAt(0);

    UTask t;
    try{
      t = taskF(prevTask);
    }catch(Exception e) {
      t = UTask.CreateFaulted(e);
    }

    t.OnComplete += CompleteCallback;
  }

  void CompleteCallback(UTask t)
  {
    // The first fault stops the sequence, and the remaining factories are never called.
    if (t.IsFaulted)
      CompleteFault(t.Fault);
    else
      StartNextTask(t);
  }

  public override string ToString()
  {
    if (_tasks == null || _tasks.Count == 0)
      return "UTaskSequence([empty])";
    var sb = new StringBuilder();
    sb.Append("UTaskSequence( ");
    sb.Append(_tasks.Count);
    sb.Append(")");
    return sb.ToString();
  }
}

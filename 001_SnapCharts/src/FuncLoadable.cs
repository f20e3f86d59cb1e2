using System;

/// <summary>
/// A loading step given as a function of the step's progress reporter.
/// </summary>
public class FuncLoadable : Loadable
{
    readonly Func<IProgress<float>, UTask> start;

    public FuncLoadable(Func<IProgress<float>, UTask> start)
    {
        this.start = start;
    }

    public UTask Start(IProgress<float> progress)
    {
        return start(progress);
    }
}

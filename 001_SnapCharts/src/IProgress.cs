/// <summary>
/// Single-method progress sink; Loadable.Start reports float progress through it.
/// </summary>
public interface IProgress<T>
{
    void Report(T value);
}

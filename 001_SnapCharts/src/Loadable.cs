/// <summary>
/// Start runs as a UTask and reports float progress through IProgress.
/// </summary>
public interface Loadable {
	UTask Start(IProgress<float> progress);
}

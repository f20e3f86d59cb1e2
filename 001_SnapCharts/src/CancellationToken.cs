/*
 * A cancellation flag with a handler list: Cancel sets IsCancelled and runs handlers added through
 * OnCancel. Reset fires them if not yet cancelled, then clears flag and handlers for reuse.
 */
using System;
using System.Diagnostics;
using System.Threading;

public class CancellationToken {
	[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
	private Action haveCancel;

	public CancellationToken(CancelStartState startState = CancelStartState.Cancellable) {
		IsCancelled = startState == CancelStartState.Cancelled;
	}

	public bool IsCancelled { get; private set; }

	public event Action OnCancel {
		add {
			Action act2;
			Action act1 = haveCancel;
			do {
				act2 = act1;
				// Retries until no other thread replaced the delegate between the read and the
				// swap.
				act1 = Interlocked.CompareExchange(ref haveCancel, (Action)Delegate.Combine(act2, value), act1);
			} while(act1 != act2);
		}
		remove {
			Action act2;
			Action act1 = haveCancel;
			do {
				act2 = act1;
				act1 = Interlocked.CompareExchange(ref haveCancel, (Action)Delegate.Remove(act2, value), act1);
			} while(act1 != act2);
		}
	}

	public void EnsureCancelled() {
		if(!IsCancelled) {
			Cancel();
		}
	}

	public void Cancel() {
		this.IsCancelled = true;
		Action onCancel = this.haveCancel;
		onCancel?.Invoke();
	}

	/// <summary>
	/// Runs pending handlers once before dropping them, unless the token was already cancelled.
	/// </summary>
	public void Reset() {
		this.EnsureCancelled();
		this.IsCancelled = false;
		this.haveCancel = null;
	}

	public static CancellationToken CreateReusableToken() {
		return new CancellationToken(CancelStartState.Cancelled);
	}
}

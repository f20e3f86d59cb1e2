/*
 * Counts open service requests, each tied to a cancellation token, and raises ServiceReleased when
 * cancellations bring the count back to zero.
 */
using System;
using System.Diagnostics;
using System.Threading;
using VeldeNia.Common;

class RefCounter
{
  int requestCount;

  public bool IsRequested { get { return requestCount > 0; } }

  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  System.Action serviceReleasedHandlers;

  public event System.Action ServiceReleased {
    add {
      System.Action initialValue;
      System.Action blendedValue = serviceReleasedHandlers;
      do {
        initialValue = blendedValue;
        // Retries until no other thread has changed the delegate between the read and the swap, so
        // subscriptions made at the same time are not lost.
        blendedValue = Interlocked.CompareExchange (ref serviceReleasedHandlers, initialValue + value, initialValue);
      }
      while (blendedValue != initialValue);
    }
    remove {
      System.Action initialValue;
      System.Action blendedValue = serviceReleasedHandlers;
      do {
        initialValue = blendedValue;
        blendedValue = Interlocked.CompareExchange (ref serviceReleasedHandlers, initialValue - value, initialValue);
      }
      while (blendedValue != initialValue);
    }
  }

  public void RequestService(CancellationToken token)
  {
    ++requestCount;
    // Each request is released by its own token's cancellation, so with two requests the event
    // fires only after both tokens cancel.
    token.OnCancel += AttemptReleaseService;
  }

  public int Count { get { return requestCount; } }

  void AttemptReleaseService()
  {
    --requestCount;
    if (requestCount == 0 && serviceReleasedHandlers != null)
      serviceReleasedHandlers();
  }
}

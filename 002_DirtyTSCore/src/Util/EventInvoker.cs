/*
 * Runs a multicast Action one subscriber at a time, in invocation order.
 */
namespace DirtyTS.Core.Util;

/// <summary>Wywoluje kazdego subskrybenta osobno; wyjatek jednego trafia do <c>onError</c>
/// i nie przerywa pozostalych.</summary>
public static class EventInvoker
{
    public static void InvokeEach(Action? handler, Action<Exception> onError)
    {
        if (handler == null) return;
        // GetInvocationList returns the subscribers in call order, so each one gets its own try
        // block.
        foreach (Action s in handler.GetInvocationList())
            try { s(); } catch (Exception ex) { onError(ex); }
    }
}

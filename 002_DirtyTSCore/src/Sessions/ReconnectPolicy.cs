namespace DirtyTS.Core.Sessions;

/// <summary>How a session that dropped is reconnected: up to <paramref name="MaxAttempts"/>
/// automatic attempts, each after a countdown that starts at <paramref name="FirstDelay"/> and
/// doubles up to <paramref name="MaxDelay"/>.</summary>
public sealed record ReconnectPolicy(int MaxAttempts, TimeSpan FirstDelay, TimeSpan MaxDelay)
{
    /// <summary>Five attempts, after 2, 4, 8, 16 and 30 seconds.</summary>
    public static ReconnectPolicy Default { get; } = new(5, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));

    /// <summary>The countdown before automatic attempt <paramref name="attempt"/> (1 for the first).</summary>
    public TimeSpan DelayBefore(int attempt)
    {
        var delay = FirstDelay;
        // Doubling stops at MaxDelay, so a late attempt never overflows the span.
        for (var i = 1; i < attempt && delay < MaxDelay; i++) delay += delay;
        return delay < MaxDelay ? delay : MaxDelay;
    }
}

/*
 * Records whether a connection's password really went to the server. SSH.NET lists the password
 * and keyboard-interactive methods up front, but the server picks which one runs, if any; only the
 * gate sees the password leave: when the password method runs, or when a keyboard-interactive
 * prompt is answered with it. SshAuthMethods.PasswordSent reads Used afterwards.
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DirtyTS.Core.Ssh;

/// <summary>Hands out one password and remembers whether it was handed out.</summary>
public sealed class SshPasswordGate
{
    private readonly string _password;
    private volatile bool _used;

    public SshPasswordGate(string password) => _password = password;

    /// <summary>True once the password has been sent to the server.</summary>
    public bool Used => _used;

    /// <summary>Answers a keyboard-interactive round: each prompt that hides its input (a password
    /// prompt) gets the password, and each that echoes it gets an empty answer, so the password
    /// never goes where it would be shown.</summary>
    public void Answer(IReadOnlyList<AuthenticationPrompt> prompts)
    {
        foreach (var prompt in prompts)
        {
            if (prompt.IsEchoed)
            {
                prompt.Response = "";
                continue;
            }
            prompt.Response = _password;
            _used = true;
        }
    }

    /// <summary>Marks the password as sent by the password method.</summary>
    internal void MarkSent() => _used = true;
}

/// <summary>SSH.NET's password method, telling its <see cref="Gate"/> when it actually runs.</summary>
public sealed class GatedPasswordAuthenticationMethod : PasswordAuthenticationMethod
{
    public GatedPasswordAuthenticationMethod(string username, string password, SshPasswordGate gate)
        : base(username, password) => Gate = gate;

    /// <summary>The gate shared with the keyboard-interactive method of the same connection.</summary>
    public SshPasswordGate Gate { get; }

    /// <summary>Runs only when the server lets this method try, which sends the password.</summary>
    public override AuthenticationResult Authenticate(Session session)
    {
        Gate.MarkSent();
        return base.Authenticate(session);
    }
}

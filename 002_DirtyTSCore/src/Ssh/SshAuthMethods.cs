/*
 * Builds the ordered list of SSH.NET authentication methods for a connection. It also reports
 * afterwards whether the password was handed over, through an SshPasswordGate that the password
 * and keyboard-interactive methods share.
 */
using Renci.SshNet;

namespace DirtyTS.Core.Ssh;

/// <summary>
/// The authentication methods actually offered to the server.
/// </summary>
public static class SshAuthMethods
{
    /// <summary>
    /// The key first when one is given, then the password, then keyboard-interactive. Keyboard-interactive
    /// is offered only when there is a password, and its prompts are answered through the same
    /// <see cref="SshPasswordGate"/> as the password method.
    /// </summary>
    public static AuthenticationMethod[] Build(string username, string? password, IPrivateKeySource? key)
    {
        var methods = new List<AuthenticationMethod>();
        if (key is not null)
            methods.Add(new PrivateKeyAuthenticationMethod(username, key));
        // A null or empty password adds neither password-based method, and with no key as well the
        // array is empty.
        if (!string.IsNullOrEmpty(password))
        {
            var gate = new SshPasswordGate(password);
            methods.Add(new GatedPasswordAuthenticationMethod(username, password, gate));
            var kbd = new KeyboardInteractiveAuthenticationMethod(username);
            // Prompts go to the same gate instance that the gated password method holds, so
            // PasswordSent reads one shared Gate.Used.
            kbd.AuthenticationPrompt += (_, e) => gate.Answer(e.Prompts);
            methods.Add(kbd);
        }
        return methods.ToArray();
    }

    /// <summary>
    /// Whether any supplied-password method actually handed the password to the server. "Password among the
    /// offered methods" is not the same thing: a method can be in the list and never be used.
    /// </summary>
    public static bool PasswordSent(IEnumerable<AuthenticationMethod>? methods)
        => methods is not null && methods.OfType<GatedPasswordAuthenticationMethod>().Any(m => m.Gate.Used);
}

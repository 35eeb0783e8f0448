/*
 * Answers the SSH library's host-key and secret prompts by showing AskPassDialog over the owner
 * window. Both public methods go through Ask, which runs the dialog on the owner's Dispatcher and
 * returns its answer as a task. Each answer is disposed once it has been read.
 */
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Priritro.App.UI;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using Priritro.Core.Vault;

namespace Priritro.App.Terminal;

public sealed class SshPrompts : Core.Ssh.ISshPrompts
{
    Window _owner;
    string _title;

    public SshPrompts(Window owner, string title)
    {
        _owner = owner;
        _title = title;
    }

    public async Task<bool> ConfirmUnknownHostAsync(string host, int port, string keyType,
        string sha256Fingerprint, CancellationToken token)
    {
        // Port 22 shows the bare host. Any other port uses the bracketed form, such as
        // "[host]:2222".
        var who = port == 22 ? host : $"[{host}]:{port}";
        // A bare fingerprint gets the prefix added, so "abc" becomes "SHA256:abc".
        if (!sha256Fingerprint.StartsWith("SHA256:", StringComparison.Ordinal))
            sha256Fingerprint = "SHA256:" + sha256Fingerprint;
        // Le déroulement d'OpenSSH : c'est ce qu'une utilisatrice confiante reconnaît d'une
        // connexion sur l'autre, et l'empreinte SHA256 est la valeur actuelle du protocole.
        var prompt =
            $"The authenticity of host '{who}' can't be established.\n" +
            $"{KeyLabel(keyType)} key fingerprint is {sha256Fingerprint}.\n" +
            "Are you sure you want to continue connecting (yes/no/[fingerprint])?";
        using var answer = (await Ask(prompt, AskPassKind.Confirm)).Answer;
        // Only an answer made of exactly the bytes "yes" returns true. No answer, a typed
        // fingerprint or any other text returns false.
        return answer != null && answer.ReadOnlySpan.SequenceEqual("yes"u8);
    }

    public async Task<string?> AskSecretAsync(string prompt, AskPassKind kind, CancellationToken token)
    {
        using var answer = (await Ask(prompt, kind)).Answer;
        // Returns null when there is no answer. Otherwise the bytes are decoded as UTF-8 into a
        // new string before the answer is disposed.
        return answer == null ? null : Encoding.UTF8.GetString(answer.ReadOnlySpan);
    }

    /// <summary>
    /// Running through the owner's Dispatcher lets these methods be called from any thread.
    /// </summary>
    Task<AskPassAnswer> Ask(string prompt, AskPassKind kind) =>
        _owner.Dispatcher.InvokeAsync(() => AskPassDialog.Ask(_owner, _title, prompt, kind)).Task;

    /// <summary>
    /// Turns wire key type names into short labels: "rsa-sha2-512" becomes "RSA" and any "ecdsa-"
    /// name becomes "ECDSA". Unknown names pass through unchanged.
    /// </summary>
    static string KeyLabel(string type) => type switch
    {
        "ssh-ed25519" => "ED25519",
        "ssh-rsa" or "rsa-sha2-256" or "rsa-sha2-512" => "RSA",
        _ when type.StartsWith("ecdsa-", StringComparison.Ordinal) => "ECDSA",
        _ => type,
    };
}

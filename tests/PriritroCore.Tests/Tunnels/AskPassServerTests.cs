using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using Priritro.Core.Terminal;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;

namespace Priritro.Core.Tests.Tunnels;

public class AskPassServerTests
{
    /// <summary>What the ask-pass helper does for ssh: the token and the prompt in, the answer (or nothing) out.</summary>
    private static async Task<string?> Ask(IReadOnlyDictionary<string, string> environment, string prompt, string? token = null)
    {
        using var pipe = new NamedPipeClientStream(".", environment["PRIRITRO_ASKPASS_PIPE"], PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        foreach (var frame in new[] { token ?? environment["PRIRITRO_ASKPASS_TOKEN"], prompt }.Select(Encoding.UTF8.GetBytes))
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, frame.Length);
            await pipe.WriteAsync(length);
            await pipe.WriteAsync(frame);
        }
        if (pipe.ReadByte() != 1) return null;
        var size = new byte[4];
        await pipe.ReadExactlyAsync(size);
        var answer = new byte[BinaryPrimitives.ReadInt32LittleEndian(size)];
        await pipe.ReadExactlyAsync(answer);
        return Encoding.UTF8.GetString(answer);
    }

    [Fact]
    public async Task TheStoredPasswordAnswersOnePasswordPromptOnly()
    {
        var policy = new TunnelAskPass(new PasswordPromptRule("ops", "gw", []), () => SecretBuffer.CopyOf("s3cret"u8), null);
        await using var server = new AskPassServer("/opt/priritro-askpass", policy.Decide);
        server.Start();
        var environment = server.Environment;

        Assert.Equal(("/opt/priritro-askpass", "force"), (environment["SSH_ASKPASS"], environment["SSH_ASKPASS_REQUIRE"]));
        Assert.Null(await Ask(environment, "ops@gw's password: ", token: "not-the-token"));
        Assert.Null(await Ask(environment, "Are you sure you want to continue connecting (yes/no/[fingerprint])? "));
        Assert.Equal("s3cret", await Ask(environment, "ops@gw's password: "));
        // Asked again: the server refused it, and the tunnel has nobody to ask.
        Assert.Null(await Ask(environment, "ops@gw's password: "));
        Assert.Equal("Le serveur demande autre chose qu'un mot de passe (« Are you sure you want to continue connecting (yes/no/[fingerprint])? ») : un tunnel ne peut pas y répondre. Ouvrez une session SSH vers ce serveur pour le vérifier.",
            policy.Explain(""));
    }
}

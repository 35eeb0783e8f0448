using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace Priritro.Core.Tests.S3;

/// <summary>
/// moto_server on 127.0.0.1 and a free port, with one IAM user allowed everything whose keys
/// the tests sign with. moto checks signatures only inside <see cref="CheckingSignatures"/>: it
/// cannot check a query holding '/' nor a presigned URL.
/// </summary>
public sealed class MotoServer : IAsyncLifetime
{
    private Process? _process;

    public int Port { get; } = LocalPort.Free();
    public string AccessKey { get; private set; } = "";
    public string SecretKey { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo("moto_server", ["-H", "127.0.0.1", "-p", Port.ToString()])
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var tries = 0; ; tries++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, Port); break; }
            catch (SocketException) when (tries < 150) { await Task.Delay(100); }
        }
        using var http = new HttpClient();
        await Iam(http, "CreateUser");
        var keys = XDocument.Parse(await Iam(http, "CreateAccessKey")).Descendants().ToList();
        AccessKey = keys.First(e => e.Name.LocalName == "AccessKeyId").Value;
        SecretKey = keys.First(e => e.Name.LocalName == "SecretAccessKey").Value;
        await Iam(http, "PutUserPolicy", ("PolicyName", "all"),
            ("PolicyDocument", """{"Version":"2012-10-17","Statement":[{"Effect":"Allow","Action":"*","Resource":"*"}]}"""));
    }

    /// <summary>Runs <paramref name="work"/> while moto checks every signature.</summary>
    public async Task CheckingSignatures(Func<Task> work)
    {
        using var http = new HttpClient();
        await http.PostAsync($"http://127.0.0.1:{Port}/moto-api/reset-auth", new StringContent("0"));
        try { await work(); }
        finally { await http.PostAsync($"http://127.0.0.1:{Port}/moto-api/reset-auth", new StringContent("inf")); }
    }

    private async Task<string> Iam(HttpClient http, string action, params (string Name, string Value)[] more)
    {
        var form = new Dictionary<string, string> { ["Action"] = action, ["Version"] = "2010-05-08", ["UserName"] = "tests" };
        foreach (var (name, value) in more) form[name] = value;
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{Port}/") { Content = new FormUrlEncodedContent(form) };
        // Not checked, but the scope tells moto which service is asked.
        request.Headers.TryAddWithoutValidation("Authorization",
            "AWS4-HMAC-SHA256 Credential=none/20260101/us-east-1/iam/aws4_request, SignedHeaders=host, Signature=0");
        using var reply = await http.SendAsync(request);
        var body = await reply.Content.ReadAsStringAsync();
        return reply.IsSuccessStatusCode ? body : throw new InvalidOperationException(action + ": " + body);
    }

    public Task DisposeAsync()
    {
        _process?.Kill();
        _process?.WaitForExit();
        _process?.Dispose();
        return Task.CompletedTask;
    }
}

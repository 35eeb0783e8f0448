using Priritro.Core.Sftp;

namespace Priritro.Core.S3;

public sealed partial class S3Client
{
	/// Tentatives d'une requête dont l'échec tient au réseau (refus de connexion, silence du serveur).
	private const int Attempts = 3;

	/// Envoie une requête signée et rend sa réponse réussie ; toute autre issue devient une SftpException.
	/// La requête est reconstruite à chaque envoi : la signature porte l'heure et la région. Un bucket
	/// annoncé dans une autre région (x-amz-bucket-region) est retenu et la requête renvoyée une fois vers
	/// elle ; une panne réseau passagère est retentée, sauf si un téléchargement a déjà écrit.
	private async Task<S3Transport.Reply> ExecuteAsync(Spec spec, string? path, CancellationToken token)
	{
		if (_closed)
			throw new SftpClosedException("", false);
		var movedRegion = false;
		for (var attempt = 1; ; attempt++)
		{
			var region = RegionFor(spec.Bucket);
			S3Transport.Reply reply;
			try
			{
				using var request = Build(spec, region);
				reply = await _transport.SendAsync(request, spec.Limit, spec.Download, spec.Progress, token);
			}
			catch (Exception e) when (e is not SftpException && !token.IsCancellationRequested)
			{
				var (message, retry) = Describe(e);
				if (!retry || attempt >= Attempts || spec.Download is { Position: > 0 })
					throw Status(SftpStatusCode.Failure, message, path);
				await Task.Delay(TimeSpan.FromSeconds(attempt), token);
				continue;
			}
			if (reply.StatusCode is >= 200 and <= 299)
				return reply;
			// The region is learnt once per request: a server that keeps naming another one
			// ends with its error.
			if (!movedRegion && spec.Bucket is { } bucket && RegionHint(reply) is { } hint
				&& hint != region && S3Options.IsValidRegion(hint))
			{
				LearnRegion(hint, bucket);
				movedRegion = true;
				attempt--;
				continue;
			}
			throw Error(reply, path);
		}
	}
}

/*
 * Holds one decoded DNS message: direction, response code, question name and type, and
 * name-address answers.
 */
namespace Priritro.Core.Capture;

public sealed class DnsMessage
{
    public bool IsResponse { get; set; }
    public int ResponseCode { get; set; }
    public string? Question { get; set; }
    public int QuestionType { get; set; }
    public List<DnsAnswer> Answers { get; set; } = [];
}

public readonly record struct DnsAnswer(string Name, string Address);

namespace Priritro.Core.Capture;

/// <summary>Where a capture session stands, as the window shows it.</summary>
public enum CapturePhase { Ready, WaitingForAuthorization, Capturing, Converting, Finished, Failed }

/// <summary>The link layers the decoder reads; every other code is Unsupported (see <see cref="LinkTypes"/>).</summary>
public enum LinkType { Ethernet, Loopback, RawIp, Unsupported }

/// <summary>Why a capture file was refused (<see cref="PcapReadException"/>).</summary>
public enum PcapErrorKind { NotPcap, Corrupt, UnsupportedLink }

/// <summary>How a pktmon run ended, read from its state file and exit code.</summary>
public enum PktmonResultKind { Ok, AlreadyRunning, DirectoryExists, ExistingFilters, Error }

/// <summary>The transport a packet was decoded as: the Protocol column.</summary>
public enum Transport { Tcp, Udp, Icmp, Arp, Other }

namespace Priritro.Core.Monitoring;

/// <summary>What a home reminder is about: a nearly full disk or memory.</summary>
public enum HomeAlertKind { Disk, Memory }

namespace Priritro.Core.Sync;

/// <summary>
/// The authoring device: its identity together with the host name and platform.
/// </summary>
/// <param name="Id">The device identifier.</param>
/// <param name="Name">The host name.</param>
/// <param name="Platform">The platform.</param>
/// <param name="App">The application version that wrote the file.</param>
public sealed record SyncDeviceInfo(string Id, string Name, string Platform, string App);

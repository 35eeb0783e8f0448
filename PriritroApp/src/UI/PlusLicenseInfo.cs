using System.Security.Cryptography;
using Priritro.Core.Localization;
using Priritro.Core.Settings;

namespace Priritro.App.UI;

/// <summary>Recipient, issue date and id of the saved Plus key.</summary>
internal sealed record PlusLicenseInfo(string Name, string Issued, string Id);

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Priritro.App.UI.Sheets;
using Priritro.Core;
using Priritro.Core.Macros;
using Priritro.Core.Sessions;
using Priritro.Core.Ssh;
using Microsoft.Win32;
using Tmds.Ssh;

namespace Priritro.App.UI.Sheets;

/// <summary>Which door the user came through.</summary>
public enum TeamSetupMode { Create, Join }

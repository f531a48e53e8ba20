/*
 * Wraps one SoftwareManifest for a card in the catalog view. It derives the buttons, badge and
 * opacity to show from the install status, the detected version compared with the target version,
 * and, in policy mode, the manifest's Deployment value. Only SpecialLog and IsLoading raise
 * PropertyChanged; the derived properties never do, so bindings pick up manifest changes only when
 * they are read again.
 */
using System.Text;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using GarriTix.Agent.Shared.Models;
using System.IO;

namespace GarriTix.Agent.UI.Models;

public sealed class SoftwareItemVM : INotifyPropertyChanged
{
  private readonly bool _policyMode;
  private bool _isLoading;
  public SoftwareManifest Manifest { get; }

  public SoftwareItemVM(SoftwareManifest manifest, bool policyMode)
  {
    Manifest = manifest;
    _policyMode = policyMode;
  }

  public string Slug => Manifest.Slug;
  public string Name => Manifest.Name;
  public string Publisher => Manifest.Publisher;
  public string Language => Manifest.Language;
  public string ReleaseDate => Manifest.ReleaseDate;
  public string Deployment => Manifest.Deployment ?? "";
  /// <summary>
  /// Outside policy mode, nothing is required and everything is available. In policy mode, a
  /// Deployment value matching neither REQUIRED nor AVAILABLE leaves the card with no action
  /// buttons and full opacity.
  /// </summary>
  public bool IsRequiredPolicy => _policyMode && string.Equals(Deployment, "REQUIRED", StringComparison.OrdinalIgnoreCase);
  public bool IsAvailablePolicy => !_policyMode || string.Equals(Deployment, "AVAILABLE", StringComparison.OrdinalIgnoreCase);

  private string _specialLog = string.Empty;
  public string SpecialLog
  {
    get => _specialLog;
    set
    {
      if (_specialLog == value)
      {
        return;
      }
      _specialLog = value;
      OnPropertyChanged();
    }
  }
  public string Description => Manifest.Description;
  /// <summary>
  /// Each read loads a fresh copy of the slug's logo from a fixed ProgramData folder. If the file
  /// is absent or unreadable, an empty 64x64 SVG is returned instead.
  /// </summary>
  public MemoryStream SvgContent
  {
    get
    {
      try
      {
        string? LogoSVGFile = "C:\\ProgramData\\GarriTix\\Agent\\LogoSVG\\" + Manifest.Slug + ".svg";
        if (File.Exists(LogoSVGFile))
        {
          var bytes = File.ReadAllBytes(LogoSVGFile);
          return new MemoryStream(bytes) { Position = 0 };
        }
      }
      catch { /* ignore and fallback */ }

      var fallbackBytes = Encoding.UTF8.GetBytes(
          "<svg xmlns='http://www.w3.org/2000/svg' width='64' height='64'></svg>");
      return new MemoryStream(fallbackBytes);
    }
  }

  public bool IsInstalled
    => string.Equals(Manifest.CurrentInstallStatus, "Installed", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Any status other than Not Found counts as present, including null, empty or a status other
  /// than Installed, so the Uninstall button still appears.
  /// </summary>
  public bool IsInstalledAny
    => !string.Equals(Manifest.CurrentInstallStatus, "Not Found", StringComparison.OrdinalIgnoreCase);

  public bool IsUpToDate
  {
    get
    {
      // Detection type 2 skips the version comparison. Otherwise an unparseable current or target
      // version reports not up to date, which shows the Update button.
      if (!IsInstalledAny) return false;

      // Type 2 : toujours à jour si détecté
      if (Manifest.DetectionType == 2) return true;

      var currentOk = TryParseVersion(Manifest.CurrentInstallVersion, out var current);
      var targetOk = TryParseVersion(Manifest.TargetVersion, out var target);

      if (!currentOk) return false; // version locale illisible = considérer pas à jour
      if (!targetOk) return false;  // version cible illisible = pas à jour

      return Full(current) >= Full(target);
    }
  }

  public bool ShowInstallButton => IsAvailablePolicy && !IsInstalledAny;
  public bool ShowUpdateButton => IsAvailablePolicy && IsInstalledAny && !IsUpToDate;
  public bool ShowUninstallButton => IsAvailablePolicy && IsInstalledAny;

  public bool ShowPolicyInstalledBadge => IsRequiredPolicy && IsInstalled;

  public double CardOpacity => IsRequiredPolicy ? 0.65 : 1.0;
  public bool IsCardEnabled => !IsRequiredPolicy;

  public string VersionToShow
  {
    get
    {
      if (!IsInstalledAny) return Manifest.TargetVersion;

      var curOk = TryParseVersion(Manifest.CurrentInstallVersion, out var current);
      var tgtOk = TryParseVersion(Manifest.TargetVersion, out var target);

      if (!curOk || !tgtOk) return Manifest.CurrentInstallVersion;
      if (Full(current) >= Full(target)) return Manifest.TargetVersion;
      // Example: current 1.2 with target 1.3 gives "1.2 -> 1.3"; current 1.3.0 with target 1.3
      // shows the target.
      return $"{current} -> {target}";
    }
  }

  /// <summary>
  /// Pads the input to at least two parts and keeps the first four, so "7" becomes 7.0 and
  /// "1.2.3.4.5" becomes 1.2.3.4. Non-numeric parts such as "1.2-beta" still fail to parse.
  /// </summary>
  private static bool TryParseVersion(string? s, out Version v)
  {
    v = new Version(0, 0, 0, 0);
    if (string.IsNullOrWhiteSpace(s)) return false;

    // Complète à 2 composants minimum, garde au plus 4
    var parts = s.Split('.', StringSplitOptions.RemoveEmptyEntries);
    while (parts.Length < 2) parts = parts.Append("0").ToArray();

    var normalized = string.Join('.', parts.Take(4));
    return Version.TryParse(normalized, out v);
  }

  /// <summary>Missing components count as 0, so 1.3 and 1.3.0 are the same release.</summary>
  private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

  public bool IsLoading
  {
    get => _isLoading;
    set
    {
      if (_isLoading == value)
      {
        return;
      }
      _isLoading = value;
      OnPropertyChanged();
    }
  }

  public event PropertyChangedEventHandler? PropertyChanged;
  private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

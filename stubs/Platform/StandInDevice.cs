// Stand-ins for the phone's device, app and version facts and its network state.
namespace Stubs.Platform;

public class StandInDeviceInfo : IDeviceInfo
{
    public string Model => "StandIn";
    public string Manufacturer => "Toolbox";
    public string Name => "Stand-in phone";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public DevicePlatform Platform => DevicePlatform.Create("StandIn");
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

public class StandInAppInfo : IAppInfo
{
    public string PackageName => "toolbox.mobile";
    public string Name => "Toolbox";
    public string VersionString => "1.0.0";
    public Version Version => new(1, 0, 0);
    public string BuildString => "1";
    /// <summary>
    /// Does nothing here; MAUI opens the app's settings page.
    /// </summary>
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

public class StandInVersionTracking : IVersionTracking
{
    private static readonly IReadOnlyList<string> Versions = new[] { "1.0.0" };
    private static readonly IReadOnlyList<string> Builds = new[] { "1" };

    /// <summary>
    /// Track records nothing, and every launch reports itself as the first ever and the first for
    /// this version and build, unlike MAUI, which stores the history in preferences and says so
    /// only once.
    /// </summary>
    public void Track() { }
    public bool IsFirstLaunchEver => true;
    public bool IsFirstLaunchForCurrentVersion => true;
    public bool IsFirstLaunchForCurrentBuild => true;
    public string CurrentVersion => Versions[0];
    public string CurrentBuild => Builds[0];
    public string PreviousVersion => null;
    public string PreviousBuild => null;
    public string FirstInstalledVersion => Versions[0];
    public string FirstInstalledBuild => Builds[0];
    public IReadOnlyList<string> VersionHistory => Versions;
    public IReadOnlyList<string> BuildHistory => Builds;
    public bool IsFirstLaunchForVersion(string version) => version == CurrentVersion;
    public bool IsFirstLaunchForBuild(string build) => build == CurrentBuild;
}

/// <summary>
/// The network: online over WiFi until the host changes <see cref="NetworkAccess"/>, which raises
/// ConnectivityChanged as the platform does.
/// </summary>
public class StandInConnectivity : IConnectivity
{
    private NetworkAccess _networkAccess = NetworkAccess.Internet;

    public IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.WiFi };

    public NetworkAccess NetworkAccess
    {
        get => _networkAccess;
        set
        {
            if (_networkAccess != value)
            {
                _networkAccess = value;
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(value, ConnectionProfiles));
            }
        }
    }

    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
}

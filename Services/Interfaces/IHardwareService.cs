namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Facts about the device and the app that run the program.
    /// </summary>
    public interface IHardwareService
    {
        string DeviceId { get; }
        string AppVersion { get; }
        string BuildNumber { get; }
        string DeviceModel { get; }
        string DeviceDescription { get; }
        string Platform { get; }
        string OperatingSystem { get; }
        string OperatingSystemVersion { get; }
    }
}

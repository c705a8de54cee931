// Stand-in for the Plugin.Fingerprint library (the phone's biometric sensor), which no registry
// serves for this platform: a device with a fingerprint reader. Only the members the program calls.
namespace Plugin.Fingerprint.Abstractions
{
    public enum AuthenticationType
    {
        Fingerprint,
        Face
    }

    public interface IFingerprint
    {
        Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);

        Task<AuthenticationType> GetAuthenticationTypeAsync();
    }
}

namespace Plugin.Fingerprint
{
    using Plugin.Fingerprint.Abstractions;

    public static class CrossFingerprint
    {
        public static StandInFingerprint Current { get; } = new();
    }

    public class StandInFingerprint : IFingerprint
    {
        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(true);

        public Task<AuthenticationType> GetAuthenticationTypeAsync() => Task.FromResult(AuthenticationType.Fingerprint);
    }
}

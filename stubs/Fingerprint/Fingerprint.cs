// Stand-in for the Plugin.Fingerprint library (the phone's biometric sensor), which no registry
// serves for this platform: a device whose sensor kind the host sets, a fingerprint reader unless
// told otherwise. Only the members the program calls.
namespace Plugin.Fingerprint.Abstractions
{
    public enum AuthenticationType
    {
        None,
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
        /// <summary>The device's biometric sensor; None when it has none.</summary>
        public AuthenticationType AuthenticationType { get; set; } = AuthenticationType.Fingerprint;

        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false)
            => Task.FromResult(AuthenticationType != AuthenticationType.None);

        public Task<AuthenticationType> GetAuthenticationTypeAsync() => Task.FromResult(AuthenticationType);
    }
}

using Toolbox.Mobile.Business.Repositories;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// The signed-in user and what the user may do.
    /// </summary>
    public class UserModel
    {
        /// <summary>
        /// The roles that make a user an assessor.
        /// </summary>
        private static readonly string[] AssessorRoles = { "ANACC Assessor", "IAT Assessor" };

        public string Id { get; set; }
        public string LoginId { get; set; }
        public string FirstName { get; set; }
        public string OrganisationId { get; set; }
        public List<string> Roles { get; set; } = new();

        public bool CanDownloadRfaAssessments { get; set; }
        public bool CanRfaReferralBackup { get; set; }
        public bool CanDownloadIatAssessments { get; set; }
        public bool CanIatReferralBackup { get; set; }
        public bool IsMHRIntegrationEnabled { get; set; }

        public bool IsValidAssessor => Roles?.Any(AssessorRoles.Contains) ?? false;

        /// <summary>
        /// Takes what the user may do from the capabilities of the last handshake.
        /// </summary>
        public async Task RefreshCapabilitiesAsync(HandshakeRepository handshakeRepository)
        {
            var capabilities = await handshakeRepository.GetCapabilitiesAsync();
            CanDownloadRfaAssessments = capabilities.Contains("DownloadRfaAssessments");
            CanRfaReferralBackup = capabilities.Contains("RfaReferralBackup");
            CanDownloadIatAssessments = capabilities.Contains("DownloadIatAssessments");
            CanIatReferralBackup = capabilities.Contains("IatReferralBackup");
        }
    }

    /// <summary>
    /// A position the user holds at an outlet.
    /// </summary>
    public class UserPositionModel
    {
        public string OutletId { get; set; }
        public string OutletName { get; set; }
    }
}

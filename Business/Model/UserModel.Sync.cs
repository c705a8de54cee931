using Toolbox.Mobile.Business.Repositories;

namespace Toolbox.Mobile.Business.Model
{
    public partial class UserModel
    {
        /// <summary>
        /// The roles that make a user an assessor.
        /// </summary>
        private static readonly string[] AssessorRoles = { "ANACC Assessor", "IAT Assessor" };

        public string LoginId { get; set; }
        public string FirstName { get; set; }
        public string OrganisationId { get; set; }
        public List<string> Roles { get; set; } = new();

        public bool CanDownloadRfaAssessments { get; set; }
        public bool CanRfaReferralBackup { get; set; }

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
}

/*
 * Adds the URLs for the user profile, users, handshake, organisations, unmatched facilities and
 * residential referrals, each built under a host read from the settings on every access.
 */
namespace Toolbox.Mobile.Services
{
    public partial class EnvironmentHelper
    {
        public string ProfileUrl => Url("api/users/profile");

        public string UsersUrl => Url("api/users");

        public string HandshakeUrl => Url("api/handshake");

        public string OrganisationsUrl => Url("api/organisations");

        public string UnmatchedFacilityUrl => Url("api/facilities/unmatched");

        public string ResidentialReferralsUrl => Url("api/residential/referrals");
    }
}

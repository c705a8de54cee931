using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Business.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Business.Managers
{
    /// <summary>
    /// Holds the signed-in user.
    /// </summary>
    public class AuthenticationManager
    {
        private readonly IRestWebService _restWebService;
        private readonly EnvironmentHelper _environmentHelper;
        private readonly ISettingService _settingService;
        private readonly UserRepository _userRepository;

        public AuthenticationManager(IRestWebService restWebService, EnvironmentHelper environmentHelper, ISettingService settingService, UserRepository userRepository)
        {
            _restWebService = restWebService;
            _environmentHelper = environmentHelper;
            _settingService = settingService;
            _userRepository = userRepository;
        }

        public UserModel User { get; set; }

        /// <summary>
        /// The signed-in user's profile from the server, whose LoginId becomes the signed-in one,
        /// with why its roles do not make an assessor; (null, null) when the server gives none.
        /// </summary>
        public async Task<(UserModel user, string roleValidationMessage)> RefreshUserProfileAndValidateRoles()
        {
            var user = await _restWebService.GetDataAuthenticatedAsync<UserModel>(SyncSerializerContext.Default, new Uri(_environmentHelper.ProfileUrl), null, HttpMethod.Get);
            if (user is null)
            {
                return (null, null);
            }
            _settingService.LoginId = user.LoginId;
            return (user, user.IsValidAssessor ? null : "The account holds no assessor role.");
        }

        /// <summary>
        /// Takes the signed-in user as kept on the device.
        /// </summary>
        public async Task RefreshUserAsync()
        {
            User = await _userRepository.GetUserAsync(_settingService.LoginId);
        }
    }
}

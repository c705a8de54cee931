using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Services
{
    /// <summary>
    /// Builds every service URL of the program from the environment's host, kept in the settings
    /// as <c>EnvironmentHost</c>. Each area adds its URLs in a partial file of its own.
    /// </summary>
    public partial class EnvironmentHelper
    {
        private readonly ISettingService _settingService;

        public EnvironmentHelper(ISettingService settingService)
        {
            _settingService = settingService;
        }

        private string Host => _settingService.GetSetting<string>("EnvironmentHost", false, "https://localhost").TrimEnd('/');

        private string Url(string path) => $"{Host}/{path.TrimStart('/')}";
    }
}

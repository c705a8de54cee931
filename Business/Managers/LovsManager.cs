using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Business.Managers
{
    /// <summary>
    /// The lists of values (LOVs) that the server gives, kept on the device.
    /// </summary>
    public partial class LovsManager
    {
        private readonly IRestWebService _restWebService;
        private readonly IPersistenceService _persistenceService;
        private readonly EnvironmentHelper _environmentHelper;

        public LovsManager(IRestWebService restWebService, IPersistenceService persistenceService, EnvironmentHelper environmentHelper)
        {
            _restWebService = restWebService;
            _persistenceService = persistenceService;
            _environmentHelper = environmentHelper;
        }
    }
}

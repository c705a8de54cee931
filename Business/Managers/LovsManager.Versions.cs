using Toolbox.Mobile.Business.Model;

namespace Toolbox.Mobile.Business.Managers
{
    public partial class LovsManager
    {
        /// <summary>
        /// Downloads the lists of values with the health-condition list of each version given, and
        /// keeps them on the device in place of those kept before; false when a download fails.
        /// </summary>
        public async Task<bool> SyncAsync(List<string> lovVersions)
        {
            var lovs = await _restWebService.GetDataAuthenticatedAsync<LovsModel>(BusinessSerializerContext.Default, new Uri(_environmentHelper.LovsUrl), null, HttpMethod.Get);
            if (lovs is null)
            {
                return false;
            }

            lovs.HealthConditions = [];
            foreach (var version in lovVersions)
            {
                var healthConditions = await _restWebService.GetDataAuthenticatedAsync<LovVersionedData>(BusinessSerializerContext.Default, new Uri(_environmentHelper.HealthConditionsUrl(version)), null, HttpMethod.Get);
                if (healthConditions is null)
                {
                    return false;
                }
                lovs.HealthConditions.Add(healthConditions);
            }

            await _persistenceService.Serialise(BusinessSerializerContext.Default, LovsFileName, lovs);
            _lovs = lovs;
            return true;
        }
    }

    public partial class LovsModel
    {
        /// <summary>
        /// The health-condition lists of the assessment versions in use, one per version.
        /// </summary>
        public List<LovVersionedData> HealthConditions { get; set; }
    }
}

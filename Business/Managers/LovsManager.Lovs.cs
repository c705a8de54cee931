using Toolbox.Mobile.Business.Model;

namespace Toolbox.Mobile.Business.Managers
{
    public partial class LovsManager
    {
        /// <summary>
        /// Where the lists of values are kept on the device.
        /// </summary>
        private const string LovsFileName = "Lovs/lovs.json";

        private LovsModel _lovs;

        /// <summary>
        /// The lists of values: those kept on the device, else those the server gives (then kept).
        /// </summary>
        public async Task<LovsModel> GetAsync()
        {
            _lovs ??= await _persistenceService.Deserialise<LovsModel>(BusinessSerializerContext.Default, LovsFileName);
            if (_lovs is null)
            {
                _lovs = await _restWebService.GetDataAuthenticatedAsync<LovsModel>(BusinessSerializerContext.Default, new Uri(_environmentHelper.LovsUrl), null, HttpMethod.Get);
                if (_lovs is not null)
                {
                    await _persistenceService.Serialise(BusinessSerializerContext.Default, LovsFileName, _lovs);
                }
            }
            return _lovs;
        }
    }

    /// <summary>
    /// The lists of values, as the server gives them.
    /// </summary>
    public partial class LovsModel
    {
        public List<AttachmentTypeAccessModel> AttachmentTypes { get; set; }
        public List<RelationshipTypeModel> RelationshipTypes { get; set; }
    }
}

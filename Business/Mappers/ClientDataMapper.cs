using Riok.Mapperly.Abstractions;
using Riok.Mapperly.Abstractions.ReferenceHandling;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Data.Assessments;

namespace Toolbox.Mobile.Business.Mappers
{
    /// <summary>
    /// Between the clients kept on the device and the business models; a relationship whose
    /// related client is the client itself maps to the same instance.
    /// </summary>
    [Mapper(UseReferenceHandling = true, RequiredMappingStrategy = RequiredMappingStrategy.None)]
    public static partial class ClientDataMapper
    {
        public static partial ClientDataModel ToClientDataModel(this ClientModel client, [ReferenceHandler] IReferenceHandler refHandler);

        /// <summary>
        /// A null handler maps with a new one.
        /// </summary>
        public static ClientModel ToClientModel(this ClientDataModel client, IReferenceHandler? refHandler) =>
            MapClient(client, refHandler ?? new PreserveReferenceHandler());

        private static partial ClientModel MapClient(ClientDataModel client, [ReferenceHandler] IReferenceHandler refHandler);
    }
}

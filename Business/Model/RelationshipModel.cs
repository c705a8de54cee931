using Toolbox.Mobile.Business.Managers;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// A client's relationship with a person (a carer, a guardian, ...) or an outlet.
    /// </summary>
    public class RelationshipModel
    {
        public string Id { get; set; }
        public string RelationshipTypeCode { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Category { get; set; }
        public ClientModel? RelatedClient { get; set; }
        public OutletModel? RelatedOutlet { get; set; }
        public bool EmailNotificationFlag { get; set; }
        public bool SMSNotificationFlag { get; set; }
        public bool IsDirty { get; set; }

        /// <summary>
        /// Made on the device and not yet on the server.
        /// </summary>
        public bool IsLocalSaved { get; set; }
        public bool HasContactOrAddressChanged { get; set; }

        /// <summary>
        /// Takes the category of this relationship's type from the lists of values.
        /// </summary>
        public void SetCategory(LovsModel lovs)
        {
            Category = lovs?.RelationshipTypes?.FirstOrDefault(x => x.Code == RelationshipTypeCode)?.Category;
        }
    }
}

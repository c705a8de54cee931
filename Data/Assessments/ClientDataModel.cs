/*
 * Holds one client in plain classes made of text, numbers, flags, dates and lists, ready to be
 * written out and read back. Besides names and demographics as free text, the client has nullable
 * child parts: ids, contact details, consents, notification, addresses, relationships, notes,
 * attachments and wallet checks. Each child class copies the fields of the business model with the
 * matching name, but fields that the business models give enum types are kept here as text. A
 * relationship can hold a whole ClientDataModel as its related client, so clients nest inside one
 * another.
 */
namespace Toolbox.Mobile.Data.Assessments
{
    /// <summary>
    /// A client as kept on the device, one file a client.
    /// </summary>
    public class ClientDataModel
    {
        public string Id { get; set; }
        public string AgedCareID { get; set; }
        public int RowVersion { get; set; }
        /// <summary>
        /// Kept as nullable text; no enum type is applied at this level.
        /// </summary>
        public string? ClientStatus { get; set; }

        public string Title { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public DateTimeOffset? BirthDate { get; set; }
        public bool? BirthDateEstimatedFlag { get; set; }
        public string Gender { get; set; }
        public string BirthCountry { get; set; }
        public string Ethnicity { get; set; }
        public string IndigenousOrigin { get; set; }
        public string PreferredLanguage { get; set; }
        public string MaritalStatus { get; set; }
        public string LivesWith { get; set; }
        public string AccommodationType { get; set; }
        public string HealthInsurance { get; set; }
        public string IdentityMatchStatus { get; set; }
        public string PreferredCallBackDay { get; set; }
        public string PreferredCallBackTime { get; set; }
        public bool? NoFixedAddressProvided { get; set; }
        public string CommunicationNeeds { get; set; }

        /// <summary>
        /// None of these has an initialiser, so a client read from JSON without one of them keeps
        /// null here rather than an empty object or list.
        /// </summary>
        public GovernmentIDsDataModel? GovernmentIDs { get; set; }
        public ContactDetailsDataModel? ContactDetails { get; set; }
        public ConsentsDataModel? Consents { get; set; }
        public NotificationDataModel? Notification { get; set; }
        public string DisplayAddressText { get; set; }
        public List<AddressDataModel>? Addresses { get; set; }
        public List<RelationshipDataModel>? Relationships { get; set; }
        public List<ClientNoteDataModel>? ClientNotes { get; set; }
        public List<AttachmentDataModel>? Attachments { get; set; }

        public string? WalletCheckStatus { get; set; }
        public List<WalletCheckDataModel>? WalletChecks { get; set; }
        public bool WalletCheckUploaded { get; set; }

        public bool IsSavedClient { get; set; }
        public bool IsDirty { get; set; }
        public DateTimeOffset? LastDownloadedOn { get; set; }
    }

    /// <summary>
    /// Copies GovernmentIDsModel, which has only the DvaNumber field.
    /// </summary>
    public class GovernmentIDsDataModel
    {
        public string DvaNumber { get; set; }
    }

    /// <summary>
    /// Copies ContactDetailsModel field for field.
    /// </summary>
    public class ContactDetailsDataModel
    {
        public string MobilePhoneNumber { get; set; }
        public string PreferredPhone { get; set; }
    }

    /// <summary>
    /// Copies ConsentsModel: each consent is a nullable flag with its own nullable date, and the
    /// MHRClientConsent part is nested.
    /// </summary>
    public class ConsentsDataModel
    {
        public bool? SMSAndEmail { get; set; }
        public DateTimeOffset? SMSAndEmailDate { get; set; }
        public bool? CanCreate { get; set; }
        public DateTimeOffset? CanCreateDate { get; set; }
        public MHRClientConsentDataModel? MHRClientConsent { get; set; }
    }

    /// <summary>
    /// Copies MHRClientConsentModel, but category, setting, denial reason, decision, status and
    /// source are text instead of enums. Only ConsentDenialReason is nullable, matching its
    /// nullable enum counterpart.
    /// </summary>
    public class MHRClientConsentDataModel
    {
        public bool IsLoading { get; set; }
        public string EntityID { get; set; }
        public string Category { get; set; }
        public string ConsentSetting { get; set; }
        public string? ConsentDenialReason { get; set; }
        public string Decision { get; set; }
        public string Status { get; set; }
        public string ConsentObtainedFrom { get; set; }
        public string DecisionProviderFirstName { get; set; }
        public string DecisionProviderLastName { get; set; }
        public string Comments { get; set; }
    }

    /// <summary>
    /// Copies NotificationModel, which has only an Id.
    /// </summary>
    public class NotificationDataModel
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// An address with free-text parts and nullable start and end dates.
    /// </summary>
    public class AddressDataModel
    {
        public string Id { get; set; }
        public string Purpose { get; set; }
        public string StreetAddress { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string Postcode { get; set; }
        public string Country { get; set; }
        public string Comments { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
    }

    /// <summary>
    /// Copies RelationshipModel's fields. RelatedClient is a full ClientDataModel, so a
    /// relationship can carry another client along with that client's own relationships. Category
    /// is stored as it stands, while RelationshipModel.SetCategory can work it out again from the
    /// lists of values.
    /// </summary>
    public class RelationshipDataModel
    {
        public string Id { get; set; }
        public string RelationshipTypeCode { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Category { get; set; }
        public ClientDataModel? RelatedClient { get; set; }
        public OutletDataModel? RelatedOutlet { get; set; }
        public bool EmailNotificationFlag { get; set; }
        public bool SMSNotificationFlag { get; set; }
        public bool IsDirty { get; set; }
        public bool IsLocalSaved { get; set; }
        public bool HasContactOrAddressChanged { get; set; }
    }

    /// <summary>
    /// Copies OutletModel: Id and Name.
    /// </summary>
    public class OutletDataModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Copies ClientNoteModel, keeping its Downloaded and Uploaded flags.
    /// </summary>
    public class ClientNoteDataModel
    {
        public string Id { get; set; }
        public string Note { get; set; }
        public bool Downloaded { get; set; }
        public bool Uploaded { get; set; }
    }

    public class AttachmentDataModel
    {
        public string Id { get; set; }
        public string FileType { get; set; }
        public string FilePath { get; set; }
        public string AttachmentType { get; set; }
        public bool IsFromPortal { get; set; }
        public bool IsValidAttachment { get; set; }
    }

    /// <summary>
    /// Copies WalletCheckModel, which has only DocumentSubType.
    /// </summary>
    public class WalletCheckDataModel
    {
        public string DocumentSubType { get; set; }
    }
}

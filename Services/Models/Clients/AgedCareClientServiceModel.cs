/*
 * Data shapes for a client as the client service sends and receives them as JSON. The top model
 * holds the scalar details, plus nested objects and lists for government IDs, contact details,
 * consents, notification, addresses, relationships and notes. The nested members are marked
 * nullable, so code reading them must allow for null. Several shapes are reused:
 * ContactDetailsServiceModel serves both the client and a related person, and
 * ClientNoteServiceModel is also what GetClientNotesAsync returns.
 */
namespace Toolbox.Mobile.Services.Models.Clients
{
    /// <summary>
    /// A client as the server gives and takes it.
    /// </summary>
    public class AgedCareClientServiceModel
    {
        public string ClientId { get; set; }
        public string AgedCareID { get; set; }
        /// <summary>
        /// The server's version of the row. Send back the value last read, because
        /// UpdateClientDetailsAsync can be refused for a stale version.
        /// </summary>
        public int RowVersion { get; set; }
        public string? ClientStatus { get; set; }

        public string Title { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Nullable, like the birth date that FindDuplicatesAsync takes.
        /// </summary>
        public DateTimeOffset? BirthDate { get; set; }
        /// <summary>
        /// Null rather than false when the server sent no flag.
        /// </summary>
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
        public string? WalletCheckStatus { get; set; }

        public GovernmentIDsServiceModel? GovernmentIDs { get; set; }
        public ContactDetailsServiceModel? ContactDetails { get; set; }
        public ConsentsServiceModel? Consents { get; set; }
        public NotificationServiceModel? Notification { get; set; }
        /// <summary>
        /// Display text kept apart from StructuredAddresses; nothing here keeps the two in step.
        /// </summary>
        public string DisplayAddressText { get; set; }
        /// <summary>
        /// Each address carries its own Purpose and start and end dates, so a client can hold
        /// several at once.
        /// </summary>
        public List<AddressServiceModel>? StructuredAddresses { get; set; }
        public List<RelationshipServiceModel>? Relationships { get; set; }
        /// <summary>
        /// Holds the same note type that GetClientNotesAsync returns.
        /// </summary>
        public List<ClientNoteServiceModel>? ClientNotes { get; set; }
    }

    public class GovernmentIDsServiceModel
    {
        public string DvaNumber { get; set; }
    }

    public class ContactDetailsServiceModel
    {
        public string MobilePhoneNumber { get; set; }
        public string PreferredPhone { get; set; }
    }

    public class ConsentsServiceModel
    {
        /// <summary>
        /// Each consent flag sits beside its own date, and both can be null.
        /// </summary>
        public bool? SMSAndEmail { get; set; }
        public DateTimeOffset? SMSAndEmailDate { get; set; }
        public bool? CanCreate { get; set; }
        public DateTimeOffset? CanCreateDate { get; set; }
    }

    public class NotificationServiceModel
    {
        public string Id { get; set; }
    }

    public class AddressServiceModel
    {
        public string ID { get; set; }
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
    /// A relationship can point at a person through RelatedClient or at an outlet through
    /// RelatedOutlet; either may be null.
    /// </summary>
    public class RelationshipServiceModel
    {
        public string Id { get; set; }
        public string RelationshipTypeCode { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public bool EmailNotificationFlag { get; set; }
        public bool SMSNotificationFlag { get; set; }
        public RelatedClientServiceModel? RelatedClient { get; set; }
        public OutletServiceModel? RelatedOutlet { get; set; }
    }

    /// <summary>
    /// The person a relationship is with.
    /// </summary>
    public class RelatedClientServiceModel
    {
        public string ClientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Reuses the client's contact shape, so a related person has the same phone fields.
        /// </summary>
        public ContactDetailsServiceModel? ContactDetails { get; set; }
    }

    public class OutletServiceModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ClientNoteServiceModel
    {
        public string Id { get; set; }
        public string Note { get; set; }
    }
}

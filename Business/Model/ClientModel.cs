/*
 * Holds a client's details, addresses, relationships, notes, attachments and wallet checks as
 * settable properties, plus a few derived ones. The id decides whether the client exists only on
 * the device: a blank id, or one that parses as a GUID, counts as offline. HomeAddress picks the
 * first address whose purpose is exactly "Home". ClearDirty resets the change flag.
 */
using System.Collections.ObjectModel;
using Toolbox.Mobile.Business.Extensions;
using Toolbox.Mobile.Business.Model.EnumTypes;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// A client, as kept on the device and as the server gives it.
    /// </summary>
    public class ClientModel
    {
        /// <summary>
        /// A GUID when made on the device, otherwise other non-blank text assigned by the server;
        /// IsOfflineClient reads this.
        /// </summary>
        public string Id { get; set; }
        public string AgedCareID { get; set; }
        public int RowVersion { get; set; }
        public ClientStatusModel? ClientStatus { get; set; }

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

        public GovernmentIDsModel? GovernmentIDs { get; set; }
        public ContactDetailsModel? ContactDetails { get; set; }
        public ConsentsModel? Consents { get; set; }
        public NotificationModel? Notification { get; set; }
        public string DisplayAddressText { get; set; }
        /// <summary>
        /// Collections start empty rather than null, so a new client can be added to at once;
        /// HomeAddress still allows Addresses to be set to null.
        /// </summary>
        public ObservableCollection<AddressModel> Addresses { get; set; } = new();
        public ObservableRangeCollection<RelationshipModel> Relationships { get; set; } = new();
        public ObservableRangeCollection<ClientNoteModel> ClientNotes { get; set; } = new();
        public ObservableCollection<AttachmentModel> Attachments { get; set; } = new();

        public WalletCheckStatusModel? WalletCheckStatus { get; set; }
        public List<WalletCheckModel> WalletChecks { get; set; } = new();
        public bool WalletCheckUploaded { get; set; }

        /// <summary>
        /// A client kept on the device only, whose details are not uploaded until it is registered.
        /// </summary>
        public bool IsSavedClient { get; set; }
        /// <summary>
        /// Set by callers; ClearDirty is the only member here that resets it.
        /// </summary>
        public bool IsDirty { get; set; }
        public DateTimeOffset? LastDownloadedOn { get; set; }

        /// <summary>
        /// Joins the two names with one space even when one is null or empty; for example,
        /// FirstName "Ann" with no LastName gives "Ann ".
        /// </summary>
        public string FullName => $"{FirstName} {LastName}";

        /// <summary>
        /// A client whose id was made on the device, so it never reached the server.
        /// </summary>
        public bool IsOfflineClient => !Id.IsRemoteId();

        /// <summary>
        /// Exact, case-sensitive match on Purpose. The first match wins, and the result is null
        /// when Addresses is null or holds no home address.
        /// </summary>
        public AddressModel? HomeAddress => Addresses?.FirstOrDefault(a => a.Purpose == "Home");

        /// <summary>
        /// Resets only IsDirty; the collections and LastDownloadedOn are left as they are.
        /// </summary>
        public void ClearDirty()
        {
            IsDirty = false;
        }
    }
}

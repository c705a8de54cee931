/*
 * Holds a client's two nullable consents, each with its own nullable date, plus an optional nested
 * MHRClientConsentModel.
 */
namespace Toolbox.Mobile.Business.Model
{
    public class ConsentsModel
    {
        public bool? SMSAndEmail { get; set; }
        public DateTimeOffset? SMSAndEmailDate { get; set; }

        /// <summary>
        /// The service consent.
        /// </summary>
        public bool? CanCreate { get; set; }
        public DateTimeOffset? CanCreateDate { get; set; }
        public MHRClientConsentModel? MHRClientConsent { get; set; }
    }
}

/*
 * A client's address as plain settable fields; ClientModel.HomeAddress picks an address by
 * comparing Purpose exactly with "Home".
 */
namespace Toolbox.Mobile.Business.Model
{
    public class AddressModel
    {
        public string Id { get; set; }
        /// <summary>
        /// Compared case-sensitively with "Home" by ClientModel.HomeAddress.
        /// </summary>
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
}

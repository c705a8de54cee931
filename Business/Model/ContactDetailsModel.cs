/*
 * Holds the client's mobile phone number and preferred phone as text.
 */
namespace Toolbox.Mobile.Business.Model
{
    public class ContactDetailsModel
    {
        public string MobilePhoneNumber { get; set; }
        public string PreferredPhone { get; set; }
    }
}

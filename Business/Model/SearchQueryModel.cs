namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// What a client search on the server asks for; blank fields are left out.
    /// </summary>
    public class SearchQueryModel
    {
        public string AgedCareID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTimeOffset? BirthDate { get; set; }
    }
}

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// A residential facility that referrals come from.
    /// </summary>
    public class FacilityModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}

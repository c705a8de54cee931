namespace Toolbox.Mobile.Services.Models.Questions
{
    /// <summary>
    /// An entry of a versioned list of values, such as a health condition.
    /// </summary>
    public class LovServiceModel
    {
        public string Code { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
    }
}

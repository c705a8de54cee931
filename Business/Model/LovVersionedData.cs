using Toolbox.Mobile.Services.Models.Questions;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// One version of a versioned list of values.
    /// </summary>
    public class LovVersionedData
    {
        public string Version { get; set; }
        public List<LovServiceModel> Lov { get; set; }
    }
}

using Toolbox.Mobile.Services.Models.EnumTypes;

namespace Toolbox.Mobile.Ui.Analytics.Models
{
    /// <summary>
    /// An analytics event raised by the UI (the navigation service raises one per navigation).
    /// </summary>
    public class AnalyticsEventModel
    {
        public AnalyticsTypeServiceModel TypeOfAnalytics { get; set; }

        public string Source { get; set; }
    }
}

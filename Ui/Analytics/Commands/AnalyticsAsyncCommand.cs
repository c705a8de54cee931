using MvvmHelpers.Commands;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.EnumTypes;

namespace Toolbox.Mobile.Ui.Analytics.Commands
{
    /// <summary>
    /// An asynchronous command that logs its name as a user action, with the type whose action it
    /// runs as the source, and then runs the action.
    /// </summary>
    public class AnalyticsAsyncCommand : AsyncCommand
    {
        public AnalyticsAsyncCommand(string name, IAnalyticsService analyticsService, Func<Task> execute)
            : base(() =>
            {
                analyticsService.LogEvent(AnalyticsTypeServiceModel.Event, name, execute.Target?.GetType().Name);
                return execute();
            })
        {
        }
    }
}

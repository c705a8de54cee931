using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.EnumTypes;

namespace Toolbox.Mobile.Ui.Analytics.Commands
{
    /// <summary>
    /// A command that logs its name as a user action, with the type whose action it runs as the
    /// source, and then runs the action.
    /// </summary>
    public class AnalyticsCommand : Command
    {
        public AnalyticsCommand(string name, IAnalyticsService analyticsService, Action execute)
            : base(() =>
            {
                analyticsService.LogEvent(AnalyticsTypeServiceModel.Event, name, execute.Target?.GetType().Name);
                execute();
            })
        {
        }
    }

    /// <summary>
    /// An <see cref="AnalyticsCommand"/> that takes a parameter.
    /// </summary>
    public class AnalyticsCommand<T> : Command
    {
        public AnalyticsCommand(string name, IAnalyticsService analyticsService, Action<T> execute)
            : base(parameter =>
            {
                analyticsService.LogEvent(AnalyticsTypeServiceModel.Event, name, execute.Target?.GetType().Name);
                execute((T)parameter);
            })
        {
        }
    }
}

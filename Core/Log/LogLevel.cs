/*
 * Severities in rising order; Logger filters entries by comparing them with >=.
 */
namespace Toolbox.Mobile.Core.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }
}

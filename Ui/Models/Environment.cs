/*
 * Immutable name and host pair, both fixed by the constructor.
 */
namespace Toolbox.Mobile.Ui.Models
{
    public class Environment
    {
        public Environment(string name, string host)
        {
            Name = name;
            Host = host;
        }

        public string Name { get; }
        public string Host { get; }
    }
}

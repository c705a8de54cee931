/*
 * Immutable pair of an identifier and a checked flag, both set once in the constructor.
 */
namespace Toolbox.Mobile.Ui.Models
{
    public class CheckEvent
    {
        public CheckEvent(string identifier, bool isChecked)
        {
            Identifier = identifier;
            IsChecked = isChecked;
        }

        public string Identifier { get; private set; }

        public bool IsChecked { get; private set; }
    }
}

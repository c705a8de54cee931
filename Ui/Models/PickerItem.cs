/*
 * Id and display name pair whose equality and hash code use only Id, so two items with the same Id
 * but different names are equal.
 */
namespace Toolbox.Mobile.Ui.Models
{
    public class PickerItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is not PickerItem)
            {
                return false;
            }
            return ((PickerItem)obj).Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}

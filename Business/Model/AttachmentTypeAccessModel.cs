namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// An attachment type the user may see, from the lists of values.
    /// </summary>
    public class AttachmentTypeAccessModel
    {
        public string Code { get; set; }
    }
}

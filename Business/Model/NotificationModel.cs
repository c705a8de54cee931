namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// How the client is notified.
    /// </summary>
    public class NotificationModel
    {
        public string Id { get; set; }
    }
}

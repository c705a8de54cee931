namespace Toolbox.Mobile.Ui.Models.Messages
{
    /// <summary>
    /// The kind of a message.
    /// </summary>
    public enum MessageState
    {
    }
}

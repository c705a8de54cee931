namespace Toolbox.Mobile.Ui.Models.Messages
{
    /// <summary>
    /// Where a message shows on the screen.
    /// </summary>
    public enum MessagePosition
    {
        Center
    }
}

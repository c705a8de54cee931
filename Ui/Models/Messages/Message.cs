/*
 * Settable description of a message: title, content, icon and its colour, dismissal options,
 * lifetime, state and position. Defaults are a black icon, an "Ok" button label, external-touch
 * closing allowed, a TimeToLive of -1 and centre position.
 */
using Microsoft.Maui.Graphics;

namespace Toolbox.Mobile.Ui.Models.Messages
{
    public class Message
    {
        public string? Title { get; set; }

        public string? Content { get; set; }

        public string? Icon { get; set; }

        public Color IconColor { get; set; } = Colors.Black;

        public bool CanDismiss { get; set; }

        public bool CanCloseWithExternalTouch { get; set; } = true;

        public string? DismissButtonText { get; set; } = "Ok";

        public int TimeToLive { get; set; } = -1;

        public MessageState State { get; set; }

        public MessagePosition MessagePosition { get; set; } = MessagePosition.Center;
    }
}

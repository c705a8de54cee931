/*
 * Settable snackbar settings: message text, an optional image or icon, and a dismiss button that
 * is off by default with the label "Ok". Duration defaults to 2500 ms and position to centre.
 */
namespace Toolbox.Mobile.Ui.Models.Messages
{
    public class SnackbarMessage
    {
        public string? Message { get; set; }

        public int DurationInMS { get; set; } = 2500;

        public string? DismissButtonText { get; set; } = "Ok";

        public string? ImageSource { get; set; }

        public string? FontAwesomeIcon { get; set; }

        public bool ShowDismissButton { get; set; } = false;

        public MessagePosition MessagePosition { get; set; } = MessagePosition.Center;
    }
}

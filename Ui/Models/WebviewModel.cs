using System;

namespace Toolbox.Mobile.Ui.Models
{
    public class WebviewModel
    {
        public Action? ButtonTappedAction { get; set; }

        public string? DismissButtonText { get; set; }

        public object? WebviewSource { get; set; }

        /// <summary>
        /// Size defaults to 1000 by 2000 unless set. The source is untyped and left to the
        /// consumer.
        /// </summary>
        public int WebviewWidth { get; set; } = 1000;


        public int WebviewHeight { get; set; } = 2000;

        public string? Title { get; set; }

        public bool NavigateBackOnButtonActionTap { get; set; }
    }
}

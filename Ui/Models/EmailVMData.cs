/*
 * Settable holder for an email's title, recipients, subject, body, body format and attachments.
 */
using System.Collections.Generic;

using Microsoft.Maui.ApplicationModel.Communication;

namespace Toolbox.Mobile.Ui.Models
{
    public class EmailVMData
    {
        public string Title { get; set; }

        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string CCC { get; set; }

        public EmailBodyFormat BodyFormat { get; set; }

        /// <summary>
        /// Starts as an empty list, so attachments can be added without a null check.
        /// </summary>
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }
}

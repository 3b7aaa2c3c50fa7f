/*
 * Payload for both mail routes after base64 and JSON decoding: SMTP host, port and credentials,
 * recipients, sender, subject and HTML body, attachments, and the alert shown once a shared review
 * is sent.
 */
using System.Collections.Generic;

namespace midafen.LocalWebServer
{
    public class MailDataModel
    {
        public string smtp { get; set; }
        public int port { get; set; }
        public string sendgrid_username { get; set; }
        public string sendgrid_password { get; set; }
        public List<EmailAccountModel> to { get; set; }
        public List<EmailAccountModel> replyto { get; set; }
        public EmailAccountModel from { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        /// <summary>
        /// In a shared review, the filename extension decides which files are generated and the
        /// mimetype decides which are attached.
        /// </summary>
        public List<AttachmentModel> attachments {get;set;}
        /// <summary>
        /// Title, text and button of the success alert shown after a review is sent.
        /// </summary>
        public string response_title { get; set; }
        public string response_body { get; set; }
        public string response_buttontext { get; set; }
    }

    public class AttachmentModel
    {
        public string filename { get; set; }
        public string mimetype { get; set; }
        public string base64data { get; set; }
    }

    public class EmailAccountModel
    {
        public string email { get; set; }
        public string name { get; set; }
    }
}

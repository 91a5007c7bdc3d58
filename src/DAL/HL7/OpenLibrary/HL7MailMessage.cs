using System.Net.Mail;

namespace veldania.med.vbecs.DAL.HL7.OpenLibrary
{
    public class HL7MailMessage
    {
        /// <summary>
        /// Sends one mail through the given SMTP server.
        /// </summary>
        public void SendMessage(string to, string from, string subject, string body, string smtpServer)
        {
            using (var client = new SmtpClient(smtpServer))
            using (var mail = new MailMessage(from, to, subject, body))
            {
                client.Send(mail);
            }
        }
    }
}

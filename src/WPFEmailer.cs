using System.Net;
using System.Net.Mail;

namespace LMDB
{
    /// <summary>
    /// Saadab kirja SMTP kaudu. Seaded tulevad EmailData.xml failist.
    /// </summary>
    public class WPFEmailer
    {
        public string User { get; set; }
        public string Password { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// Saadab kirja; viga visatakse edasi kutsujale, kes sellest teatab.
        /// </summary>
        public void SendEmail()
        {
            using (var client = new SmtpClient(Host, Port))
            {
                client.Credentials = new NetworkCredential(User, Password);
                client.Send(From, To, Subject, Body);
            }
        }
    }
}

/*
 * Sends one message through WPFEmailer to a local netDumbster SMTP server and checks that the
 * sender, recipient, subject and body arrive unchanged.
 */
using System.Linq;
using System.Net;
using netDumbster.smtp;
using Xunit;

namespace LMDB.Tests
{
    public class WPFEmailerTests
    {
        [Fact]
        public void SendEmail_toimetab_saatja_saaja_teema_ja_sisu()
        {
            // A loopback address and a random port keep the server local, and `using` disposes it
            // when the test ends.
            using var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

            // Host and Port point at the server just started, and the empty User and Password are
            // passed as given.
            new WPFEmailer
            {
                User = "", Password = "", From = "laenutus@example.com", To = "mari@example.com",
                Host = "127.0.0.1", Port = smtp.Configuration.Port,
                Subject = "Teie laenutus on üle tähtaja", Body = "Palun tagastage film \"Kevade\".",
            }.SendEmail();

            // Assert.Single fails unless exactly one message arrived, and returns that message.
            var kiri = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal("laenutus@example.com", kiri.FromAddress.Address);
            Assert.Equal("mari@example.com", kiri.ToAddresses.Single().Address);
            Assert.Equal("Teie laenutus on üle tähtaja", kiri.Subject);
            // Trim ignores whitespace around the received body part.
            Assert.Equal("Palun tagastage film \"Kevade\".", kiri.MessageParts[0].BodyData.Trim());
        }
    }
}

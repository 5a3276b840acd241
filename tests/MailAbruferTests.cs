/*
 * Runs MailAbrufer.RufeAnhaengeAb against the shared test mailbox over IMAP and POP3 and checks
 * which attachments reach disk and which mails stay on the server. Each test first empties and
 * fills the mailbox through Postfach, then compares the saved file names and remaining subjects.
 * Two small subclasses expose the created client and force the non-IMAP path so the test can see
 * that a failed fetch leaves the client disconnected.
 */
using System;
using System.IO;
using System.Linq;
using ElvoNex.Implementationen;
using MailKit;
using MimeKit;
using Xunit;

namespace Backend.Tests
{
    public class MailAbruferTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test writes into its own temp folder named
        /// by a fresh GUID without dashes.
        /// </summary>
        private readonly string _Verzeichnis = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Directory.Delete throws on a missing folder, and a test may fail before anything was
            // saved; true removes it with its files.
            if (Directory.Exists(_Verzeichnis))
            {
                Directory.Delete(_Verzeichnis, true);
            }
        }

        private MailAbrufParameter _AbrufParameter(bool mailsLoeschen)
        {
            return new MailAbrufParameter { AnhangVerzeichnis = _Verzeichnis, DateiEndung = "pdf", MailsLoeschen = mailsLoeschen, BetreffzeileSuchText = "Rechnung" };
        }

        private string[] _GespeicherteDateien()
        {
            // Names only, sorted, so the assertion does not depend on the order the filesystem
            // lists files.
            return Directory.GetFiles(_Verzeichnis).Select(Path.GetFileName).OrderBy(x => x).ToArray();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RufeAnhaengeAb_Imap_SpeichertPdfAnhaenge(bool mailsLoeschen)
        {
            Postfach.Leere();
            // Four cases: two matching PDFs, a matching subject with a PNG, and a PDF whose
            // subject lacks "Rechnung".
            Postfach.Lege(Postfach.Mail("Rechnung 1", "Rechnung1.pdf"), Postfach.Mail("Rechnung 2", "Rechnung2.pdf"), Postfach.Mail("Rechnung 3", "Bild.png"), Postfach.Mail("Lieferschein", "Lieferschein.pdf"));

            var ergebnis = new MailAbrufer().RufeAnhaengeAb(Postfach.Zugang(MailserverVerbindungsart.Imap), _AbrufParameter(mailsLoeschen));

            Assert.False(ergebnis.Erfolgreich());
            // The PNG is expected to be reported as an error, which makes the whole result a
            // failure even though the two PDFs were saved.
            Assert.Contains("Bild.png", ergebnis.Fehler.Anzeigetext());
            Assert.Equal(new[] { "Rechnung1.pdf", "Rechnung2.pdf" }, _GespeicherteDateien());
            // With deletion on, only the two fully saved mails go; "Rechnung 3" stays because its
            // attachment was refused and "Lieferschein" because its subject never matched.
            var verbliebene = mailsLoeschen ? new[] { "Lieferschein", "Rechnung 3" } : new[] { "Lieferschein", "Rechnung 1", "Rechnung 2", "Rechnung 3" };
            Assert.Equal(verbliebene, Postfach.Nachrichten().Select(x => x.Subject).OrderBy(x => x));
        }

        [Fact]
        public void RufeAnhaengeAb_Pop3_SpeichertPdfAnhaengeUndLoeschtDieMails()
        {
            Postfach.Leere();
            // "rechnung 3" in lower case and "Rechnung 4" without attachment test the edges: the
            // expectations below show the subject match is case-sensitive and a mail with nothing
            // to save is kept.
            Postfach.Lege(Postfach.Mail("Rechnung 1", "Rechnung1.pdf"), Postfach.Mail("Rechnung 2", "Bild.png"), Postfach.Mail("rechnung 3", "Rechnung3.pdf"), new MimeMessage { Subject = "Rechnung 4", Body = new TextPart("plain") { Text = "Ohne Anhang." } });

            var ergebnis = new MailAbrufer().RufeAnhaengeAb(Postfach.Zugang(MailserverVerbindungsart.Pop3), _AbrufParameter(true));

            Assert.False(ergebnis.Erfolgreich());
            Assert.Contains("Bild.png", ergebnis.Fehler.Anzeigetext());
            Assert.Equal(new[] { "Rechnung1.pdf" }, _GespeicherteDateien());
            // Ordinal order puts upper-case R (0x52) before lower-case r (0x72), giving "Rechnung
            // 2", "Rechnung 4", "rechnung 3"; a culture comparison could order them differently.
            Assert.Equal(new[] { "Rechnung 2", "Rechnung 4", "rechnung 3" }, Postfach.Nachrichten().Select(x => x.Subject).OrderBy(x => x, StringComparer.Ordinal));
        }

        private class MerkenderClientErsteller : MailClientErsteller
        {
            /// <summary>
            /// Exposes the protected _MailClient so the test can inspect the client after
            /// RufeAnhaengeAb returns.
            /// </summary>
            public IMailService Client => _MailClient;
        }

        private class AbruferOhneImap : MailAbrufer
        {
            public AbruferOhneImap(IMailClientErsteller mailClientErsteller) : base(mailClientErsteller) { }

            /// <summary>
            /// Returning false makes an IMAP client take the branch for unknown connection types.
            /// </summary>
            protected override bool _IstMailServiceImapClient() => false;
        }

        [Fact]
        public void RufeAnhaengeAb_TrenntVerbindungNachFehler()
        {
            var mailClientErsteller = new MerkenderClientErsteller();

            var ergebnis = new AbruferOhneImap(mailClientErsteller).RufeAnhaengeAb(Postfach.Zugang(MailserverVerbindungsart.Imap), _AbrufParameter(false));

            Assert.Contains("Unbekannte Mailserververbindungsart", ergebnis.Fehler.Anzeigetext());
            // Checks that the client opened for the fetch is disconnected again after the error
            // path.
            Assert.False(mailClientErsteller.Client.IsConnected);
        }
    }
}

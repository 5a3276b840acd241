/*
 * Checks that MailAnhangSpeicherer.SpeichereListe stores only attachments with the wanted
 * extension and reports the rest by name. The same case runs with three spellings of the
 * extension. The target folder lies two levels below a fresh temp folder, so the saver must create
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ElvoNex.Implementationen;
using MimeKit;
using Xunit;

namespace Backend.Tests
{
    public class MailAnhangSpeichererTests
    {
        /// <summary>
        /// Builds a base64 attachment part whose decoded content is the given text in ASCII.
        /// </summary>
        private static MimeEntity _Anhang(string dateiName, string inhalt)
        {
            return new MimePart("application", "octet-stream")
            {
                Content = new MimeContent(new MemoryStream(Encoding.ASCII.GetBytes(inhalt))),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = dateiName
            };
        }

        /// <summary>
        /// "*.pdf", ".PDF" and "pdf" are all expected to match "Rechnung.Pdf", so leading "*" and
        /// "." are ignored and letter case does not count.
        /// </summary>
        [Theory]
        [InlineData("*.pdf")]
        [InlineData(".PDF")]
        [InlineData("pdf")]
        public void SpeichereListe_SpeichertNurPassendeEndungInNeuenOrdner(string dateiEndung)
        {
            string verzeichnis = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Anhaenge");
            var parameter = new MailAbrufParameter { AnhangVerzeichnis = verzeichnis, DateiEndung = dateiEndung };
            // The "../unter/" prefix is expected to be dropped: the file must land directly in the
            // target folder as Rechnung.Pdf.
            var anhaenge = new List<MimeEntity> { _Anhang("../unter/Rechnung.Pdf", "%PDF-1.4"), _Anhang("Bild.png", "PNG") };

            var fehler = new MailAnhangSpeicherer().SpeichereListe(parameter, anhaenge);

            // Exact text, so one refused attachment yields exactly one error line.
            Assert.Equal("MailAnhangSpeicherer: Datei Bild.png darf nicht gespeichert werden!", fehler.Anzeigetext());
            Assert.Equal(new[] { Path.Combine(verzeichnis, "Rechnung.Pdf") }, Directory.GetFiles(verzeichnis));
            Assert.Equal("%PDF-1.4", File.ReadAllText(Path.Combine(verzeichnis, "Rechnung.Pdf")));
            // Removes the GUID folder, the parent of "Anhaenge", with everything in it.
            Directory.Delete(Path.GetDirectoryName(verzeichnis), true);
        }
    }
}

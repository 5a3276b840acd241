using GlobaleDefinitionen;
using MimeKit;

namespace ElvoNex.Implementationen
{
    /// <summary>
    /// Builds a single message and reports errors through the result.
    /// </summary>
    public interface IMimeMessageErsteller
    {
        Ergebnis<MimeMessage> Erstelle(MimeMessageErstellerParameter mimeMessageErstellerParameter);
    }
}

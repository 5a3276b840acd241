namespace ElvoNex.Implementationen
{
    /// <summary>
    /// Same member names as MailKit's SecureSocketOptions, so values can be mapped by name.
    /// </summary>
    public enum MailClientSecureSocketOptions
    {
        None,
        Auto,
        SslOnConnect,
        StartTls,
        StartTlsWhenAvailable
    }

    public enum MailVerarbeitungsart
    {
        /// <summary>
        /// First member, so it is the default value when nothing is set.
        /// </summary>
        NichtBelegt,
        BteOrdRsp,
        BteDesAdv
    }

    /// <summary>
    /// NichtDefiniert comes first, so an unset connection type is recognisable and rejected.
    /// </summary>
    public enum MailserverVerbindungsart
    {
        NichtDefiniert,
        Imap,
        Pop3,
        Smtp
    }

    /// <summary>
    /// Kept in this namespace, so it does not clash with Microsoft.Identity.Client.LogLevel.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Information,
        Hinweis,
        Error,
        Fehler
    }
}

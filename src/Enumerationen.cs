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
}

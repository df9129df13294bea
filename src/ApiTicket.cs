namespace RalraVel
{
    /// <summary>
    /// What a login to the host returns: the ticket sent as the PVEAuthCookie cookie, the token sent
    /// as the CSRFPreventionToken header on writes, and the user that logged in.
    /// </summary>
    public class ApiTicket
    {
        public string Ticket { get; set; }
        public string CSRFPreventionToken { get; set; }
        public string Username { get; set; }

        public ApiTicket()
        {
            Ticket = string.Empty;
            CSRFPreventionToken = string.Empty;
            Username = string.Empty;
        }
    }
}

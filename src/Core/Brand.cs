namespace SydeRel.Core
{
    public enum GuardTransport { None, Website, LoginServer }

    // Diese Ausgabe ist der 4Story-Launcher; das Guard-Ticket kommt vom Login-Server.
    public static class Brand
    {
        public const bool Is4Story = true;
        public const GuardTransport GuardTicketTransport = GuardTransport.LoginServer;
    }
}

namespace Elbevo.Services.Models.Platform
{
    public class AuthToken
    {
        public string AccessToken { get; set; }
        public uint ExpiresIn { get; set; }
    }

    public class InternalKey
    {
        public string SessionKey { get; set; }
    }

    /// <summary>
    /// A different type from the PlayerDto in Elbevo.Services.Models.GameApi that lobby slots
    /// use.
    /// </summary>
    public class PlayerDto
    {
        public string Subject { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }
        public bool EmailVerified { get; set; }
        public System.Collections.Generic.List<string> Roles { get; set; }
    }
}

/*
 * Holds the access and refresh tokens from the service, with expire and tokenType kept as strings.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class TokenResponse
    {
        public string accessToken { get; set; }
        public string refreshToken { get; set; }
        public string expire { get; set; }
        public string tokenType { get; set; }
    }
}

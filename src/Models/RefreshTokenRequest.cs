/*
 * Body carrying the current access token and refresh token together.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class RefreshTokenRequest
    {
        public string accessToken { get; set; }
        public string refreshToken { get; set; }
    }
}

/*
 * Pairs license status with the settings block in the auth info reply.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class AuthInfoResponse
    {
        public LicenseInfo license { get; set; }
        public AuthSettings settings { get; set; }
    }
}

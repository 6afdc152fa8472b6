/*
 * Credentials body holding a login and a password for the bonus service.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class LoginRequest
    {
        public string login { get; set; }
        public string password { get; set; }
    }
}

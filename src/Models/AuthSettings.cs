/*
 * Holds the auth settings block, where the user part stays an untyped JToken.
 */
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class AuthSettings
    {
        public ApplicationSettings application { get; set; }
        public JToken user { get; set; }
    }
}

/*
 * Holds the promotion data of an account, where stamps stay an untyped JToken.
 */
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class Promotions
    {
        public JToken stamps { get; set; }
    }
}

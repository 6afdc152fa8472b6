/*
 * Error body from the bonus service: a code string and a message.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class ApiError
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}

/*
 * Short account view from a phone search with id, fio, phone and systemId.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class PhonePartAccount
    {
        public int id { get; set; }
        public string fio { get; set; }
        public string phone { get; set; }
        public string systemId { get; set; }
    }
}

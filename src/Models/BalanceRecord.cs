/*
 * Holds one bonus balance entry: its sum, its start and stop dates as strings, and an optional
 * sumLateIssue.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class BalanceRecord
    {
        public decimal sum { get; set; }
        public string dateStop { get; set; }
        public string dateStart { get; set; }
        public decimal? sumLateIssue { get; set; }
    }
}

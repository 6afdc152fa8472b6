/*
 * Holds the bonus service's application settings, which arrive inside AuthSettings. They cover
 * which registration fields are required, temporary identifier lifetime and length, language, day
 * bound, the birthday display flag and its days-before and days-after window, special cases, and
 * version strings.
 */
namespace Resto.Front.Api.ProBonusPlugin.Models
{
    public class ApplicationSettings
    {
        public bool requirePhone { get; set; }
        public bool requireSex { get; set; }
        public int temporaryIdentifierValidMinutes { get; set; }
        public int temporaryIdentifierLength { get; set; }
        public string language { get; set; }
        public string dayBound { get; set; }
        public bool cashShowBirthday { get; set; }
        public int cashShowBirthdayDaysBefore { get; set; }
        public int cashShowBirthdayDaysAfter { get; set; }
        public SpecialCases specialCases { get; set; }
        public string applicationVersion { get; set; }
        public string databaseVersion { get; set; }
        public bool configOnly { get; set; }
    }
}

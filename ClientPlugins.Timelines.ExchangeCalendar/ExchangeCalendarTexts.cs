namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarTexts
    {
        public const string NameForAddSource = "Exchange / Office 365 calendar";
        public const string DescriptionForAddSource = "Shows the events of Exchange or Office 365 calendars.";
        public const string LoginInfoOutdated = "The login info of this calendar is outdated: edit the timeline and sign in again.";
    }

    public static class ExchangeCalendarClient
    {
        /// <summary>The name of the default group, which holds the items when no calendar is selected.</summary>
        public const string WhiteBackgroundText = "Calendar";
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The colour of a calendar that has none of its own.</summary>
        public static int Get() => Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(0x40, 0x75, 0x9E);
    }

    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
        public System.Drawing.Color CalendarColor { get; set; }
    }
}

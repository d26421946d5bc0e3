using System;
using System.Windows;
using System.Windows.Resources;
using RalriRix.Resources;
using System.Windows.Data;
using System.Globalization;

namespace RalriRix.Converters
{
    /// <summary>
    /// Used to convert an absolute time (DateTime) in UTC to a "friendly" time,
    /// that is, a relative time in the user's time zone like
    /// 2:25pm or 9:30am Yesterday, etc.
    /// </summary>
    public class DateTimeConverter : IValueConverter
    {
        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <param name="value">The DateTime.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // DateTime.MinValue is the "no time" value, for example from an empty conversation's
            // LatestMessageTime, and it renders as an empty string. A non-DateTime value makes
            // this cast throw.
            if ((DateTime)value == DateTime.MinValue)
                return "";

            // localNow is a DateTime in the user's time zone
            var localNow = DateTime.UtcNow + TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

            DateTime localValue = (DateTime)value;

            // Is it a UTC DateTime?
            if ((localValue - new DateTime()).Ticks >= -TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).Ticks)
            {
                // Convert to local time
                localValue += TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            }

            // The branches below count calendar days: late yesterday evening seen this morning is
            // Yesterday, and two calendar days ago shows the weekday.
            TimeSpan delta = localNow.Date - localValue.Date;

            // The year test comes first, so anything from a different calendar year gets a full
            // date even if it is only hours old.
            if (localValue.Year != localNow.Year)
            {
                return localValue.ToString("h:mm ") + localValue.ToString("tt").ToLower() + localValue.ToString (" MMMM d, yyyy");
            }
            else if (delta.Days >= 7)
            {
                return localValue.ToString("h:mm ") + localValue.ToString("tt").ToLower() + localValue.ToString(" MMMM d");
            }
            else if (delta.Days > 1)
            {
                return localValue.ToString("h:mm ") + localValue.ToString("tt").ToLower() + localValue.ToString(" dddd");
            }
            else if (delta.Days == 1)
            {
                // The trailing space inside "tt " separates the lowercased am/pm from the
                // Yesterday text.
                return localValue.ToString("h:mm ") + localValue.ToString("tt ").ToLower() + Strings.Yesterday;
            }
            else
            {
                // Times in the future give a negative delta and also fall through to a time-only
                // display.
                return localValue.ToString("h:mm ") + localValue.ToString("tt").ToLower();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Used to convert an absolute time (DateTime) in UTC to a date
    /// in the user's time zone like March 4 or March 4, 2013.
    /// </summary>
    public class DateConverter : IValueConverter
    {
        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <param name="value">The DateTime.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((DateTime)value == DateTime.MinValue)
                return "";

            // localNow is a DateTime in the user's time zone
            var localNow = DateTime.UtcNow + TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

            DateTime localValue = (DateTime)value;

            // Is it a UTC DateTime?
            if ((localValue - new DateTime()).Ticks >= -TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).Ticks)
            {
                // Convert to local time
                localValue += TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            }

            // The only choice here is whether to show the year. The date is shown for every input,
            // including today.
            if (localValue.Year != localNow.Year)
            {
                return localValue.ToString("MMMM d, yyyy");
            }
            else
            {
                return localValue.ToString("MMMM d");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Used to convert an absolute time (DateTime) in UTC to a short "friendly" time
    /// in the user's time zone, that is, a time like 2:25pm, Yesterday, or a short date.
    /// </summary>
    public class ShortDateTimeConverter : IValueConverter
    {
        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <param name="value">The DateTime.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((DateTime)value == DateTime.MinValue)
                return "";

            // localNow is a DateTime in the user's time zone
            var localNow = DateTime.UtcNow + TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

            DateTime localValue = (DateTime)value;

            // Is it a UTC DateTime?
            if ((localValue - new DateTime()).Ticks >= -TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).Ticks)
            {
                // Convert to local time
                localValue += TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            }

            TimeSpan delta = localNow.Date - localValue.Date;

            // The check is > 1 rather than >= 7, so anything two or more calendar days old shows a
            // culture-specific short date.
            if (delta.Days > 1)
            {
                return localValue.ToShortDateString();
            }
            else if (delta.Days == 1)
            {
                return Strings.Yesterday;
            }
            else
            {
                return localValue.ToString("h:mm ") + localValue.ToString("tt").ToLower();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

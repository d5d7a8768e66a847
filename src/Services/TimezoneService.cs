using System;

namespace Obrilia.Services;

/// <summary>
/// Service for handling timezone conversion from UTC to local device time.
/// The server sends all timestamps in UTC format, and the device is responsible
/// for converting to local time for display.
/// </summary>
public class TimezoneService
{
    /// <summary>
    /// Converts a UTC datetime to the device's local timezone.
    /// </summary>
    public static DateTime ConvertUtcToLocal(DateTime utcTime)
    {
        // Only DateTime.MinValue counts as empty, whatever its Kind, and it comes back unchanged.
        if (!utcTime.HasValue())
            return utcTime;

        // If the datetime is already local, return as-is
        if (utcTime.Kind == DateTimeKind.Local)
            return utcTime;

        // If Kind is Unspecified, assume it's UTC since the server sends UTC
        if (utcTime.Kind == DateTimeKind.Unspecified)
            utcTime = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);

        // Convert UTC to local timezone
        return utcTime.ToLocalTime();
    }

    /// <summary>
    /// Formats a UTC datetime in the device's local timezone with the given format.
    /// </summary>
    public static string FormatUtcToLocal(DateTime? utcTime, string format = "g")
    {
        // Null gives an empty string. A non-nullable default DateTime is not null, so it passes
        // through unchanged and is formatted as is.
        if (!utcTime.HasValue)
            return string.Empty;

        try
        {
            var local = ConvertUtcToLocal(utcTime.Value);
            // "d" and "g" follow the current culture's short date and short time patterns, while
            // "HH:mm" is always 24-hour.
            return local.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
        }
        catch
        {
            // Fallback to regular formatting if conversion fails
            return utcTime.Value.ToString(format);
        }
    }

    /// <summary>
    /// Formats a UTC datetime to display in local timezone with time only (HH:mm).
    /// </summary>
    public static string FormatUtcToLocalTime(DateTime? utcTime)
    {
        return FormatUtcToLocal(utcTime, "HH:mm");
    }

    /// <summary>
    /// Formats a UTC datetime to display in local timezone with date only (short date pattern).
    /// </summary>
    public static string FormatUtcToLocalDate(DateTime? utcTime)
    {
        return FormatUtcToLocal(utcTime, "d");
    }

    /// <summary>
    /// Formats a UTC datetime to display in local timezone with date and time.
    /// </summary>
    public static string FormatUtcToLocalDateTime(DateTime? utcTime)
    {
        return FormatUtcToLocal(utcTime, "g");
    }

    /// <summary>
    /// Gets the current timezone offset for the device.
    /// </summary>
    public static TimeSpan GetLocalTimezoneOffset()
    {
        // The offset reflects whether daylight saving is in effect now, so it can change during
        // the year.
        return System.TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
    }

    /// <summary>
    /// Gets the current timezone name.
    /// </summary>
    public static string GetLocalTimezoneName()
    {
        // This is always the standard-time name, even during daylight saving; GetLocalTimezoneInfo
        // picks the daylight name instead.
        return System.TimeZoneInfo.Local.StandardName;
    }

    /// <summary>
    /// Gets detailed timezone information.
    /// </summary>
    public static string GetLocalTimezoneInfo()
    {
        var now = DateTime.Now;
        var timeZoneInfo = System.TimeZoneInfo.Local;
        var isDaylightSavingTime = timeZoneInfo.IsDaylightSavingTime(now);
        var utcOffset = timeZoneInfo.GetUtcOffset(now);
        var name = isDaylightSavingTime ? timeZoneInfo.DaylightName : timeZoneInfo.StandardName;
        
        // TimeSpan formatting drops the sign, so "-" is added by hand and positive offsets get no
        // sign. For example, -5:30 gives "UTC-05:30" and +2:00 gives "UTC02:00".
        return $"{name} (UTC{(utcOffset < TimeSpan.Zero ? "-" : "")}{utcOffset:hh\\:mm})";
    }
}

/// <summary>
/// Extension methods for DateTime to make timezone conversion easier.
/// </summary>
public static class DateTimeExtensions
{
    /// <summary>
    /// Checks if a DateTime has a value (not default MinValue).
    /// </summary>
    public static bool HasValue(this DateTime dt)
    {
        // The comparison is strict, so only exactly MinValue is treated as empty.
        return dt > DateTime.MinValue;
    }

    /// <summary>
    /// Converts UTC datetime to local time.
    /// </summary>
    public static DateTime AsLocal(this DateTime utcTime)
    {
        return TimezoneService.ConvertUtcToLocal(utcTime);
    }

    /// <summary>
    /// Converts UTC datetime to local time and formats it.
    /// </summary>
    public static string ToLocalFormattedString(this DateTime utcTime, string format = "g")
    {
        // A DateTime converts to a DateTime? that is never null here, so an empty string comes
        // only from the nullable overloads.
        return TimezoneService.FormatUtcToLocal(utcTime, format);
    }

    /// <summary>
    /// Converts UTC datetime to local time and formats as time only (HH:mm).
    /// </summary>
    public static string ToLocalTimeString(this DateTime utcTime)
    {
        return TimezoneService.FormatUtcToLocalTime(utcTime);
    }

    /// <summary>
    /// Converts UTC datetime to local time and formats as date only (short date pattern).
    /// </summary>
    public static string ToLocalDateString(this DateTime utcTime)
    {
        return TimezoneService.FormatUtcToLocalDate(utcTime);
    }

    /// <summary>
    /// Converts nullable UTC datetime to local time and formats it.
    /// </summary>
    public static string ToLocalFormattedString(this DateTime? utcTime, string format = "g")
    {
        return TimezoneService.FormatUtcToLocal(utcTime, format);
    }

    /// <summary>
    /// Converts nullable UTC datetime to local time and formats as time only.
    /// </summary>
    public static string ToLocalTimeString(this DateTime? utcTime)
    {
        return TimezoneService.FormatUtcToLocalTime(utcTime);
    }

    /// <summary>
    /// Converts nullable UTC datetime to local time and formats as date only.
    /// </summary>
    public static string ToLocalDateString(this DateTime? utcTime)
    {
        return TimezoneService.FormatUtcToLocalDate(utcTime);
    }
}

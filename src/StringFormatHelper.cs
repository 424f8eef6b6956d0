/*
 * Static helpers that turn numbers and time spans into display strings. They cover durations split
 * into day, hour, minute and second parts, day counts split into years, months, weeks and days,
 * money amounts with a sign-based color, and compact thousand, million and billion forms. Unit
 * words and suffixes come from LocalizationManager. Currency formatting uses a fixed US English
 * culture, so the symbol and separators do not follow the device locale. Every money overload ends
 * in ConvertToMoneyFormatInt, which does the scaling, sign handling and optional rich-text
 * coloring.
 */
using UnityEngine;
using System;
using System.Globalization;
using System.Text;
using ExtensionMethods;

public static class StringFormatHelper
{
    /// <summary>
    /// Fixed culture for the "C" currency format; for example, 1234.5 with two decimals becomes
    /// "$1,234.50".
    /// </summary>
    private static readonly CultureInfo m_culture = CultureInfo.CreateSpecificCulture("en-US");

    public static Color moneyColor = new Color(0.05f, 0.73f, 0.07f);
    public static Color negativeMoneyColor = new Color(1f, 0.29f, 0.28f);
    public const int MaxDaysFormat = 10000;

    public static string FirstLetterToUpper(this string str)
    {
        if (str == null)
            return null;

        // Strings of length zero or one take the whole-string path, so an empty string comes back
        // unchanged.
        if (str.Length > 1)
            return char.ToUpperInvariant(str[0]) + str.Substring(1);

        return str.ToUpperInvariant();
    }

    public static string FormatDays(float days, int units, bool isShort = false, FormatPeriod period = FormatPeriod.All)
    {
        // TimeSpan.FromDays cannot take these values, so they get a localized not-available text
        // instead.
        if (float.IsInfinity(days) || float.IsNaN(days))
            return LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");

        return TimeSpan.FromDays(days).ToReadableString(units, isShort, period);
    }

    public static string ToReadableString(this TimeSpan span, int units, bool isShort = false, FormatPeriod period = FormatPeriod.All)
    {
        // Counts the parts already shown. Because of short-circuiting it increments only for a
        // part that is nonzero and allowed by period, so units caps how many parts appear. For
        // example, 1 day 2 hours 3 minutes with units 2 gives "1d 2h ".
        int count = 0;
        string result;
        if (isShort)
        {
            string D = "d";
            string H = "h";
            string M = "m";
            string S = "s";

            // The nonzero test uses Duration(), the absolute value, but the printed numbers come
            // from the signed span, so a negative span prints negative parts.
            result = string.Format("{0}{1}{2}{3}",
                span.Duration().Days > 0 && (period & FormatPeriod.Day) != 0 && count++ < units ? string.Format("{0:0}{1} ", span.Days, D) : string.Empty,
                span.Duration().Hours > 0 && (period & FormatPeriod.Hour) != 0 && count++ < units ? string.Format("{0:0}{1} ", span.Hours, H) : string.Empty,
                span.Duration().Minutes > 0 && (period & FormatPeriod.Minute) != 0 && count++ < units ? string.Format("{0:0}{1} ", span.Minutes, M) : string.Empty,
                span.Duration().Seconds > 0 && (period & FormatPeriod.Second) != 0 && count++ < units ? string.Format("{0:0}{1}", span.Seconds, S) : string.Empty);
        }
        else
        {
            // Only the day label is a fixed English word. An "s" is appended to each label when
            // its number is not 1.
            string days = "day";
            string hours = LocalizationManager.GetLocalized("HOUR_FORMAT_STRING");
            string minutes = LocalizationManager.GetLocalized("MINUTE_FORMAT_STRING");
            string seconds = LocalizationManager.GetLocalized("SECOND_FORMAT_STRING");

            result = string.Format("{0}{1}{2}{3}",
                span.Duration().Days > 0 && (period & FormatPeriod.Day) != 0 && count++ < units ? string.Format("{0:0} {2}{1}, ", span.Days, span.Days == 1 ? string.Empty : "s", days) : string.Empty,
                span.Duration().Hours > 0 && (period & FormatPeriod.Hour) != 0 && count++ < units ? string.Format("{0:0} {2}{1}, ", span.Hours, span.Hours == 1 ? string.Empty : "s", hours) : string.Empty,
                span.Duration().Minutes > 0 && (period & FormatPeriod.Minute) != 0 && count++ < units ? string.Format("{0:0} {2}{1}, ", span.Minutes, span.Minutes == 1 ? string.Empty : "s", minutes) : string.Empty,
                span.Duration().Seconds > 0 && (period & FormatPeriod.Second) != 0 && count++ < units ? string.Format("{0:0} {2}{1}", span.Seconds, span.Seconds == 1 ? string.Empty : "s", seconds) : string.Empty);

            // Removes the separator left behind when the last part shown is not seconds.
            if (result.EndsWith(", ")) result = result.Substring(0, result.Length - 2);
        }

        // A zero span, or one whose nonzero parts are all excluded by period, displays as "--".
        if (string.IsNullOrEmpty(result))
            result = "--";

        return result;
    }

	/// <summary>
	/// Same layout as the long form above, but with fixed English words and no cap on the number of
	/// parts. Zero parts are skipped, so 1 day and 5 minutes gives "1 day, 5 minutes".
	/// </summary>
	public static string ToReadableString(this TimeSpan span, FormatPeriod period = FormatPeriod.All)
	{
		string result = string.Format("{0}{1}{2}{3}",
			span.Duration().Days > 0 && (period & FormatPeriod.Day) != 0 ? string.Format("{0:0} day{1}, ", span.Days, span.Days == 1 ? String.Empty : "s") : string.Empty,
			span.Duration().Hours > 0 && (period & FormatPeriod.Hour) != 0 ? string.Format("{0:0} hour{1}, ", span.Hours, span.Hours == 1 ? String.Empty : "s") : string.Empty,
			span.Duration().Minutes > 0 && (period & FormatPeriod.Minute) != 0 ? string.Format("{0:0} minute{1}, ", span.Minutes, span.Minutes == 1 ? String.Empty : "s") : string.Empty,
			span.Duration().Seconds > 0 && (period & FormatPeriod.Second) != 0 ? string.Format("{0:0} second{1}", span.Seconds, span.Seconds == 1 ? String.Empty : "s") : string.Empty);

		if (result.EndsWith(", ")) result = result.Substring(0, result.Length - 2);

        if (string.IsNullOrEmpty(result))
            result = "--";

        return result;
	}

    /// <summary>
    /// Splits using 365-day years, 30-day months and 7-day weeks, appending each nonzero part
    /// through its localized format with the count as argument. For example, 400 days gives 1 year,
    /// the remaining 35 give 1 month, and the last 5 give 5 days with no weeks. Zero days returns
    /// an empty string.
    /// </summary>
    public static string DaysToYearsRepresentation(int days, bool longNames = true)
    {
        var result = new StringBuilder();

        var years = days / 365;
        if (years != 0)
        {
            result.AppendFormat(longNames ? LocalizationManager.GetLocalized("YEAR_FORMAT_LONG_STRING") : LocalizationManager.GetLocalized("YEAR_FORMAT_SHORT_STRING"), years);
            days = days % 365;
        }

        var months = days / 30;
        if (months != 0)
        {
            result.AppendFormat(longNames ? LocalizationManager.GetLocalized("MONTH_FORMAT_LONG_STRING") : LocalizationManager.GetLocalized("MONTH_FORMAT_SHORT_STRING"), months);
            days = days % 30;
        }

        var weeks = days / 7;
        if (weeks != 0)
        {
            result.AppendFormat(longNames ? LocalizationManager.GetLocalized("WEEK_FORMAT_LONG_STRING") : LocalizationManager.GetLocalized("WEEK_FORMAT_SHORT_STRING"), weeks);
            days = days % 7;
        }

        if (days != 0)
        {
            result.AppendFormat(longNames ? LocalizationManager.GetLocalized("DAY_FORMAT_LONG_STRING") : LocalizationManager.GetLocalized("DAY_FORMAT_SHORT_STRING"), days);
        }

        return result.ToString();
    }

    public enum RoundingVariants { Floor, Round, Ceil, TwoDigits }
    public static string ConvertToMoneyFormat(float money, out Color color, RoundingVariants variant, bool richTextFormat = false)
    {
        var fractionalNumbers = 0;
        switch (variant)
        {
            // Floor, Round and Ceil turn the amount into a whole number shown without decimals;
            // TwoDigits keeps the value and allows two decimals.
            case RoundingVariants.Floor:
                money = Mathf.Floor(money);
                fractionalNumbers = 0;
                break;
            case RoundingVariants.Round:
                money = Mathf.Round(money);
                fractionalNumbers = 0;
                break;
            case RoundingVariants.Ceil:
                money = Mathf.Ceil(money);
                fractionalNumbers = 0;
                break;
            case RoundingVariants.TwoDigits:
                fractionalNumbers = 2;
                break;
        }

        return ConvertToMoneyFormatInt(money, out color, fractionalNumbers, richTextFormat);
    }

    public static string ConvertToMoneyFormat(float money, out Color color, int fractionalNumbers = 2, bool richTextFormat = false)
    {
        // With zero decimals the amount is rounded to the nearest integer before formatting.
        if (fractionalNumbers == 0)
            money = Mathf.RoundToInt(money);

        return ConvertToMoneyFormatInt(money, out color, fractionalNumbers, richTextFormat);
    }

    private static string ConvertToMoneyFormatInt(float money, out Color color, int fractionalNumbers = 2, bool richTextFormat = false)
    {
        var thousand = string.Empty;
        // Amounts over 9,999,999 are divided by 1000 and given the localized thousand suffix. This
        // check runs before the sign is removed, so only positive amounts are scaled.
        if (money > 9999999.0f)
        {
            money = money / 1000f;
            thousand = LocalizationManager.GetLocalized("MONEY_FORMAT_THOUSAND_STRING");
        }

        var isNegative = false;
        if (money < 0)
        {
            money = System.Math.Abs(money);
            isNegative = true;
        }

        // Whole amounts use "C0" with no decimals regardless of fractionalNumbers, and other
        // amounts use the requested count. The sign is removed above and added back below, so
        // -12.5 becomes "-$12.50".
        var result = money.ToString(money % 1 == 0 ? "C0" : string.Format("C{0}", fractionalNumbers), m_culture.NumberFormat) + thousand;

        if (isNegative)
        {
            result = "-" + result;
            color = negativeMoneyColor;
        }
        else
            color = moneyColor;

        // Wraps the text in a rich-text color tag built from the chosen color.
        if (richTextFormat)
            return "<color=" + color.ToHexString() + ">" + result + "</color>";

        return result;
    }

    public static string ToKMB(this float num)
    {
        // Each range picks a localized format string and applies it with the invariant culture.
        // The bounds are strict, so exactly 1000 uses the thousand format while 999 falls through
        // to plain output.
        if (num > 1.0E+09f || num < -1.0E+09f)
            return num.ToString(LocalizationManager.GetLocalized("BILLION_MONEY_FORMAT_STRING"), CultureInfo.InvariantCulture);

        if (num > 999999f || num < -999999f)
            return num.ToString(LocalizationManager.GetLocalized("MILLION_MONEY_FORMAT_STRING"), CultureInfo.InvariantCulture);

        if (num > 999f || num < -999f)
            return num.ToString(LocalizationManager.GetLocalized("THOUSAND_MONEY_FORMAT_STRING"), CultureInfo.InvariantCulture);

        return num.ToString(CultureInfo.InvariantCulture);
    }

    public static string ConvertToMoneyFormat(this float money, int fractionalNumbers = 2)
    {
        // The color output is discarded and only the text is returned.
        Color tmpCol;
        return ConvertToMoneyFormat(money, out tmpCol, fractionalNumbers);
    }

    public static string ConvertMinutes(int totalMinutes)
    {
        var str = "";
        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        // Hours are left out below one hour, while minutes are always shown. For example, 135
        // gives "2" and "15" with the localized suffixes, and 45 gives only "45" with the minute
        // suffix.
        if (hours > 0) str += hours.ToString() + LocalizationManager.GetLocalized("HOUR_SHORT_STRING");

        str += minutes.ToString() + LocalizationManager.GetLocalized("MINUTE_SHORT_STRING");

        return str;
    }
}

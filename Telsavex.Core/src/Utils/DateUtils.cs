/*
 * Parses date strings against a fixed set of invariant-culture formats and turns them into display
 * text or compares them with the local clock. Most methods share ParseFormats and return a
 * placeholder ("-", null, false or true) when the input is blank or matches no format. IsExpired
 * and IsReachedIncludingNDays accept only the seconds-precision dash format, and they do not trim
 * the input.
 */
using System;
using System.Globalization;

namespace Telsavex.Core.Utils
{
    public static class DateUtils
    {
        /// <summary>
        /// Matching is exact, so a value with a T separator or with milliseconds matches none of
        /// these formats. The date-only form parses to midnight.
        /// </summary>
        private static readonly string[] ParseFormats =
        {
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy/MM/dd HH:mm:ss",
            "yyyy/MM/dd HH:mm",
            "yyyy-MM-dd"
        };

        /// <summary>
        /// Returns null for blank input and returns the input unchanged when it cannot be parsed,
        /// so callers may get the raw text back instead of the requested format.
        /// </summary>
        public static string ToFormat(string dateStr, string format)
        {
            if (string.IsNullOrWhiteSpace(dateStr))
                return null;

            if (DateTime.TryParseExact(
                dateStr?.Trim(),
                ParseFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var result))
                return result.ToString(format, CultureInfo.InvariantCulture);

            return dateStr;
        }

        /// <summary>
        ///     남은 시간 계산 로직
        /// </summary>
        public static string GetRemainTime(string endDate)
        {
            if (string.IsNullOrWhiteSpace(endDate)) return "-";

            if (!DateTime.TryParseExact(
                    endDate?.Trim(),
                    ParseFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var end))
                return "-";

            var now = DateTime.Now;
            // Parsed values have an unspecified kind and are compared as local time.
            var remain = end - now;

            if (remain.TotalSeconds <= 0)
                return "-";

            // At one day or more, only whole days are shown, so 1 day 23 hours gives "1일". Below
            // one day, hours and minutes are shown, so 5 h 7 m gives "05:07".
            if (remain.TotalDays >= 1) return $"{(int)remain.TotalDays}일";

            return $"{(int)remain.TotalHours:D2}:{remain.Minutes:D2}";
        }


        /// <summary>
        ///     남은 일수 계산
        /// </summary>
        public static string GetRemainDays(
            string endDate,
            string prefix = "",
            string suffix = "")
        {
            if (string.IsNullOrWhiteSpace(endDate))
                return "-";

            if (!DateTime.TryParseExact(
                    endDate?.Trim(),
                    ParseFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var end))
                return "-";

            var today = DateTime.Today;
            // Only calendar dates are compared, so an end time later today counts as 0 and an end
            // time yesterday is negative.
            var remain = (end.Date - today).Days;

            if (remain == 0) return $"{prefix}0{suffix}";

            if (remain < 0)
                return "-";

            return $"{prefix}{remain}{suffix}";
        }

        public static bool IsNewContent(string regDate, int days = 3)
        {
            if (string.IsNullOrWhiteSpace(regDate))
                return false;

            if (!DateTime.TryParseExact(
                    regDate?.Trim(),
                    ParseFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var regTime))
                return false;

            // A registration time in the future gives a negative span, which counts as new.
            return (DateTime.Now - regTime).TotalDays < days;
        }

        /// <summary>
        ///     주어진 날짜+시간 문자열이 현재 시점 기준으로 만료되었는지 확인합니다.
        /// </summary>
        /// <param name="endDateString">yyyy-MM-dd HH:mm:ss 형식의 날짜+시간 문자열</param>
        /// <returns>오늘이 해당 날짜+시간보다 지났으면 true, 아니면 false</returns>
        public static bool IsExpired(string endDateString)
        {
            if (string.IsNullOrWhiteSpace(endDateString))
                return true; // 유효하지 않으면 만료된 것으로 처리

            if (!DateTime.TryParseExact(
                    endDateString,
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var endDate))
                return true; // 파싱 실패시 만료된 것으로 처리

            return endDate < DateTime.Now;
        }

        public static bool IsReachedIncludingNDays(string dateTimeStr, int n)
        {
            // Blank or malformed input returns false here, unlike IsExpired, which treats it as
            // true.
            if (!DateTime.TryParseExact(
                    dateTimeStr,
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var baseDate)) return false;

            // True from n days before the base time onward, including any time after it. With n =
            // 3 and a base at noon on day D, it is true from noon on day D−3.
            var checkDate = baseDate.AddDays(-n);
            return DateTime.Now >= checkDate;
        }
    }
}

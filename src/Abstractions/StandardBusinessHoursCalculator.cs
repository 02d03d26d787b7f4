/*
 * Adds working hours to a date and time, counting only 08:00–17:00 on weekdays that are not in a
 * caller-supplied holiday list. The estimate first moves the start onto business time with
 * NormalizeToBusinessHours. It then spends the hours day by day, jumping through
 * GetNextBusinessDay to the next working morning whenever a day runs out. Holidays are compared by
 * date only, and the overloads without a holiday list pass null, which means no holidays.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Standard implementation of business hours calculator.
/// 
/// Business hours: 8 AM - 5 PM
/// Working days: Monday-Friday
/// Excluded holidays: via the holidays parameter
/// 
/// Use as a template for custom implementations.
/// </summary>
public class StandardBusinessHoursCalculator : IBusinessHoursCalculator
{
    public System.TimeSpan BusinessHoursStart => new System.TimeSpan(8, 0, 0);
    public System.TimeSpan BusinessHoursEnd => new System.TimeSpan(17, 0, 0);
    private int BusinessHoursPerDay => 9;

    public Task<System.DateTime> CalculateEstimatedDateAsync(System.DateTime baseDate, int hoursToAdd, CancellationToken cancellationToken = default)
    {
        return CalculateEstimatedDateAsync(baseDate, hoursToAdd, null, cancellationToken);
    }

    public Task<System.DateTime> CalculateEstimatedDateAsync(System.DateTime baseDate, int hoursToAdd, IEnumerable<System.DateTime>? holidays, CancellationToken cancellationToken = default)
    {
        // A zero or negative count returns baseDate untouched, even when it falls on a weekend or
        // outside business hours.
        if (hoursToAdd <= 0)
            return Task.FromResult(baseDate);

        // Convert enumerable to hashset for efficient lookup
        var holidaySet = holidays?.Select(h => h.Date).ToHashSet() ?? new HashSet<System.DateTime>();

        var result = NormalizeToBusinessHours(baseDate, holidaySet);

        var remainingHours = hoursToAdd;

        while (remainingHours > 0)
        {
            var timeInDay = result.TimeOfDay;
            // This counts the whole hours left before 17:00 and drops any fraction. At 14:30 it is
            // 2, so adding 3 hours carries 1 hour into the next business morning and ends at
            // 09:00, not 08:30.
            var hoursRemainingInDay = (int)(BusinessHoursEnd - timeInDay).TotalHours;

            if (hoursRemainingInDay >= remainingHours)
            {
                result = result.AddHours(remainingHours);
                remainingHours = 0;
            }
            else
            {
                // Example: Friday 15:00 plus 4 hours uses 2 hours on Friday, then resumes Monday
                // 08:00 and ends Monday 10:00 when there are no holidays.
                remainingHours -= hoursRemainingInDay;
                result = GetNextBusinessDay(result.Date, holidaySet);
                result = result.Date.Add(BusinessHoursStart);
            }
        }

        return Task.FromResult(result);
    }

    public bool IsBusinessDay(System.DateTime date)
    {
        return IsBusinessDay(date, null);
    }

    public bool IsBusinessDay(System.DateTime date, IEnumerable<System.DateTime>? holidays)
    {
        var dayOfWeek = date.DayOfWeek;

        if (dayOfWeek == System.DayOfWeek.Saturday || dayOfWeek == System.DayOfWeek.Sunday)
            return false;

        if (holidays != null)
        {
            // A HashSet argument is used as given, so its entries must already be date-only to
            // match; any other sequence is first reduced to dates.
            var holidaySet = holidays as HashSet<System.DateTime>
                ?? holidays.Select(h => h.Date).ToHashSet();

            if (holidaySet.Contains(date.Date))
                return false;
        }

        return true;
    }

    public System.DateTime GetNextBusinessDay(System.DateTime date)
    {
        return GetNextBusinessDay(date, null);
    }

    public System.DateTime GetNextBusinessDay(System.DateTime date, IEnumerable<System.DateTime>? holidays)
    {
        var holidaySet = holidays as HashSet<System.DateTime>
            ?? holidays?.Select(h => h.Date).ToHashSet()
            ?? new HashSet<System.DateTime>();

        // The search starts from the following day, so the input date is never returned, and the
        // result is a midnight date with no time of day.
        var result = date.Date.AddDays(1);

        while (!IsBusinessDayInternal(result, holidaySet))
        {
            result = result.AddDays(1);
        }

        return result;
    }

    private System.DateTime NormalizeToBusinessHours(System.DateTime date, HashSet<System.DateTime> holidaySet)
    {
        var result = date;

        if (!IsBusinessDayInternal(result.Date, holidaySet))
        {
            result = GetNextBusinessDay(result.Date, holidaySet);
            return result.Date.Add(BusinessHoursStart);
        }

        // Before 08:00 on a business day the clock moves to 08:00 that same day; at or after 17:00
        // it moves to 08:00 on the next business day.
        if (result.TimeOfDay < BusinessHoursStart)
            return result.Date.Add(BusinessHoursStart);

        if (result.TimeOfDay >= BusinessHoursEnd)
        {
            result = GetNextBusinessDay(result.Date, holidaySet);
            return result.Date.Add(BusinessHoursStart);
        }

        return result;
    }

    private bool IsBusinessDayInternal(System.DateTime date, HashSet<System.DateTime> holidaySet)
    {
        var dayOfWeek = date.DayOfWeek;

        if (dayOfWeek == System.DayOfWeek.Saturday || dayOfWeek == System.DayOfWeek.Sunday)
            return false;

        if (holidaySet.Contains(date.Date))
            return false;

        return true;
    }
}

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Interface for calculating estimated dates based on business hours.
/// 
/// Implementations should consider:
/// - Working hours definition (e.g., 8 AM - 5 PM)
/// - Working days (e.g., Monday-Friday)
/// - Customer-specific holidays/closures
/// - Time zone considerations
/// </summary>
/// <remarks>
/// Null Handling:
/// - When holidays parameter is null: assume no holidays
/// - If convenience methods called without holidays: call equivalent method with null
/// - This ensures consistent behavior whether holidays provided or not
/// 
/// Processing Notes:
/// - Holidays should match DateTime.Date for reliable comparison
/// - Implementations should cache customer holidays for performance
/// - If both method overloads available: design convenience method to call full-featured one with null/empty
/// </remarks>
public interface IBusinessHoursCalculator
{
    /// <summary>
    /// Calculates the estimated date considering only business hours.
    /// </summary>
    /// <param name="baseDate">The starting date/time</param>
    /// <param name="hoursToAdd">Number of business hours to add</param>
    /// <returns>The estimated date that gives the business hours</returns>
    Task<System.DateTime> CalculateEstimatedDateAsync(System.DateTime baseDate, int hoursToAdd, CancellationToken cancellationToken = default);

    /// <summary>
    /// Calculates the estimated date considering business hours and excluded holidays.
    /// </summary>
    /// <param name="baseDate">The starting date/time</param>
    /// <param name="hoursToAdd">Number of business hours to add</param>
    /// <param name="holidays">List of dates to exclude (e.g., customer holidays)</param>
    /// <returns>The estimated date considering business hours and holidays</returns>
    /// <remarks>
    /// Null/Empty Behavior:
    /// - holidays == null OR holidays.Count == 0: both produce identical results (no holidays applied)
    /// - Most efficient: avoid creating empty lists just to call this method
    /// - Projects can safely call either overload and get consistent results
    /// </remarks>
    Task<System.DateTime> CalculateEstimatedDateAsync(
        System.DateTime baseDate,
        int hoursToAdd,
        IEnumerable<System.DateTime>? holidays,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a given date falls on a business day.
    /// </summary>
    /// <param name="date">Date to check</param>
    /// <returns>True if date is a business day</returns>
    bool IsBusinessDay(System.DateTime date);

    /// <summary>
    /// Checks if a given date falls on a business day with holiday considerations.
    /// </summary>
    /// <param name="date">Date to check</param>
    /// <param name="holidays">List of holiday dates to consider</param>
    /// <returns>True if date is a non-holiday business day</returns>
    bool IsBusinessDay(System.DateTime date, IEnumerable<System.DateTime>? holidays);

    /// <summary>
    /// Gets the next business day for a given date.
    /// </summary>
    /// <param name="date">Starting date</param>
    /// <returns>Next business day</returns>
    System.DateTime GetNextBusinessDay(System.DateTime date);

    /// <summary>
    /// Gets the next business day with holiday considerations.
    /// </summary>
    /// <param name="date">Starting date</param>
    /// <param name="holidays">Dates to exclude</param>
    /// <returns>Next available business day (non-holiday)</returns>
    System.DateTime GetNextBusinessDay(System.DateTime date, IEnumerable<System.DateTime>? holidays);

    /// <summary>
    /// Gets the business hours start time (time of day, e.g., 08:00).
    /// </summary>
    TimeSpan BusinessHoursStart { get; }

    /// <summary>
    /// Gets the business hours end time (time of day, e.g., 17:00).
    /// </summary>
    TimeSpan BusinessHoursEnd { get; }
}

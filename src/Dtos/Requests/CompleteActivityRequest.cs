using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Requests;

/// <summary>
/// Request body for the CompleteActivity endpoint.
/// Optional parameters to override the completion timestamp.
/// </summary>
public class CompleteActivityRequest : IValidatableObject
{
    /// <summary>
    /// Optional specific DateTime for completion. Omit to use DateTime.Now.
    /// Used when completion date differs from current time (e.g., backfill).
    /// </summary>
    [JsonPropertyName("setDate")]
    public DateTime? SetDate { get; set; }

    /// <summary>
    /// Rejects completion dates more than five minutes in the future.
    /// </summary>
    /// <param name="validationContext">The validation context.</param>
    /// <returns>The validation errors, if any.</returns>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // A null SetDate produces no error. Dates up to five minutes past the local DateTime.Now
        // are accepted. For example, with now at 10:00, 10:04 passes and 10:06 is rejected.
        if (SetDate.HasValue && SetDate.Value > DateTime.Now.AddMinutes(5))
        {
            yield return new ValidationResult("SetDate cannot be in the future.", new[] { nameof(SetDate) });
        }
    }
}

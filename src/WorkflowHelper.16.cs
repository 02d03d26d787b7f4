/*
 * Resolves an activity ID to its workflow and sequence position, then hands off to the overload
 * that takes those values.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        public async Task RecalculateRemainingEstimatedDatesAsync(int recalculationStartWorkflowActivityID, DateTime? startingDateTimeForCalculation, bool includeStartingActivity)
        {
            var startingActivity = await db.WorkflowActivity.FirstOrDefaultAsync(x => x.IDWorkflowActivity == recalculationStartWorkflowActivityID);
            // An unknown ID makes the method return quietly, with no exception and no
            // recalculation.
            if (startingActivity == null)
                return;

            // Only the found row's WorkflowID and TotalSequence are passed on; the caller's date
            // and flag go through unchanged.
            await RecalculateRemainingEstimatedDatesAsync(startingActivity.WorkflowID, startingActivity.TotalSequence, startingDateTimeForCalculation, includeStartingActivity);
        }
    }
}

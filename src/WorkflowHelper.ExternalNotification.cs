/*
 * Resolves the integration when called, then walks the save result's started list before its
 * completed list, awaiting each call in turn so that notifications never overlap.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.Common.Models;
using Talrenia.Workflow.Abstractions;
using Talrenia.Workflow.Dtos;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        private async Task NotifyExternalSystemAfterChangesAsync(
            SaveActivitiesResult<TKey> saveActivitiesResult,
            CancellationToken cancellationToken)
        {

            // GetService returns null instead of throwing when nothing is registered, so an absent
            // integration skips every notification.
            var externalSystemIntegration = serviceProvider.GetService<IExternalSystemIntegration<TKey>>();
            if (externalSystemIntegration == null)
                return;
            foreach (var activity in saveActivitiesResult.StartedActivities)
            {
                // Each activity has its own try, so a failing call is logged and the loop moves on
                // to the next activity; a cancellation through the token reaches the caller.
                try
                {
                    var workflowActivityDto = new WorkflowActivityDto<TKey>(activity);
                    await externalSystemIntegration.OnActivityStartedAsync(workflowActivityDto, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // When Logger is null, the null-conditional call drops the error without any
                    // record.
                    Logger?.LogError(ex, "Error notifying external system about activity started. ActivityID={ActivityID}", ((IWorkflowActivity)activity).IDWorkflowActivity);
                }
            }

            // Completed notifications begin only after every started notification has finished.
            foreach (var activity in saveActivitiesResult.CompletedActivities)
            {
                try
                {
                    var workflowActivityDto = new WorkflowActivityDto<TKey>(activity);
                    await externalSystemIntegration.OnActivityCompletedAsync(workflowActivityDto, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    Logger?.LogError(ex, "Error notifying external system about activity completed. ActivityID={ActivityID}", ((IWorkflowActivity)activity).IDWorkflowActivity);
                }
            }
        }
    }
}

/*
 * Deletes a workflow together with its activities, and tells an optional external integration
 * which activities were started and completed. DeleteWorkflowAsync only queues removals on db and
 * does not save them. NotifyExternalSystemAsync sends each notification separately, so one failure
 * does not stop the rest.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.Abstractions;
using Talrenia.Workflow.Dtos;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Удаляет процесс вместе со всеми его шагами и ссылками шагов.
        /// </summary>
        /// <param name="idWorkFlow">Идентификатор процесса.</param>
        private async Task DeleteWorkflowAsync(int idWorkFlow)
        {
            IWorkflow<TKey>? workflow = await db.Workflow.FindAsync(idWorkFlow);
            // An unknown id throws before anything is queued for removal.
            if (workflow == null)
                throw new Exception("Workflow not found.");

            // An empty list is allowed: the workflow is still removed.
            List<IWorkflowActivity<TKey>> activities = await db.WorkflowActivity
                .Where(a => a.WorkflowID == workflow.IDWorkflow)
                .ToListAsync();

            // The activities' references are cleared before the activities and the workflow are
            // queued for removal.
            await ActivityReferences.ClearAsync(activities);

            db.WorkflowActivity.RemoveRange(activities);
            db.Workflow.Remove(workflow);
        }

        /// <summary>
        /// Уведомляет внешнюю систему о начатых и завершенных шагах. Ошибки уведомления только записываются в лог.
        /// </summary>
        /// <param name="saveActivitiesResult">Результат сохранения шагов.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        private async Task NotifyExternalSystemAsync(SaveActivitiesResult<TKey> saveActivitiesResult, CancellationToken cancellationToken)
        {
            // The integration is resolved on each call and is optional; without a registration, no
            // notifications are sent.
            IExternalSystemIntegration<TKey>? externalSystemIntegration = serviceProvider.GetService<IExternalSystemIntegration<TKey>>();
            if (externalSystemIntegration == null)
                return;

            // All started activities are reported before any completed ones, each one wrapped in
            // its own DTO.
            foreach (IWorkflowActivity<TKey> activity in saveActivitiesResult.StartedActivities)
            {
                // Any exception is caught here, including one raised by cancellation, so the loop
                // goes on to the next activity.
                try
                {
                    await externalSystemIntegration.OnActivityStartedAsync(new WorkflowActivityDto<TKey>(activity), cancellationToken);
                }
                catch (Exception ex)
                {
                    // With no Logger, the failure is dropped without a trace.
                    Logger?.LogError(ex, "Error notifying external system about activity started. ActivityID={ActivityID}", activity.IDWorkflowActivity);
                }
            }

            foreach (IWorkflowActivity<TKey> activity in saveActivitiesResult.CompletedActivities)
            {
                try
                {
                    await externalSystemIntegration.OnActivityCompletedAsync(new WorkflowActivityDto<TKey>(activity), cancellationToken);
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "Error notifying external system about activity completed. ActivityID={ActivityID}", activity.IDWorkflowActivity);
                }
            }
        }
    }
}

using System.Collections.Generic;
using System.Threading.Tasks;
using Talrenia.Common.Models;

/*
---ClassGenerator-Unmanaged-Code---
*/

namespace Talrenia.Workflow
{
    #region Public Interface Classes

    /// <summary>
    /// Interface IWorkflowHelper
    /// </summary>
    public partial interface IWorkflowHelper
    {
        /// <summary>
        /// Gets the workflow activity template actions.
        /// </summary>
        /// <param name="WorkflowActivityTemplateID">The workflow activity template identifier.</param>
        /// <returns>IQueryable&lt;IWorkflowTemplateActivityAction&gt;.</returns>
        IList<IWorkflowTemplateActivityAction> GetWorkflowActivityTemplateActions(int WorkflowActivityTemplateID);

        /// <summary>
        /// Copies the workflow template.
        /// </summary>
        /// <param name="WorkflowTemplateID">The workflow template identifier.</param>
        /// <param name="NewCode">The new code.</param>
        /// <param name="NewDescription">The new description.</param>
        /// <returns>System.Int32.</returns>
        Task<int> CopyWorkflowTemplate(int WorkflowTemplateID, string NewCode, string? NewDescription);
    }


    /// <summary>
    /// Interface IWorkflowHelper&lt;TKey&gt;
    /// </summary>
    /// <typeparam name="TKey">The type of the t key.</typeparam>
    /// Implements the <see cref="Talrenia.Workflow.IWorkflowHelper"/>
    public partial interface IWorkflowHelper<TKey> : IWorkflowHelper where TKey : struct, System.IEquatable<TKey>
    {
        Task<List<Talrenia.Workflow.ViewModels.WorkflowActivityViewModel<TKey>>> LoadWorkflowActivities(int WorkflowID, bool ShowPaused, System.Threading.CancellationToken cancellationToken = default);

        Task<Talrenia.Workflow.ViewModels.SaveActivitiesResult<TKey>> SaveActivities(IWorkflow<TKey> Workflow, List<Talrenia.Workflow.ViewModels.WorkflowActivityViewModel<TKey>> grdWorkflowActivity);

        Task CompleteActivity(int IDWorkflow, int IDWorkflowActivityTemplate, int? IDWorkflowActivity = null, System.DateTime? setDate = null);

        Task<bool> IsWorkflowComplete(List<IWorkflowActivity<TKey>> Activities);

        Task PlugInSubWorkflowAsync(int workflowActivityIDBeforePlugIn, string pluginTitle);

        Task ReplaceWorkFlow(string TableName, TKey RecordID, int IDWorkflowTemplate, string AddUser, List<int> PrependPluginScenarioIDList = null);

        Task UpdateScenarioStatus(int IDWorkflow, string Status);
    }
    #endregion
}

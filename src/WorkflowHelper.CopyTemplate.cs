/*
 * Copies a workflow template and everything hanging off it into a new template and returns the new
 * template's key. Source rows are read without tracking; `FirstAsync` throws if no template
 * matches `WorkflowTemplateID`. Each copy is created with `New()`, filled by `ReflectionCopy` and
 * tied to other copies through navigation properties instead of key values, because none of the
 * new rows has a key until the save. A dictionary from old activity id to new activity entity
 * links every copied activity, blocking link, completion link and action into the new graph. One
 * `SaveChangesAsync` writes the whole graph, and two raw SQL inserts then copy the `Template_`
 * rows from the old template id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using Talrenia.Common.Helpers;
using Talrenia.Common.Models;

namespace Talrenia.Workflow
{
    /// <summary>
    /// Class WorkflowHelper.
    /// Implements the <see cref="Talrenia.Workflow.IWorkflowHelper{TKey}" />
    /// </summary>
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Copies the workflow template.
        /// </summary>
        /// <param name="WorkflowTemplateID">The workflow template identifier.</param>
        /// <param name="NewCode">The new code.</param>
        /// <param name="NewDescription">The new description.</param>
        /// <returns>System.Int32.</returns>
        public async Task<int> CopyWorkflowTemplate(int WorkflowTemplateID, string NewCode, string? NewDescription)
        {
            //Logic:
            //1. Copy the existing workflow template but with a different code
            //2. Copy the associated workflow template activities, but associate them with the new workflow template
            //3. Copy the workflow template workflow template activity blocking links, but assign the new IDs
            //4. Copy the workflow template workflow template activity completion links, , but assign the new IDs
            //5. Copy the workflow template activity actions, but assign the new IDs
            //6. Copy the valid parent links, but assign the new IDs

            var existingTemplate = await db.WorkflowTemplate.AsNoTracking().Where(a => a.IDWorkflowTemplate == WorkflowTemplateID).FirstAsync();

            // The new template is only built in memory here; nothing is inserted until the save
            // near the end.
            var newTemplate = db.WorkflowTemplate.New();
            // `ReflectionCopy` is given the key and the add/change audit property names to skip,
            // so the copy does not carry the source's key or audit stamps.
            Talrenia.Common.Helpers.Reflection.ReflectionCopy(existingTemplate, newTemplate, new string[] { nameof(existingTemplate.IDWorkflowTemplate), nameof(existingTemplate.AddDate), nameof(existingTemplate.AddUser), nameof(existingTemplate.ChangeUser), nameof(existingTemplate.ChangeDate) });
            // Whatever the source's value, the copy always has `SysFlag` cleared.
            newTemplate.SysFlag = false;
            newTemplate.Code = NewCode;
            // When `NewDescription` is null, `Description` keeps whatever `ReflectionCopy` put
            // there from the source.
            if (NewDescription != null)
            {
                newTemplate.Description = NewDescription;
            }
            // `Add` only starts tracking the entity, so later navigations can point at it before
            // it has a key.
            db.WorkflowTemplate.Add(newTemplate);

            // `existingTemplate.IDWorkflowTemplate` equals `WorkflowTemplateID`, since the
            // template was fetched by that id.
            var existingActivities = await db.WorkflowTemplateActivity.AsNoTracking().Where(a => a.WorkflowTemplateID == existingTemplate.IDWorkflowTemplate).ToListAsync();
            // With no activities, the blocking links, completion links and actions are skipped
            // too. Valid parent links below are still copied, because they hang off the template.
            if (existingActivities.Any())
            {
                //We need to store the activities in a dictonary in order to remember
                //which was the original activity ID and which is the new activity ID object
                //so that we can assign the new activity IDs later in the process
                Dictionary<int, IWorkflowTemplateActivity> newActivities = new Dictionary<int, IWorkflowTemplateActivity>();      
                // Each pass creates one new activity per source activity and records it under the
                // source's id.
                foreach (var existingActivity in existingActivities)
                {
                    // This is the same build-then-track pattern as the template: create with
                    // `New`, copy, relink, then `Add`.
                    var newActivity = db.WorkflowTemplateActivity.New();
                    // The copy still holds the source's own column values, including
                    // `ParentWorkflowActivityTemplateID`, which the parent loop below reads.
                    Talrenia.Common.Helpers.Reflection.ReflectionCopy(existingActivity, newActivity, new string[] { nameof(existingActivity.IDWorkflowTemplateActivity), nameof(existingActivity.AddDate), nameof(existingActivity.AddUser), nameof(existingActivity.ChangeUser), nameof(existingActivity.ChangeDate) });
                    // Setting the navigation rather than an id lets the save fill in the new
                    // template's generated key.
                    newActivity.WorkflowTemplate = newTemplate;
                    db.WorkflowTemplateActivity.Add(newActivity);
                    // Source ids are table keys, so `Add` never meets a duplicate. Source activity
                    // 10, for example, maps to its new copy.
                    newActivities.Add(existingActivity.IDWorkflowTemplateActivity, newActivity);
                }

                //Now we can decode any parents
                foreach (var newActivity in newActivities.Values)
                {
                    // At this point the id is still the source's id, copied over with the other
                    // columns.
                    if (newActivity.ParentWorkflowActivityTemplateID != null)
                    {
                        // If a parent id were 10, `newActivities[10]` would give the copy of
                        // activity 10. A parent outside this template would make the indexer throw
                        // `KeyNotFoundException`.
                        newActivity.ParentActivityLink = newActivities[newActivity.ParentWorkflowActivityTemplateID!.Value];
                        // Clearing the old id leaves the navigation as the only carrier of the
                        // parent relation, so the saved row points at the new parent.
                        newActivity.ParentWorkflowActivityTemplateID = null;
                    }
                }

                // This list of source ids becomes an `IN` filter in the next three queries.
                var existingActivityIDs = existingActivities.Select(a => a.IDWorkflowTemplateActivity).ToList();

                // Links are picked by their owning activity only. The blocked activity looked up
                // below must also be in this template, or the dictionary indexer throws.
                var existingBlockingLinks = await db.WorkflowTemplateWorkflowTemplateActivityBlockingLink.AsNoTracking().Where(a => existingActivityIDs.Contains(a.WorkflowTemplateActivityID)).ToListAsync();
                foreach (var existingLink in existingBlockingLinks)
                {
                    var newLink = db.WorkflowTemplateWorkflowTemplateActivityBlockingLink.New();
                    // The new link's key and audit fields come from the save rather than the
                    // source.
                    Talrenia.Common.Helpers.Reflection.ReflectionCopy(existingLink, newLink, new string[] { nameof(existingLink.IDWorkflowTemplateWorkflowTemplateActivityBlockingLink), nameof(existingLink.AddDate), nameof(existingLink.AddUser), nameof(existingLink.ChangeUser), nameof(existingLink.ChangeDate) });
                    // Both ends are set through navigations to new activities, so the saved keys
                    // point into the copy, not the source.
                    newLink.WorkflowTemplateActivity = newActivities[existingLink.WorkflowTemplateActivityID];
                    // The blocked activity is rewired the same way, through
                    // `BlocksWorkflowTemplateActivityID`.
                    newLink.BlocksWorkflowTemplateActivityLink = newActivities[existingLink.BlocksWorkflowTemplateActivityID];
                    db.WorkflowTemplateWorkflowTemplateActivityBlockingLink.Add(newLink);
                }

                // Completion links are filtered and copied the same way as blocking links.
                var existingCompletionLinks = await db.WorkflowTemplateWorkflowTemplateActivityCompletionLink.AsNoTracking().Where(a => existingActivityIDs.Contains(a.WorkflowTemplateActivityID)).ToListAsync();
                foreach (var existingLink in existingCompletionLinks)
                {
                    var newLink = db.WorkflowTemplateWorkflowTemplateActivityCompletionLink.New();
                    Talrenia.Common.Helpers.Reflection.ReflectionCopy(existingLink, newLink, new string[] { nameof(existingLink.IDWorkflowTemplateWorkflowTemplateActivityCompletionLink), nameof(existingLink.AddDate), nameof(existingLink.AddUser), nameof(existingLink.ChangeUser), nameof(existingLink.ChangeDate) });
                    newLink.WorkflowTemplateActivity = newActivities[existingLink.WorkflowTemplateActivityID];
                    // `WorkflowTemplateActivity1` is the completed end, taken from
                    // `CompletesWorkflowTemplateActivityID`.
                    newLink.WorkflowTemplateActivity1 = newActivities[existingLink.CompletesWorkflowTemplateActivityID];
                    db.WorkflowTemplateWorkflowTemplateActivityCompletionLink.Add(newLink);
                }

                // `WorkflowTemplateActivityID` is nullable; only rows whose value is in the list
                // are returned, so the `.Value` below always has a value.
                var existingActions = await db.WorkflowTemplateActivityAction.AsNoTracking().Where(a => existingActivityIDs.Contains(a.WorkflowTemplateActivityID.Value)).ToListAsync();
                foreach (var existingAction in existingActions)
                {
                    var newAction = db.WorkflowTemplateActivityAction.New();
                    Talrenia.Common.Helpers.Reflection.ReflectionCopy(existingAction, newAction, new string[] { nameof(existingAction.IDWorkflowTemplateActivityAction), nameof(existingAction.AddDate), nameof(existingAction.AddUser), nameof(existingAction.ChangeUser), nameof(existingAction.ChangeDate) });
                    // The action is moved onto the new activity that replaces its source activity.
                    newAction.WorkflowTemplateActivity = newActivities[existingAction.WorkflowTemplateActivityID.Value];
                    db.WorkflowTemplateActivityAction.Add(newAction);
                }
            }

            // These rows are keyed on the template, not on activities, which is why they sit
            // outside the activity block.
            var existingParentLinks = await db.WorkflowTemplateValidParentLink.AsNoTracking().Where(a => a.WorkflowTemplateID == existingTemplate.IDWorkflowTemplate).ToListAsync();
            foreach (var existingLink in existingParentLinks)
            {
                var newLink = db.WorkflowTemplateValidParentLink.New();
                // The skipped key name here is `IDScenarioTemplateValidParentLink`, unlike the
                // pattern used for the other entities.
                Talrenia.Common.Helpers.Reflection.ReflectionCopy(existingLink, newLink, new string[] { nameof(existingLink.IDScenarioTemplateValidParentLink), nameof(existingLink.AddDate), nameof(existingLink.AddUser), nameof(existingLink.ChangeUser), nameof(existingLink.ChangeDate) });
                // This points the link at the new template; other copied columns keep the source's
                // values.
                newLink.WorkflowTemplate = newTemplate;
                db.WorkflowTemplateValidParentLink.Add(newLink);
            }

            // One call inserts the template, activities, links and actions in dependency order and
            // writes the generated keys back onto the tracked entities.
            await db.SaveChangesAsync();

            // The rows of the Template_ tables are copied as well; the save above must come first so
            // that the new template's generated key can feed these raw SQL inserts.
            await db.Database.ExecuteSqlRawAsync(@"INSERT INTO dbo.Template_WorkflowActivityTemplate (IDWorkflowTemplate, Code, Description, ActivityDate, ActualTiming, ClosingActivity, Instructions, RelatedLinksKey, UploadRequired)
                                                SELECT {1} AS IDWorkflowTemplate, Code, Description, ActivityDate, ActualTiming, 0 AS ClosingActivity, Instructions, RelatedLinksKey, UploadRequired
                                                FROM dbo.Template_WorkflowActivityTemplate
                                                WHERE IDWorkflowTemplate = {0}", WorkflowTemplateID, newTemplate.IDWorkflowTemplate);

            // copy activity template timings from old to new
            await db.Database.ExecuteSqlRawAsync(@"INSERT INTO dbo.Template_WorkflowTemplateActivity (IDParentWorkflowTemplate, IDParentWorkflowActivityTemplate, IDWorkflowTemplate, IDWorkflowActivityTemplate, Sequence, HoursFrom, HoursTo)
                                                SELECT (
                                                        SELECT IDWorkflowTemplate 
                                                        FROM Template_WorkflowActivityTemplate 
                                                        WHERE Template_WorkflowActivityTemplate.IDWorkflowActivityTemplate = Template_WorkflowActivityTemplate_Parent.IDWorkflowActivityTemplate) AS IDParentWorkflowTemplate, 
	                                                Template_WorkflowActivityTemplate_Parent.IDWorkflowActivityTemplate AS IDParentWorkflowActivityTemplate, 
	                                                Template_WorkflowActivityTemplate_Parent.IDWorkflowTemplate,
	                                                Template_WorkflowActivityTemplate.IDWorkflowActivityTemplate,
	                                                Template_WorkflowTemplateActivity.Sequence,
	                                                Template_WorkflowTemplateActivity.HoursFrom,
	                                                Template_WorkflowTemplateActivity.HoursTo
                                                FROM Template_WorkflowTemplateActivity INNER JOIN Template_WorkflowActivityTemplate 
	                                                on Template_WorkflowTemplateActivity.IDWorkflowActivityTemplate = Template_WorkflowActivityTemplate.IDWorkflowActivityTemplate INNER JOIN Template_WorkflowActivityTemplate AS Template_WorkflowActivityTemplate_Parent 
	                                                on Template_WorkflowTemplateActivity.IDParentWorkflowActivityTemplate = Template_WorkflowActivityTemplate_Parent.IDWorkflowActivityTemplate

                                                WHERE Template_WorkflowActivityTemplate_Parent.IDWorkflowTemplate = {0}
                                                ", WorkflowTemplateID, newTemplate.IDWorkflowTemplate);

            // The key read here was filled in by the save. The first raw insert gave the copied
            // `Template_WorkflowActivityTemplate` rows this same id, with `ClosingActivity` set to
            // 0 on every copied row.
            return newTemplate.IDWorkflowTemplate;
        }
    }
}

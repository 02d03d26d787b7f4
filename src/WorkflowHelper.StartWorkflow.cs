/*
 * Creates a workflow row for a record and one activity row per template activity, inside a
 * transaction that the method opens only when none is already active. It saves three times. The
 * first save stores the workflow so its ID can be copied to each activity. The second stores the
 * activities so their IDs exist for the parent, blocking and completion links. The third stores
 * those links. Activities from prepended scenario templates go ahead of the main template's, and a
 * dictionary from each template activity to its new instance carries that mapping through every
 * later step.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Common;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
	where TKey : struct, IEquatable<TKey>
{
	/// <summary>
	/// Starts a new workflow instance from the given workflow template for a specific record.
	/// </summary>
	/// <param name="IDWorkflowTemplate">The ID of the workflow template to instantiate.</param>
	/// <param name="tableName">The table name of the entity the workflow is attached to.</param>
	/// <param name="idRecord">The primary-key value of the entity the workflow is attached to.</param>
	/// <param name="AddStartDate">The UTC start date for the workflow instance.</param>
	/// <param name="PrependPluginScenarioIDList">
	/// Optional list of workflow template IDs whose activities are placed before the
	/// activities of the workflow template.
	/// </param>
	/// <returns>The ID of the newly created workflow instance.</returns>
	public async Task<int> StartWorkflow(
		int IDWorkflowTemplate,
		string tableName,
		TKey idRecord,
		DateTime AddStartDate,
		List<int>? PrependPluginScenarioIDList = null)
	{
		// A transaction is begun only when the context has none. When the caller already has one,
		// this stays null, so the caller's transaction decides commit or rollback and the Commit
		// and Rollback calls below do nothing.
		using var transaction = db.Database.CurrentTransaction == null
			? db.Database.BeginTransaction()
			: null;

		try
		{
			var templateEnt = await db.WorkflowTemplate.FindAsync(IDWorkflowTemplate);

			// A missing template throws before anything is added or saved.
			if (templateEnt == null)
				throw new Exception("Workflow template not found.");

			var workflow = db.Workflow.New();

			workflow.TableName = tableName;
			workflow.RecordID = idRecord;
			workflow.WorkflowTemplateID = IDWorkflowTemplate;
			workflow.StartDate = AddStartDate;
			workflow.BlocksOtherScenarios = templateEnt.BlocksOtherScenarios;
			workflow.WorkflowStatusSys = "Active";

			db.Workflow.Add(workflow);

			// Saved now so that workflow.IDWorkflow holds its stored value before each activity
			// copies it into WorkflowID.
			await db.SaveChangesAsync();

			// Loads the main template's activities with their activity templates. They are ordered
			// by parent ID, so activities sharing a parent sit together, and by Sequence within
			// each group.
			var activityInfos = await db.WorkflowTemplate
				.Join(
					db.WorkflowTemplateActivity,
					WorkflowTemplate => WorkflowTemplate.IDWorkflowTemplate,
					WorkflowTemplateActivity => WorkflowTemplateActivity.WorkflowTemplateID,
					(WorkflowTemplate, WorkflowTemplateActivity) =>
					new
					{
						WorkflowTemplate,
						WorkflowTemplateActivity
					}
				)
				.Join(
					db.WorkflowActivityTemplate,
					h => h.WorkflowTemplateActivity.WorkflowActivityTemplateID,
					activity => activity.IDWorkflowActivityTemplate,
					(h, activity) =>
					new
					{
						h.WorkflowTemplateActivity,
						activity
					}
				)
				.Where(h => h.WorkflowTemplateActivity.WorkflowTemplateID == IDWorkflowTemplate)
				.OrderBy(h => h.WorkflowTemplateActivity.ParentWorkflowActivityTemplateID)
				.ThenBy(h => h.WorkflowTemplateActivity.Sequence)
				.Select(h => new
				{
					h.WorkflowTemplateActivity,
					h.activity
				})
				.ToListAsync();

			// Prepend activities from any plugin scenario workflows.
			if (PrependPluginScenarioIDList != null && PrependPluginScenarioIDList.Count > 0)
			{
				// Walking backwards while inserting each batch at position 0 keeps the batches in
				// list order. For IDs [7, 9], the 9 batch goes in first and the 7 batch then lands
				// ahead of it, giving 7's activities, then 9's, then the main template's.
				for (int i = PrependPluginScenarioIDList.Count - 1; i >= 0; i--)
				{
					var id = PrependPluginScenarioIDList[i];

					var scenarioActivityInfos = await db.WorkflowTemplate
						.Join(
							db.WorkflowTemplateActivity,
							WorkflowTemplate => WorkflowTemplate.IDWorkflowTemplate,
							WorkflowTemplateActivity => WorkflowTemplateActivity.WorkflowTemplateID,
							(WorkflowTemplate, WorkflowTemplateActivity) =>
							new
							{
								WorkflowTemplate,
								WorkflowTemplateActivity
							}
						)
						.Join(
							db.WorkflowActivityTemplate,
							h => h.WorkflowTemplateActivity.WorkflowActivityTemplateID,
							activity => activity.IDWorkflowActivityTemplate,
							(h, activity) =>
							new
							{
								h.WorkflowTemplateActivity,
								activity
							}
						)
						.Join(
							db.Workflow,
							h => workflow.IDWorkflow,
							w => w.IDWorkflow,
							(h, w) =>
							new
							{
								h.WorkflowTemplateActivity,
								h.activity
							}
						)
						.Where(h => h.WorkflowTemplateActivity.WorkflowTemplateID == id)
						.OrderBy(h => h.WorkflowTemplateActivity.ParentWorkflowActivityTemplateID)
						.ThenBy(h => h.WorkflowTemplateActivity.Sequence)
						.Select(h => new
						{
							h.WorkflowTemplateActivity,
							h.activity
						})
						.ToListAsync();

					activityInfos.InsertRange(0, scenarioActivityInfos);
				}
			}

			// IDs of every collected template activity, main and prepended, so that only links
			// starting from them are loaded.
			var activityIds = activityInfos
				.Select(a => a.WorkflowTemplateActivity.IDWorkflowTemplateActivity)
				.ToList();

			var blockingLinks = await db.WorkflowTemplateWorkflowTemplateActivityBlockingLink
				.Where(a => activityIds.Contains(a.WorkflowTemplateActivityID))
				.ToListAsync();

			var completionLinks = await db.WorkflowTemplateWorkflowTemplateActivityCompletionLink
				.Where(a => activityIds.Contains(a.WorkflowTemplateActivityID))
				.ToListAsync();

			var instanceDictionary = new Dictionary<IWorkflowTemplateActivity, IWorkflowActivity<TKey>>();

			// StartDate was just set from AddStartDate, so the ! holds. baseDate is then replaced
			// by each estimate's returned BaseDate, so each estimate builds on the previous one.
			DateTime baseDate = workflow.StartDate!.Value;
			int sequence = 0;
			bool isFirst = true;

			foreach (var info in activityInfos)
			{
				var instance = db.WorkflowActivity.New();

				instance.WorkflowActivityTemplateID = info.activity.IDWorkflowActivityTemplate;
				instance.WorkflowID = workflow.IDWorkflow;
				// Sequence counts across the combined list: prepended activities take 0, 1, and so
				// on, and the main template's activities continue after them.
				instance.Sequence = sequence;
				instance.TotalSequence = sequence;

				++sequence;

				instance.BackfillDates = info.WorkflowTemplateActivity.BackfillDates;
				instance.IsReminder = info.activity.IsReminder;
				instance.RepeatingReminder = info.activity.RepeatingReminder;
				instance.EmailTemplateTitle = info.WorkflowTemplateActivity.EmailTemplateTitle;
				instance.HoursFrom = info.WorkflowTemplateActivity.HoursFrom;

				// In SequentialOnCompletion mode only the first activity gets an estimate. Later
				// ones keep a null date, and baseDate stops changing.
				if (EstimationMode == WorkflowEstimationMode.SequentialOnCompletion && !isFirst)
				{
					instance.EstimatedDate = null;
				}
				else
				{
					var result = await CalculateEstimatedDate(baseDate, workflow, info.activity, info.WorkflowTemplateActivity, instance);
					instance.EstimatedDate = result.EstimatedDate;
					baseDate = result.BaseDate;
				}

				isFirst = false;

				db.WorkflowActivity.Add(instance);

				// This map is what the later steps use to turn template activity IDs into instance
				// IDs.
				instanceDictionary.Add(info.WorkflowTemplateActivity, instance);
			}

			// This save gives every instance its IDWorkflowActivity, which the parent links and
			// link rows below need.
			await db.SaveChangesAsync();

			// Link child activities to their parent activities.
			foreach (var a in instanceDictionary.Keys.Where(a => a.ParentWorkflowActivityTemplateID != null))
			{
				var id = a.ParentWorkflowActivityTemplateID;
				// Finds the parent template activity by ID among the collected ones. A child whose
				// parent template activity is 12 then gets the ID of the instance created from
				// template activity 12.
				var parent = activityInfos.Where(a => a.WorkflowTemplateActivity.IDWorkflowTemplateActivity == id).Select(a => a.WorkflowTemplateActivity).FirstOrDefault();
				instanceDictionary[a].ParentWorkflowActivityID = instanceDictionary[parent!].IDWorkflowActivity;
			}

			// The activity that starts first is the top-level one with the lowest Sequence, so a
			// prepended top-level activity wins over the main template's.
			IWorkflowActivity<TKey>? firstActivity = instanceDictionary.Values
				.Where(a => a.ParentWorkflowActivityID == null)
				.OrderBy(a => a.Sequence)
				.FirstOrDefault();

			if (firstActivity != null)
				firstActivity.StartedDate = AddStartDate;

			// Each template blocking link is matched twice against the map, once on its source and
			// once on BlocksWorkflowTemplateActivityID. A link whose target is not among the
			// created instances drops out of the inner join.
			var blockingPairs = blockingLinks
				.Join(
					instanceDictionary,
					b => b.WorkflowTemplateActivityID,
					p => p.Key.IDWorkflowTemplateActivity,
					(b, p) => new
					{
						b,
						p
					}
				)
				.Join(
					instanceDictionary,
					a => a.b.BlocksWorkflowTemplateActivityID,
					c => c.Key.IDWorkflowTemplateActivity,
					(a, c) => new
					{
						parent = a.p.Value,
						child = c.Value
					}
				)
				.ToList();

			foreach (var a in blockingPairs)
			{
				var link = db.WorkflowActivityBlockingLink.New();
				link.WorkflowActivityID = a.parent.IDWorkflowActivity;
				link.BlocksWorkflowActivityID = a.child.IDWorkflowActivity;
				db.WorkflowActivityBlockingLink.Add(link);
			}

			// The same two-step match is used for completion links, with
			// CompletesWorkflowTemplateActivityID as the target.
			var completionPairs = completionLinks
				.Join(
					instanceDictionary,
					b => b.WorkflowTemplateActivityID,
					p => p.Key.IDWorkflowTemplateActivity,
					(b, p) => new
					{
						b,
						p
					}
				)
				.Join(
					instanceDictionary,
					a => a.b.CompletesWorkflowTemplateActivityID,
					c => c.Key.IDWorkflowTemplateActivity,
					(a, c) => new
					{
						parent = a.p.Value,
						child = c.Value
					}
				)
				.ToList();

			foreach (var a in completionPairs)
			{
				var link = db.WorkflowActivityCompletionLink.New();
				link.WorkflowActivityID = a.parent.IDWorkflowActivity;
				link.CompletesWorkflowActivityID = a.child.IDWorkflowActivity;
				db.WorkflowActivityCompletionLink.Add(link);
			}

			// One save stores the parent IDs, the first StartedDate and all new link rows.
			await db.SaveChangesAsync();

			transaction?.Commit();

			return workflow.IDWorkflow;
		}
		catch (Exception)
		{
			// Rollback happens only for a transaction this method began, and the exception is
			// rethrown so the caller still sees it.
			transaction?.Rollback();
			throw;
		}
	}
}

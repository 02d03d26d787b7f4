/*
 * Defines the EF Core entity classes that implement the workflow model interfaces. Each class
 * holds plain column properties, a primary key and, for each relationship, a nullable navigation
 * typed by entity class beside an explicit interface member that exposes it. Those explicit
 * getters return the navigation under a null-forgiving operator, so through the interface an
 * unloaded navigation reads as null. The setters cast, so assigning any other implementation of
 * the interface throws InvalidCastException. AuditEntity supplies the four audit columns to every
 * class.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.Data
{
	// Entity classes behind the model interfaces, mapped by WorkflowDbContext<TKey>. Navigations
	// are typed by entity class for EF Core and reach the interfaces through explicit members;
	// system code rows are not part of this library and stay unmapped.

	public abstract class AuditEntity : IAudit
	{
		/// <summary>
		/// AuditEntity is abstract and never configured as an entity, so by EF convention these
		/// four properties become columns of each derived table.
		/// </summary>
		public string? AddUser { get; set; }
		public DateTime? AddDate { get; set; }
		public string? ChangeUser { get; set; }
		public DateTime? ChangeDate { get; set; }
	}

	public class Workflow<TKey> : AuditEntity, IWorkflow<TKey> where TKey : struct, IEquatable<TKey>
	{
		public int IDWorkflow { get; set; }
		public bool BlocksOtherScenarios { get; set; }
		public DateTime? CompletedDate { get; set; }
		public string? Description { get; set; }
		public bool Paused { get; set; }
		public DateTime? PausedDate { get; set; }
		/// <summary>
		/// The only column typed by TKey. Together with TableName it identifies the record a
		/// workflow belongs to, which is the pair the example controller looks workflows up by.
		/// </summary>
		public TKey RecordID { get; set; }
		public bool Regenerated { get; set; }
		public DateTime? StartDate { get; set; }
		/// <summary>
		/// Not mapped, so EF neither loads nor saves it; after a query it stays null until code
		/// sets it. WorkflowStatusSys is the stored code.
		/// </summary>
		[NotMapped]
		public ISysCode? SysWorkflowStatus { get; set; }
		public string? TableName { get; set; }
		public string? WorkflowStatusSys { get; set; }
		public WorkflowTemplate? WorkflowTemplate { get; set; }
		/// <summary>
		/// Through the interface, the getter can return null when the template was not loaded, and
		/// the setter's cast throws for any IWorkflowTemplate that is not this WorkflowTemplate
		/// class.
		/// </summary>
		IWorkflowTemplate IWorkflow<TKey>.WorkflowTemplate { get => WorkflowTemplate!; set => WorkflowTemplate = (WorkflowTemplate)value; }
		public int WorkflowTemplateID { get; set; }
		/// <summary>
		/// Plain columns: no navigation or relationship is configured for them, so the database
		/// does not tie them to existing rows.
		/// </summary>
		public int? CurrentWorkflowActivityID { get; set; }
		public int? CurrentWorkflowActivityTemplateID { get; set; }
		public string? TimezoneInfoId { get; set; }
		/// <summary>
		/// Starts as an empty list, so activities can be added to a new workflow at once. The
		/// interface exposes it only as an IEnumerable.
		/// </summary>
		public List<WorkflowActivity<TKey>> WorkflowActivity { get; set; } = new();
		IEnumerable<IWorkflowActivity<TKey>> IWorkflow<TKey>.WorkflowActivity => WorkflowActivity;
	}

	public class WorkflowActivity<TKey> : AuditEntity, IWorkflowActivity<TKey> where TKey : struct, IEquatable<TKey>
	{
		public int IDWorkflowActivity { get; set; }
		public bool BackfillDates { get; set; }
		public DateTime? CompletedDate { get; set; }
		/// <summary>
		/// ContactID is an int column, not TKey, unlike RecordID on the workflow.
		/// </summary>
		public int? ContactID { get; set; }
		public string? EmailTemplateTitle { get; set; }
		public DateTime? EstimatedDate { get; set; }
		public int HoursFrom { get; set; }
		public string? InternalStatusNote { get; set; }
		public bool IsReminder { get; set; }
		public WorkflowActivity<TKey>? ParentWorkflowActivity { get; set; }
		/// <summary>
		/// Self-reference: a parent is another activity of this class, reached through
		/// ParentWorkflowActivityID.
		/// </summary>
		IWorkflowActivity<TKey> IWorkflowActivity<TKey>.ParentWorkflowActivity { get => ParentWorkflowActivity!; set => ParentWorkflowActivity = (WorkflowActivity<TKey>?)value; }
		public int? ParentWorkflowActivityID { get; set; }
		public WorkflowTemplate? PluginWorkflowTemplate { get; set; }
		IWorkflowTemplate IWorkflowActivity<TKey>.PluginWorkflowTemplate { get => PluginWorkflowTemplate!; set => PluginWorkflowTemplate = (WorkflowTemplate?)value; }
		public int? PluginWorkflowTemplateID { get; set; }
		public bool RepeatingReminder { get; set; }
		public bool ClosingActivity { get; set; }
		/// <summary>
		/// Sequence is decimal here, while template activities hold an int and activity templates
		/// hold a nullable int.
		/// </summary>
		public decimal Sequence { get; set; }
		public DateTime? SkippedDate { get; set; }
		public int? SourceRecordID { get; set; }
		public string? SourceTableName { get; set; }
		public DateTime? StartedDate { get; set; }
		public string? StatusNote { get; set; }
		public int? TotalSequence { get; set; }
		public Workflow<TKey>? Workflow { get; set; }
		IWorkflow<TKey> IWorkflowActivity<TKey>.Workflow { get => Workflow!; set => Workflow = (Workflow<TKey>?)value; }
		public WorkflowActivityTemplate? WorkflowActivityTemplate { get; set; }
		IWorkflowActivityTemplate IWorkflowActivity<TKey>.WorkflowActivityTemplate { get => WorkflowActivityTemplate!; set => WorkflowActivityTemplate = (WorkflowActivityTemplate?)value; }
		public int WorkflowActivityTemplateID { get; set; }
		/// <summary>
		/// Required foreign key to the workflow, paired with Workflow.WorkflowActivity.
		/// </summary>
		public int WorkflowID { get; set; }
		public string? CompletedBy { get; set; }
		public DateTime? AssignedDate { get; set; }
		/// <summary>
		/// A plain string, with no relationship configured to the WorkflowActivityStageTitle table.
		/// </summary>
		public string? WorkflowActivityStageTitle { get; set; }
		public string? ActivityStatus { get; set; }
	}

	public class WorkflowActivityBlockingLink<TKey> : AuditEntity, IWorkflowActivityBlockingLink<TKey> where TKey : struct, IEquatable<TKey>
	{
		public int IDWorkflowActivityBlockingLink { get; set; }
		/// <summary>
		/// Both foreign keys are non-nullable ints, so each link row carries two activity IDs even
		/// when the navigations are not loaded.
		/// </summary>
		public WorkflowActivity<TKey>? BlocksActivityInstanceLink { get; set; }
		IWorkflowActivity<TKey> IWorkflowActivityBlockingLink<TKey>.BlocksActivityInstanceLink { get => BlocksActivityInstanceLink!; set => BlocksActivityInstanceLink = (WorkflowActivity<TKey>?)value; }
		public int BlocksWorkflowActivityID { get; set; }
		public int WorkflowActivityID { get; set; }
		public WorkflowActivity<TKey>? WorkflowActivityLink { get; set; }
		IWorkflowActivity<TKey> IWorkflowActivityBlockingLink<TKey>.WorkflowActivityLink { get => WorkflowActivityLink!; set => WorkflowActivityLink = (WorkflowActivity<TKey>?)value; }
	}

	public class WorkflowActivityCompletionLink<TKey> : AuditEntity, IWorkflowActivityCompletionLink<TKey> where TKey : struct, IEquatable<TKey>
	{
		public int IDWorkflowActivityCompletionLink { get; set; }
		/// <summary>
		/// As on the blocking link, both keys are required ints. CompletesWorkflowActivity is
		/// reached through CompletesWorkflowActivityID.
		/// </summary>
		public WorkflowActivity<TKey>? CompletesWorkflowActivity { get; set; }
		IWorkflowActivity<TKey> IWorkflowActivityCompletionLink<TKey>.CompletesWorkflowActivity { get => CompletesWorkflowActivity!; set => CompletesWorkflowActivity = (WorkflowActivity<TKey>?)value; }
		public int CompletesWorkflowActivityID { get; set; }
		public WorkflowActivity<TKey>? WorkflowActivity { get; set; }
		IWorkflowActivity<TKey> IWorkflowActivityCompletionLink<TKey>.WorkflowActivity { get => WorkflowActivity!; set => WorkflowActivity = (WorkflowActivity<TKey>?)value; }
		public int WorkflowActivityID { get; set; }
	}

	public class WorkflowActivityTemplate : AuditEntity, IWorkflowActivityTemplate
	{
		/// <summary>
		/// Activity templates have no navigations of their own. Activities, template activities,
		/// role links and valid-parent links point at them.
		/// </summary>
		public int IDWorkflowActivityTemplate { get; set; }
		public string? ActivityTypeCode { get; set; }
		public bool ClosingActivity { get; set; }
		public string? Description { get; set; }
		public int? EmailTemplateID { get; set; }
		public string? ExternalStatusDescription { get; set; }
		public bool IndividualAssignment { get; set; }
		public bool IsReminder { get; set; }
		public bool IsSuccessfulClearance { get; set; }
		public bool MemberActivity { get; set; }
		public string? Notes { get; set; }
		public bool RepeatingReminder { get; set; }
		public int? Sequence { get; set; }
		public bool StatusActive { get; set; }
		public string? StatusDescription { get; set; }
		public bool SysFlag { get; set; }
		public string? Title { get; set; }
		public bool TodayOnly { get; set; }
		/// <summary>
		/// Both backfill amounts are nullable, while HoursFrom always has a value.
		/// </summary>
		public int? BackfillDays { get; set; }
		public int? BackfillHours { get; set; }
		public int HoursFrom { get; set; }
		public string? WorkflowActivityStageTitle { get; set; }
		public bool ReadOnly { get; set; }
		public string? Executor { get; set; }
	}

	public class WorkflowActivityStageTitle : AuditEntity, IWorkflowActivityStageTitle
	{
		/// <summary>
		/// The key is the title text, and the initialiser keeps it non-null on a new instance.
		/// </summary>
		public string WorkflowActivityStageTitleKey { get; set; } = "";
	}

	public class WorkflowActivityTemplateRoleLink : AuditEntity, IWorkflowActivityTemplateRoleLink
	{
		public int IDWorkflowActivityTemplateRoleLink { get; set; }
		public string? ActivityRoleTypeSys { get; set; }
		public string? GroupId { get; set; }
		/// <summary>
		/// Only ActivityRoleTypeSys is stored; EF ignores this sys code object, as it does the one
		/// on Workflow.
		/// </summary>
		[NotMapped]
		public ISysCode? SysActivityRoleType { get; set; }
		public WorkflowActivityTemplate? WorkflowActivityTemplate { get; set; }
		IWorkflowActivityTemplate IWorkflowActivityTemplateRoleLink.WorkflowActivityTemplate { get => WorkflowActivityTemplate!; set => WorkflowActivityTemplate = (WorkflowActivityTemplate?)value; }
		public int WorkflowActivityTemplateID { get; set; }
	}

	public class WorkflowTemplate : AuditEntity, IWorkflowTemplate
	{
		/// <summary>
		/// Templates have no navigations. Workflows, activities, template activities and
		/// valid-parent links reference them by ID.
		/// </summary>
		public int IDWorkflowTemplate { get; set; }
		public bool Active { get; set; }
		public bool BlocksOtherScenarios { get; set; }
		public bool BlocksParent { get; set; }
		public string? Code { get; set; }
		public int? CompanyID { get; set; }
		public bool CompletesParent { get; set; }
		public bool DefaultScenario { get; set; }
		public string? Description { get; set; }
		public string? Freq1 { get; set; }
		public string? Freq2 { get; set; }
		public string? Freq3 { get; set; }
		public bool ImposePenalty { get; set; }
		public bool IsChild { get; set; }
		public bool IsRecurring { get; set; }
		public bool PausedWhenPluggedIn { get; set; }
		public bool PluginScenario { get; set; }
		public string? StartingMonth { get; set; }
		public bool SysFlag { get; set; }
		/// <summary>
		/// As elsewhere, only WorkflowGroupSys is stored.
		/// </summary>
		[NotMapped]
		public ISysCode? SysWorkflowGroup { get; set; }
		public string? WorkflowGroupSys { get; set; }
	}

	public class WorkflowTemplateActivity : AuditEntity, IWorkflowTemplateActivity
	{
		public int IDWorkflowTemplateActivity { get; set; }
		public bool BackfillDates { get; set; }
		public string? EmailTemplateTitle { get; set; }
		public int HoursFrom { get; set; }
		/// <summary>
		/// Despite its column name, ParentWorkflowActivityTemplateID is mapped through this
		/// navigation to another WorkflowTemplateActivity, not to an activity template.
		/// </summary>
		public WorkflowTemplateActivity? ParentActivityLink { get; set; }
		IWorkflowTemplateActivity IWorkflowTemplateActivity.ParentActivityLink { get => ParentActivityLink!; set => ParentActivityLink = (WorkflowTemplateActivity?)value; }
		public int? ParentWorkflowActivityTemplateID { get; set; }
		public int Sequence { get; set; }
		public bool SysFlag { get; set; }
		public WorkflowActivityTemplate? WorkflowActivityTemplate { get; set; }
		IWorkflowActivityTemplate IWorkflowTemplateActivity.WorkflowActivityTemplate { get => WorkflowActivityTemplate!; set => WorkflowActivityTemplate = (WorkflowActivityTemplate?)value; }
		/// <summary>
		/// Nullable, so a template activity can exist without an activity template. Even so, the
		/// context restricts deleting an activity template that one refers to.
		/// </summary>
		public int? WorkflowActivityTemplateID { get; set; }
		public WorkflowTemplate? WorkflowTemplate { get; set; }
		IWorkflowTemplate IWorkflowTemplateActivity.WorkflowTemplate { get => WorkflowTemplate!; set => WorkflowTemplate = (WorkflowTemplate?)value; }
		public int WorkflowTemplateID { get; set; }
	}

	public class WorkflowTemplateActivityAction : AuditEntity, IWorkflowTemplateActivityAction
	{
		public int IDWorkflowTemplateActivityAction { get; set; }
		/// <summary>
		/// OptionsJson reaches the action unchanged through its settings object. TypeFullName must
		/// equal a discovered action's full name, or, for a generic action, its generic
		/// definition's full name.
		/// </summary>
		public string? OptionsJson { get; set; }
		public int Sequence { get; set; }
		public string? TypeFullName { get; set; }
		public WorkflowTemplateActivity? WorkflowTemplateActivity { get; set; }
		IWorkflowTemplateActivity IWorkflowTemplateActivityAction.WorkflowTemplateActivity { get => WorkflowTemplateActivity!; set => WorkflowTemplateActivity = (WorkflowTemplateActivity?)value; }
		/// <summary>
		/// Nullable, but the context cascades deletes from the template activity to these rows.
		/// </summary>
		public int? WorkflowTemplateActivityID { get; set; }
	}

	public class WorkflowTemplateValidParentLink : AuditEntity, IWorkflowTemplateValidParentLink
	{
		/// <summary>
		/// The key is set explicitly because its name, IDScenarioTemplateValidParentLink, does not
		/// follow the class name, so EF would not find it by convention.
		/// </summary>
		public int IDScenarioTemplateValidParentLink { get; set; }
		public WorkflowActivityTemplate? WorkflowActivityTemplate { get; set; }
		IWorkflowActivityTemplate IWorkflowTemplateValidParentLink.WorkflowActivityTemplate { get => WorkflowActivityTemplate!; set => WorkflowActivityTemplate = (WorkflowActivityTemplate?)value; }
		public int WorkflowActivityTemplateID { get; set; }
		public WorkflowTemplate? WorkflowTemplate { get; set; }
		IWorkflowTemplate IWorkflowTemplateValidParentLink.WorkflowTemplate { get => WorkflowTemplate!; set => WorkflowTemplate = (WorkflowTemplate?)value; }
		public int WorkflowTemplateID { get; set; }
	}

	public class WorkflowTemplateWorkflowTemplateActivityBlockingLink : AuditEntity, IWorkflowTemplateWorkflowTemplateActivityBlockingLink
	{
		public int IDWorkflowTemplateWorkflowTemplateActivityBlockingLink { get; set; }
		/// <summary>
		/// The blocked template activity, through BlocksWorkflowTemplateActivityID;
		/// WorkflowTemplateActivityID holds the other end.
		/// </summary>
		public WorkflowTemplateActivity? BlocksWorkflowTemplateActivityLink { get; set; }
		IWorkflowTemplateActivity IWorkflowTemplateWorkflowTemplateActivityBlockingLink.BlocksWorkflowTemplateActivityLink { get => BlocksWorkflowTemplateActivityLink!; set => BlocksWorkflowTemplateActivityLink = (WorkflowTemplateActivity?)value; }
		public int BlocksWorkflowTemplateActivityID { get; set; }
		public int WorkflowTemplateActivityID { get; set; }
		public WorkflowTemplateActivity? WorkflowTemplateActivity { get; set; }
		IWorkflowTemplateActivity IWorkflowTemplateWorkflowTemplateActivityBlockingLink.WorkflowTemplateActivity { get => WorkflowTemplateActivity!; set => WorkflowTemplateActivity = (WorkflowTemplateActivity?)value; }
	}

	public class WorkflowTemplateWorkflowTemplateActivityCompletionLink : AuditEntity, IWorkflowTemplateWorkflowTemplateActivityCompletionLink
	{
		public int IDWorkflowTemplateWorkflowTemplateActivityCompletionLink { get; set; }
		public int CompletesWorkflowTemplateActivityID { get; set; }
		public WorkflowTemplateActivity? WorkflowTemplateActivity { get; set; }
		IWorkflowTemplateActivity IWorkflowTemplateWorkflowTemplateActivityCompletionLink.WorkflowTemplateActivity { get => WorkflowTemplateActivity!; set => WorkflowTemplateActivity = (WorkflowTemplateActivity?)value; }
		/// <summary>
		/// Reached through CompletesWorkflowTemplateActivityID, not through
		/// WorkflowTemplateActivityID as its name might suggest.
		/// </summary>
		public WorkflowTemplateActivity? WorkflowTemplateActivity1 { get; set; }
		IWorkflowTemplateActivity IWorkflowTemplateWorkflowTemplateActivityCompletionLink.WorkflowTemplateActivity1 { get => WorkflowTemplateActivity1!; set => WorkflowTemplateActivity1 = (WorkflowTemplateActivity?)value; }
		public int WorkflowTemplateActivityID { get; set; }
	}
}

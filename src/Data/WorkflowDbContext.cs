/*
 * Maps the workflow model onto EF Core and exposes it through model interfaces. Each public table
 * property wraps EF's set of the matching entity class in a GenericDbSet typed by interface, so
 * callers query IWorkflow<TKey> and the like while EF tracks Workflow<TKey> and its siblings.
 * OnModelCreating names every table, sets each primary key and declares each relationship by its
 * foreign key, setting delete behaviour explicitly where EF's default is not wanted. Apart from
 * the stage title, which is keyed by its text, every key configured here is an int.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;

namespace Talrenia.Workflow.Data
{
	/// <summary>
	/// The EF Core context behind <see cref="IWorkflowDbContext{TKey}"/>: one table per model
	/// interface, named after it without the leading I.
	/// </summary>
	public class WorkflowDbContext<TKey> : DbContext, IWorkflowDbContext<TKey>
		where TKey : struct, IEquatable<TKey>
	{
		/// <summary>
		/// Options are typed to the closed context class, so the host registers it in AddDbContext
		/// as, for example, WorkflowDbContext&lt;int&gt;.
		/// </summary>
		public WorkflowDbContext(DbContextOptions<WorkflowDbContext<TKey>> options) : base(options)
		{
		}

		public string? UserName { get; set; }

		/// <summary>
		/// Each read builds a new GenericDbSet wrapper over Set&lt;TEntity&gt;(); the properties
		/// themselves cache nothing.
		/// </summary>
		public GenericDbSet<IWorkflow<TKey>> Workflow => Generic<IWorkflow<TKey>, Workflow<TKey>>();
		public GenericDbSet<IWorkflowActivity<TKey>> WorkflowActivity => Generic<IWorkflowActivity<TKey>, WorkflowActivity<TKey>>();
		public GenericDbSet<IWorkflowActivityBlockingLink<TKey>> WorkflowActivityBlockingLink => Generic<IWorkflowActivityBlockingLink<TKey>, WorkflowActivityBlockingLink<TKey>>();
		public GenericDbSet<IWorkflowActivityCompletionLink<TKey>> WorkflowActivityCompletionLink => Generic<IWorkflowActivityCompletionLink<TKey>, WorkflowActivityCompletionLink<TKey>>();
		public GenericDbSet<IWorkflowActivityTemplate> WorkflowActivityTemplate => Generic<IWorkflowActivityTemplate, WorkflowActivityTemplate>();
		public GenericDbSet<IWorkflowActivityTemplateRoleLink> WorkflowActivityTemplateRoleLink => Generic<IWorkflowActivityTemplateRoleLink, WorkflowActivityTemplateRoleLink>();
		public GenericDbSet<IWorkflowTemplate> WorkflowTemplate => Generic<IWorkflowTemplate, WorkflowTemplate>();
		public GenericDbSet<IWorkflowTemplateActivity> WorkflowTemplateActivity => Generic<IWorkflowTemplateActivity, WorkflowTemplateActivity>();
		public GenericDbSet<IWorkflowTemplateActivityAction> WorkflowTemplateActivityAction => Generic<IWorkflowTemplateActivityAction, WorkflowTemplateActivityAction>();
		public GenericDbSet<IWorkflowTemplateValidParentLink> WorkflowTemplateValidParentLink => Generic<IWorkflowTemplateValidParentLink, WorkflowTemplateValidParentLink>();
		public GenericDbSet<IWorkflowTemplateWorkflowTemplateActivityBlockingLink> WorkflowTemplateWorkflowTemplateActivityBlockingLink => Generic<IWorkflowTemplateWorkflowTemplateActivityBlockingLink, WorkflowTemplateWorkflowTemplateActivityBlockingLink>();
		public GenericDbSet<IWorkflowTemplateWorkflowTemplateActivityCompletionLink> WorkflowTemplateWorkflowTemplateActivityCompletionLink => Generic<IWorkflowTemplateWorkflowTemplateActivityCompletionLink, WorkflowTemplateWorkflowTemplateActivityCompletionLink>();

		public GenericDbSet<IWorkflowActivityStageTitle> WorkflowActivityStageTitle => Generic<IWorkflowActivityStageTitle, WorkflowActivityStageTitle>();

		/// <summary>
		/// The constraints tie each interface to its entity class: TEntity must implement T and
		/// have a parameterless constructor, so a mismatched pair fails to compile rather than
		/// failing at query time.
		/// </summary>
		private GenericDbSet<T> Generic<T, TEntity>() where T : class where TEntity : class, T, new()
			=> new GenericDbSet<T, TEntity>(Set<TEntity>());

		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			modelBuilder.Entity<Workflow<TKey>>(e =>
			{
				e.ToTable("Workflow").HasKey(x => x.IDWorkflow);
				// Many workflows can share one template, with no inverse collection. The int
				// foreign key makes the relationship required, so by EF convention deleting a
				// template cascades to its workflows.
				e.HasOne(x => x.WorkflowTemplate).WithMany().HasForeignKey(x => x.WorkflowTemplateID);
			});
			modelBuilder.Entity<WorkflowActivity<TKey>>(e =>
			{
				e.ToTable("WorkflowActivity").HasKey(x => x.IDWorkflowActivity);
				// Paired with Workflow.WorkflowActivity. EF fixes up that list and each activity's
				// Workflow when both are loaded, and activities added to the list get their
				// WorkflowID on save.
				e.HasOne(x => x.Workflow).WithMany(x => x.WorkflowActivity).HasForeignKey(x => x.WorkflowID);
				// ClientSetNull clears ParentWorkflowActivityID on tracked children when a parent
				// is deleted. The database itself takes no action, so the delete fails while
				// untracked child rows still point at the parent.
				e.HasOne(x => x.ParentWorkflowActivity).WithMany().HasForeignKey(x => x.ParentWorkflowActivityID).OnDelete(DeleteBehavior.ClientSetNull);
				e.HasOne(x => x.PluginWorkflowTemplate).WithMany().HasForeignKey(x => x.PluginWorkflowTemplateID).OnDelete(DeleteBehavior.ClientSetNull);
				// Restrict stops an activity template from being deleted while any activity still
				// refers to it.
				e.HasOne(x => x.WorkflowActivityTemplate).WithMany().HasForeignKey(x => x.WorkflowActivityTemplateID).OnDelete(DeleteBehavior.Restrict);
			});
			modelBuilder.Entity<WorkflowActivityBlockingLink<TKey>>(e =>
			{
				e.ToTable("WorkflowActivityBlockingLink").HasKey(x => x.IDWorkflowActivityBlockingLink);
				// Both ends of a blocking link are activities, and neither end has an inverse
				// collection.
				e.HasOne(x => x.WorkflowActivityLink).WithMany().HasForeignKey(x => x.WorkflowActivityID);
				e.HasOne(x => x.BlocksActivityInstanceLink).WithMany().HasForeignKey(x => x.BlocksWorkflowActivityID);
			});
			modelBuilder.Entity<WorkflowActivityCompletionLink<TKey>>(e =>
			{
				e.ToTable("WorkflowActivityCompletionLink").HasKey(x => x.IDWorkflowActivityCompletionLink);
				e.HasOne(x => x.WorkflowActivity).WithMany().HasForeignKey(x => x.WorkflowActivityID);
				e.HasOne(x => x.CompletesWorkflowActivity).WithMany().HasForeignKey(x => x.CompletesWorkflowActivityID);
			});
			modelBuilder.Entity<WorkflowActivityTemplate>(e => e.ToTable("WorkflowActivityTemplate").HasKey(x => x.IDWorkflowActivityTemplate));
			// The stage title is keyed by its own text, so each title can exist only once.
			modelBuilder.Entity<WorkflowActivityStageTitle>(e => e.ToTable("WorkflowActivityStageTitle").HasKey(x => x.WorkflowActivityStageTitleKey));
			modelBuilder.Entity<WorkflowActivityTemplateRoleLink>(e =>
			{
				e.ToTable("WorkflowActivityTemplateRoleLink").HasKey(x => x.IDWorkflowActivityTemplateRoleLink);
				e.HasOne(x => x.WorkflowActivityTemplate).WithMany().HasForeignKey(x => x.WorkflowActivityTemplateID);
			});
			modelBuilder.Entity<WorkflowTemplate>(e => e.ToTable("WorkflowTemplate").HasKey(x => x.IDWorkflowTemplate));
			modelBuilder.Entity<WorkflowTemplateActivity>(e =>
			{
				e.ToTable("WorkflowTemplateActivity").HasKey(x => x.IDWorkflowTemplateActivity);
				e.HasOne(x => x.WorkflowTemplate).WithMany().HasForeignKey(x => x.WorkflowTemplateID);
				e.HasOne(x => x.WorkflowActivityTemplate).WithMany().HasForeignKey(x => x.WorkflowActivityTemplateID).OnDelete(DeleteBehavior.Restrict);
				// The same Restrict and ClientSetNull rules as on running activities apply here.
				// ParentWorkflowActivityTemplateID points at another template activity row, not at
				// an activity template.
				e.HasOne(x => x.ParentActivityLink).WithMany().HasForeignKey(x => x.ParentWorkflowActivityTemplateID).OnDelete(DeleteBehavior.ClientSetNull);
			});
			modelBuilder.Entity<WorkflowTemplateActivityAction>(e =>
			{
				e.ToTable("WorkflowTemplateActivityAction").HasKey(x => x.IDWorkflowTemplateActivityAction);
				// Cascade is set explicitly because the foreign key is nullable, and EF would
				// otherwise default to ClientSetNull. Deleting a template activity removes its
				// action rows.
				e.HasOne(x => x.WorkflowTemplateActivity).WithMany().HasForeignKey(x => x.WorkflowTemplateActivityID).OnDelete(DeleteBehavior.Cascade);
			});
			modelBuilder.Entity<WorkflowTemplateValidParentLink>(e =>
			{
				e.ToTable("WorkflowTemplateValidParentLink").HasKey(x => x.IDScenarioTemplateValidParentLink);
				e.HasOne(x => x.WorkflowTemplate).WithMany().HasForeignKey(x => x.WorkflowTemplateID);
				e.HasOne(x => x.WorkflowActivityTemplate).WithMany().HasForeignKey(x => x.WorkflowActivityTemplateID);
			});
			modelBuilder.Entity<WorkflowTemplateWorkflowTemplateActivityBlockingLink>(e =>
			{
				e.ToTable("WorkflowTemplateWorkflowTemplateActivityBlockingLink").HasKey(x => x.IDWorkflowTemplateWorkflowTemplateActivityBlockingLink);
				e.HasOne(x => x.WorkflowTemplateActivity).WithMany().HasForeignKey(x => x.WorkflowTemplateActivityID);
				e.HasOne(x => x.BlocksWorkflowTemplateActivityLink).WithMany().HasForeignKey(x => x.BlocksWorkflowTemplateActivityID);
			});
			modelBuilder.Entity<WorkflowTemplateWorkflowTemplateActivityCompletionLink>(e =>
			{
				e.ToTable("WorkflowTemplateWorkflowTemplateActivityCompletionLink").HasKey(x => x.IDWorkflowTemplateWorkflowTemplateActivityCompletionLink);
				e.HasOne(x => x.WorkflowTemplateActivity).WithMany().HasForeignKey(x => x.WorkflowTemplateActivityID);
				// Both ends are rows of the same template activity table, and neither has an
				// inverse collection.
				e.HasOne(x => x.WorkflowTemplateActivity1).WithMany().HasForeignKey(x => x.CompletesWorkflowTemplateActivityID);
			});
		}
	}
}

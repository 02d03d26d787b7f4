// Example host: registers the workflow library as a consumer would and serves its API.
// The connection string comes from appsettings.json (ConnectionStrings:Workflow) and can be
// overridden by the environment variable ConnectionStrings__Workflow.
using Microsoft.EntityFrameworkCore;
using Talrenia.Workflow;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.Extensions;
using Talrenia.Workflow.Services;

// A scope is needed because the context is registered as scoped and no request scope exists yet at
// startup.
var builder = WebApplication.CreateBuilder(args);
// A local default is used only when configuration supplies no Workflow connection string.
var connectionString = builder.Configuration.GetConnectionString("Workflow")
    ?? "Server=localhost;Database=dbo;User=workflow;Password=workflow";

builder.Services.AddDbContext<WorkflowDbContext<int>>(options =>
    options.UseMySql(connectionString, new MariaDbServerVersion(new Version(10, 11))));
// Resolves through the concrete registration, so both types yield one context instance per scope,
// and the controller and helper share its change tracker.
builder.Services.AddScoped<IWorkflowDbContext<int>>(sp => sp.GetRequiredService<WorkflowDbContext<int>>());
builder.Services.AddWorkflowApi<int>();
builder.Services.AddSingleton<IActivityActionHelperConfigurationService<int>, ActivityActionHelperConfigurationService<int>>();
builder.Services.AddScoped<IWorkflowHelper<int>>(sp => new WorkflowHelper<int>(sp.GetRequiredService<IWorkflowDbContext<int>>(), sp,
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<WorkflowHelper<int>>()));
builder.Services.AddControllers();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<WorkflowDbContext<int>>();
    // Creates the schema only when the database is missing; an existing schema is left as it is.
    db.Database.EnsureCreated();
    // Runs on every start. The script is split at each semicolon, and empty pieces, such as the
    // one after a final semicolon, are skipped.
    foreach (var statement in File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TemplateTables.sql")).Split(';', StringSplitOptions.TrimEntries))
        if (statement.Length > 0)
            db.Database.ExecuteSqlRaw(statement);
}
app.MapControllers();
app.Run();

public partial class Program { }

// Example host: registers the workflow library as a consumer would and serves its API.
// The connection string comes from appsettings.json (ConnectionStrings:Workflow) and can be
// overridden by the environment variable ConnectionStrings__Workflow.
using Microsoft.EntityFrameworkCore;
using Talrenia.Workflow;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.Extensions;
using Talrenia.Workflow.Services;

var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("Workflow")
    ?? "Server=localhost;Database=workflow;User=workflow;Password=workflow";

builder.Services.AddDbContext<WorkflowDbContext<int>>(options =>
    options.UseMySql(connectionString, new MariaDbServerVersion(new Version(10, 11))));
builder.Services.AddScoped<IWorkflowDbContext<int>>(sp => sp.GetRequiredService<WorkflowDbContext<int>>());
builder.Services.AddWorkflowApi<int>();
builder.Services.AddSingleton<IActivityActionHelperConfigurationService<int>, ActivityActionHelperConfigurationService<int>>();
builder.Services.AddScoped<IWorkflowHelper<int>>(sp => new WorkflowHelper<int>(sp.GetRequiredService<IWorkflowDbContext<int>>(), sp,
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<WorkflowHelper<int>>()));
builder.Services.AddControllers();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<WorkflowDbContext<int>>().Database.EnsureCreated();
}
app.MapControllers();
app.Run();

public partial class Program { }

// Example host: registers the workflow library as a consumer would and serves its API.
// The connection string comes from appsettings.json (ConnectionStrings:Workflow) and can be
// overridden by the environment variable ConnectionStrings__Workflow.
var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("Workflow")
    ?? "Server=localhost;Database=workflow;User=workflow;Password=workflow";

builder.Services.AddControllers();

var app = builder.Build();
app.MapControllers();
app.Run();

public partial class Program { }

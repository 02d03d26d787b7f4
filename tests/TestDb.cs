/*
 * Builds contexts on MariaDB 10.11 from the environment's connection string, falling back to a
 * built-in local one. The first context requested with ensureCreated set creates the schema once
 * through a Lazy. Test parallelization is turned off for the assembly, so tests that share this
 * database run one at a time.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Workflow.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Talrenia.Workflow.Tests;

/// <summary>Contexts on the MariaDB database that .ci/run starts (the example host's database).</summary>
public static class TestDb
{
    public static string ConnectionString =>
        Environment.GetEnvironmentVariable("ConnectionStrings__Workflow")
        ?? "Server=localhost;Port=3306;Database=dbo;User=workflow;Password=workflow";

    private static readonly Lazy<bool> Created = new(() =>
    {
        // Passing false keeps schema creation from calling Created.Value again from inside its own
        // factory.
        using var db = NewContext(ensureCreated: false);
        db.Database.EnsureCreated();
        return true;
    });

    public static WorkflowDbContext<int> NewContext(bool ensureCreated = true)
    {
        if (ensureCreated) _ = Created.Value;
        var options = new DbContextOptionsBuilder<WorkflowDbContext<int>>()
            .UseMySql(ConnectionString, new MariaDbServerVersion(new Version(10, 11))).Options;
        return new WorkflowDbContext<int>(options);
    }
}

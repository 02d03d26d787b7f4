/*
 * Smoke test: the host starts under a shared class fixture and answers the workflow route with 404
 * for Customer record 1.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Talrenia.Workflow.Tests;

public class HostTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public HostTests(WebApplicationFactory<Program> factory) => _factory = factory;

    [Fact]
    public async Task Host_starts_and_answers_workflow_route()
    {
        var client = _factory.CreateClient();
        var response = await client.GetAsync("/api/v1/workflow/Customer/1");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}

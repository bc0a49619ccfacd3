using System.Text.Json;

namespace Norromex.Tests;

/// <summary>Each job as a user runs it, through Program against the stand-in.</summary>
public class JobTests
{
    [Fact]
    public async Task Overview_prints_every_pipeline_with_failures_runs_and_approvals()
    {
        await using var stub = await Stub.StartAsync();
        var (exit, output, _) = await Cli.RunAsync(["overview", "sample-org/Web Shop"]);

        Assert.Equal(0, exit);
        var lines = output.Split('\n');
        Assert.Contains("development", lines[1]);
        Assert.Contains("production", lines[1]);
        var checkout = lines.Single(line => line.Contains("Checkout API"));
        Assert.Contains("main #2.0.201 (", checkout);
        Assert.Contains("> main #2.0.202 failed", checkout);
        Assert.Contains("> main #2.0.203 deploying", checkout);
        Assert.Contains("main #20261129.1 > #20261201.2 awaiting approval (+1 more)", lines.Single(line => line.Contains("Storefront")));
        Assert.Contains("Waiting approvals | unknown environment", output);
        Assert.Contains("Reindex", lines.Single(line => line.Contains("302 ")));

        Environment.SetEnvironmentVariable("NORROMEX_PAT", "wrong");
        (exit, output, var error) = await Cli.RunAsync(["overview", "sample-org/Web Shop"]);
        Assert.Equal((1, "", "Azure DevOps rejected the PAT. Check that it is valid for this organization."), (exit, output, error.Trim()));

        (exit, _, error) = await Cli.RunAsync(["overview", "sample org/Web Shop"]);
        Assert.Equal(2, exit);
        Assert.Contains("norromex-cli overview <organization/project>", error);
        Environment.SetEnvironmentVariable("NORROMEX_PAT", null);
        Assert.Equal(2, (await Cli.RunAsync(["overview", "sample-org/Web Shop"])).Exit);
    }

    [Fact]
    public async Task Deployments_prints_every_record_across_pages_as_one_array()
    {
        await using var stub = await Stub.StartAsync();
        var (exit, output, _) = await Cli.RunAsync(["deployments", "sample-org", "Web Shop", "3"]);

        Assert.Equal(0, exit);
        var ids = JsonDocument.Parse(output).RootElement.EnumerateArray().Select(record => record.GetProperty("id").GetInt64()).ToList();
        Assert.Equal(9, ids.Count);
        Assert.Equal(ids.OrderDescending(), ids);

        Environment.SetEnvironmentVariable("NORROMEX_PAT", "wrong");
        (exit, output, var error) = await Cli.RunAsync(["deployments", "sample-org", "Web Shop", "3"]);
        Assert.Equal((1, ""), (exit, output));
        Assert.Contains("rejected the PAT", error);
        Assert.Equal(2, (await Cli.RunAsync(["deployments", "sample-org", "Web Shop", "0"])).Exit);
    }
}

/*
 * Runs each command of the program end to end with Cli.RunAsync against the local server that
 * Stub.StartAsync starts, and checks the exit code, standard output and standard error it gives
 * back. Some runs pass standard input as a second argument to drive the interactive dashboard and
 * the setup. Exit 0 means success, 1 a rejected PAT or a missing item, and 2 a usage error.
 * Several tests set NORROMEX_PAT in the process environment to reach the failure paths, so each
 * test's later assertions depend on the order of its own steps.
 */
using System.Text.Json;

namespace Norromex.Tests;

/// <summary>Each job as a user runs it, through Program against the stand-in.</summary>
public class JobTests
{
    [Fact]
    public async Task Overview_prints_every_pipeline_with_failures_runs_and_approvals()
    {
        await using var stub = await Stub.StartAsync();
        // The result deconstructs to exit code, standard output and standard error.
        var (exit, output, _) = await Cli.RunAsync(["overview", "sample-org/Web Shop"]);

        Assert.Equal(0, exit);
        var lines = output.Split('\n');
        // Both environments are expected in the header row, the second line of output.
        Assert.Contains("development", lines[1]);
        Assert.Contains("production", lines[1]);
        // Each pipeline gets one row with a cell per environment, so all three Checkout API runs
        // are checked on the same line.
        var checkout = lines.Single(line => line.Contains("Checkout API"));
        Assert.Contains("main #2.0.201 (", checkout);
        Assert.Contains("> main #2.0.202 failed", checkout);
        Assert.Contains("> main #2.0.203 deploying", checkout);
        Assert.Contains("main #20261129.1 > #20261201.2 awaiting approval (+1 more)", lines.Single(line => line.Contains("Storefront")));
        // Approvals for an environment outside the workspace are listed under this heading.
        Assert.Contains("Waiting approvals | unknown environment", output);
        Assert.Contains("Reindex", lines.Single(line => line.Contains("302 ")));

        Environment.SetEnvironmentVariable("NORROMEX_PAT", "wrong");
        (exit, output, var error) = await Cli.RunAsync(["overview", "sample-org/Web Shop"]);
        // A rejected PAT gives exit 1, nothing on standard output and a single message on standard
        // error.
        Assert.Equal((1, "", "Azure DevOps rejected the PAT. Check that it is valid for this organization."), (exit, output, error.Trim()));

        (exit, _, error) = await Cli.RunAsync(["overview", "sample org/Web Shop"]);
        // This run still uses the wrong PAT, yet it exits with 2, so the malformed organization is
        // reported as a usage error ahead of the credentials.
        Assert.Equal(2, exit);
        Assert.Contains("norromex-cli overview <organization/project>", error);
        Environment.SetEnvironmentVariable("NORROMEX_PAT", null);
        // With NORROMEX_PAT unset, the exit code is the usage code 2, not 1.
        Assert.Equal(2, (await Cli.RunAsync(["overview", "sample-org/Web Shop"])).Exit);
    }

    [Fact]
    public async Task Deployments_prints_every_record_across_pages_as_one_array()
    {
        await using var stub = await Stub.StartAsync();
        var (exit, output, _) = await Cli.RunAsync(["deployments", "sample-org", "Web Shop", "3"]);

        Assert.Equal(0, exit);
        var ids = JsonDocument.Parse(output).RootElement.EnumerateArray().Select(record => record.GetProperty("id").GetInt64()).ToList();
        // Nine ids means records from every page are joined into one array, and the next check
        // keeps them newest first.
        Assert.Equal(9, ids.Count);
        Assert.Equal(ids.OrderDescending(), ids);

        Environment.SetEnvironmentVariable("NORROMEX_PAT", "wrong");
        (exit, output, var error) = await Cli.RunAsync(["deployments", "sample-org", "Web Shop", "3"]);
        Assert.Equal((1, ""), (exit, output));
        Assert.Contains("rejected the PAT", error);
        // A last argument of 0 is rejected as a usage error.
        Assert.Equal(2, (await Cli.RunAsync(["deployments", "sample-org", "Web Shop", "0"])).Exit);
    }

    [Fact]
    public async Task Approvals_lists_the_builds_waiting_in_an_environment_newest_first()
    {
        await using var stub = await Stub.StartAsync();
        var (exit, output, _) = await Cli.RunAsync(["approvals", "sample-org/Web Shop/production"]);
        Assert.Equal(0, exit);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Waiting approvals | production", lines[0]);
        // The first two lines are the heading and the column header; the first word of each later
        // line is the build id, and 104 comes before 103.
        Assert.Equal(["104", "103"], lines[2..].Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]));

        (exit, output, _) = await Cli.RunAsync(["approvals", "sample-org/Web Shop/production/Shop/Storefront"]);
        Assert.Equal(0, exit);
        Assert.Contains("104       ", output);
        Assert.Contains("103       ", output);
        Assert.Equal("No mapped builds waiting for approval in development.", (await Cli.RunAsync(["approvals", "sample-org/Web Shop/development"])).Output.Trim());
        // Trimmed keeps only the last non-blank line of standard error.
        Assert.Equal((1, "", "Environment \"prod\" was not found in sample-org/Web Shop."), Trimmed(await Cli.RunAsync(["approvals", "sample-org/Web Shop/prod"])));
        Assert.Equal(2, (await Cli.RunAsync(["approvals", "sample-org/Web Shop"])).Exit);
    }

    [Fact]
    public async Task Approve_approves_a_build_and_cancels_the_older_one_waiting_at_the_same_gate()
    {
        await using var stub = await Stub.StartAsync();
        var (exit, output, _) = await Cli.RunAsync(["approve", "sample-org", "104", "--cancel-previous"]);
        Assert.Equal((0, "Approved build 104 at stage DeployProd.\nCancelled older runs: 103."), (exit, output.Trim()));

        // The approval changes the server's data, so a later listing in the same test no longer
        // shows either build.
        Assert.Contains("No mapped builds waiting", (await Cli.RunAsync(["approvals", "sample-org/Web Shop/production"])).Output);
        // Approving 104 again fails because its approval is no longer pending.
        Assert.Equal((1, "", "Build 104 is not waiting for approval."), Trimmed(await Cli.RunAsync(["approve", "sample-org", "104"])));
        // --stage without a value gives a usage error.
        Assert.Equal(2, (await Cli.RunAsync(["approve", "sample-org", "104", "--stage"])).Exit);
    }

    [Fact]
    public async Task Sample_dashboard_shows_details_filters_refreshes_and_ends_on_q()
    {
        // Traced through Dashboard.RunAsync, 2 prints details without redrawing, f pay and r each
        // redraw, x prints only the hint, and q ends. That gives three screens, so the split
        // yields four pieces.
        var (exit, output, _) = await Cli.RunAsync(["--sample"], "2\nf pay\nr\nx\nq\n");

        Assert.Equal(0, exit);
        var screens = output.Split("Norromex overview | Norromex · Sample data");
        Assert.Equal(4, screens.Length);
        Assert.Contains("Customer experience\n   1. Storefront: #1.4.420 success\n   2. Identity API", screens[1]);
        // The countdown depends on the clock, so either 06 or 07 minutes is accepted.
        Assert.Matches(@"Platform services\n   3\. Payments: #1\.4\.422 running \[0[67]:\d\d\]", screens[1]);
        Assert.Contains("    Pre-production: failed\n    Last successful: release/1.4 #1.4.18", screens[1]);
        // Under the pay filter, Payments is renumbered as pipeline 1.
        Assert.Contains("   1. Payments", screens[2]);
        Assert.DoesNotContain("Storefront", screens[2] + screens[3]);
        // The third screen ends with its own hint followed by the hint printed for the unknown
        // command x.
        Assert.EndsWith("or q to quit.\nType a pipeline number for its details, f TEXT to filter pipelines, f to show all, r to refresh or q to quit.\n", screens[3]);
    }

    [Fact]
    public async Task Watch_shows_the_latest_runs_and_loads_them_again_on_r()
    {
        await using var stub = await Stub.StartAsync();
        // The input ends after r without q, and the loop also stops when ReadLine returns null,
        // still with exit 0.
        var (exit, output, _) = await Cli.RunAsync(["watch", "sample-org/Web Shop"], "1\nr\n");

        Assert.Equal(0, exit);
        var screens = output.Split("Norromex overview | sample-org/Web Shop");
        Assert.Equal(3, screens.Length);
        Assert.Matches(@"1\. Checkout API: #2\.0\.203 running / busy \[\d\d:\d\d\]", screens[2]);
        Assert.Contains("3. Storefront: #20261201.2 running / busy", screens[2]);
        // The details of pipeline 1 appear after the first screen, because choosing a number does
        // not redraw.
        Assert.Contains("  development\n    main #2.0.203\n    development: busy", screens[1]);
        Assert.Equal(2, (await Cli.RunAsync(["watch", "sample-org"])).Exit);
    }

    [Fact]
    public async Task First_start_runs_the_setup_and_the_next_opens_the_saved_workspace()
    {
        await using var stub = await Stub.StartAsync();
        // The blank first answer is rejected by the single-choice organization prompt. Then 1, 2
        // and 3 choose the organization, project and environment, the blank line selects all
        // pipelines, and q quits.
        var (exit, output, _) = await Cli.RunAsync([], "\n1\n2\n3\n\nq\n");

        Assert.Equal(0, exit);
        Assert.Contains("Number: Type one number from the list.\nNumber: Project:", output);
        Assert.Contains("  PIPELINE      production\n", output);
        // The setup puts every chosen pipeline in one layout group named Pipelines.
        Assert.Contains("Pipelines\n   1. Checkout API: #2.0.203", output);

        (exit, output, _) = await Cli.RunAsync([], "q\n");
        Assert.Equal(0, exit);
        // The leading newline comes from Show before the title.
        Assert.StartsWith("\nNorromex overview | sample-org/Web Shop\n  PIPELINE      production\n", output);
    }

    private static (int, string, string) Trimmed((int Exit, string Output, string Error) run)
        => (run.Exit, run.Output.Trim(), run.Error.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last().Trim());
}

/*
 * Drives Walkthrough.RunAsync through whole deploy runs with queued keystrokes. Each test then
 * checks console output, the markdown ticket in the output folder, apps.yaml, state.yaml, and the
 * calls the fake Jenkins and Jira received. Each Answer call must follow the walkthrough's prompt
 * order exactly, because a missing or extra answer shifts every later one. Flags such as
 * TriggerOnly, NoTrigger and SkipClipboard are set with with-expressions on Harness.Options.
 */
using static System.ConsoleKey;

namespace Tea.Deploy.Cli.Tests;

public class WalkthroughTests
{
    [Fact]
    public async Task Deploy_to_test_shows_tags_and_state_asks_date_and_saves_ticket()
    {
        using var h = new Harness();
        Directory.CreateDirectory(Path.GetDirectoryName(h.StatePath)!);
        // state.yaml holds the app's current test tag, which the ticket must show as its Test Tag.
        File.WriteAllText(h.StatePath, "spedcdrms:\n  test: Rel_8.40.0.0\n");
        // test env, suggested (latest) tag, the three apps.yaml values, a bad date then a good one, save.
        h.Answer(Enter, Enter, "SPED", "512-555-0100", "Dana", "2026/03/05", "2026-03-05", Enter);

        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms")));

        Assert.Contains("Rel_8.43.6.5  <- latest", h.Output);   // 8.43 sorts above 8.9
        Assert.Contains("Rel_8.40.0.0", h.Output);
        // The slash-separated date is refused with a message and asked again, so the next answer
        // is the one used.
        Assert.Contains("'2026/03/05' is not a valid date in YYYY-MM-DD format.", h.Output);
        // Tickets are written to OutputDir as slug-environment-tag.md.
        var ticket = File.ReadAllText(Path.Combine(h.Dir, "spedcdrms-test-Rel_8.43.6.5.md"));
        Assert.Contains("- **Test Tag:** Rel_8.40.0.0", ticket);
        // Only a date was typed, yet the ticket shows a 18:00 CT time.
        Assert.Contains("- **Timed:** 2026-03-05 18:00 CT", ticket);
        Assert.Contains("- **Phone:** 512-555-0100", ticket);
        // The three typed values are saved to apps.yaml under the app, in camelCase.
        Assert.Contains("contactPhone: 512-555-0100", File.ReadAllText(h.AppsPath));
    }

    [Fact]
    public async Task Missing_tag_triggers_create_tag_job_polls_it_and_trigger_only_exits()
    {
        using var h = new Harness { Jenkins = new FakeJenkins() };
        h.Answer(Enter, DownArrow, Enter, Enter);   // test, hotfix bump, "Yes — trigger"

        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms") with { TriggerOnly = true }));

        var (job, parameters) = Assert.Single(h.Jenkins.Triggered);
        Assert.Equal("Create Tag (Git) MultiApps", job);
        // The tag job gets the release name, the slug as repository, and the branch from the fake
        // repo's main branch.
        Assert.Equal("Rel_8.43.6.6", parameters["Release"]);
        Assert.Equal("spedcdrms", parameters["Repository"]);
        Assert.Equal("main", parameters["Branch"]);
        // FakeJenkins reports build 7 and a successful poll.
        Assert.Contains("Build #7 succeeded.", h.Output);
        Assert.Contains("--trigger-only: exiting", h.Output);
        // TriggerOnly stops after the build, so no ticket is written.
        Assert.Empty(Directory.GetFiles(h.Dir, "*.md"));
    }

    [Fact]
    public async Task A_network_error_while_polling_the_tag_build_is_reported_and_the_run_goes_on()
    {
        // Error makes polling throw while triggering still succeeds. The failure shows only at
        // poll time, and the run still exits 0.
        using var h = new Harness { Jenkins = new FakeJenkins { Error = new HttpRequestException("Connection refused") } };
        h.Answer(Enter, DownArrow, Enter, Enter);

        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms") with { TriggerOnly = true }));

        Assert.Contains("Could not poll build #7: Connection refused", h.Output);
        Assert.Contains("--trigger-only: exiting", h.Output);
    }

    [Fact]
    public async Task No_trigger_skips_the_trigger_prompt()
    {
        using var h = new Harness { Jenkins = new FakeJenkins() };
        // There is one answer fewer than in the trigger test, because NoTrigger removes the
        // trigger prompt and the missing-tag notice.
        h.Answer(Enter, DownArrow, Enter);

        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms") with { NoTrigger = true, TriggerOnly = true }));

        Assert.Empty(h.Jenkins.Triggered);
        Assert.DoesNotContain("does not exist in Bitbucket yet", h.Output);
    }

    [Fact]
    public async Task Jenkins_job_is_auto_detected_into_apps_yaml_and_workspace_delta_files_fill_the_ticket()
    {
        // JobForSlug lets auto-detection find the job. Workspace is keyed by that job and the tag
        // being deployed.
        var jenkins = new FakeJenkins { JobForSlug = "SPED [CDRMS] Build" };
        jenkins.Workspace["SPED [CDRMS] Build|Rel_8.43.6.5"] = ["001_audit.sql", "002_seed.sql"];
        using var h = new Harness { Jenkins = jenkins };
        h.Answer(Enter, Enter, "", "555-0100", "", Enter, Enter);   // Jira key left blank

        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms")));

        var apps = File.ReadAllText(h.AppsPath);
        // The detected job is saved as jenkinsJob even though only the phone was typed.
        Assert.Contains("jenkinsJob: SPED [CDRMS] Build", apps);
        Assert.DoesNotContain("jira:", apps);
        var ticket = File.ReadAllText(Path.Combine(h.Dir, "spedcdrms-test-Rel_8.43.6.5.md"));
        // Delta files keep the order Jenkins listed them in.
        Assert.Contains("Delta files for Rel_8.43.6.5:\n- 001_audit.sql\n- 002_seed.sql", ticket);
    }

    [Fact]
    public async Task Unreachable_jenkins_is_reported_and_the_staging_share_still_fills_the_ticket()
    {
        // With Jenkins failing, files come from ApplicationStagingShare/slug/tag/Database, which
        // the harness points into the temp folder.
        using var h = new Harness { Jenkins = new FakeJenkins { Error = new HttpRequestException("Connection refused") } };
        Directory.CreateDirectory(Path.Combine(h.Dir, "share", "spedcdrms", "Rel_8.43.6.5", "Database"));
        File.WriteAllText(Path.Combine(h.Dir, "share", "spedcdrms", "Rel_8.43.6.5", "Database", "010_share.sql"), "");
        h.Answer(Enter, Enter, "", "555-0100", "", Enter, Enter);

        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms")));

        Assert.Contains("Jenkins unreachable — Connection refused", h.Output);
        Assert.Contains("- 010_share.sql", File.ReadAllText(Path.Combine(h.Dir, "spedcdrms-test-Rel_8.43.6.5.md")));
    }

    [Fact]
    public async Task Jenkins_job_override_is_asked_first_and_the_staging_share_is_the_fallback()
    {
        using var h = new Harness { Jenkins = new FakeJenkins() };
        // apps.yaml is already complete, so no value prompts appear and four answers suffice.
        File.WriteAllText(h.AppsPath, "overrides:\n  spedcdrms:\n    jira: SPED\n    contactPhone: '1'\n    businessContact: B\n");
        Directory.CreateDirectory(Path.Combine(h.Dir, "share", "spedcdrms", "Rel_8.43.6.5", "Database"));
        File.WriteAllText(Path.Combine(h.Dir, "share", "spedcdrms", "Rel_8.43.6.5", "Database", "010_share.sql"), "");
        h.Answer(Enter, Enter, Enter, Enter);

        // The override is the only job asked for workspace files. It has nothing scripted, so the
        // share supplies the one file.
        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms") with { JenkinsJobOverride = "Nightly" }));

        Assert.Equal(["Nightly"], h.Jenkins.WorkspaceJobsAsked);
        Assert.Contains("Found 1 delta file(s) from file share.", h.Output);
        Assert.Contains("- 010_share.sql", File.ReadAllText(Path.Combine(h.Dir, "spedcdrms-test-Rel_8.43.6.5.md")));
    }

    [Fact]
    public async Task Copy_to_clipboard_pipes_the_ticket_through_clip_on_path()
    {
        using var h = new Harness();
        var bin = Directory.CreateDirectory(Path.Combine(h.Dir, "bin")).FullName;
        var clipFile = Path.Combine(h.Dir, "clipboard.txt");
        // A shell script named clip copies its standard input to clipboard.txt, so the test can
        // read what was piped. Writing it and setting Unix file modes needs a Unix-like system.
        File.WriteAllText(Path.Combine(bin, "clip"), $"#!/bin/sh\ncat > '{clipFile}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "clip"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The bin folder goes first on PATH so this clip is found before any other, and the old
        // PATH is restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            // Down then Enter on the last menu picks the clipboard option instead of the first
            // choice.
            h.Answer(Enter, Enter, "", "", "", Enter, DownArrow, Enter);
            Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms") with { SkipClipboard = false }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.Contains("Copied to clipboard.", h.Output);
        Assert.StartsWith("# [spedcdrms] TEST deploy of Rel_8.43.6.5", File.ReadAllText(clipFile));
        Assert.False(File.Exists(h.AppsPath));   // nothing typed: no entry is seeded
    }

    [Fact]
    public async Task Prod_jira_ticket_links_to_the_test_ticket_and_is_saved_in_state_yaml()
    {
        using var h = new Harness { Jira = new FakeJira() };
        Directory.CreateDirectory(Path.GetDirectoryName(h.StatePath)!);
        // state.yaml holds the tag on test and its ticket DOS-1, which the prod ticket must link
        // to.
        File.WriteAllText(h.StatePath, "spedcdrms:\n  test: Rel_8.43.6.4\n  test-ticket: DOS-1\n");
        File.WriteAllText(h.AppsPath, "overrides:\n  spedcdrms:\n    jira: SPED\n    contactPhone: '1'\n    businessContact: B\n");
        h.Answer(DownArrow, Enter, Enter, Enter, DownArrow, DownArrow, DownArrow, Enter);   // prod, tag on test, date, "Create Jira ticket"

        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("spedcdrms")));

        var request = Assert.Single(h.Jira.Created);
        // The request carries the issue type, the current user as assignee, and the test tag in a
        // custom field.
        Assert.Equal("10159", request.IssueTypeId);
        Assert.Equal("acc-1", request.AssigneeAccountId);
        Assert.Equal("Rel_8.43.6.4", request.CustomFields["customfield_11220"]);
        // DOS-41 comes from FakeJira's numbering, linked to DOS-1 as relates to.
        Assert.Equal(("DOS-41", "DOS-1", "relates to"), Assert.Single(h.Jira.Links));
        var state = (await StateFile.ReadAsync(h.StatePath))["spedcdrms"];
        Assert.Equal("DOS-41", state.ProdTicket);
        // Saving the prod ticket must keep the existing test ticket.
        Assert.Equal("DOS-1", state.TestTicket);
        // Creating the Jira ticket writes no markdown file.
        Assert.Empty(Directory.GetFiles(h.Dir, "*.md"));
    }

    [Fact]
    public async Task Pick_offers_only_apps_active_in_the_last_30_days()
    {
        using var h = new Harness();
        h.Answer(Enter, DownArrow, DownArrow, DownArrow, Enter);   // pick spedcdrms, then Cancel

        Assert.Equal(0, await Walkthrough.RunAsync(h.Options("--pick")));

        Assert.Contains("Selected: spedcdrms", h.Output);
        // oldapp changed 90 days before Now, outside the window, so it is never listed.
        Assert.DoesNotContain("oldapp", h.Output);
        Assert.Contains("Cancelled.", h.Output);
    }

    [Fact]
    public async Task Input_mistakes_end_with_the_codes_own_message()
    {
        using (var h = new Harness(credentials: false))
        {
            // Without a credentials file the run ends with exit code 1 before any prompt.
            Assert.Equal(1, await Walkthrough.RunAsync(h.Options("spedcdrms")));
            Assert.Contains("Missing required credentials (JIRA_EMAIL, BB_PASS).", h.Output);
        }

        using (var h = new Harness())
        {
            // The slug is not among the fake's repos.
            Assert.Equal(1, await Walkthrough.RunAsync(h.Options("nosuchapp")));
            Assert.Contains("Unknown repo: nosuchapp", h.Output);
        }

        using (var h = new Harness())
        {
            h.Answer(Enter, DownArrow, DownArrow, DownArrow, Enter, "8.43.6.7");   // test, "Custom tag…"
            Assert.Equal(1, await Walkthrough.RunAsync(h.Options("spedcdrms")));
            // A custom tag without the Rel_ prefix is rejected and the run exits with 1.
            Assert.Contains("'8.43.6.7' doesn't match Rel_X.Y.Z.N pattern.", h.Output);
        }
    }
}

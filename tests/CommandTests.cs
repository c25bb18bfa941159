/*
 * Runs the top-level commands end to end. Program.Main prints help and version, SetupCommand
 * writes the credentials file, CheckCommand reports key sources and probes each service, and
 * TagMathCommand computes tag suggestions. Each command gets a Harness and client factories, so
 * the only HTTP traffic is a real JiraClient talking to a refusing StubHandler.
 */
using System.Net;
using static System.ConsoleKey;

namespace Tea.Deploy.Cli.Tests;

public class CommandTests
{
    [Fact]
    public async Task Program_prints_the_help_and_the_version()
    {
        // Help and version are written to the process's standard output, not the test console.
        // Stdout is swapped for a StringWriter and restored in finally, so a failed assertion
        // cannot leave later tests writing into it.
        var original = System.Console.Out;
        var writer = new StringWriter();
        System.Console.SetOut(writer);
        try
        {
            Assert.Equal(0, await Program.Main(["/?"]));
            Assert.Equal(0, await Program.Main(["-v"]));
        }
        finally
        {
            System.Console.SetOut(original);
        }

        Assert.Contains("DEPLOY FLAGS", writer.ToString());
        Assert.EndsWith($"tea-deploy {HelpText.ToolVersion}", writer.ToString().TrimEnd());
    }

    [Fact]
    public async Task Setup_writes_the_answers_keeps_other_keys_and_blank_secrets()
    {
        using var h = new Harness(credentials: false);
        var path = Path.Combine(h.Dir, "sub", "tea.env.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """{"BB_PASS":"old-pass","TEA_PWD":"keep-me"}""");
        // Each Enter leaves a secret blank. That keeps the file's old-pass for BB_PASS and leaves
        // JENKINS_TOKEN unset. TEA_PWD is never asked and must survive the rewrite.
        h.Answer("me@example.com", Enter, "https://jira.test", "jira-tok", Enter, "TEA\\me");

        Assert.Equal(0, await SetupCommand.RunAsync(h.Console, path));

        var saved = await TeaConfigLoader.LoadAsync(path);
        Assert.Equal(("me@example.com", "old-pass", "jira-tok", "keep-me"), (saved.JIRA_EMAIL, saved.BB_PASS, saved.JIRA_API_TOKEN, saved.TEA_PWD));
        Assert.Null(saved.JENKINS_TOKEN);
        // The typed Jira token must not be echoed.
        Assert.DoesNotContain("jira-tok", h.Output);
        Assert.Contains("minimum credentials (JIRA_EMAIL, BB_PASS) are present", h.Output);
    }

    [Fact]
    public async Task Check_lists_sources_and_fails_when_a_service_refuses()
    {
        using var h = new Harness();
        var refusing = new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized));

        // Bitbucket answers through the fake, every Jira request gets 401, and Jenkins is absent.
        // One refusing service is enough to make the exit code 1.
        var code = await CheckCommand.RunAsync(h.Console, h.EnvPath, _ => h.Bitbucket,
            _ => new JiraClient("http://jira.test", "me", "bad", refusing), _ => null);

        Assert.Equal(1, code);
        // The table shows each key's ConfigSource instead of its value, so the file's email must
        // not appear.
        Assert.Matches(@"JIRA_EMAIL\s*│\s*ConfigFile", h.Output);
        Assert.Matches(@"JENKINS_TOKEN\s*│\s*NotSet", h.Output);
        Assert.DoesNotContain("dev@example.com", h.Output);
        Assert.Contains("OK Bitbucket Cloud", h.Output);
        Assert.Contains("Authentication failed for Jira Cloud", h.Output);
        Assert.Contains("Jenkins: not configured", h.Output);
    }

    [Fact]
    public async Task Tagmath_prefers_jira_tags_over_state_yaml_unless_told_not_to()
    {
        using var h = new Harness { Jira = new FakeJira() };
        h.Jira.Deployed["spedcdrms"] = new JiraDeployedTags("Rel_8.43.6.5", null, null);
        Directory.CreateDirectory(Path.GetDirectoryName(h.StatePath)!);
        File.WriteAllText(h.StatePath, "spedcdrms:\n  test: Rel_8.43.6.4\n  prod: Rel_8.40.0.0\n");

        Assert.Equal(0, await TagMathCommand.RunAsync(h.Console, h.EnvPath, h.StatePath, Harness.Now, false, _ => h.Bitbucket, _ => h.Jira));
        Assert.Matches(@"spedcdrms\s*│\s*Rel_8.43.6.5\s*│\s*Rel_8.43.6.6\s*│\s*Rel_8.44.0.0\s*│\s*Rel_8.43.6.5\s*│\s*Rel_8.40.0.0\s*│\s*-", h.Output);
        // oldapp was last updated 90 days before Now, so it is left out.
        Assert.DoesNotContain("oldapp", h.Output);

        using var plain = new Harness { Jira = h.Jira };
        // Passing true ignores Jira, so the test column falls back to state.yaml's Rel_8.43.6.4.
        Assert.Equal(0, await TagMathCommand.RunAsync(plain.Console, plain.EnvPath, h.StatePath, Harness.Now, true, _ => plain.Bitbucket, _ => plain.Jira));
        Assert.Matches(@"Rel_8.44.0.0\s*│\s*Rel_8.43.6.4\s*│\s*Rel_8.40.0.0", plain.Output);
    }
}

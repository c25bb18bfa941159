/*
 * Checks the pure rules: tag parsing and the suggestions TagMath derives from the latest tag and
 * saved state. It also covers the YAML shapes of state.yaml and apps.yaml, and the precedence the
 * config loader gives the session environment over the file.
 */
namespace Tea.Deploy.Cli.Tests;

public class RuleTests
{
    /// <summary>
    /// Only a capital-R Rel_ prefix with four dot-separated whole numbers parses. A part as large
    /// as 99999999999 is rejected.
    /// </summary>
    [Theory]
    [InlineData("Rel_8.43.6.5", true)]
    [InlineData("Rel_8.43.6", false)]
    [InlineData("Rel_8.43.6.5.1", false)]
    [InlineData("rel_8.43.6.5", false)]
    [InlineData("Rel_8.43.6.x", false)]
    [InlineData("Rel_8.44-beta", false)]
    [InlineData("Rel_99999999999.0.0.0", false)]
    public void Parse_takes_exactly_four_whole_numbers(string raw, bool valid)
    {
        var tag = TagMath.Parse(raw);
        Assert.Equal(valid, tag is not null);
        if (valid) Assert.Equal((8, 43, 6, 5), (tag!.Major, tag.Minor, tag.Patch, tag.Hotfix));
    }

    [Fact]
    public void Suggest_promotes_the_test_tag_and_bumps_from_the_latest()
    {
        var latest = TagMath.Parse("Rel_8.43.6.5")!;
        var state = new ReleaseState { Test = "Rel_8.42.0.1" };

        // Test is offered the latest tag and prod the tag now on test. Training, with empty state,
        // is offered nothing.
        Assert.Equal("Rel_8.43.6.5", TagMath.Suggest("test", latest, state).Suggested!.Name);
        Assert.Equal("Rel_8.42.0.1", TagMath.Suggest("prod", latest, state).Suggested!.Name);
        Assert.Null(TagMath.Suggest("training", latest, new ReleaseState()).Suggested);
        var (_, hotfix, minor) = TagMath.Suggest("prod", latest, state);
        Assert.Equal("Rel_8.43.6.6", hotfix.Name);
        Assert.Equal("Rel_8.44.0.0", minor.Name);
    }

    [Fact]
    public async Task State_yaml_keeps_hyphenated_ticket_keys_and_apps_yaml_camel_case()
    {
        var dir = Directory.CreateTempSubdirectory("tea-yaml").FullName;
        var statePath = Path.Combine(dir, "release", "state.yaml");
        // Writing must create the missing release folder and use hyphenated keys, leaving out
        // unset fields, exactly as the text below shows.
        await StateFile.WriteAsync(statePath, new() { ["app"] = new ReleaseState { Test = "Rel_1.0.0.0", TrainingTicket = "DOS-9" } });

        Assert.Equal("app:\n  test: Rel_1.0.0.0\n  training-ticket: DOS-9\n", File.ReadAllText(statePath).ReplaceLineEndings("\n"));
        Assert.Equal("DOS-9", (await StateFile.ReadAsync(statePath))["app"].TrainingTicket);
        // A missing state file reads as empty rather than failing.
        Assert.Empty(await StateFile.ReadAsync(Path.Combine(dir, "missing.yaml")));

        var appsPath = Path.Combine(dir, "apps.yaml");
        // apps.yaml keys are camelCase, and the quoted '1' stays a string.
        File.WriteAllText(appsPath, "overrides:\n  app:\n    jira: APP\n    contactPhone: '1'\n    businessContact: B\n");
        var apps = await AppsConfigFile.ReadAsync(appsPath);
        Assert.Equal("1", apps.Overrides["app"].ContactPhone);
        // Nothing blank: no prompt, and the held instance comes back so later edits persist.
        Assert.Same(apps.Overrides["app"], await AppsConfigFile.PromptForMissingAsync(new Spectre.Console.Testing.TestConsole(), apps, "app", appsPath));
        // DefaultPath puts apps.yaml beside the credentials file.
        Assert.Equal(Path.Combine(dir, "apps.yaml"), AppsConfigFile.DefaultPath(Path.Combine(dir, "tea.env.json")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Config_takes_the_session_environment_over_the_file()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("tea-cfg").FullName, "tea.env.json");
        File.WriteAllText(path, """{"JIRA_EMAIL":"file@example.com","BB_PASS":"file-pass","TEA_UID":"TEA\\jdoe"}""");
        // This variable is process-wide, so it is cleared in finally to keep other tests seeing
        // the file value.
        Environment.SetEnvironmentVariable("BB_PASS", "session-pass");
        try
        {
            var (env, sources) = await TeaConfigLoader.LoadWithSourcesAsync(path);

            Assert.Equal("session-pass", env.BB_PASS);
            Assert.Equal("file@example.com", env.JIRA_EMAIL);
            Assert.Equal(ConfigSource.SessionEnv, sources["BB_PASS"]);
            Assert.Equal(ConfigSource.ConfigFile, sources["JIRA_EMAIL"]);
            // A key found nowhere is NotSet and keeps its declared default, which for
            // JIRA_API_TOKEN is the empty string.
            Assert.Equal(ConfigSource.NotSet, sources["JIRA_API_TOKEN"]);
            Assert.Equal("", env.JIRA_API_TOKEN);
            Assert.True(TeaConfigLoader.HasMinimumCredentials(env));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BB_PASS", null);
        }

        // A missing file contributes no values, so without those keys in the environment the
        // credential check fails.
        Assert.False(TeaConfigLoader.HasMinimumCredentials(await TeaConfigLoader.LoadAsync(path + ".missing")));
    }
}

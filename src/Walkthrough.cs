/*
 * Runs the interactive deploy walkthrough in a fixed sequence. It loads credentials, lists repos
 * from Bitbucket, lists the chosen repo's Rel_* tags, reads the per-app deployed-tag state, and
 * asks for a target environment and tag. It can trigger the Jenkins tag-creation job and
 * auto-detect delta files. It then renders a ticket and saves it, copies it, or creates it in
 * Jira. The Bitbucket, Jenkins and Jira clients are created once at the start, shared by every
 * step, and disposed in a single finally block. Each early exit returns 0 for a user cancel and 1
 * for a failure.
 */
using Spectre.Console;

namespace Tea.Deploy.Cli;

internal static class Walkthrough
{
    /// <summary>
    /// Expression-bodied, so the environment is read again on every access; the value comes from
    /// JENKINS_URL or the fallback passed to ClientHttp.BaseUrlFromEnv.
    /// </summary>
    internal static string JenkinsBaseUrl => ClientHttp.BaseUrlFromEnv("JENKINS_URL", "http://jenkins.example:8080");
    /// <summary>
    /// The same job name is used both to start the build and to poll its status, so the two always
    /// refer to the same Jenkins job.
    /// </summary>
    private const string CreateTagJob = "Create Tag (Git) MultiApps";

    /// <summary>
    /// Returns the process exit code: 0 when the flow completes or the user cancels, 1 on missing
    /// credentials, unreachable Bitbucket, unknown slug, no tags, a bad custom tag or a failed Jira
    /// create.
    /// </summary>
    public static async Task<int> RunAsync(WalkthroughOptions opt)
    {
        var console = opt.Console;

        console.Write(new Rule("[bold cyan]tea-deploy[/]").RuleStyle("cyan"));
        console.MarkupLine("[grey]Interactive CLI for the Northwind SCM-Instructions release workflow[/]");
        console.WriteLine();

        // ── Step 0: check setup ──────────────────────────────────────────
        var env = await TeaConfigLoader.LoadAsync(opt.EnvConfigPath);
        // This check runs before any client exists, so returning here needs no disposal.
        if (!TeaConfigLoader.HasMinimumCredentials(env))
        {
            console.MarkupLine("[red]Missing required credentials (JIRA_EMAIL, BB_PASS).[/]");
            console.MarkupLine("Run [cyan]tea-deploy --setup[/] or set the variables in your environment.");
            return 1;
        }

        console.MarkupLine($"[green]OK[/] config loaded ([cyan]{env.JIRA_EMAIL}[/])");
        console.WriteLine();

        // A factory in the options replaces the default client, which is built from JIRA_EMAIL and
        // BB_PASS. The client is created outside the try, but the finally below still disposes it.
        var bb = (opt.BitbucketClientFactory ?? DefaultBitbucketFactory)(env);

        // Jenkins client: use the factory if provided (tests), otherwise build
        // one only when JENKINS_TOKEN is present. Without it we silently skip
        // the missing-tag-trigger prompt and the build-parameter auto-discovery.
        IJenkinsClient? jenkins = null;
        if (opt.JenkinsClientFactory is not null)
        {
            jenkins = opt.JenkinsClientFactory(env);
        }
        else if (!string.IsNullOrWhiteSpace(env.JENKINS_TOKEN))
        {
            var jenkinsUsername = JenkinsClient.StripDomain(env.TEA_UID);
            jenkins = new JenkinsClient(JenkinsBaseUrl, jenkinsUsername, env.JENKINS_TOKEN);
        }

        // There is no default Jira client: without a factory, jiraTicket stays null and the Jira
        // actions are never offered in step 12.
        var jiraTicket = opt.JiraTicketClientFactory?.Invoke(env);
        string? jiraAccountId = null;
        if (jiraTicket is not null)
        {
            try
            {
                // A failed lookup leaves jiraAccountId null, and that null is passed as-is to
                // BuildJiraRequest later.
                jiraAccountId = await jiraTicket.GetCurrentUserAccountIdAsync();
            }
            catch
            {
                // Non-fatal — ticket creation will be skipped if this fails at that point too
            }
        }

        // The finally disposes every client on every return path below, including the early
        // returns for cancels and errors.
        try
        {
            // Pre-resolve --slug if passed; later prompts check this.
            var slugArg = opt.Args.FirstOrDefault(a => !a.StartsWith("--"));

            // ── Step 1: load apps.yaml (deployer-managed team config) ───
            var appsPath = opt.AppsConfigPathOverride ?? AppsConfigFile.DefaultPath(opt.EnvConfigPath);
            // appsConfig is read once here. Step 7 and the Jenkins auto-detect later modify it and
            // write it back to this same path.
            var appsConfig = await AppsConfigFile.ReadAsync(appsPath);

            // ── Step 2: pick repo ────────────────────────────────────────
            List<BitbucketRepo> repos;
            try
            {
                // Only HTTP and timeout failures are caught (HttpClient reports timeouts as
                // TaskCanceledException). Any other exception leaves RunAsync after the finally
                // runs.
                repos = await console.Status().Spinner(Spinner.Known.Dots).StartAsync(
                    "Listing apps from Bitbucket workspace [cyan]examplehub[/]...",
                    async _ => await bb.ListReposAsync());
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                PrintFriendly(console, ex, "Bitbucket Cloud", "https://api.bitbucket.org", requiresVpn: false);
                return 1;
            }

            string slug;
            if (!string.IsNullOrEmpty(slugArg))
            {
                // The match ignores case, but slug is then taken from the repo itself. For
                // example, typing "myapp" selects the repo's own spelling, such as "MyApp", for
                // every later call.
                var picked = repos.FirstOrDefault(r => string.Equals(r.Slug, slugArg, StringComparison.OrdinalIgnoreCase));
                if (picked is null)
                {
                    console.MarkupLine($"[red]Unknown repo:[/] {Markup.Escape(slugArg)}");
                    console.MarkupLine("[grey]Run without arguments to pick from a list.[/]");
                    return 1;
                }

                slug = picked.Slug;
            }
            else
            {
                // Only surface apps with recent activity. apps.yaml override no
                // longer forces an app in — overrides are cosmetic context (Jira
                // key, business contact) and shouldn't bring back inactive repos.
                var activeCutoff = opt.UtcNow.AddDays(-30);
                // A null UpdatedOn counts as DateTime.MinValue. Such repos always fall before the
                // cutoff and sort last in the fallback list.
                var candidates = repos
                    .Where(r => (r.UpdatedOn ?? DateTime.MinValue) >= activeCutoff)
                    .OrderByDescending(r => r.UpdatedOn ?? DateTime.MinValue)
                    .ToList();
                if (candidates.Count == 0)
                {
                    // Edge: workspace has no recently-updated repos. Fall back
                    // to the full sorted list so the user is never stuck.
                    candidates = repos.OrderByDescending(r => r.UpdatedOn ?? DateTime.MinValue).ToList();
                }

                var prompt = new SelectionPrompt<BitbucketRepo>()
                    .Title("[yellow]Pick the app to deploy[/]  [grey](active in last 30 days)[/]")
                    .PageSize(15)
                    .HighlightStyle(new Style(Color.Cyan1))
                    .UseConverter(r =>
                    {
                        // When the slug has no override, ov is null and the Jira column is blank.
                        // Slug is padded to 28 characters and the Jira part to 14 so rows line up.
                        appsConfig.Overrides.TryGetValue(r.Slug, out var ov);
                        var jira = ov?.Jira is { } j ? $" Jira:{j}" : "";
                        var stamp = r.UpdatedOn?.ToString("yyyy-MM-dd") ?? "?";
                        return $"{r.Slug,-28}{jira,-14}  updated {stamp}";
                    });
                prompt.AddChoices(candidates);
                var selected = console.Prompt(prompt);
                slug = selected.Slug;
            }

            console.MarkupLine($"Selected: [cyan]{slug}[/]");
            console.WriteLine();

            // ── Step 3: list release tags ───────────────────────────────
            List<ReleaseTag> allTags;
            try
            {
                allTags = await console.Status().Spinner(Spinner.Known.Dots).StartAsync(
                    $"Fetching Rel_* tags for [cyan]{slug}[/]...",
                    async _ => await bb.ListReleaseTagsAsync(slug, 200));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                PrintFriendly(console, ex, "Bitbucket Cloud", "https://api.bitbucket.org", requiresVpn: false);
                return 1;
            }

            // The tag list is non-empty past this point, which is what lets First() below run
            // without a guard.
            if (allTags.Count == 0)
            {
                console.MarkupLine($"[red]No Rel_* tags found for {slug}.[/] Cannot suggest a deploy tag.");
                return 1;
            }

            // Sorted newest first by ReleaseTagComparer rather than by name or date, so latest is
            // the highest release according to that comparer.
            var sortedTags = allTags
                .OrderByDescending(t => t, ReleaseTagComparer.Instance)
                .ToList();

            var latest = sortedTags.First();

            // ── Step 4: read state.yaml ─────────────────────────────────
            var allState = await StateFile.ReadAsync(opt.StateFilePath);
            // A slug with no entry in state.yaml gets a fresh ReleaseState. Any field that is null
            // shows as "(unknown)" in the table.
            var state = allState.TryGetValue(slug, out var s) ? s : new ReleaseState();

            console.Write(new Rule($"[cyan]{slug}[/]").LeftJustified().RuleStyle("grey"));
            console.MarkupLine($"[grey]Repo:[/]    bitbucket.org/examplehub/[cyan]{slug}[/]");
            console.MarkupLine($"[grey]Tags:[/]    {sortedTags.Count} matching Rel_*");
            console.WriteLine();

            // Tag preview — top 5
            var tagTable = new Table()
                .Border(TableBorder.Rounded)
                .BorderColor(Color.Grey)
                .AddColumn("[grey]Tag[/]")
                .AddColumn("[grey]Date[/]")
                .AddColumn("[grey]Commit[/]");
            foreach (var t in sortedTags.Take(5))
            {
                var nameStyled = t.Name == latest.Name
                    ? $"[bold cyan]{t.Name}[/]  [grey]<- latest[/]"
                    : t.Name;
                // Shortens the hash to at most 7 characters. A 40-character hash shows its first
                // 7, a 3-character value shows whole, and a null hash shows empty.
                var commitShort = t.CommitHash is { } h ? h[..Math.Min(7, h.Length)] : "";
                tagTable.AddRow(nameStyled, t.Date?.ToString("yyyy-MM-dd") ?? "?", commitShort);
            }

            console.MarkupLine("[bold]Recent Rel_* tags[/] (top 5):");
            console.Write(tagTable);
            console.WriteLine();

            // State table
            var stateTable = new Table()
                .Border(TableBorder.Rounded)
                .BorderColor(Color.Grey)
                .AddColumn("[grey]env[/]")
                .AddColumn("[grey]currently deployed[/]");
            stateTable.AddRow("test", state.Test ?? "[grey](unknown)[/]");
            stateTable.AddRow("prod", state.Prod ?? "[grey](unknown)[/]");
            stateTable.AddRow("training", state.Training ?? "[grey](unknown)[/]");

            console.MarkupLine($"[bold]State[/] (from [grey]{Markup.Escape(opt.StateFilePath)}[/]):");
            console.Write(stateTable);
            console.WriteLine();

            // ── Step 5: target env ──────────────────────────────────────
            var envChoice = console.Prompt(
                new SelectionPrompt<string>()
                    .Title("[yellow]Which environment are you deploying to?[/]")
                    .AddChoices("test", "prod", "training", "Cancel"));

            // Cancel here is not an error, so it returns 0.
            if (envChoice == "Cancel")
            {
                console.MarkupLine("[grey]Cancelled.[/]");
                return 0;
            }

            // ── Step 6: pick the tag (Specific / CustomEntry / Cancel) ───
            var (suggested, hotfixTag, minorTag) = TagMath.Suggest(envChoice, latest, state);

            // Build the tag choice list. Order matters: most likely option first.
            var tagChoices = new List<TagChoice>();
            // The hint depends on the environment: for test the suggestion is the latest tag, and
            // for prod or training it is the tag currently in test.
            if (suggested is not null)
            {
                var hint = envChoice == "test" ? "[green](latest, ready to deploy)[/]" : "[green](currently in test, ready to promote)[/]";
                tagChoices.Add(new TagChoice($"{suggested.Name}  {hint}", suggested, TagChoiceKind.Specific));
            }

            // When suggested is null the comparison is true, so latest is always offered. When
            // suggested equals latest, it is listed only once.
            if (latest.Name != suggested?.Name)
            {
                tagChoices.Add(new TagChoice($"{latest.Name}  [grey](latest from Bitbucket)[/]", latest, TagChoiceKind.Specific));
            }

            tagChoices.Add(new TagChoice($"{hotfixTag.Name}  [grey](hotfix bump from latest)[/]", hotfixTag, TagChoiceKind.Specific));
            tagChoices.Add(new TagChoice($"{minorTag.Name}  [grey](minor bump from latest)[/]", minorTag, TagChoiceKind.Specific));
            tagChoices.Add(new TagChoice("[grey]Custom tag…[/]", null, TagChoiceKind.CustomEntry));
            tagChoices.Add(new TagChoice("[grey]Cancel[/]", null, TagChoiceKind.Cancel));

            var tagPrompt = new SelectionPrompt<TagChoice>()
                .Title($"[yellow]Which tag do you want to deploy to[/] [cyan]{envChoice}[/][yellow]?[/]")
                .UseConverter(c => c.Label);
            tagPrompt.AddChoices(tagChoices);

            var chosen = console.Prompt(tagPrompt);

            ReleaseTag releaseTag;
            // The default branch handles Specific. Every Specific choice above was built with a
            // non-null tag, which is why the null-forgiving access is valid.
            switch (chosen.Kind)
            {
                case TagChoiceKind.CustomEntry:
                {
                    var raw = console.Ask<string>("[yellow]?[/] Enter custom tag (e.g. [grey]Rel_8.43.6.5[/]):");
                    // An unparseable custom tag ends the run with 1. Unlike the date prompt below,
                    // this prompt is not retried.
                    var parsed = TagMath.Parse(raw);
                    if (parsed is null)
                    {
                        console.MarkupLine($"[red]'{Markup.Escape(raw)}' doesn't match Rel_X.Y.Z.N pattern.[/]");
                        return 1;
                    }

                    releaseTag = parsed;
                    break;
                }

                case TagChoiceKind.Cancel:
                    console.MarkupLine("[grey]Cancelled.[/]");
                    return 0;

                default:
                    releaseTag = chosen.Tag!;
                    break;
            }

            console.MarkupLine($"Tag: [cyan]{releaseTag.Name}[/]");
            console.WriteLine();

            // ── Step 6.5 (optional): trigger Create Tag (Git) if missing ─
            var tagAlreadyExists = allTags.Any(t => t.Name == releaseTag.Name);
            // The trigger is offered only when it is not disabled, a Jenkins client exists, and
            // the tag is missing. Otherwise the flow goes straight on.
            if (!opt.NoTrigger && jenkins is not null && !tagAlreadyExists)
            {
                console.MarkupLine($"[yellow]Note:[/] [cyan]{Markup.Escape(releaseTag.Name)}[/] does not exist in Bitbucket yet.");
                var triggerChoice = console.Prompt(
                    new SelectionPrompt<string>()
                        .Title($"[yellow]Trigger \"{CreateTagJob}\" to push [cyan]{Markup.Escape(releaseTag.Name)}[/] to Bitbucket?[/]")
                        .AddChoices("Yes — trigger the tag creation job now", "No — I'll push the tag manually then re-run", "Cancel"));

                // Choices are matched by their leading word, so renaming a label must keep the
                // "Cancel", "Yes" and "No" prefixes.
                if (triggerChoice.StartsWith("Cancel"))
                {
                    console.MarkupLine("[grey]Cancelled.[/]");
                    return 0;
                }

                if (triggerChoice.StartsWith("Yes"))
                {
                    // The branch comes from the chosen repo's MainBranch, or "main" when none is
                    // reported.
                    var branch = repos.FirstOrDefault(r => r.Slug == slug)?.MainBranch ?? "main";
                    // Trigger or polling failures are reported inside the call and never stop the
                    // walkthrough.
                    await TriggerTagCreationAsync(console, jenkins, slug, branch, releaseTag.Name, env.JIRA_EMAIL);
                }
                else
                {
                    console.MarkupLine("[grey]Continuing without triggering. Re-run after the tag is pushed.[/]");
                }

                console.WriteLine();
            }

            // Exits after the tag step whether or not a build was triggered, so no state or file
            // is written.
            if (opt.TriggerOnly)
            {
                console.MarkupLine("[grey]--trigger-only: exiting without rendering a ticket.[/]");
                return 0;
            }

            // ── Step 7: ensure apps.yaml has the slug ───────────────────
            // Prompt only for missing extras; never create a new override entry for one
            // field alone (the "silent auto-seed" the design contract forbids).
            var appOverride = await AppsConfigFile.PromptForMissingAsync(console, appsConfig, slug, appsPath);
            console.WriteLine();

            // Auto-detect Jenkins build-parameter job name from JenkinsFile lastBuild
            if (jenkins is not null && string.IsNullOrWhiteSpace(appOverride.JenkinsJob) && string.IsNullOrWhiteSpace(appOverride.Jira))
            {
                string? discovered = null;
                try
                {
                    discovered = await jenkins.FindJobForSlugAsync(slug);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    console.MarkupLine($"[yellow]Jenkins unreachable — {Markup.Escape(ex.Message)}[/]");
                }

                if (discovered is not null)
                {
                    // Records the discovered job and rewrites apps.yaml, so a later run finds
                    // JenkinsJob set and skips discovery.
                    appOverride.JenkinsJob = discovered;
                    await AppsConfigFile.WriteAsync(appsPath, appsConfig);
                    console.MarkupLine($"[grey]Auto-detected Jenkins job: [cyan]{Markup.Escape(discovered)}[/] (saved to apps.yaml)[/]");
                }
            }

            // ── Step 8+10: target date + delta files ────────────────────
            // Default date = today + 2 days. The release process needs at least a
            // 48-hour lead time, so anchoring the prompt at that floor saves the user
            // from typing the same value every time. They can still override.
            var defaultDate = opt.UtcNow.AddDays(2).ToString("yyyy-MM-dd");
            DateTime date;
            while (true)
            {
                var raw = console.Prompt(
                    new TextPrompt<string>("[yellow]?[/] Deployment date ([grey]YYYY-MM-DD[/]):")
                        .DefaultValue(defaultDate));
                // Exact format with the invariant culture. Inputs like "2024-1-5" or "12/01/2024"
                // fail and the loop asks again, so the loop exits only with a parsed date.
                if (DateTime.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                {
                    break;
                }

                console.MarkupLine($"[red]'{Markup.Escape(raw)}' is not a valid date in YYYY-MM-DD format.[/]");
            }

            console.MarkupLine($"[grey]Timed for {date:yyyy-MM-dd} 18:00 CT (per the standing 6 PM rule).[/]");
            console.WriteLine();

            // Try to auto-detect delta files (DB scripts only — Code files are verbose
            // and already listed in the staging share).
            var priorTag = envChoice switch
            {
                "prod"     => state.Prod,     // delta vs current prod
                "training" => state.Training,
                _          => null,           // test: all files for this tag
            };

            // A null result means neither strategy found files. DatabaseInstructions is then null
            // and the renderer receives no delta list.
            var deltaFiles = await ResolveDeltaFilesAsync(console, jenkins, opt, appOverride, slug, releaseTag.Name, priorTag);

            if (deltaFiles is not null)
            {
                console.WriteLine();
            }

            // ── Step 11: render ticket ──────────────────────────────────
            var inputs = new DosTicketRenderer.TicketInputs(
                AppSlug: slug,
                Environment: envChoice,
                ReleaseTag: releaseTag,
                CurrentTestTag: state.Test,
                CurrentProdTag: state.Prod,
                CurrentTrainingTag: state.Training,
                DeploymentDate: date,
                DatabaseInstructions: deltaFiles,
                DevOpsInstructions: null,
                ContactPhone: appOverride.ContactPhone ?? "",
                BusinessContact: appOverride.BusinessContact ?? "",
                RelatedJiraTickets: []);

            var markdown = DosTicketRenderer.Render(inputs);

            console.Write(new Rule("[cyan]DOS ticket preview[/]").LeftJustified());
            console.WriteLine();

            // Just show the body rather than wrapping in a Panel — Panel makes the raw
            // markdown indistinguishable from prose, and the user can pipe to a pager
            // if they need to scroll. We show all lines unless absurdly long.
            var preview = markdown.Split('\n');
            foreach (var line in preview.Take(40))
            {
                console.WriteLine(line.TrimEnd());
            }

            if (preview.Length > 40)
            {
                console.MarkupLine($"[grey]... ({preview.Length - 40} more lines truncated; full body goes to file/clipboard)[/]");
            }

            console.WriteLine();

            // ── Step 12: action choice ──────────────────────────────────
            var fileName = $"{slug}-{envChoice}-{releaseTag.Name}.md";
            var fullOut = Path.GetFullPath(Path.Combine(opt.OutputDir, fileName));

            var actionItems = new List<string>
            {
                $"Save to file ({fileName})",
                "Copy to clipboard",
                "Save and copy",
            };

            if (jiraTicket is not null)
            {
                actionItems.Add("Create Jira ticket");
                actionItems.Add("Create Jira ticket + save to file");
            }

            actionItems.Add("Cancel");

            var action = console.Prompt(
                new SelectionPrompt<string>()
                    .Title("[yellow]What now?[/]")
                    .AddChoices(actionItems));

            // Matches "Save to file (...)", "Save and copy" and the combined Jira option. The
            // directory is created first, so a missing OutputDir is not an error.
            if (action.StartsWith("Save") || action == "Create Jira ticket + save to file")
            {
                Directory.CreateDirectory(opt.OutputDir);
                await File.WriteAllTextAsync(fullOut, markdown);
                console.MarkupLine($"[green]Saved[/] -> [cyan]{Markup.Escape(fullOut)}[/]");
            }

            // "Copy to clipboard" matches "clipboard" and "Save and copy" matches "copy", so the
            // Save-and-copy action runs both this block and the one above.
            if (action.Contains("clipboard") || action.Contains("copy"))
            {
                // With SkipClipboard set, the copy is skipped without any message.
                if (!opt.SkipClipboard)
                {
                    try
                    {
                        // Pipes the markdown to the clip command through standard input. Closing
                        // stdin signals end of input so clip can finish; without it,
                        // WaitForExitAsync would keep waiting. Any failure is reported and the
                        // flow continues.
                        var psi = new System.Diagnostics.ProcessStartInfo("clip")
                        {
                            RedirectStandardInput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                        };
                        using var proc = System.Diagnostics.Process.Start(psi)
                            ?? throw new InvalidOperationException("Failed to start clip.exe");
                        await proc.StandardInput.WriteAsync(markdown);
                        proc.StandardInput.Close();
                        await proc.WaitForExitAsync();
                        console.MarkupLine("[green]Copied to clipboard.[/]");
                    }
                    catch (Exception ex)
                    {
                        console.MarkupLine($"[red]Clipboard copy failed:[/] {Markup.Escape(ex.Message)}");
                    }
                }
            }

            if (action.StartsWith("Cancel"))
            {
                console.MarkupLine("[grey]Cancelled. Nothing saved.[/]");
            }

            // Jira ticket creation (optional)
            if ((action == "Create Jira ticket" || action == "Create Jira ticket + save to file") &&
                jiraTicket is not null)
            {
                var jiraReq = DosTicketRenderer.BuildJiraRequest(inputs, jiraAccountId);

                JiraCreatedTicket created;
                try
                {
                    created = await console.Status().Spinner(Spinner.Known.Dots).StartAsync(
                        "Creating Jira ticket...",
                        _ => jiraTicket.CreateIssueAsync(jiraReq));
                }
                catch (Exception ex)
                {
                    console.MarkupLine($"[red]Jira ticket creation failed:[/] {Markup.Escape(ex.Message)}");
                    return 1;
                }

                console.MarkupLine($"[green]Created[/] [cyan]{Markup.Escape(created.Key)}[/]");

                // Link to the test ticket when this deploy is part of a promotion flow
                var priorTicketKey = envChoice switch
                {
                    "prod" => state.TestTicket,
                    "training" => state.TestTicket,
                    _ => null,
                };

                if (priorTicketKey is not null)
                {
                    try
                    {
                        // Links in the direction created → prior test ticket. A failed link is
                        // ignored and the key is still saved.
                        await jiraTicket.LinkIssuesAsync(created.Key, priorTicketKey, "relates to");
                        console.MarkupLine($"[grey]Linked {Markup.Escape(created.Key)} → {Markup.Escape(priorTicketKey)}[/]");
                    }
                    catch
                    {
                        // Non-fatal — linking failure shouldn't block the workflow
                    }
                }

                // Persist ticket key in state.yaml so the next deploy can reference it
                if (envChoice == "test")
                {
                    state.TestTicket = created.Key;
                }
                else if (envChoice == "prod")
                {
                    state.ProdTicket = created.Key;
                }
                else if (envChoice == "training")
                {
                    state.TrainingTicket = created.Key;
                }

                // Assigning by key also covers a slug that had no entry in state.yaml. State is
                // written only on this Jira path, never after a plain save or copy.
                allState[slug] = state;
                await StateFile.WriteAsync(opt.StateFilePath, allState);
                console.MarkupLine("[grey]Ticket key saved to state.yaml.[/]");
            }

            return 0;
        }
        finally
        {
            bb.Dispose();
            jenkins?.Dispose();
            jiraTicket?.Dispose();
        }
    }

    internal static IBitbucketClient DefaultBitbucketFactory(TeaEnvConfig env)
        => new BitbucketClient(env.JIRA_EMAIL, env.BB_PASS);

    /// <summary>
    /// Picks the Jenkins job name in order of precedence: the explicit JenkinsJob, then the Jira
    /// key plus " Pipeline", then the slug. For example, Jira "ABC" with no JenkinsJob gives "ABC
    /// Pipeline".
    /// </summary>
    private static string ResolveJenkinsJob(AppOverride ov, string slug)
    {
        if (!string.IsNullOrWhiteSpace(ov.JenkinsJob))
        {
            return ov.JenkinsJob;
        }

        if (!string.IsNullOrWhiteSpace(ov.Jira))
        {
            return ov.Jira + " Pipeline";
        }

        return slug;
    }

    private static string FormatDeltaFiles(IEnumerable<string> files, string tag, string? priorTag)
    {
        var header = priorTag is not null
            ? $"Delta files for {tag} vs {priorTag}:"
            : $"Delta files for {tag}:";
        return header + "\n" + string.Join("\n", files.Select(f => $"- {f}"));
    }

    /// <summary>
    /// Tries the Jenkins workspace first and then the staging share, returning the first non-empty
    /// file list formatted. It returns null when both come up empty, and the caller treats null as
    /// nothing found.
    /// </summary>
    private static async Task<string?> ResolveDeltaFilesAsync(
        IAnsiConsole console,
        IJenkinsClient? jenkins,
        WalkthroughOptions opt,
        AppOverride appOverride,
        string slug,
        string releaseTag,
        string? priorTag)
    {
        // Strategy 1: Jenkins workspace scan
        if (jenkins is not null)
        {
            try
            {
                // The command-line override wins over anything derived from apps.yaml.
                var jobName = opt.JenkinsJobOverride ?? ResolveJenkinsJob(appOverride, slug);
                console.MarkupLine($"[grey]Looking for delta files in Jenkins workspace ([cyan]{Markup.Escape(jobName)}[/])...[/]");
                var files = await jenkins.GetWorkspaceDeltaFilesAsync(jobName, releaseTag);
                if (files.Count > 0)
                {
                    console.MarkupLine($"[green]Found {files.Count} delta file(s) from Jenkins workspace.[/]");
                    return FormatDeltaFiles(files, releaseTag, priorTag);
                }

                console.MarkupLine("[grey]Jenkins workspace: no delta files found for this tag.[/]");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                console.MarkupLine($"[yellow]Jenkins unreachable — {Markup.Escape(ex.Message)}[/]");
            }
        }

        // Strategy 2: Application Staging share (headless on the build server, or VPN)
        var sharePath = Path.Combine(opt.ApplicationStagingShare, slug, releaseTag, "Database");
        if (Directory.Exists(sharePath))
        {
            var files = Directory.GetFiles(sharePath)
                .Select(f => Path.GetFileName(f))
                .Where(f => f.Length > 0)
                .ToList();
            if (files.Count > 0)
            {
                console.MarkupLine($"[green]Found {files.Count} delta file(s) from file share.[/]");
                return FormatDeltaFiles(files, releaseTag, priorTag);
            }

            console.MarkupLine($"[grey]File share exists but contains no files: {Markup.Escape(sharePath)}[/]");
        }
        else
        {
            console.MarkupLine($"[grey]File share path not found: {Markup.Escape(sharePath)}[/]");
        }

        console.MarkupLine("[grey]Could not auto-detect delta files. Ticket will include a placeholder.[/]");
        return null;
    }

    /// <summary>
    /// Starts the tag-creation job with repository, branch, tag and email parameters, then polls
    /// until the build ends or the poll limit is reached. Every outcome is reported to the console
    /// and nothing is returned, so the caller always continues.
    /// </summary>
    private static async Task TriggerTagCreationAsync(
        IAnsiConsole console,
        IJenkinsClient jenkins,
        string slug,
        string branch,
        string tagName,
        string email)
    {
        int? buildNumber;
        try
        {
            buildNumber = await console.Status().Spinner(Spinner.Known.Dots).StartAsync(
                $"Triggering [cyan]{Markup.Escape(CreateTagJob)}[/]...",
                _ => jenkins.TriggerBuildAsync(CreateTagJob, new Dictionary<string, string>
                {
                    ["Repository"] = slug,
                    ["Branch"] = branch,
                    ["Release"] = tagName,
                    ["Email"] = email,
                }));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            console.MarkupLine($"[red]Could not trigger Jenkins job:[/] {Markup.Escape(ex.Message)}");
            console.MarkupLine("[grey]Continue by pushing the tag manually, then re-run.[/]");
            return;
        }

        // A triggered build without a number cannot be polled, so polling is skipped.
        if (buildNumber is null)
        {
            console.MarkupLine("[yellow]Build triggered but could not determine build number. Monitor Jenkins manually.[/]");
            return;
        }

        console.MarkupLine($"[green]Build #{buildNumber} queued.[/] Polling for completion...");

        await console.Progress().AutoRefresh(true).StartAsync(async ctx =>
        {
            var task = ctx.AddTask($"[cyan]{Markup.Escape(CreateTagJob)}[/] #{buildNumber}", true, 100);
            task.IsIndeterminate = true;

            const int pollSeconds = 5;
            // 60 polls at 5 seconds each give a 300-second limit. The delay comes before each
            // poll, so the first status check happens after 5 seconds.
            const int maxPolls = 60; // 5 minutes

            for (var i = 0; i < maxPolls; i++)
            {
                await Task.Delay(pollSeconds * 1000);
                // buildNumber has a value here, because a null build number returned earlier.
                JenkinsBuildStatus status;
                try
                {
                    status = await jenkins.PollBuildStatusAsync(CreateTagJob, buildNumber.Value);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    console.MarkupLine($"[red]Could not poll build #{buildNumber}:[/] {Markup.Escape(ex.Message)}");
                    console.MarkupLine("[grey]Check Jenkins manually, then re-run.[/]");
                    return;
                }

                // Only the three final statuses end the loop. Any other status falls through to a
                // refresh and the next poll.
                switch (status)
                {
                    case JenkinsBuildStatus.Success:
                        task.Value = 100;
                        task.IsIndeterminate = false;
                        ctx.Refresh();
                        console.MarkupLine($"[green]Build #{buildNumber} succeeded.[/] Tag [cyan]{Markup.Escape(tagName)}[/] created in Bitbucket.");
                        return;

                    case JenkinsBuildStatus.Failure:
                        task.Value = 100;
                        task.IsIndeterminate = false;
                        console.MarkupLine($"[red]Build #{buildNumber} failed.[/] Check Jenkins for details.");
                        return;

                    // The bar is left indeterminate for an aborted build, unlike for success or
                    // failure.
                    case JenkinsBuildStatus.Aborted:
                        console.MarkupLine($"[yellow]Build #{buildNumber} was aborted.[/]");
                        return;
                }

                ctx.Refresh();
            }

            console.MarkupLine($"[yellow]Timed out waiting for build #{buildNumber}. Check Jenkins manually.[/]");
        });
    }

    /// <summary>
    /// Splits the connectivity message into lines and escapes each one before wrapping it in red
    /// markup, so brackets in an exception message are not parsed as Spectre markup.
    /// </summary>
    internal static void PrintFriendly(IAnsiConsole console, Exception ex, string serviceName, string url, bool requiresVpn)
    {
        var lines = ConnectivityErrors.Describe(ex, serviceName, url, requiresVpn).Split('\n');
        foreach (var line in lines)
        {
            console.MarkupLine("[red]" + Markup.Escape(line) + "[/]");
        }
    }

    /// <summary>
    /// Label is Spectre markup shown through the prompt converter. Tag is set only for Specific
    /// choices and is null for CustomEntry and Cancel.
    /// </summary>
    internal sealed record TagChoice(string Label, ReleaseTag? Tag, TagChoiceKind Kind);

    internal enum TagChoiceKind
    {
        Specific = 0,
        CustomEntry = 1,
        Cancel = 2,
    }
}

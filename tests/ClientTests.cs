/*
 * Exercises the real Bitbucket, Jenkins and Jira clients against a StubHandler instead of the
 * network. Each test scripts HTTP responses by URL path or query, then checks both the parsed
 * results and the requests the client sent. The handler records every request and its body in send
 * order, so assertions can index into Requests to inspect a call's path, query, auth header or
 * posted JSON.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Tea.Deploy.Cli.Tests;

public class ClientTests
{
    [Fact]
    public async Task Bitbucket_follows_next_skips_non_release_names_and_caps_at_max()
    {
        var handler = new StubHandler(req => req.RequestUri!.Query.Contains("page=2")
            ? StubHandler.Json("""{"values":[{"name":"Rel_1.0.0.2","target":{"hash":"h2","date":"2026-01-02T10:00:00+00:00"}},{"name":"Rel_1.0.0.1"}]}""")
            : StubHandler.Json("""{"values":[{"name":"v2"},{"name":"Rel_1.0.0.3","message":"m","target":{"hash":"h3"}}],"next":"https://bb.test/2.0/x?page=2"}"""));
        using var client = new BitbucketClient("me@example.com", "pw", handler);

        var tags = await client.ListReleaseTagsAsync("my app", max: 2);

        Assert.Equal(["Rel_1.0.0.3", "Rel_1.0.0.2"], tags.Select(t => t.Name));
        // The second tag takes its hash and date from the nested target object, and the +00:00
        // offset must come back as a UTC DateTime.
        Assert.Equal(("h2", new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Utc)), (tags[1].CommitHash, tags[1].Date!.Value));
        var first = handler.Requests[0].Request;
        // The space in the slug must be percent-encoded in the path. The query must carry the Rel_
        // name filter and a sort on target date, newest first.
        Assert.Equal("/2.0/repositories/examplehub/my%20app/refs/tags", first.RequestUri!.AbsolutePath);
        Assert.Contains("q=name%20~%20%22Rel_%22&sort=-target.date", first.RequestUri.Query);
        Assert.Equal("Basic", first.Headers.Authorization!.Scheme);
    }

    [Fact]
    public async Task Bitbucket_reads_repos_and_surfaces_401_with_its_status()
    {
        using var ok = new BitbucketClient("me", "pw", new StubHandler(_ => StubHandler.Json(
            """{"values":[{"slug":"a","name":"A","updated_on":"2026-03-01T00:00:00+00:00","mainbranch":{"name":"develop"}}]}""")));
        Assert.Equal(new BitbucketRepo("a", "A", new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), "develop"), Assert.Single(await ok.ListReposAsync()));

        // A 401 must surface as an HttpRequestException that carries the status code.
        // ConnectivityErrors.Describe then turns it into an authentication message that names the
        // service.
        using var refused = new BitbucketClient("me", "bad", new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized)));
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => refused.ListReposAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.StartsWith("Authentication failed for Bitbucket Cloud", ConnectivityErrors.Describe(ex, "Bitbucket Cloud", "u"));
    }

    /// <summary>
    /// A 404 for the build maps to Pending. building true with a null result maps to Running.
    /// UNSTABLE counts as Failure alongside FAILURE, and NOT_BUILT maps to Unknown.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", "Pending")]
    [InlineData(HttpStatusCode.OK, """{"building":true,"result":null}""", "Running")]
    [InlineData(HttpStatusCode.OK, """{"building":false,"result":"SUCCESS"}""", "Success")]
    [InlineData(HttpStatusCode.OK, """{"building":false,"result":"UNSTABLE"}""", "Failure")]
    [InlineData(HttpStatusCode.OK, """{"building":false,"result":"FAILURE"}""", "Failure")]
    [InlineData(HttpStatusCode.OK, """{"building":false,"result":"ABORTED"}""", "Aborted")]
    [InlineData(HttpStatusCode.OK, """{"building":false,"result":"NOT_BUILT"}""", "Unknown")]
    public async Task Jenkins_maps_build_results_to_statuses(HttpStatusCode status, string body, string expected)
    {
        using var client = new JenkinsClient("http://jenkins.test/", "u", "t", new StubHandler(_ => StubHandler.Json(body, status)));
        // Interpolating the enum yields its name, so the theory compares status names as strings.
        Assert.Equal(expected, $"{await client.PollBuildStatusAsync("Create Tag (Git) MultiApps", 5)}");
    }

    [Fact]
    public async Task Jenkins_finds_the_slugs_job_lists_delta_files_and_triggers_with_a_queue_item()
    {
        // Paths reach the handler percent-encoded, so job names with spaces, brackets and
        // parentheses appear escaped here. Any path not listed answers 404, which the lookup for
        // an absent tag and for Idle's last build rely on.
        var handler = new StubHandler(req => req.RequestUri!.AbsolutePath switch
        {
            "/api/json" => StubHandler.Json("""{"jobs":[{"name":"Other"},{"name":"SPED [CDRMS] Build"},{"name":"Idle"}]}"""),
            "/job/Other/lastBuild/api/json" => StubHandler.Json("""{"number":3,"actions":[{},{"remoteUrls":["https://bb/examplehub/other.git"]}]}"""),
            "/job/SPED%20%5BCDRMS%5D%20Build/lastBuild/api/json" => StubHandler.Json("""{"number":9,"actions":[{"remoteUrls":["git@bb:examplehub/SpedCdrms.git"]}]}"""),
            "/job/SPED%20%5BCDRMS%5D%20Build/ws/Rel_1.0.0.1/Database/*plain*" => StubHandler.Json("b.sql\narchive/\na.sql\n"),
            "/job/Create%20Tag%20%28Git%29%20MultiApps/buildWithParameters" => new HttpResponseMessage(HttpStatusCode.Created) { Headers = { Location = new Uri("http://jenkins.test/queue/item/4/") } },
            "/queue/item/4/api/json" => StubHandler.Json("""{"executable":{"number":121}}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        using var client = new JenkinsClient("http://jenkins.test", JenkinsClient.StripDomain("TEA\\jdoe"), "t", handler);

        Assert.Equal("SPED [CDRMS] Build", await client.FindJobForSlugAsync("spedcdrms"));
        Assert.Null(await client.FindJobForSlugAsync("nothere"));
        Assert.Equal(["b.sql", "a.sql"], await client.GetWorkspaceDeltaFilesAsync("SPED [CDRMS] Build", "Rel_1.0.0.1"));
        Assert.Empty(await client.GetWorkspaceDeltaFilesAsync("SPED [CDRMS] Build", "Rel_9.0.0.0"));
        Assert.Equal(121, await client.TriggerBuildAsync("Create Tag (Git) MultiApps", new() { ["Release"] = "Rel_1.0.0.2" }));
        // Build parameters are sent as a form-encoded body.
        Assert.Contains(handler.Requests, r => r.Body == "Release=Rel_1.0.0.2");
        Assert.Equal("jdoe", JenkinsClient.StripDomain("jdoe@tea.example"));
    }

    [Fact]
    public async Task Jira_posts_the_issue_and_link_and_reads_deployed_tags_by_jql()
    {
        // Only a deployed-tags search whose query contains 10159 gets an issue back, and every
        // other search returns none. The asserted result puts that single hit in the middle slot
        // of JiraDeployedTags.
        var handler = new StubHandler(req => req.RequestUri!.AbsolutePath switch
        {
            "/rest/api/3/issue" => StubHandler.Json("""{"id":"1","key":"DOS-7","self":"http://jira.test/rest/api/3/issue/1"}""", HttpStatusCode.Created),
            "/rest/api/3/issueLink" => new HttpResponseMessage(HttpStatusCode.Created),
            "/rest/api/3/search/jql" when req.RequestUri.Query.Contains("10159") => StubHandler.Json("""{"issues":[{"fields":{"customfield_11220":"Rel_2.0.0.0"}}]}"""),
            _ => StubHandler.Json("""{"issues":[]}"""),
        });
        using var client = new JiraClient("http://jira.test/", "me@example.com", "tok", handler);
        // The inputs carry a target tag and a previous tag. The asserted fields show that the
        // previous tag lands in customfield_11222.
        var inputs = new DosTicketRenderer.TicketInputs("app", "prod", TagMath.Parse("Rel_2.0.0.0")!, null, "Rel_1.0.0.0", null,
            new DateTime(2026, 3, 4), null, null, "555", "B", []);

        Assert.Equal("DOS-7", (await client.CreateIssueAsync(DosTicketRenderer.BuildJiraRequest(inputs, "acc-1"))).Key);
        await client.LinkIssuesAsync("DOS-7", "DOS-1");
        var deployed = await client.GetDeployedTagsAsync("app");

        // Requests are in send order: 0 is the issue, 1 the link, and 2 and 3 are deployed-tags
        // searches.
        var fields = JsonNode.Parse(handler.Requests[0].Body!)!["fields"]!;
        Assert.Equal("DOS", (string?)fields["project"]!["key"]);
        Assert.Equal("10159", (string?)fields["issuetype"]!["id"]);
        Assert.Equal("acc-1", (string?)fields["assignee"]!["accountId"]);
        Assert.Equal("Rel_1.0.0.0", (string?)fields["customfield_11222"]);
        Assert.Equal("doc", (string?)fields["description"]!["type"]);
        // The description must be an Atlassian Document Format doc whose first node is a heading.
        // Its second node holds the project line, nested several levels deep.
        Assert.Equal("heading", (string?)fields["description"]!["content"]![0]!["type"]);
        Assert.Equal("Project: teaapplications", (string?)fields["description"]!["content"]![1]!["content"]![0]!["content"]![0]!["content"]![0]!["text"]);
        var link = JsonNode.Parse(handler.Requests[1].Body!)!;
        // The expected link is of type Relates, with the new issue inward and the given key
        // outward.
        Assert.Equal(("Relates", "DOS-7", "DOS-1"), ((string?)link["type"]!["name"], (string?)link["inwardIssue"]!["key"], (string?)link["outwardIssue"]!["key"]));
        Assert.Equal(new JiraDeployedTags(null, "Rel_2.0.0.0", null), deployed);
        Assert.Contains("project%20%3D%20DOS%20AND%20issuetype%20%3D%2010159%20AND%20cf%5B11067%5D%20~%20%22app%22", handler.Requests[3].Request.RequestUri!.Query);
    }
}

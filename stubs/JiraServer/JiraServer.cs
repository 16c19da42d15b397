// Stand-in for a Jira server, which cannot be had here: keeps issues, comments and attachments in
// memory and serves the REST API v2 calls that stubs/Atlassian.Jira makes, for the logins given
// with --users login:password,...
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class JiraServer
{
    private static readonly string[] Types = { "Bug", "Task", "Story", "Epic" };

    private class Issue
    {
        public string Key, Project, Type, Summary, Description;
        public DateTimeOffset Created = DateTimeOffset.Now;
        public List<string> Comments = new();
        public List<int> Attachments = new();
    }

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var users = (app.Configuration["users"] ?? "").Split(',');
        var issues = new List<Issue>();
        var files = new List<(string Name, byte[] Data)>();

        // HTTP Basic: только логины из командной строки
        app.Use(async (context, next) =>
        {
            var auth = context.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Basic ") && users.Contains(Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..]))))
            {
                await next();
            }
            else
            {
                context.Response.StatusCode = 401;
            }
        });

        IResult Error(int status, string message) =>
            Results.Json(new { errorMessages = new[] { message }, errors = new { } }, statusCode: status);
        Issue Find(string key) => issues.Find(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
        object Json(Issue i, HttpRequest request) => new
        {
            key = i.Key,
            fields = new
            {
                project = new { key = i.Project },
                issuetype = new { name = i.Type },
                summary = i.Summary,
                description = i.Description,
                created = i.Created.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz"),
                attachment = i.Attachments.Select(id => new
                {
                    filename = files[id].Name,
                    content = $"{request.Scheme}://{request.Host}/secure/attachment/{id}"
                }).ToList()
            }
        };

        // Равенства по project и key через AND, затем ORDER BY created
        app.MapGet("/rest/api/2/search", (string jql, HttpRequest request) =>
        {
            // Only equality on project or key joined by AND, plus an optional ORDER BY created, is
            // accepted, and every match is returned at once; a Jira server takes full JQL and
            // pages its results with startAt, maxResults and total.
            var query = Regex.Match(jql, @"^\s*(?:(\w+)\s*=\s*""((?:[^""\\]|\\.)*)""\s*(?:AND\s+)?)*(ORDER BY created)?\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                return Error(400, "Unsupported JQL: " + jql);
            }
            lock (issues)
            {
                IEnumerable<Issue> found = issues;
                for (var n = 0; n < query.Groups[1].Captures.Count; n++)
                {
                    var value = Regex.Replace(query.Groups[2].Captures[n].Value, @"\\(.)", "$1");
                    Func<Issue, string> field = query.Groups[1].Captures[n].Value.ToLowerInvariant() switch
                    {
                        "project" => i => i.Project,
                        "key" => i => i.Key,
                        _ => null
                    };
                    if (field == null)
                    {
                        return Error(400, "Field '" + query.Groups[1].Captures[n].Value + "' is not supported.");
                    }
                    found = found.Where(i => string.Equals(field(i), value, StringComparison.OrdinalIgnoreCase));
                }
                if (query.Groups[3].Success)
                {
                    found = found.OrderBy(i => i.Created);
                }
                return Results.Json(new { issues = found.Select(i => Json(i, request)).ToList() });
            }
        });

        app.MapPost("/rest/api/2/issue", (JsonObject body) =>
        {
            var fields = body["fields"];
            var issue = new Issue
            {
                Project = (string)fields?["project"]?["key"],
                Type = (string)fields?["issuetype"]?["name"],
                Summary = (string)fields?["summary"],
                Description = (string)fields?["description"]
            };
            // The types are a fixed list and the project is not checked, so any project key gets
            // issues; a Jira server takes types from each project's configuration and refuses
            // unknown projects.
            if (!Types.Contains(issue.Type))
            {
                return Results.Json(new { errorMessages = new string[0], errors = new { issuetype = "Specify a valid issue type" } }, statusCode: 400);
            }
            lock (issues)
            {
                issue.Key = issue.Project + "-" + (issues.Count(i => i.Project == issue.Project) + 1);
                issues.Add(issue);
            }
            return Results.Json(new { key = issue.Key, self = "/rest/api/2/issue/" + issue.Key }, statusCode: 201);
        });

        app.MapGet("/rest/api/2/issue/{key}", (string key, HttpRequest request) =>
        {
            lock (issues)
            {
                return Find(key) is { } issue ? Results.Json(Json(issue, request)) : Error(404, "Issue Does Not Exist");
            }
        });

        app.MapGet("/rest/api/2/issue/{key}/comment", (string key) =>
        {
            lock (issues)
            {
                return Find(key) is { } issue
                    ? Results.Json(new { comments = issue.Comments.Select(c => new { body = c }).ToList() })
                    : Error(404, "Issue Does Not Exist");
            }
        });

        app.MapPost("/rest/api/2/issue/{key}/comment", (string key, JsonObject body) =>
        {
            lock (issues)
            {
                if (Find(key) is not { } issue)
                {
                    return Error(404, "Issue Does Not Exist");
                }
                issue.Comments.Add((string)body["body"]);
                // A Jira server answers with the full comment, including its id, author and dates;
                // here only the body comes back.
                return Results.Json(new { body = body["body"] }, statusCode: 201);
            }
        });

        app.MapPost("/rest/api/2/issue/{key}/attachments", async (string key, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (issues)
            {
                if (Find(key) is not { } issue)
                {
                    return Error(404, "Issue Does Not Exist");
                }
                foreach (var file in form.Files.GetFiles("file"))
                {
                    using var data = new MemoryStream();
                    file.CopyTo(data);
                    issue.Attachments.Add(files.Count);
                    files.Add((file.FileName, data.ToArray()));
                }
                // Answers with the whole issue, whereas a Jira server answers with an array
                // describing the new attachments.
                return Results.Json(Json(issue, request));
            }
        });

        app.MapGet("/secure/attachment/{id:int}", (int id) =>
        {
            lock (issues)
            {
                return id < files.Count ? Results.File(files[id].Data, "application/octet-stream") : Error(404, "Attachment Does Not Exist");
            }
        });

        return app;
    }
}

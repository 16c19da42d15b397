/*
 * Integration tests for MainWindow's two tabs, run against the in-memory Jira server. Each test
 * gets a fresh server on a free local port from InitializeAsync, because xUnit builds a new class
 * instance per test, so keys restart at 1 in each project and SRC-1 is the first SRC issue a test
 * makes. Issues are set up through the client library as alice, and the window's text fields are
 * filled as a user would fill them. A private click handler is then invoked by reflection, and the
 * outcome is read back from the server. Comments and attachments are polled for with Until, and a
 * fixed extra delay is added where a test has to show that nothing more arrived.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Atlassian.Jira;
using JiraSyncIssueWPF;
using Microsoft.AspNetCore.Builder;
using Xunit;

public class JobTests : IAsyncLifetime
{
    private WebApplication server;

    private Jira jira;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and server.Urls holds the bound address only
        // after StartAsync, so the client is created after it; --users is split on commas into the
        // login:password pairs the server's Basic check accepts.
        server = JiraServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--users", "alice:secret,bob:pass" });
        await server.StartAsync();
        jira = Jira.CreateRestClient(server.Urls.First(), "alice", "secret");
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
    }

    private Issue NewIssue(string project, string summary, params string[] comments)
    {
        var issue = jira.CreateIssue(project);
        // Bug is one of the four types the server accepts; any other type is refused with 400.
        issue.Type = "Bug";
        issue.Summary = summary;
        issue.Description = summary + " описание";
        // SaveChanges fills Key from the server reply, and the comment calls below build their URL
        // from that key.
        issue.SaveChanges();
        foreach (var comment in comments)
        {
            issue.AddCommentAsync(comment).GetAwaiter().GetResult();
        }
        return issue;
    }

    private string[] Comments(Issue issue)
    {
        return issue.GetCommentsAsync().GetAwaiter().GetResult().Select(c => c.Body).ToArray();
    }

    // Вкладка "Задачи", заполненная как пользователем: из SRC в DST, source alice, destination bob
    private MainWindow CopyTab(string key, string type, bool comments)
    {
        var window = new MainWindow();
        // Source and destination are the same server, told apart only by project key and login.
        window.copyJiraSrc.Text = window.copyJiraDest.Text = server.Urls.First();
        (window.nameAuthorSrc.Text, window.namePassSrc.Text, window.nameAuthorDst.Text, window.namePassDst.Text) = ("alice", "secret", "bob", "pass");
        (window.nameProjectSource.Text, window.nameProjectDestination.Text, window.nameKey.Text, window.typeTask.Text) = ("SRC", "DST", key, type);
        window.checkComments.IsChecked = comments;
        return window;
    }

    private static void Click(MainWindow window, string handler)
    {
        // The handlers are private, so they are looked up by name; DoNotWrapExceptions makes an
        // exception from inside the handler reach the caller as itself rather than as
        // TargetInvocationException, which Assert.Throws<HttpRequestException> in
        // ServerRefusalsStopTheCopy relies on.
        typeof(MainWindow).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(window, BindingFlags.DoNotWrapExceptions, null, new object[] { null, new RoutedEventArgs() }, null);
    }

    // Копирование асинхронное: ждем не дольше 10 секунд
    private static async Task Until(Func<bool> done)
    {
        // 100 tries of 100 ms each; when time runs out it returns without failing, so the asserts
        // after it report what is missing.
        for (var i = 0; i < 100 && !done(); i++)
        {
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task CopyTabCopiesIssueWithAttachmentsAndComments()
    {
        var source = NewIssue("SRC", "Сводка", "first", "second");
        // With a second SRC issue present, copying the wrong one would show up as a summary
        // mismatch.
        NewIssue("SRC", "Другая");
        var bytes = new byte[] { 0, 1, 2, 255 };
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.bin");
        File.WriteAllBytes(file, bytes);
        source.AddAttachment(file);
        Directory.CreateDirectory(Path.GetFullPath(@"C:\Windows\Temp\"));
        var window = CopyTab("SRC-1", "Task", true);

        Click(window, "Button_Click");

        // The label is set by the time the synchronous handler call returns.
        Assert.Equal("SRC-1: окончено!", window.deb.Content);
        // Assert.Single also proves that exactly one DST issue was made; its key is DST-1 because
        // the server numbers keys per project from 1.
        var copy = Assert.Single(jira.Issues.Queryable.Where(i => i.Project == "DST"));
        // The type comes from the typeTask field ("Task"), not from the source's "Bug", while
        // summary and description are carried over.
        Assert.Equal(("DST-1", "Task", "Сводка", "Сводка описание"), (copy.Key, copy.Type, copy.Summary, copy.Description));
        // Until takes a Func<bool>, so the attachment call is awaited with .Result inside the
        // lambda.
        await Until(() => Comments(copy).Length == 2 && copy.GetAttachmentsAsync().Result.Any());
        Assert.Equal(new[] { "first", "second" }, Comments(copy));
        var attachment = Assert.Single(await copy.GetAttachmentsAsync());
        Assert.Equal("report.bin", attachment.FileName);
        // The uploaded file is overwritten with the downloaded bytes and compared with the
        // original array, including the 0 and 255 values.
        await attachment.DownloadAsync(file);
        Assert.Equal(bytes, File.ReadAllBytes(file));
    }

    [Fact]
    public async Task UntickedCopyAfterTickedOneCopiesNoComments()
    {
        NewIssue("SRC", "Сводка", "first");
        Click(CopyTab("SRC-1", "Task", true), "Button_Click");
        Click(CopyTab("SRC-1", "Task", false), "Button_Click");

        // This becomes the JQL project = "DST" ORDER BY created, so copies[0] is the issue saved
        // by the ticked run.
        var copies = jira.Issues.Queryable.Where(i => i.Project == "DST").OrderBy(i => i.Created).ToList();
        await Until(() => Comments(copies[0]).Length == 1);
        // The extra second lets late comments arrive, so the checks below show that the ticked
        // copy got exactly one comment and the unticked copy got none, even later.
        await Task.Delay(1000);
        Assert.Equal(new[] { "first" }, Comments(copies[0]));
        Assert.Empty(Comments(copies[1]));
    }

    [Fact]
    public void ServerRefusalsStopTheCopy()
    {
        NewIssue("SRC", "Сводка");
        var wrongPassword = CopyTab("SRC-1", "Task", false);
        wrongPassword.namePassSrc.Text = "wrong";
        // The wrong source password gets a 401 from the server's Basic check, and Jira.SendAsync
        // puts that status at the start of the exception message.
        Assert.Contains("401", Assert.Throws<HttpRequestException>(() => Click(wrongPassword, "Button_Click")).Message);

        // "Nope" is not among the server's four types, so it answers 400 with "Specify a valid
        // issue type" in its body, and SendAsync copies that body into the message.
        var error = Assert.Throws<HttpRequestException>(() => Click(CopyTab("SRC-1", "Nope", false), "Button_Click"));
        Assert.Contains("400", error.Message);
        Assert.Contains("valid issue type", error.Message);
        // Neither refused run left an issue behind in DST.
        Assert.Empty(jira.Issues.Queryable.Where(i => i.Project == "DST"));
    }

    [Fact]
    public async Task CommentsTabPostsSourceBodiesTheDestinationLacks()
    {
        var window = new MainWindow();
        window.comJiraSrc.Text = window.comJiraDest.Text = server.Urls.First();
        (window.comAuthorSrc.Text, window.comPassSrc.Text, window.comAuthorDst.Text, window.comPassDst.Text) = ("alice", "secret", "bob", "pass");
        (window.comProjSource.Text, window.comProjDestination.Text) = ("SRC", "DST");
        // Worked case for the first pair: SRC-1 has a, b, b and DST-1 has a, d, and the expected
        // result is a, d, b, b. The "a" already present is not posted again, both "b" are added,
        // and the destination's own "d" stays.
        NewIssue("SRC", "Первая", "a", "b", "b");
        var firstDestination = NewIssue("DST", "Первая", "a", "d");
        NewIssue("SRC", "Вторая", "c");
        var secondDestination = NewIssue("DST", "Вторая");

        (window.comKeySrc.Text, window.comKeyDst.Text) = ("SRC-1", "DST-1");
        Click(window, "Button_Click_Comment_Transfer");
        Assert.Equal("SRC-1 в DST-1: окончено!", window.comDeb.Content);
        await Until(() => Comments(firstDestination).Length == 4);
        Assert.Equal(new[] { "a", "d", "b", "b" }, Comments(firstDestination));

        (window.comKeySrc.Text, window.comKeyDst.Text) = ("SRC-2", "DST-2");
        Click(window, "Button_Click_Comment_Transfer");
        await Until(() => Comments(secondDestination).Length > 0);
        // The extra wait shows that nothing beyond "c" arrives later.
        await Task.Delay(500);
        Assert.Equal(new[] { "c" }, Comments(secondDestination));

        // Задачи destination нет: ничего не отправляется и ничего не падает
        (window.comKeySrc.Text, window.comKeyDst.Text) = ("SRC-1", "DST-9");
        Click(window, "Button_Click_Comment_Transfer");
    }
}

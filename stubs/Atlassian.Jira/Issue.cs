// Stand-in for the Jira client library (NuGet Atlassian.SDK), which no registry here serves:
// an issue with its comments and attachments, over Jira's REST API v2.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Atlassian.Jira
{
    public class Issue
    {
        private readonly Jira jira;

        internal Issue(Jira jira, string project)
        {
            this.jira = jira;
            Project = project;
        }

        internal Issue(Jira jira, JToken json) : this(jira, (string)json["fields"]["project"]["key"])
        {
            var fields = json["fields"];
            Key = (string)json["key"];
            Created = (DateTime?)fields["created"];
            Type = (string)fields["issuetype"]?["name"];
            Summary = (string)fields["summary"];
            Description = (string)fields["description"];
        }

        public string Project { get; }

        public string Key { get; private set; }

        public DateTime? Created { get; }

        public string Type { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        private string Uri => "rest/api/2/issue/" + System.Uri.EscapeDataString(Key);

        // Создает задачу на сервере; после этого у нее ключ, данный сервером
        public void SaveChanges()
        {
            var fields = new JObject
            {
                ["project"] = new JObject { ["key"] = Project },
                ["issuetype"] = new JObject { ["name"] = Type },
                ["summary"] = Summary,
                ["description"] = Description
            };
            // Every call POSTs a new issue and replaces Key with the new one, even when Key is
            // already set; the library's SaveChanges updates an issue that already exists instead.
            var reply = jira.SendJsonAsync(HttpMethod.Post, "rest/api/2/issue", new JObject { ["fields"] = fields }).GetAwaiter().GetResult();
            Key = (string)reply["key"];
        }

        public async Task<IEnumerable<Comment>> GetCommentsAsync()
        {
            var reply = await jira.SendJsonAsync(HttpMethod.Get, Uri + "/comment").ConfigureAwait(false);
            return reply["comments"].Select(c => new Comment { Body = (string)c["body"] }).ToList();
        }

        public Task AddCommentAsync(string body)
        {
            return jira.SendJsonAsync(HttpMethod.Post, Uri + "/comment", new JObject { ["body"] = body });
        }

        public async Task<IEnumerable<Attachment>> GetAttachmentsAsync()
        {
            var reply = await jira.SendJsonAsync(HttpMethod.Get, Uri + "?fields=attachment").ConfigureAwait(false);
            return reply["fields"]["attachment"].Select(a => new Attachment(jira, (string)a["filename"], (string)a["content"])).ToList();
        }

        public void AddAttachment(string path)
        {
            var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(File.ReadAllBytes(path)), "file", Path.GetFileName(path));
            var request = new HttpRequestMessage(HttpMethod.Post, Uri + "/attachments") { Content = content };
            request.Headers.Add("X-Atlassian-Token", "no-check");
            jira.SendAsync(request).GetAwaiter().GetResult();
        }
    }

    public class Comment
    {
        public string Body { get; internal set; }
    }

    public class Attachment
    {
        private readonly Jira jira;

        private readonly string contentUrl;

        internal Attachment(Jira jira, string fileName, string contentUrl)
        {
            this.jira = jira;
            FileName = fileName;
            this.contentUrl = contentUrl;
        }

        public string FileName { get; }

        public async Task DownloadAsync(string path)
        {
            var bytes = await jira.SendAsync(new HttpRequestMessage(HttpMethod.Get, contentUrl)).ConfigureAwait(false);
            File.WriteAllBytes(path, bytes);
        }
    }
}

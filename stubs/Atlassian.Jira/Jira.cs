// Stand-in for the Jira client library (NuGet Atlassian.SDK), which no registry here serves:
// only the members that src/ calls, talking to a Jira server over its REST API v2.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Atlassian.Jira.Linq;
using Newtonsoft.Json.Linq;

namespace Atlassian.Jira
{
    public class Jira
    {
        private readonly HttpClient http;

        private Jira(string url, string user, string password)
        {
            http = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/") };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            Issues = new IssueService(this);
        }

        /// <summary>
        /// Typed here as the concrete IssueService; Atlassian.SDK types this property as the
        /// IIssueService interface.
        /// </summary>
        public IssueService Issues { get; }

        public static Jira CreateRestClient(string url, string user, string password)
        {
            return new Jira(url, user, password);
        }

        public Issue CreateIssue(string projectKey)
        {
            return new Issue(this, projectKey);
        }

        // Отправляет запрос; ответ не об успехе бросает исключение со статусом и текстом сервера
        internal async Task<byte[]> SendAsync(HttpRequestMessage request)
        {
            using (var response = await http.SendAsync(request).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase + ": " + Encoding.UTF8.GetString(body));
                }
                return body;
            }
        }

        internal async Task<JToken> SendJsonAsync(HttpMethod method, string uri, JToken body = null)
        {
            var request = new HttpRequestMessage(method, uri);
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            }
            return JToken.Parse(Encoding.UTF8.GetString(await SendAsync(request).ConfigureAwait(false)));
        }
    }

    public class IssueService
    {
        internal IssueService(Jira jira)
        {
            Queryable = new JiraQueryable(jira);
        }

        public IQueryable<Issue> Queryable { get; }
    }
}

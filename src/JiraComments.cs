using System;
using System.Collections.Generic;
using System.Linq;
using Atlassian.Jira;
using Atlassian.Jira.Linq;

namespace JiraSyncIssueWPF
{
    // Класс для копирования комментов внутри задачи
    class JiraComments
    {
        // Храним списоки комментов
        private static List<string> bodys = new List<string>();
        // Храним подключение к source Jira
        Jira jiraSrc;

        // Храним подключение к destination Jira
        Jira jiraDestination;

        // Храним имя проекта source
        private string projSrc;

        // Храним имя проекта destination
        private string projDst;

        // Храним имя задачи source
        private string keySrc;

        // Храним имя задачи destination
        private string keyDst;

        // Копируем текущий тикет с sorce
        Issue srcIssue;

        // Копируем текущий тикет с destination
        Issue dstIssue;

        public JiraComments(Jira jiraSrc, Jira jiraDestination, string projSource, string projDestination, string keySrcText, string keyDstText)
        {
            this.jiraSrc = jiraSrc;
            this.jiraDestination = jiraDestination;
            this.projSrc = projSource;
            this.projDst = projDestination;
            this.keySrc = keySrcText;
            this.keyDst = keyDstText;
        }

        public void CopyJiraComments()
        {
            bodys = new List<string>();
            // Both queries filter on project and exact key, so each normally yields at most one
            // issue; the ordering only matters if several match.
            var issuesSrc = jiraSrc.Issues.Queryable.Where(i => i.Project == projSrc && i.Key == keySrc).OrderBy(i => i.Created);
            var issuesDst = jiraDestination.Issues.Queryable.Where(i => i.Project == projDst && i.Key == keyDst).OrderBy(i => i.Created);
            //загружаем тикеты в список
            foreach (var sIssue in issuesSrc)
            {
                srcIssue = sIssue;
                CopyIssueCommentsInList(sIssue);
            }
            // Комменты source в начале списка
            var countSrc = bodys.Count;
            foreach (var sIssue in issuesDst)
            {
                dstIssue = sIssue;
                CopyIssueCommentsInList(sIssue);
            }
            // Keeps the source bodies that the destination lacks. Example: source [a, b, b],
            // destination [a, d] gives [b, b].
            bodys = bodys.Take(countSrc).Where(n => !bodys.Skip(countSrc).Contains(n)).ToList();
            // If the destination query found nothing, dstIssue is still null and nothing is posted.
            if (dstIssue != null)
            {
                CopySrcToDstIssueComments(dstIssue);
            }
        }
        static void CopyIssueCommentsInList(Issue sIssue)
        {
            // Blocks the calling thread, which is the UI thread when started from the button,
            // until the comments arrive.
            var Comments = sIssue.GetCommentsAsync().GetAwaiter().GetResult();
            foreach (var Comment in Comments)
            {
                bodys.Add(Comment.Body);
            }
        }

        // Копируем комментарии
        static async void CopySrcToDstIssueComments(Issue DstJiraCommIssue)
        {
            // Comments are posted in the source issue's order.
            foreach (var bodyComment in bodys)
            {
                await DstJiraCommIssue.AddCommentAsync(bodyComment);
            }
        }
    }
}

/*
 * Copies Jira issues from one server to another and transfers comments between two existing
 * issues, each driven by its own button. The issue button finds source issues matching a project
 * and key. For each one it creates a destination issue with the chosen type, summary and
 * description, copies the attachments, and copies the comments when the checkbox is ticked. The
 * checkbox value is kept in a static field so the static AddJiraIssue can read it, so it must be
 * set before the loop runs. Attachments and comments are copied in async void methods that are not
 * awaited, so the status label can change before they finish.
 */
using Atlassian.Jira;
using Atlassian.Jira.Linq;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace JiraSyncIssueWPF
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private static bool checkComment;
        // Копируем задачи
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; comparing it to true turns an unset state into false.
            checkComment = checkComments.IsChecked == true;
            var jiraSrc = Jira.CreateRestClient(copyJiraSrc.Text, nameAuthorSrc.Text, namePassSrc.Text);
            var jiraDestination = Jira.CreateRestClient(copyJiraDest.Text, nameAuthorDst.Text, namePassDst.Text);

            // Цикл перебирает заметки копируя все в подключение Destination(Куда)
            foreach (var sIssue in from i in jiraSrc.Issues.Queryable
                                   where i.Project == nameProjectSource.Text && i.Key == nameKey.Text
                                   orderby i.Created
                                   select i)
            {
                // Each matching source issue becomes a new destination issue, and the label is
                // rewritten after each one is created.
                AddJiraIssue(jiraDestination, sIssue, nameProjectDestination.Text, nameAuthorDst.Text, typeTask.Text);
                deb.Content = nameKey.Text + ": окончено!";
            }
        }

        private void Button_Click_Comment_Transfer(object sender, RoutedEventArgs e)
        {

            var jiraMainSrc = Jira.CreateRestClient(comJiraSrc.Text, comAuthorSrc.Text, comPassSrc.Text);
            var jiraMainDestination = Jira.CreateRestClient(comJiraDest.Text, comAuthorDst.Text, comPassDst.Text);
            // Only source comment bodies whose exact text is not already on the destination issue
            // get posted to it.
            var jirCom = new JiraComments(jiraMainSrc, jiraMainDestination, comProjSource.Text, comProjDestination.Text, comKeySrc.Text, comKeyDst.Text);

            jirCom.CopyJiraComments();

            comDeb.Content = comKeySrc.Text + " в " + comKeyDst.Text + ": окончено!";
        }
        // Записываем тикеты
        static void AddJiraIssue(Jira jiraDestination, Issue OldIssue, string nameProject, string jNewAuthor, string TypeTask)
        {
            // Создаем новый тикет в двух переменных ТИП и ИМЯ в подключение Dasination(Куда)
            var NewIssue = jiraDestination.CreateIssue(nameProject);
            NewIssue.Type = TypeTask;
            // Заменяем ему текст
            NewIssue.Summary = OldIssue.Summary;
            // Заменяем ему описание
            NewIssue.Description = OldIssue.Description;
            // Сохраняем изменения
            NewIssue.SaveChanges();
            // SaveChanges runs first so the new issue exists on the server before files and
            // comments are added to it; this call returns before its downloads finish.
            CopyIssueAttachments(OldIssue, NewIssue);

            // Копируем комментарии, если отмечено
            if (checkComment == true)
            {
                CopyIssueComments(OldIssue, NewIssue);
            }
        }

        //Копируем вложения (файлы)
        static async void CopyIssueAttachments(Issue OldIssue, Issue NewIssue)
        {
            var attachments = await OldIssue.GetAttachmentsAsync();
            foreach (var attachment in attachments)
            {
                var filePath = GetTempAttachmentPath(attachment.FileName);
                // Null means the attachment name gave no usable file path inside the temp folder,
                // so that attachment is skipped.
                if (filePath == null)
                {
                    continue;
                }
                try
                {
                    // Переносим файлы
                    await attachment.DownloadAsync(filePath);
                }
                catch
                {
                    // Not attached then, as the folder may hold an older file of the same name.
                    continue;
                }
                try
                {
                    // A failure here is swallowed.
                    NewIssue.AddAttachment(filePath);
                }
                catch
                {

                }
            }
        }

        // Путь к файлу вложения во временной папке
        private static string GetTempAttachmentPath(string fileName)
        {
            try
            {
                var baseDir = Path.GetFullPath(@"C:\Windows\Temp\");
                // GetFileName drops any folder part, so "docs\report.pdf" becomes
                // C:\Windows\Temp\report.pdf; a null name becomes empty.
                var fullPath = Path.GetFullPath(Path.Combine(baseDir, Path.GetFileName(fileName ?? string.Empty)));
                // A path equal to the folder itself, as an empty name gives, or one outside it is
                // rejected; names with invalid characters throw and also end as null.
                if (fullPath.Length <= baseDir.Length || !fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                return fullPath;
            }
            catch
            {
                return null;
            }
        }

        // Копируем комментарии
        static async void CopyIssueComments(Issue OldIssue, Issue NewIssue)
        {
            // При помощи комментариев пользователей в тикете
            var comments = await OldIssue.GetCommentsAsync();
            // Пробегаем по комментариям
            foreach (var comment in comments)
            {
                // Записываем комментарии от старого тикета в новый
                await NewIssue.AddCommentAsync(comment.Body);
            }
        }
    }
}

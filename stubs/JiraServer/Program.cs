// Stand-in for a Jira server, which cannot be had here: starts the in-memory server of JiraServer.cs.
JiraServer.Build(args).Run();

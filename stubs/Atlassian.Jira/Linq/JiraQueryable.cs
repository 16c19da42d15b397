// Stand-in for the Jira client library (NuGet Atlassian.SDK), which no registry here serves:
// turns Where(i => i.Project == a && i.Key == b) and OrderBy(i => i.Created) into JQL and runs it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

namespace Atlassian.Jira.Linq
{
    public class JiraQueryable : IOrderedQueryable<Issue>, IQueryProvider
    {
        private readonly Jira jira;

        internal JiraQueryable(Jira jira, Expression expression = null)
        {
            this.jira = jira;
            Expression = expression ?? System.Linq.Expressions.Expression.Constant(this);
        }

        public Type ElementType => typeof(Issue);

        public Expression Expression { get; }

        public IQueryProvider Provider => this;

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return (IQueryable<TElement>)CreateQuery(expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            return new JiraQueryable(jira, expression);
        }

        public object Execute(Expression expression)
        {
            throw new NotSupportedException();
        }

        public TResult Execute<TResult>(Expression expression)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<Issue> GetEnumerator()
        {
            var jql = Uri.EscapeDataString(ToJql(Expression));
            var reply = jira.SendJsonAsync(HttpMethod.Get, "rest/api/2/search?jql=" + jql).GetAwaiter().GetResult();
            return reply["issues"].Select(i => new Issue(jira, i)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static string ToJql(Expression expression)
        {
            if (expression is ConstantExpression)
            {
                return "";
            }
            var call = (MethodCallExpression)expression;
            var source = ToJql(call.Arguments[0]);
            var lambda = (LambdaExpression)((UnaryExpression)call.Arguments[1]).Operand;
            // Only Where and OrderBy become JQL here, and any other operator, such as
            // OrderByDescending or Take, throws NotSupportedException, while the library's
            // provider translates those too.
            switch (call.Method.Name)
            {
                case "Where":
                    return (source == "" ? "" : source + " AND ") + Clause(lambda.Body);
                case "OrderBy":
                    return (source + " ORDER BY " + Field(lambda.Body)).Trim();
            }
            throw new NotSupportedException(call.Method.Name);
        }

        // i.Field == value, соединенные через &&
        private static string Clause(Expression expression)
        {
            var binary = (BinaryExpression)expression;
            if (binary.NodeType == ExpressionType.AndAlso)
            {
                return Clause(binary.Left) + " AND " + Clause(binary.Right);
            }
            // Only == joined by && is read here; the library also translates !=, < and > into JQL.
            if (binary.NodeType != ExpressionType.Equal)
            {
                throw new NotSupportedException(binary.NodeType.ToString());
            }
            var value = Convert.ToString(System.Linq.Expressions.Expression.Lambda(binary.Right).Compile().DynamicInvoke());
            return Field(binary.Left) + " = \"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Field(Expression expression)
        {
            return ((MemberExpression)expression).Member.Name.ToLowerInvariant();
        }
    }
}

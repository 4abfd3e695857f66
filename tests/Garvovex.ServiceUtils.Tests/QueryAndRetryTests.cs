/*
 * Unit tests for the query-expression parser and the retry policies. The parser turns filter text
 * such as "age gt 25" into a compiled predicate over Person. The retry policies repeat a call
 * while its HTTP status, or the status of a thrown IRetryable exception, counts as retryable.
 */
using System.Data;
using System.Net;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Http.Handlers;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.QueryExpressions;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garvovex.ServiceUtils.Tests;

public class QueryAndRetryTests
{
    /// <summary>
    /// ??= keeps a logger factory already set by another test class, since
    /// LoggingProvider.LoggerFactory is shared static state.
    /// </summary>
    static QueryAndRetryTests() => LoggingProvider.LoggerFactory ??= NullLoggerFactory.Instance;

    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public int? Rank { get; set; }
        public string[] Tags { get; set; }
        public Person[] Friends { get; set; }
    }

    public class Reply : IRetryable
    {
        public HttpStatusCode StatusCode { get; set; }
    }

    public class ReplyException : Exception, IRetryable
    {
        public HttpStatusCode StatusCode { get; set; }
    }

    [Fact]
    public void FilterSelectsMatchingItems()
    {
        var people = new[] { new Person { Name = "ann", Age = 30 }, new Person { Name = "bob", Age = 20 }, new Person { Name = "cid", Age = 40 } };
        var parser = new QueryExpressionParser();

        // Traced: ann is 30 and not cid, so she is kept; bob fails age gt 25 but matches name eq
        // 'bob'; cid fails ne 'cid' and is not bob, so he is dropped. Property names match
        // regardless of case.
        var filter = (Func<Person, bool>)parser.ToLambda<Person>(parser.FromFilter<Person>("(age gt 25 and name ne 'cid') or name eq 'bob'")).Compile();

        Assert.Equal(new[] { "ann", "bob" }, people.Where(filter).Select(p => p.Name));
        // An unknown operator, and on the next line an unknown nested property, both fail at parse
        // time with InvalidExpressionException.
        Assert.Throws<InvalidExpressionException>(() => parser.FromFilter<Person>("age bigger 25"));
        Assert.Throws<InvalidExpressionException>(() => parser.FromFilter<Person>("Friends.Nick eq 'x'"));
    }

    [Fact]
    public void FilterComparesNullableArrayAndNestedArrayProperties()
    {
        var people = new[]
        {
            new Person { Name = "ann", Rank = 1, Tags = ["admin"], Friends = [new Person { Name = "bob" }] },
            new Person { Name = "bob", Tags = [], Friends = [] }
        };
        var parser = new QueryExpressionParser();
        string[] Select(string query) =>
            people.Where((Func<Person, bool>)parser.ToLambda<Person>(parser.FromFilter<Person>(query)).Compile()).Select(p => p.Name).ToArray();

        // bob's null Rank does not equal 1. On the Tags array, ne 'admin' keeps only bob's empty
        // array, and Friends.Name matches when any friend has that name.
        Assert.Equal(["ann"], Select("rank eq 1"));
        Assert.Equal(["bob"], Select("tags ne 'admin'"));
        Assert.Equal(["ann"], Select("Friends.Name eq 'bob'"));
    }

    [Fact]
    public async Task RetryPolicyRetriesTransientCodesOnly()
    {
        // MaxRetries 2 allows three calls in all; RetryTimeMs 1 keeps the waits short.
        var config = new RetryPolicyConfiguration { MaxRetries = 2, RetryTimeMs = 1 };
        int calls = 0;
        HttpResponseMessage result = await config.CreateRetryPolicy().ExecuteAsync(() =>
            Task.FromResult(new HttpResponseMessage(++calls < 3 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK)));
        Assert.Equal((HttpStatusCode.OK, 3), (result.StatusCode, calls));

        calls = 0;
        // The condition is always true, so every call returns 404, which is not retried: one call
        // only.
        result = await config.CreateRetryPolicy().ExecuteAsync(() => Task.FromResult(new HttpResponseMessage(++calls > 0 ? HttpStatusCode.NotFound : 0)));
        Assert.Equal((HttpStatusCode.NotFound, 1), (result.StatusCode, calls));
    }

    [Fact]
    public async Task TypedRetryPolicyRetriesResultsAndExceptions()
    {
        int calls = 0, retries = 0;
        // Allows up to 3 retries with a delay of 1, counts retries in the callback and adds
        // Conflict to the retryable codes. Traced: call 1 throws 502 and is retried, call 2
        // returns 409 and is retried, call 3 returns 200, giving 3 calls and 2 retries.
        var policy = ExponentialBackOffRetryPolicy.Create<Reply, ReplyException>(3, 1, (_, _, _, _) => { retries++; return Task.CompletedTask; }, HttpStatusCode.Conflict);

        Reply reply = await policy.ExecuteAsync(() => ++calls switch
        {
            1 => throw new ReplyException { StatusCode = HttpStatusCode.BadGateway },
            2 => Task.FromResult(new Reply { StatusCode = HttpStatusCode.Conflict }),
            _ => Task.FromResult(new Reply { StatusCode = HttpStatusCode.OK })
        });

        Assert.Equal((HttpStatusCode.OK, 3, 2), (reply.StatusCode, calls, retries));
        // A thrown 400 is not retryable, so the exception reaches the caller.
        await Assert.ThrowsAsync<ReplyException>(() => policy.ExecuteAsync(() => throw new ReplyException { StatusCode = HttpStatusCode.BadRequest }));
    }
}

/*
 * Checks that Csv.Row quotes a field only when a comma, quote or newline needs it.
 */
using Xunit;
using Ixvitor.Core;

namespace Ixvitor.Tests;

public class CsvTests
{
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("a,b", "\"a,b\"")]
    [InlineData("say \"hi\"", "\"say \"\"hi\"\"\"")]
    [InlineData("two\nlines", "\"two\nlines\"")]
    public void Row_quotes_only_fields_that_need_it(string field, string expected) =>
        Assert.Equal("x," + expected + ",", Csv.Row("x", field, null));
}

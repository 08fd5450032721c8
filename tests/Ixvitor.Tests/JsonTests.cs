/*
 * Checks that Json.Int reads numbers, trimmed numeric strings and true as integers, and gives the
 * fallback for anything else.
 */
using Xunit;
using System.Text.Json.Nodes;
using Ixvitor.Core.Swis;

namespace Ixvitor.Tests;

public class JsonTests
{
    [Theory]
    [InlineData("42", 42)]
    [InlineData("\" 17 \"", 17)]
    [InlineData("true", 1)]
    [InlineData("\"junk\"", -1)]
    [InlineData("{}", -1)]
    [InlineData("null", -1)]
    public void Int_reads_numbers_and_numeric_strings_else_the_fallback(string json, int expected) =>
        Assert.Equal(expected, Json.Int(JsonNode.Parse(json), -1));

    [Fact]
    public void Int_reads_a_number_the_program_wrote_itself() =>
        Assert.Equal(64, Json.Int(JsonValue.Create(64)));     // MapData.SetPosition writes ints, GetPosition reads them back
}

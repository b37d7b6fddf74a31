/*
 * Covers two readers. JsonParser.ParseObject is lenient: it reads a flat map of raw string values,
 * keeps the last of duplicate keys and stops quietly at the first malformed pair. JsonTree.Parse
 * builds a typed tree and throws JsonParseException, which carries the offset where parsing
 * stopped.
 */
using System;
using Xunit;

namespace QuavaRix.Tests;

public class JsonTests
{
    [Fact]
    public void JsonParser_ReadsAFlatMapLeniently()
    {
        var map = JsonParser.ParseObject(" { \"a\" : \"x\\\"y\\n\", \"n\": 12, \"z\": null,\"a\":\"last\", \"b\": true } ");
        Assert.Equal("last", map["a"]);
        Assert.Equal("12", map["n"]);
        Assert.Equal("null", map["z"]);
        Assert.Equal("true", map["b"]);

        // After the missing colon the parser gives up and keeps only what it had read, so "later"
        // is lost; an array, a null input and an unterminated string give an empty map or a
        // partial value instead of an exception.
        map = JsonParser.ParseObject("{\"k\":\"v\",\"bad\" 1, \"later\":\"x\"}");
        Assert.Equal(new[] { "k" }, map.Keys);
        Assert.Empty(JsonParser.ParseObject("[1]"));
        Assert.Empty(JsonParser.ParseObject(null!));
        Assert.Equal("open", JsonParser.ParseObject("{\"s\":\"open")["s"]);
        Assert.Equal("a\r\né", JsonParser.ParseObject("{\"s\":\"a\\r\\n\\u00e9\"}")["s"]);
    }

    [Fact]
    public void JsonTree_ParsesNestedValuesAndAccessorsCheckTheKind()
    {
        var tree = JsonTree.Parse(" {\"a\":[1,-2.5e1,\"\\u00e9\\/\"],\"o\":{\"t\":true,\"n\":null}} ");
        Assert.Equal(-25, tree["a"][1].AsNumber());
        Assert.Equal("é/", tree["a"][2].AsString());
        Assert.True(tree["o"]["t"].AsBool());
        Assert.True(tree["o"]["n"].IsNull);
        // A missing key reads as a null node, but indexing into that node, or reading an array as
        // a string, throws InvalidOperationException, and an index past the end throws
        // IndexOutOfRangeException.
        Assert.True(tree["missing"].IsNull);
        Assert.Null(tree["missing"].AsStringOrNull());
        Assert.Throws<InvalidOperationException>(() => tree["a"].AsString());
        Assert.Throws<InvalidOperationException>(() => tree["missing"]["x"]);
        Assert.Throws<IndexOutOfRangeException>(() => tree["a"][3]);
    }

    /// <summary>
    /// The offset is where the parser stood: for {"a":1} x it is 8, the x after the space; for "abc
    /// it is 4, the end of input; for [1,] it is 3, the bracket; for - and tru it is 0, where the
    /// token began.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":1} x", "trailing data after value", 8)]
    [InlineData("{\"a\":1,}", "expected string key in object", 7)]
    [InlineData("[1,]", "unexpected character ']'", 3)]
    [InlineData("\"abc", "unterminated string", 4)]
    [InlineData("-", "bad number '-'", 0)]
    [InlineData("{\"a\" 1}", "expected ':' after key 'a'", 5)]
    [InlineData("[1 2]", "expected ',' or ']' in array", 3)]
    [InlineData("tru", "expected true/false", 0)]
    [InlineData("", "unexpected end of input", 0)]
    public void JsonTree_RejectsBadInputWithItsOffset(string json, string message, int offset)
    {
        var ex = Assert.Throws<JsonParseException>(() => JsonTree.Parse(json));
        Assert.Equal(message + " (at offset " + offset + ")", ex.Message);
        Assert.Equal(offset, ex.Offset);
    }
}

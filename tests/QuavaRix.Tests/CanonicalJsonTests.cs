/*
 * Checks that canonical encoding sorts object keys by ordinal order (so "B" precedes "a"), writes
 * 1024.0 as 1024, keeps é and / unescaped while escaping the control character, and emits UTF-8
 * with no byte order mark.
 */
using System.Text;
using Xunit;

namespace QuavaRix.Tests;

public class CanonicalJsonTests
{
    [Fact]
    public void Encode_SortsKeysEscapesStringsAndWritesNumbers()
    {
        var tree = JsonTree.Parse("{ \"b\": {\"y\": 1, \"x\": [true, null, false]}, \"a\": \"q\\\"\\\\\\n\\t\\u0001é/\", \"n\": 1024.0, \"f\": -0.5, \"B\": -3 }");

        byte[] bytes = CanonicalJson.Encode(tree);

        Assert.Equal("{\"B\":-3,\"a\":\"q\\\"\\\\\\n\\t\\u0001é/\",\"b\":{\"x\":[true,null,false],\"y\":1},\"f\":-0.5,\"n\":1024}",
            Encoding.UTF8.GetString(bytes));
        Assert.Equal(0x7B, bytes[0]); // no BOM
    }
}

/*
 * Checks startup traffic: a project-open event comes first, a reply with an id follows, an added
 * file ends with start.wav, and the reported version matches.
 */
namespace CyreZo.Tests;

[Collection("app")]
public class StartTests(App app)
{
    [Fact]
    public void ReadyReplaysWhatWasQueuedAndOpensTheStartFile()
    {
        var reply = app.Heard.FindIndex(m => m["id"] is not null);
        Assert.Equal("openProject", (string)app.Heard[0]["evt"]);
        // FindIndex returns -1 when no message has an id, so this also proves a reply exists and
        // is not the first message.
        Assert.True(reply > 0);
        Assert.EndsWith("start.wav", (string)app.Next(m => (string)m["evt"] == "addFiles", reply)["files"][0]["path"]);
        Assert.Equal(Program.Product.Version, (string)app.Call("appInfo")["version"]);
    }
}

using System.Text;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Tests;

public class ControlMessageTests
{
    [Fact]
    public void MessagesRoundTripAsTheirOwnKind()
    {
        var bytes = new AuthResultMessage { Ok = true, AssignedSlot = 3 }.ToUtf8();
        Assert.StartsWith("""{"kind":"result",""", Encoding.UTF8.GetString(bytes));
        Assert.DoesNotContain("Reason", Encoding.UTF8.GetString(bytes));
        var r = Assert.IsType<AuthResultMessage>(ControlMessage.Parse(bytes));
        Assert.True(r.Ok);
        Assert.Equal(3, r.AssignedSlot);
        var u = Assert.IsType<UpdateOfferMessage>(ControlMessage.TryParse(
            new UpdateOfferMessage { Version = "1.9.0", Sha256 = "ab", Size = 5, Force = true }.ToUtf8()));
        Assert.Equal(("1.9.0", "ab", 5L, true), (u.Version, u.Sha256, u.Size, u.Force));
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{\"kind\":\"result\"")]                       // 잘린 JSON
    [InlineData("{\"kind\":\"nope\"}")]                         // 모르는 종류
    [InlineData("{\"kind\":\"hello\",\"AgentId\":\"a\"}")]     // 필수 항목 없음
    [InlineData("{\"Ok\":true}")]                               // 종류 없음
    public void BadMessagesThrowOnParseAndAreNullOnTryParse(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        Assert.ThrowsAny<Exception>(() => ControlMessage.Parse(bytes));
        Assert.Null(ControlMessage.TryParse(bytes));
    }

    [Fact]
    public void InputEventsRoundTripInTwelveBigEndianBytes()
    {
        var move = InputEvent.Move(0x0102, 0x0304).Encode();
        Assert.Equal(new byte[] { 1, 1, 2, 3, 4, 0, 0, 0, 0, 0, 0, 0 }, move);
        foreach (var e in new[]
                 {
                     InputEvent.MouseButton(MouseButtonId.Right, true, 10, 20),
                     InputEvent.Scroll(-120, 5, 6),
                     InputEvent.Key(0x41, false),
                 })
            Assert.Equal(e, InputEvent.Decode(e.Encode()));
    }
}

/*
 * Checks that HW answers status 200 with the plain body Hello World.
 */
using Xunit;

public class HostTests
{
    [Fact]
    public void HW_answers_Hello_World()
    {
        var (status, body) = Api.Send("HW", "");
        Assert.Equal(200, status);
        Assert.Equal("Hello World", body);
    }
}

using System;
using System.IO;
using Xunit;

public class UpdateTests {
    [Fact]
    public void WrongArgumentsExitWithTwo() {
        Assert.Equal(2, QuarivexUpdate.Main(new string[0]));
        Assert.Equal(2, QuarivexUpdate.Main(new[] { "a.json", "b.json" }));
    }
}

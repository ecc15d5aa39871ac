using System;
using Ralmevik.Shared;
using Xunit;

namespace Tests
{
    public class EitherTests
    {
        [Fact]
        public void MatchTakesTheSideThatIsSet()
        {
            Either<string, int> Left = "a";
            Either<string, int> Right = 3;
            Assert.Equal("L:a", Left.Match(L => "L:" + L, R => "R:" + R));
            Assert.Equal("R:3", Right.Match(L => "L:" + L, R => "R:" + R));
        }
    }
}

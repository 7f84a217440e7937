using App;
using Xunit;

namespace Program.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void TeamScorePercentage()
        {
            Assert.Equal(60d, new TeamScore { Earned = 36, Possible = 60 }.Percentage);
        }
    }
}

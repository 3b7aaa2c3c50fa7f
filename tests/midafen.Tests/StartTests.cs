using Midafen.Device;
using Xunit;

namespace midafen.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsTheAutoDownloadedToolkit()
        {
            using (var s = new PhoneSession())
            {
                Assert.True(Phone.WaitFor("Welcome Guide"), s.Screen);
                Assert.Contains("Getting Started", s.Screen);
            }
        }
    }
}

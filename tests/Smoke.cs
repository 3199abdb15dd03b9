using System.IO;
using Xunit;
namespace SolreRen.Tests
{
    public class Smoke
    {
        [Fact]
        public void ParsesFields()
        {
            var r = Engine.Parse<Release>("{\"product\":\"FenbeNex\",\"version\":\"1.0.0\",\"packages\":[{\"name\":\"a.zip\",\"bytes\":3}]}");
            Assert.Equal("1.0.0", r.version);
            Assert.Equal(3, r.packages[0].bytes);
            Assert.Contains("\"version\":\"1.0.0\"", Engine.Json(r));
            Assert.Throws<IOException>(() => Engine.Parse<Release>("{nope"));
        }
    }
}

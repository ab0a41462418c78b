// The price graph (Graphs on the bottom bar): area averages from getaverages.php drawn as bars, and its failure messages.
using System.IO;
using System.Linq;
using Xunit;

namespace SolroNia.Tests
{
	public class GraphTests
	{
		[Fact]
		public void GraphsDrawsTheAreaAveragesAndRedrawsForCityAndFuel()
		{
			using var server = new Server();
			using var phone = new Phone(server);
			phone.Do("tap Next");
			phone.Do("tap Accept");
			phone.Do("map -31.95 115.86 12");
			phone.Do("tap Graphs");
			string graph = phone.Show();
			foreach (string s in new[] { "popup PriceGraph", "canvas 0", "label \"Perth\"", "label \"Unleaded 91\"", "label \"Close\"" })
				Assert.Contains(s, graph);
			// Perth with Unleaded 91 requests fuel 1 in area 1 at the map centre.
			Assert.Contains("getaverages.php fuel=1 area=1 lat=-31.95 lng=115.86", server.Log);
			string png = Path.Combine(phone.Data, "graph.png");
			phone.Do("save 0 " + png);
			byte[] image = File.ReadAllBytes(png);
			// The saved canvas must start with the PNG signature and be larger than 20000 bytes,
			// which this test takes as a sign that bars were drawn.
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Take(4));
			Assert.True(image.Length > 20000, "bars drawn: " + image.Length + " bytes");

			phone.Do("tap Perth");
			phone.Do("tap Sydney");
			phone.Do("tap Unleaded 91");
			phone.Do("tap E10");
			graph = phone.Show();
			Assert.Contains("label \"Sydney\"", graph);
			Assert.Contains("label \"E10\"", graph);
			Assert.Contains("canvas 0", graph);
			// Sydney with E10 makes a new request with fuel 0 and area 2.
			Assert.Contains("getaverages.php fuel=0 area=2", server.Log);
		}

		[Fact]
		public void GraphFailuresShowTheirMessageWithRetry()
		{
			using var server = new Server();
			using var phone = new Phone(server);
			phone.Do("tap Next");
			phone.Do("tap Accept");
			// Around -37.81,144.96 the area is Melbourne, where Premium 95 has too little data, so
			// no canvas is shown.
			phone.Do("map -37.81 144.96 12");
			phone.Do("tap Graphs");
			phone.Do("tap Unleaded 91");
			phone.Do("tap Premium 95");
			string graph = phone.Show();
			Assert.Contains("Melbourne", graph);
			Assert.Contains("Not enough data to show graph.", graph);
			Assert.DoesNotContain("canvas", graph);

			// With the server gone, Retry gives a connection message. Reopening Graphs then gives
			// a general error that still offers Retry.
			server.Dispose();
			phone.Do("tap Retry");
			Assert.Contains("Unable to connect to server.", phone.Show());
			phone.Do("tap Close");
			phone.Do("tap Graphs");
			graph = phone.Show();
			Assert.Contains("Sorry! Something went wrong.", graph);
			Assert.Contains("Retry", graph);
		}
	}
}

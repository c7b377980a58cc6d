/*
 * Unit tests for Transport. Bootstrap must succeed against a peer that echoes its offer and must
 * refuse one that answers with a different offer; SafeImage must refuse non-JPEG bytes with a
 * fixed message.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RemoteDaktilo;
using Xunit;
using ZalnoVo.Performance;

namespace DaktiloClient.Tests
{
    public class TransportTests
    {
        [Fact]
        public void BootstrapAcceptsAPeerThatEchoesTheOfferAndRefusesAnother()
        {
            Channel[] same = Peers.Pair();
            // This peer sends back exactly the bytes it received.
            Task.Run(() => same[1].Send(same[1].Receive()));
            Transport.Bootstrap(same[0]);
            Transport.Close(same[0]);

            Channel[] older = Peers.Pair();
            // This peer ignores the offer and answers with its own fixed text, which Bootstrap
            // must refuse with a message about an old version.
            Task.Run(() => { older[1].Receive(); older[1].Send(Encoding.ASCII.GetBytes("\x06ZALNOVO/2:TRUST")); });
            IOException refused = Assert.Throws<IOException>(() => Transport.Bootstrap(older[0]));
            Assert.Contains("sürümü eski", refused.Message);
        }

        [Fact]
        public void SafeImageRefusesBytesThatAreNotAJpeg()
        {
            IOException refused = Assert.Throws<IOException>(() => Transport.SafeImage(new MemoryStream(Encoding.ASCII.GetBytes("GIF89a not a jpeg"))));
            Assert.Equal("Ekran görüntüsü JPEG değil.", refused.Message);
        }
    }
}

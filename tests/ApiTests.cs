using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using lanvozo.api;
using Xunit;

namespace lanvozo.Tests
{
    public class ApiTests : IClassFixture<CertStoreFixture>
    {
        private readonly CertStoreFixture _store;

        public ApiTests(CertStoreFixture store)
        {
            _store = store;
        }

        [Fact]
        public async Task ordersAreListedWithTheirProducts()
        {
            ApiHelper.ProductDefinitions products = await ApiHelper.getProductDefinitionsAsync();
            Json.Order[] orders = await ApiHelper.getOrdersAsync();

            Assert.Equal(15, orders.Length);
            Assert.Contains(orders, order => order.order_id == 1011 && order.state == "requested" && order.is_rejected == true);
            Assert.Equal("Example CA", products.decodeProduct("ov-business").issuer);
            Assert.Equal("Business SSL", products.decodeProduct("ov-business").type);
            Assert.Null(products.decodeProduct("unknown"));

            await ApiHelper.setApiKeyAsync(new string('x', 100));
            try
            {
                Assert.Null(await ApiHelper.getOrdersAsync());
            }
            finally
            {
                await ApiHelper.setApiKeyAsync(_store.apiKey);
            }
        }

        [Fact]
        public async Task orderDetailIsRead()
        {
            Json.OrderDetail detail = await ApiHelper.getOrderDetailAsync(1014);

            Assert.Equal("shop.example.net", detail.domain);
            Assert.Equal(2, detail.years);
            Assert.Equal("Jana", detail.auth_firstname);
            Assert.InRange(detail.days_remaining, 264, 265);
            Assert.Null(await ApiHelper.getOrderDetailAsync(99));
        }

        [Fact]
        public async Task requestIsSentAndTheIssuedCertificateDownloaded()
        {
            Assert.False(await ApiHelper.sendCSRAsync(1002, makeRequest("other.example.net", 1002)));
            Assert.True(await ApiHelper.sendCSRAsync(1002, makeRequest("accepted.example.net", 1002)));
            Assert.Equal("requested", (await ApiHelper.getOrderDetailAsync(1002)).state);

            // On a requested order, resend signs the stored request and sets the order to
            // published.
            Assert.True(await ApiHelper.resendDCVAsync(1002));
            Json.OrderDetail detail = await ApiHelper.getOrderDetailAsync(1002);
            var certificate = new X509Certificate2(Encoding.UTF8.GetBytes(await ApiHelper.downloadCertificateAsync(1002)));

            Assert.Equal("published", detail.state);
            Assert.Equal("accepted.example.net", certificate.GetNameInfo(X509NameType.SimpleName, false));
            Assert.Equal(detail.certificate_serial_number, certificate.SerialNumber);
        }

        [Fact]
        public async Task reissueIsAskedForAndCancelled()
        {
            Assert.True(await ApiHelper.sendReissueAsync(1008, makeRequest("www.example.net", 1008)));
            Assert.True((await ApiHelper.getOrderDetailAsync(1008)).reissue_pending);

            Assert.True(await ApiHelper.sendReissueCancelAsync(1008));
            Assert.False((await ApiHelper.getOrderDetailAsync(1008)).reissue_pending);
            // Once the reissue has been cancelled, none is pending, so a second cancel is refused.
            Assert.False(await ApiHelper.sendReissueCancelAsync(1008));

            string chain = await ApiHelper.downloadCertificateAsync(1008, false);
            Assert.Equal(2, Regex.Matches(chain, "-----BEGIN CERTIFICATE-----").Count);
        }

        [Fact]
        public async Task updateIsOfferedBeforeTheKeyIsSet()
        {
            // /api/app-info is exempt from the key check, so the update check has to work with no
            // key set.
            await ApiHelper.setApiKeyAsync(null);
            try
            {
                Assert.True(await UpdateHelper.checkForUpdateAsync());
                Assert.Equal("1.1.0", UpdateHelper.getAvailableVersion());
            }
            finally
            {
                await ApiHelper.setApiKeyAsync(_store.apiKey);
            }
        }

        // A PKCS#10 request with the subject the program writes, made by openssl.
        private static string makeRequest(string domain, int orderId)
        {
            // The new private key goes to /dev/null, so only the request's PEM reaches standard
            // output. This needs openssl on the PATH and a system that has /dev/null.
            var startInfo = new ProcessStartInfo("openssl", "req -new -newkey rsa:2048 -nodes -keyout /dev/null -subj /CN=" + domain + "/OU=OrderID:" + orderId)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process openssl = Process.Start(startInfo))
            {
                return openssl.StandardOutput.ReadToEnd();
            }
        }
    }
}

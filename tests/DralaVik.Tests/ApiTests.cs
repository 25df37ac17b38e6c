using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DralaVik.Tests
{
    public class ApiTests : IDisposable
    {
        private readonly StubServer _server = new StubServer();

        public void Dispose() { _server.Dispose(); }

        private static string Hex(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        private string BrowserLogin(string challenge)
        {
            using (var http = new HttpClient())
            {
                var page = http.GetStringAsync(_server.Url + "/desktop-login?challenge=" + challenge).Result;
                return Regex.Match(page, "dralavik://auth\\?code=([0-9a-f]+)").Groups[1].Value;
            }
        }

        [Fact]
        public void BrowserSignInExchangesTheCodeOnceForItsVerifier()
        {
            var verifier = "verifier-" + Guid.NewGuid().ToString("N");
            var code = BrowserLogin(Hex(verifier));
            using (var anonymous = _server.Client(null))
            {
                var result = anonymous.ExchangeDesktopAsync(code, verifier, CancellationToken.None).Result;
                Assert.Equal(StubServer.Email, result.Email);
                Assert.Equal(StubServer.OrgName, result.OrgName);
                using (var api = _server.Client(result.Token))
                {
                    var me = api.GetMeAsync(CancellationToken.None).Result;
                    Assert.Equal(StubServer.Email, me.Email);
                    Assert.Equal(StubServer.OrgName, me.OrgName);
                }

                var reused = Assert.Throws<AggregateException>(() => anonymous.ExchangeDesktopAsync(code, verifier, CancellationToken.None).Wait());
                Assert.Equal(400, Assert.IsType<ApiException>(reused.InnerException).StatusCode);
                var other = BrowserLogin(Hex(verifier));
                var wrong = Assert.Throws<AggregateException>(() => anonymous.ExchangeDesktopAsync(other, verifier + "x", CancellationToken.None).Wait());
                Assert.IsType<ApiException>(wrong.InnerException);
            }
        }

        [Fact]
        public void ApiKeySignInAcceptsOnlyTheKey()
        {
            using (var api = _server.Client())
                Assert.Equal(StubServer.Email, api.GetMeAsync(CancellationToken.None).Result.Email);
            using (var api = _server.Client("not-the-right-key"))
            {
                var ex = Assert.Throws<AggregateException>(() => api.GetMeAsync(CancellationToken.None).Wait());
                var apiEx = Assert.IsType<ApiException>(ex.InnerException);
                Assert.Equal(401, apiEx.StatusCode);
                Assert.Contains("API キー", apiEx.Message);
            }
        }

        [Fact]
        public void UsageFollowsUploads()
        {
            var file = Path.Combine(TestEnv.NewFolder("usage"), "報告書.pdf");
            File.WriteAllBytes(file, new byte[1500]);
            using (var api = _server.Client())
            {
                Assert.Equal(0, api.GetMeAsync(CancellationToken.None).Result.UsedBytes);
                var id = api.UploadNewAsync(file, null, "報告書.pdf", CancellationToken.None).Result;
                Assert.Equal(1500, api.GetMeAsync(CancellationToken.None).Result.UsedBytes);
                File.WriteAllBytes(file, new byte[400]);
                api.UploadVersionAsync(id, file, "報告書.pdf", CancellationToken.None).Wait();
                Assert.Equal(400, api.GetMeAsync(CancellationToken.None).Result.UsedBytes);
                Assert.Equal("報告書.pdf", Assert.Single(api.ListChildrenAsync(null, CancellationToken.None).Result).Name);
            }
        }
    }
}

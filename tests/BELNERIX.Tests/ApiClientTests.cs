using System.Net;
using System.Text;
using System.Threading.Tasks;
using QuaveRex.DataHelper;
using QuaveRex.Helper;
using QuaveRex.Model;
using Xunit;
using static BELNERIX.Tests.ApiStandIn;

namespace BELNERIX.Tests
{
    /// <summary>What the service's API client sends and reads back.</summary>
    public class ApiClientTests
    {
        [Fact]
        public async Task ALogEmailReachesTheApiWithItsAddressSubjectAndBodyWhole()
        {
            using (var api = new ApiStandIn("SELECT 1;"))
            {
                const string address = "site-admin+alerts@example.com";
                Assert.True(await MailCrypto.SendLogEmail(address, "Transfer failed & retried", "Rows: 5+3=8", new { Step = 10 }));

                var mail = Assert.Single(api.State["mails"]);
                Assert.Equal(MailCrypto.Encrypt(address), (string)mail["To"]);
                Assert.Equal("Transfer failed & retried", (string)mail["Subject"]);
                Assert.Equal("Rows: 5+3=8", (string)mail["Body"]);
            }
        }

        [Fact]
        public async Task AResultShapedReplyKeepsTheRowsUnderItsData()
        {
            InProcess.SetSetup("SWOTAPIBASEURL", "http://127.0.0.1:" + Port + "/");
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(BELNERIXDataHelper<SaveResult>.BaseUrl);
                listener.Start();
                var reply = BELNERIXDataHelper<SaveResult>.Post("api/BELNERIX/220/?Token=" + SiteToken, new { });
                HttpListenerContext context = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes("{\"IsSuccess\":true,\"Message\":\"\",\"Data\":[{\"ExportID\":7,\"FileName\":\"lines-7.csv\"}]}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();

                Result<SaveResult> result = await reply;
                Assert.True(result.IsSuccess);
                Assert.Equal("lines-7.csv", result.Data.Rows[0]["FileName"]);
            }
        }
    }
}

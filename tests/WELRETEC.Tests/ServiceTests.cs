using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Text;
using Xunit;

namespace WELRETEC.Tests
{
    /// <summary>
    /// Starts the upstream stand-in and the service, as Program hosts it, at the addresses that this
    /// project's App.config names.
    /// </summary>
    public class Hosts : IDisposable
    {
        public readonly string ServiceBase = ConfigurationManager.AppSettings["ServiceBaseAddress"];
        public readonly string UpstreamBase = ConfigurationManager.AppSettings["UpstreamBaseUrl"];
        readonly HttpListener upstream;
        readonly WebServiceHost service;

        public Hosts()
        {
            upstream = Upstream.Program.Start(UpstreamBase + "/");
            service = Program.Start(ServiceBase);
        }

        public void Dispose()
        {
            service.Close();
            upstream.Stop();
        }
    }

    /// <summary>
    /// xUnit builds one Hosts before the first test of this class and disposes it after the last,
    /// so every test shares the same two listeners and their fixed addresses.
    /// </summary>
    public class ServiceTests : IClassFixture<Hosts>
    {
        readonly Hosts hosts;

        public ServiceTests(Hosts hosts)
        {
            this.hosts = hosts;
        }

        (HttpStatusCode status, string contentType, string body) Post(string route, string body, string accept)
        {
            // ServiceBase is expected without a trailing slash, so "GHI" becomes ServiceBase/GHI.
            var request = (HttpWebRequest)WebRequest.Create(hosts.ServiceBase + "/" + route);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = accept;
            // A hung host fails the test after ten seconds instead of blocking the run.
            request.Timeout = 10000;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return (response.StatusCode, response.ContentType, reader.ReadToEnd());
            }
        }

        [Theory]
        [InlineData("Activ_Fit", "/retail-nb/activefit")]
        [InlineData("ActiveCare", "/retail-nb/activecare")]
        [InlineData("Endorsement", "/endorsement-service/endorsement")]
        [InlineData("FQ_ActiveAssure", "/retail-nb/activeassure")]
        [InlineData("GenericPaymentStatus", "/group-nb/GenericPaymentStatus")]
        [InlineData("GFB", "/group-nb/GFB")]
        [InlineData("GHI", "/group-nb/GHI")]
        [InlineData("GroupProtect", "/group-nb/GroupProtect")]
        [InlineData("SuperHealthTopUp", "/retail-nb/superhealthtopup")]
        public void Route_ForwardsBodyAndAcceptToItsUpstreamPath(string route, string upstreamPath)
        {
            var reply = Post(route, "{\"policy\":\"P-1\"}", "application/json");

            Assert.Equal(HttpStatusCode.OK, reply.status);
            Assert.Equal("application/json; charset=utf-8", reply.contentType);
            // The upstream's JavaScriptSerializer escapes the received body, so the body
            // {"policy":"P-1"} appears as a string with escaped quotes. This shows it was
            // forwarded byte for byte, together with the Accept value.
            Assert.Equal("{\"path\":\"" + upstreamPath + "\",\"accept\":\"application/json\",\"body\":\"{\\\"policy\\\":\\\"P-1\\\"}\"}", reply.body);
        }

        [Theory]
        [InlineData("application/xml", "<accept>application/xml</accept>")]
        [InlineData(null, "")]
        public void OtherAccept_IsLabelledXml(string accept, string acceptSeen)
        {
            // With accept null, no Accept header goes out. The upstream's accept field is then
            // null, and its XML writer skips null fields, so no accept element appears.
            var reply = Post("GHI", "{}", accept);

            Assert.Equal("application/xml", reply.contentType);
            Assert.Equal("<answer><path>/group-nb/GHI</path>" + acceptSeen + "<body>{}</body></answer>", reply.body);
        }

        [Theory]
        [InlineData("application/json; charset=utf-8")]
        [InlineData("application/xml, application/json")]
        public void AcceptListingJson_IsLabelledJson(string accept)
        {
            // Both values contain the substring application/json, which is all the upstream
            // checks. The second case lists XML first and still gets JSON.
            var reply = Post("GHI", "{}", accept);

            Assert.Equal("application/json; charset=utf-8", reply.contentType);
            Assert.StartsWith("{\"path\":\"/group-nb/GHI\"", reply.body);
        }

        [Fact]
        public void UpstreamError_GoesBackAsTheAnswerWithBadGateway()
        {
            // An empty body makes the upstream answer 400 with an error object, which the service
            // is expected to return under 502.
            var reply = Post("GFB", "", "application/json");

            Assert.Equal(HttpStatusCode.BadGateway, reply.status);
            Assert.Equal("application/json; charset=utf-8", reply.contentType);
            Assert.Equal("{\"error\":\"empty body\",\"path\":\"/group-nb/GFB\"}", reply.body);
        }

        [Fact]
        public void CallApi_SendsNoAccept()
        {
            string response = null;

            // The XML answer and the missing accept element show that callApi sent no Accept
            // header.
            Assert.True(Service1.callApi(hosts.UpstreamBase + "/group-nb/GFB", "{}", ref response));
            Assert.Equal("<answer><path>/group-nb/GFB</path><body>{}</body></answer>", response);
        }

        [Fact]
        public void CallApis_ReturnFalseWithTheMessage_WhenNothingAnswersOrUrlIsMalformed()
        {
            // Port 0 makes the system assign a free port. Stopping the listener right away leaves
            // nothing there, so a connection to it is refused.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string closed = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/group-nb/GFB";
            free.Stop();
            // The expected text is taken from the Uri constructor itself, so the test does not
            // depend on the runtime's wording.
            string malformedMessage = Assert.Throws<UriFormatException>(() => new Uri("not a url")).Message;
            string response = null;

            // The same ref variable is reused, and each call overwrites it with that call's
            // message.
            Assert.False(Service1.callApiWithAccept(closed, "{}", ref response, "application/json"));
            Assert.Contains("refused", response, StringComparison.OrdinalIgnoreCase);
            Assert.False(Service1.callApi(closed, "{}", ref response));
            Assert.Contains("refused", response, StringComparison.OrdinalIgnoreCase);
            Assert.False(Service1.callApiWithAccept("not a url", "{}", ref response, "application/json"));
            Assert.Equal(malformedMessage, response);
            Assert.False(Service1.callApi("not a url", "{}", ref response));
            Assert.Equal(malformedMessage, response);
        }
    }
}

using System;
using System.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;

namespace WELRETEC
{
    /// <summary>
    /// Hosts Service1 at the base address that App.config names, as IIS did through Service1.svc.
    /// Every posted content type is mapped to Raw, so the body reaches the Stream parameter as is.
    /// </summary>
    public class Program
    {
        public static WebServiceHost Start(string baseAddress)
        {
            var host = new WebServiceHost(typeof(Service1), new Uri(baseAddress));
            var binding = new WebHttpBinding { ContentTypeMapper = new RawContentTypeMapper() };
            host.AddServiceEndpoint(typeof(IService1), binding, "");
            host.Open();
            return host;
        }

        public static void Main()
        {
            string baseAddress = ConfigurationManager.AppSettings["ServiceBaseAddress"];
            Start(baseAddress);
            Console.WriteLine("Listening on " + baseAddress);
            Thread.Sleep(Timeout.Infinite);
        }

        class RawContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                return WebContentFormat.Raw;
            }
        }
    }
}

// Stand-in for the insurer's gateway that the service forwards to; its business is not rebuilt.
// It answers a POST to one of the nine upstream paths with what it received: the path, the Accept
// header (null or absent when none came) and the body, as JSON when Accept lists application/json
// and as XML otherwise. An empty body gets 400 and any other request 404, with an error body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace Upstream
{
    public class Program
    {
        static readonly HashSet<string> Paths = new HashSet<string>
        {
            "/retail-nb/activefit", "/retail-nb/activecare", "/endorsement-service/endorsement",
            "/retail-nb/activeassure", "/group-nb/GenericPaymentStatus", "/group-nb/GFB",
            "/group-nb/GHI", "/group-nb/GroupProtect", "/retail-nb/superhealthtopup",
        };

        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    Answer(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8081/";
            Start(prefix);
            Console.WriteLine("Upstream stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            string accept = request.Headers["Accept"];
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var fields = new Dictionary<string, object> { { "path", path }, { "accept", accept }, { "body", body } };
            int status = 200;
            if (request.HttpMethod != "POST" || !Paths.Contains(path))
            {
                status = 404;
                fields = new Dictionary<string, object> { { "error", "no such path" }, { "path", path } };
            }
            else if (body.Length == 0)
            {
                status = 400;
                fields = new Dictionary<string, object> { { "error", "empty body" }, { "path", path } };
            }

            bool json = accept != null && accept.Contains("application/json");
            string text;
            if (json)
            {
                text = new JavaScriptSerializer().Serialize(fields);
            }
            else
            {
                var root = new XElement("answer");
                foreach (var field in fields)
                {
                    if (field.Value != null)
                    {
                        root.Add(new XElement(field.Key, field.Value));
                    }
                }
                text = root.ToString(SaveOptions.DisableFormatting);
            }

            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = json ? "application/json; charset=utf-8" : "application/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}

/*
 * Relays nine JSON POST endpoints to an upstream service. Each operation reads the whole incoming
 * body as a string, appends its own fixed path to the UpstreamBaseUrl app setting, and passes the
 * body, URL and the caller's Accept header to callApiWithAccept. That helper makes a blocking
 * HttpWebRequest POST, fills a ref string with the upstream reply or error text, and returns
 * whether the call succeeded. The operation then sets 502 on failure and wraps the text in a
 * Message labelled JSON or XML from the Accept header alone. Calls share no state apart from the
 * process-wide TLS setting that the helpers assign.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;

namespace WELRETEC
{
    /// <summary>
    /// Holds no fields, so each reply depends only on the request, the config setting and the
    /// upstream answer. The nine operations differ only in the path appended to the base URL.
    /// </summary>
    public class Service1 : IService1
    {
        /// <summary>
        /// When callApiWithAccept fails, the upstream error body or the exception message goes back to
        /// the caller with status 502 Bad Gateway rather than a success status.
        /// </summary>
        public Message Activ_Fit(System.IO.Stream requestStream)
        {
            // A missing UpstreamBaseUrl setting is null, and null concatenates as empty, leaving
            // only the path. That is not an absolute URL, so the request fails inside
            // callApiWithAccept and the caller gets 502 with the exception message.
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/retail-nb/activefit";
            // The header indexer gives null when the caller sent no Accept header. Both the
            // forwarding call and the content-type test below must cope with that null.
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            string response = string.Empty;
            // Decodes the body as UTF-8, the StreamReader default unless a byte order mark says
            // otherwise. The whole request is held in memory as one string before anything is sent
            // upstream.
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            // The caller's Accept value is passed on upstream as is, and the content type chosen
            // below is JSON whenever that value lists "application/json", with or without
            // parameters, beside other types or not.
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            // Upstream status codes are not copied. An upstream 400 becomes a WebException, so the
            // caller sees 502 with the 400 body. An upstream 201 reaches the caller as the default
            // 200.
            if (!succeeded)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            // A null header lands in the else branch.
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                // The body is labelled XML without being checked, so if upstream answers a wildcard
                // or a missing Accept with JSON, the caller gets JSON marked "application/xml".
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }
        /// <summary>
        /// Same steps as Activ_Fit, posting to the activecare path instead; its status and
        /// content-type rules apply unchanged.
        /// </summary>
        public Message ActiveCare(System.IO.Stream requestStream)
        {
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/retail-nb/activecare";
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            string response = string.Empty;
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            if (!succeeded)
            {
                // Only the status changes on failure; the text in response is still sent as the
                // body below.
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }

        /// <summary>
        /// The only operation whose upstream path lies outside retail-nb and group-nb; otherwise
        /// identical to Activ_Fit.
        /// </summary>
        public Message Endorsement(System.IO.Stream requestStream)
        {
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/endorsement-service/endorsement";
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            // A ref argument must be assigned before the call. Starting from string.Empty means a
            // path through callApiWithAccept that returns without writing responseBody yields an
            // empty body, not null.
            string response = string.Empty;
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            if (!succeeded)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }
        /// <summary>
        /// Exposed as FQ_ActiveAssure but forwarded to the lower-case activeassure path under
        /// retail-nb.
        /// </summary>
        public Message FQ_ActiveAssure(System.IO.Stream requestStream)
        {
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/retail-nb/activeassure";
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            string response = string.Empty;
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            if (!succeeded)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }
        /// <summary>
        /// The group-nb upstream paths keep the mixed case of the operation name, while the
        /// retail-nb ones are lower case. Each path is sent exactly as written here.
        /// </summary>
        public Message GenericPaymentStatus(System.IO.Stream requestStream)
        {
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/group-nb/GenericPaymentStatus";
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            string response = string.Empty;
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            if (!succeeded)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }
        /// <summary>
        /// Same relay as the other operations, with the group-nb GFB path.
        /// </summary>
        public Message GFB(System.IO.Stream requestStream)
        {
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/group-nb/GFB";
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            string response = string.Empty;
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            if (!succeeded)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }
        /// <summary>
        /// Same relay as the other operations, with the group-nb GHI path.
        /// </summary>
        public Message GHI(System.IO.Stream requestStream)
        {
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/group-nb/GHI";
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            string response = string.Empty;
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            if (!succeeded)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }
        /// <summary>
        /// Same relay as the other operations, with the group-nb GroupProtect path.
        /// </summary>
        public Message GroupProtect(System.IO.Stream requestStream)
        {
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/group-nb/GroupProtect";
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            string response = string.Empty;
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            if (!succeeded)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }
        /// <summary>
        /// Last of the nine relays, posting to the retail-nb superhealthtopup path.
        /// </summary>
        public Message SuperHealthTopUp(System.IO.Stream requestStream)
        {
            string url = ConfigurationManager.AppSettings["UpstreamBaseUrl"] + "/retail-nb/superhealthtopup";
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];
            WebOperationContext context = WebOperationContext.Current;
            string response = string.Empty;
            System.IO.StreamReader reader = new System.IO.StreamReader(requestStream);
            string requestBody = reader.ReadToEnd();
            bool succeeded = callApiWithAccept(url, requestBody, ref response, acceptHeader);
            if (!succeeded)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
            }
            if (acceptHeader != null && acceptHeader.Contains("application/json"))
            {
                Message result = context.CreateTextResponse(response, "application/json; charset=utf-8", Encoding.UTF8);
                return result;
            }
            else
            {
                Message result = context.CreateTextResponse(response, "application/xml", Encoding.UTF8);
                return result;
            }
        }

        /// <summary>
        /// Same request and error handling as callApiWithAccept except that no Accept header is set,
        /// so upstream picks its own default format. No operation in this class calls it.
        /// </summary>
        public static bool callApi(string url, string requestBody, ref string responseBody)
        {
            // SecurityProtocol is a process-wide static. Assigning it here limits every later
            // outgoing request in the process to TLS 1.2, not just this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                // Reaching the as-cast with a URL scheme other than http or https gives null. The
                // next line then throws, and that lands in the general catch.
                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                req.Method = "POST";
                req.Proxy = null;
                req.ProtocolVersion = HttpVersion.Version11;
                req.ContentType = "application/json";
                req.ContentLength = Encoding.UTF8.GetByteCount(requestBody);
                req.Timeout = 300000;
                using (System.IO.Stream requestStream = req.GetRequestStream())
                {
                    if (requestStream == null)
                    {
                        return false;
                    }
                    byte[] content = Encoding.UTF8.GetBytes(requestBody);
                    requestStream.Write(content, 0, content.Length);
                }
                using (HttpWebResponse response = req.GetResponse() as HttpWebResponse)
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        responseBody = reader.ReadToEnd();
                    }
                }
                return true;
            }
            catch (WebException webex)
            {
                if (webex.Response != null)
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(webex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        responseBody = reader.ReadToEnd();
                    }
                }
                else
                {
                    // Only one level of InnerException is consulted. A deeper cause's message is
                    // not reached.
                    responseBody = webex.InnerException != null ? webex.InnerException.Message : webex.Message;
                }
                return false;
            }
            catch (Exception ex)
            {
                responseBody = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Forwards requestBody by POST to url. On success responseBody gets the response body and
        /// the result is true. On any failure the result is false and responseBody gets either the
        /// upstream error body or an exception message, so it is never left unset once the try
        /// block is entered.
        /// </summary>
        public static bool callApiWithAccept(string url, string requestBody, ref string responseBody, string acceptHeader)
        {
            // Runs on every call, so the process-wide protocol setting is reapplied before each
            // forwarded request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                req.Method = "POST";
                // A null Proxy bypasses any system or configured default proxy and connects
                // directly to the upstream host.
                req.Proxy = null;
                req.ProtocolVersion = HttpVersion.Version11;
                req.ContentType = "application/json";
                // The caller's value is forwarded verbatim, including parameters and multiple
                // types, so upstream negotiates on exactly what the client asked for.
                req.Accept = acceptHeader;
                // The byte count comes from the same string encoded below, so the declared length
                // matches the bytes written. For example, {"a":"é"} is 9 characters but 10 UTF-8
                // bytes.
                req.ContentLength = Encoding.UTF8.GetByteCount(requestBody);
                // 300000 ms is five minutes. The limit covers GetRequestStream and GetResponse. On
                // expiry a WebException with no Response is thrown, so responseBody gets the
                // exception message.
                req.Timeout = 300000;
                using (System.IO.Stream requestStream = req.GetRequestStream())
                {
                    if (requestStream == null)
                    {
                        return false;
                    }
                    byte[] content = Encoding.UTF8.GetBytes(requestBody);
                    requestStream.Write(content, 0, content.Length);
                }
                // GetResponse throws WebException for 4xx and 5xx statuses. Reaching the reader
                // therefore means a success status, and the method returns true.
                using (HttpWebResponse response = req.GetResponse() as HttpWebResponse)
                {
                    // Decodes as UTF-8 whatever charset the upstream declares.
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        responseBody = reader.ReadToEnd();
                    }
                }
                return true;
            }
            catch (WebException webex)
            {
                // Response is present when upstream answered with an error status, as with a 500.
                // It is absent for failures with no HTTP reply, such as a refused connection or a
                // timeout.
                if (webex.Response != null)
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(webex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        responseBody = reader.ReadToEnd();
                    }
                }
                else
                {
                    responseBody = webex.InnerException != null ? webex.InnerException.Message : webex.Message;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Catches everything that is not a WebException, such as a bad URL or a failure
                // raised by the request setup, and still returns false with a message.
                responseBody = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return false;
            }
        }
    }
}

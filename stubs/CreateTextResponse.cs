// Stand-in for WebOperationContext.CreateTextResponse(string, string, Encoding), which .NET
// Framework provides and Mono's System.ServiceModel.Web does not. Mono's web encoder writes a Raw
// reply only for its internal RawMessage type, so the text is wrapped in one, with the content type,
// the status code already set on the outgoing response and the Raw body format set as properties of
// the message.
using System;
using System.IO;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;

namespace WELRETEC
{
    public static class CreateTextResponseExtension
    {
        static readonly Type RawMessageType = typeof(WebOperationContext).Assembly
            .GetType("System.ServiceModel.Dispatcher.WebMessageFormatter+RawMessage", true);

        public static Message CreateTextResponse(this WebOperationContext context, string text, string contentType, Encoding encoding)
        {
            var body = new MemoryStream(encoding.GetBytes(text));
            var message = (Message)Activator.CreateInstance(RawMessageType, body);
            var http = new HttpResponseMessageProperty();
            http.Headers[HttpResponseHeader.ContentType] = contentType;
            http.StatusCode = context.OutgoingResponse.StatusCode;
            message.Properties[HttpResponseMessageProperty.Name] = http;
            message.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Raw);
            return message;
        }
    }
}

/*
 * Declares the WCF REST contract for nine POST endpoints. Each takes the raw request body as a
 * Stream and returns a raw Message. The implementation therefore builds the response bytes and
 * chooses the content type itself. Each UriTemplate is the path this service exposes, not the
 * upstream path it forwards to.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace WELRETEC
{
    [ServiceContract]
    public interface IService1
    {
        /// <summary>
        /// Only this operation names BodyStyle.Bare. Bare is the WebInvoke default, so it binds the
        /// same way as the other eight.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Activ_Fit", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare, Method = "POST")]
        Message Activ_Fit(Stream requestStream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ActiveCare", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        Message ActiveCare(Stream requestStream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Endorsement", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        Message Endorsement(Stream requestStream);


        [OperationContract]
        [WebInvoke(UriTemplate = "/FQ_ActiveAssure", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        Message FQ_ActiveAssure(Stream requestStream);



        [OperationContract]
        [WebInvoke(UriTemplate = "/GenericPaymentStatus", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        Message GenericPaymentStatus(Stream requestStream);

        /// <summary>
        /// Exposed paths do not always match the upstream ones. For example, /GFB goes to
        /// /group-nb/GFB, while /FQ_ActiveAssure goes to /retail-nb/activeassure.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GFB", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        Message GFB(Stream requestStream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/GHI", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        Message GHI(Stream requestStream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/GroupProtect", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        Message GroupProtect(Stream requestStream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/SuperHealthTopUp", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        Message SuperHealthTopUp(Stream requestStream);
    }
}

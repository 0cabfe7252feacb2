// Web reference client of the OA's kmReviewWebserviceService (SOAP 1.1, document/literal), with only the members
// that this service uses. Its URL comes from the appSettings key "kmReviewWebserviceService" (a dynamic URL).
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace com.alrivio.oa
{
    /// <summary>
    /// Sends a review request to a SOAP service and returns its string reply. A caller fills a
    /// kmReviewParamterForm, adding any attachmentForm files, and passes it to addReview. The
    /// SoapHttpClientProtocol base class then uses the XmlSerializer attributes below to turn the
    /// form into a wrapped document/literal message. Each call is synchronous, and the base class
    /// throws on a SOAP fault or a transport error.
    /// </summary>
    [WebServiceBinding(Name = "IKmReviewWebserviceServiceServiceSoapBinding", Namespace = "http://webservice.review.km.kmss.landray.com/")]
    public class IKmReviewWebserviceServiceService : SoapHttpClientProtocol
    {
        public IKmReviewWebserviceServiceService()
        {
            // When the appSettings key is absent, the indexer gives null and a fixed default
            // address is used instead.
            this.Url = ConfigurationManager.AppSettings["kmReviewWebserviceService"] ?? "http://oa.example/sys/webservice/kmReviewWebserviceService";
        }

        /// <summary>
        /// The empty SOAPAction and the Wrapped style put arg0 inside an addReview element in the
        /// namespace above. Unqualified forms leave the child elements in no namespace.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = "http://webservice.review.km.kmss.landray.com/", ResponseNamespace = "http://webservice.review.km.kmss.landray.com/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string addReview([XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] kmReviewParamterForm arg0)
        {
            object[] results = this.Invoke("addReview", new object[] { arg0 });
            // Invoke returns the reply's values in order, so the single return element is at index
            // 0.
            return (string)results[0];
        }
    }

    [XmlType(Namespace = "http://webservice.review.km.kmss.landray.com/")]
    public class kmReviewParamterForm
    {
        /// <summary>
        /// XmlElement on an array writes one attachmentForms element per item, with no wrapping
        /// element. A null array writes none.
        /// </summary>
        [XmlElement("attachmentForms", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public attachmentForm[] attachmentForms;
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string docCreator;
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string docStatus;
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string docSubject;
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string fdTemplateId;
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string formValues;
    }

    [XmlType(Namespace = "http://webservice.review.km.kmss.landray.com/")]
    public class attachmentForm
    {
        /// <summary>
        /// The bytes travel as base64 text inside the fdAttachment element.
        /// </summary>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "base64Binary")]
        public byte[] fdAttachment;
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string fdFileName;
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string fdKey;
    }
}

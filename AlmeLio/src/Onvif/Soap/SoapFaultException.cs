using System.Xml.Linq;

namespace AlmeLio.Onvif.Soap
{
    /// <summary>Thrown when a SOAP response carries a Fault.</summary>
    internal sealed class SoapFaultException : Exception
    {
        public string Code { get; }
        public int HttpStatus { get; }

        private SoapFaultException(string message, string code, int httpStatus) : base(message)
        {
            Code = code;
            HttpStatus = httpStatus;
        }

        /// <summary>Builds an exception from a SOAP 1.1 or 1.2 Fault element.</summary>
        internal static SoapFaultException From(XElement fault, int httpStatus)
        {
            // SOAP 1.1 carries the reason in <faultstring>, SOAP 1.2 in <soap:Text>;
            // the fault code is the last <Value> descendant (1.2), else <faultcode> (1.1).
            string reason = fault.Descendants().FirstOrDefault(e => e.Name.LocalName is "Text" or "faultstring")?.Value?.Trim();
            // The last Value is taken because SOAP 1.2 nests Subcode values under Code, and the
            // innermost one carries the specific reason such as NotAuthorized.
            string code = fault.Descendants().Where(e => e.Name.LocalName == "Value").Select(e => e.Value?.Trim()).LastOrDefault()
                          ?? fault.Elements().FirstOrDefault(e => e.Name.LocalName == "faultcode")?.Value?.Trim();

            // Code may be null when neither form is present; the message then shows no code and
            // IsWsAuthFault treats it as empty.
            return new SoapFaultException(
                $"SOAP fault{(code != null ? $" [{code}]" : "")}: {reason ?? "(no reason)"}",
                code, httpStatus);
        }
    }
}

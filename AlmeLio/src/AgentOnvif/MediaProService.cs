using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace AgentOnvif
{
    [DebuggerStepThrough]
    [GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "CreateProfile", WrapperNamespace = "http://www.onvif.org/ver20/media/wsdl", IsWrapped = true)]
    public class CreateProfileRequest
    {
        [MessageBodyMember(Namespace = "http://www.onvif.org/ver20/media/wsdl", Order = 0)]
        public string Name;
        [MessageBodyMember(Namespace = "http://www.onvif.org/ver20/media/wsdl", Order = 1)]
        [XmlElement("Configuration")]
        public ConfigurationRef[] Configuration;

        public CreateProfileRequest()
        {
        }

        public CreateProfileRequest(string Name, ConfigurationRef[] Configuration)
        {
            this.Name = Name;
            this.Configuration = Configuration;
        }
    }

    [DebuggerStepThrough]
    [GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "CreateProfileResponse", WrapperNamespace = "http://www.onvif.org/ver20/media/wsdl", IsWrapped = true)]
    public class CreateProfileResponse
    {
        [MessageBodyMember(Namespace = "http://www.onvif.org/ver20/media/wsdl", Order = 0)]
        public string Token;

        public CreateProfileResponse()
        {
        }

        public CreateProfileResponse(string Token)
        {
            this.Token = Token;
        }
    }
}

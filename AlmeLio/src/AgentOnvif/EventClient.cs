namespace AgentOnvif {
    using System.Diagnostics;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="Capabilities", Namespace="http://www.onvif.org/ver10/events/wsdl")]
    public class Capabilities5 {
        
        private System.Xml.XmlElement[] anyField;
        
        private bool wSSubscriptionPolicySupportField;

        private bool wSSubscriptionPolicySupportFieldSpecified;

        private bool wSPausableSubscriptionManagerInterfaceSupportField;

        private bool wSPausableSubscriptionManagerInterfaceSupportFieldSpecified;

        private int maxNotificationProducersField;

        private bool maxNotificationProducersFieldSpecified;

        private int maxPullPointsField;

        private bool maxPullPointsFieldSpecified;

        private bool persistentNotificationStorageField;

        private bool persistentNotificationStorageFieldSpecified;

        private string eventBrokerProtocolsField;

        private int maxEventBrokersField;

        private bool maxEventBrokersFieldSpecified;

        private bool metadataOverMQTTField;

        private bool metadataOverMQTTFieldSpecified;

        [System.Xml.Serialization.XmlAnyElementAttribute(Order=0)]
        public System.Xml.XmlElement[] Any {
            get {
                return this.anyField;
            }
            set {
                this.anyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool WSSubscriptionPolicySupport {
            get {
                return this.wSSubscriptionPolicySupportField;
            }
            set {
                this.wSSubscriptionPolicySupportField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool WSSubscriptionPolicySupportSpecified {
            get {
                return this.wSSubscriptionPolicySupportFieldSpecified;
            }
            set {
                this.wSSubscriptionPolicySupportFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool WSPausableSubscriptionManagerInterfaceSupport {
            get {
                return this.wSPausableSubscriptionManagerInterfaceSupportField;
            }
            set {
                this.wSPausableSubscriptionManagerInterfaceSupportField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool WSPausableSubscriptionManagerInterfaceSupportSpecified {
            get {
                return this.wSPausableSubscriptionManagerInterfaceSupportFieldSpecified;
            }
            set {
                this.wSPausableSubscriptionManagerInterfaceSupportFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int MaxNotificationProducers {
            get {
                return this.maxNotificationProducersField;
            }
            set {
                this.maxNotificationProducersField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MaxNotificationProducersSpecified {
            get {
                return this.maxNotificationProducersFieldSpecified;
            }
            set {
                this.maxNotificationProducersFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int MaxPullPoints {
            get {
                return this.maxPullPointsField;
            }
            set {
                this.maxPullPointsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MaxPullPointsSpecified {
            get {
                return this.maxPullPointsFieldSpecified;
            }
            set {
                this.maxPullPointsFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool PersistentNotificationStorage {
            get {
                return this.persistentNotificationStorageField;
            }
            set {
                this.persistentNotificationStorageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool PersistentNotificationStorageSpecified {
            get {
                return this.persistentNotificationStorageFieldSpecified;
            }
            set {
                this.persistentNotificationStorageFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string EventBrokerProtocols {
            get {
                return this.eventBrokerProtocolsField;
            }
            set {
                this.eventBrokerProtocolsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int MaxEventBrokers {
            get {
                return this.maxEventBrokersField;
            }
            set {
                this.maxEventBrokersField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MaxEventBrokersSpecified {
            get {
                return this.maxEventBrokersFieldSpecified;
            }
            set {
                this.maxEventBrokersFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool MetadataOverMQTT {
            get {
                return this.metadataOverMQTTField;
            }
            set {
                this.metadataOverMQTTField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MetadataOverMQTTSpecified {
            get {
                return this.metadataOverMQTTFieldSpecified;
            }
            set {
                this.metadataOverMQTTFieldSpecified = value;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="CreatePullPointSubscription", WrapperNamespace="http://www.onvif.org/ver10/events/wsdl", IsWrapped=true)]
    public class CreatePullPointSubscriptionRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.onvif.org/ver10/events/wsdl", Order=0)]
        public AgentOnvif.FilterType Filter;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.onvif.org/ver10/events/wsdl", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string InitialTerminationTime;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.onvif.org/ver10/events/wsdl", Order=2)]
        public AgentOnvif.CreatePullPointSubscriptionSubscriptionPolicy SubscriptionPolicy;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="", Order=3)]
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;
        
        public CreatePullPointSubscriptionRequest() {
        }
        
        public CreatePullPointSubscriptionRequest(AgentOnvif.FilterType Filter, string InitialTerminationTime, AgentOnvif.CreatePullPointSubscriptionSubscriptionPolicy SubscriptionPolicy, System.Xml.XmlElement[] Any) {
            this.Filter = Filter;
            this.InitialTerminationTime = InitialTerminationTime;
            this.SubscriptionPolicy = SubscriptionPolicy;
            this.Any = Any;
        }
    }
}

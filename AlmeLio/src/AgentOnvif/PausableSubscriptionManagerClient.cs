namespace AgentOnvif {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class PausableSubscriptionManagerClient : System.ServiceModel.ClientBase<AgentOnvif.PausableSubscriptionManager>, AgentOnvif.PausableSubscriptionManager {
        
        public PausableSubscriptionManagerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AgentOnvif.RenewResponse1> AgentOnvif.PausableSubscriptionManager.RenewAsync(AgentOnvif.RenewRequest request) {
            return base.Channel.RenewAsync(request);
        }
        
        public System.Threading.Tasks.Task<AgentOnvif.RenewResponse1> RenewAsync(AgentOnvif.Renew Renew) {
            AgentOnvif.RenewRequest inValue = new AgentOnvif.RenewRequest();
            inValue.Renew = Renew;
            return ((AgentOnvif.PausableSubscriptionManager)(this)).RenewAsync(inValue);
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AgentOnvif.UnsubscribeResponse1> AgentOnvif.PausableSubscriptionManager.UnsubscribeAsync(AgentOnvif.UnsubscribeRequest request) {
            return base.Channel.UnsubscribeAsync(request);
        }
        
        public System.Threading.Tasks.Task<AgentOnvif.UnsubscribeResponse1> UnsubscribeAsync(AgentOnvif.Unsubscribe Unsubscribe) {
            AgentOnvif.UnsubscribeRequest inValue = new AgentOnvif.UnsubscribeRequest();
            inValue.Unsubscribe = Unsubscribe;
            return ((AgentOnvif.PausableSubscriptionManager)(this)).UnsubscribeAsync(inValue);
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AgentOnvif.PauseSubscriptionResponse1> AgentOnvif.PausableSubscriptionManager.PauseSubscriptionAsync(AgentOnvif.PauseSubscriptionRequest request) {
            return base.Channel.PauseSubscriptionAsync(request);
        }
        
        public System.Threading.Tasks.Task<AgentOnvif.PauseSubscriptionResponse1> PauseSubscriptionAsync(AgentOnvif.PauseSubscription PauseSubscription) {
            AgentOnvif.PauseSubscriptionRequest inValue = new AgentOnvif.PauseSubscriptionRequest();
            inValue.PauseSubscription = PauseSubscription;
            return ((AgentOnvif.PausableSubscriptionManager)(this)).PauseSubscriptionAsync(inValue);
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AgentOnvif.ResumeSubscriptionResponse1> AgentOnvif.PausableSubscriptionManager.ResumeSubscriptionAsync(AgentOnvif.ResumeSubscriptionRequest request) {
            return base.Channel.ResumeSubscriptionAsync(request);
        }
        
        public System.Threading.Tasks.Task<AgentOnvif.ResumeSubscriptionResponse1> ResumeSubscriptionAsync(AgentOnvif.ResumeSubscription ResumeSubscription) {
            AgentOnvif.ResumeSubscriptionRequest inValue = new AgentOnvif.ResumeSubscriptionRequest();
            inValue.ResumeSubscription = ResumeSubscription;
            return ((AgentOnvif.PausableSubscriptionManager)(this)).ResumeSubscriptionAsync(inValue);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
    }
}

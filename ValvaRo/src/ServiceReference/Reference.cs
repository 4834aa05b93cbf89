namespace ValvaRo.ServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference.IServices")]
    public interface IServices {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServices/Process", ReplyAction="http://tempuri.org/IServices/ProcessResponse")]
        ProcessResponse Process(ProcessRequest request);
    }
    
    [System.ServiceModel.MessageContractAttribute(WrapperName="Process", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class ProcessRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public string token;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string userId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string password;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string serviceId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        public string functionCode;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
        public string inputParams;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=6)]
        public byte[] fileAttachment;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=7)]
        public object[] outputVal;
        
        public ProcessRequest() {
        }
        
        public ProcessRequest(string token, string userId, string password, string serviceId, string functionCode, string inputParams, byte[] fileAttachment, object[] outputVal) {
            this.token = token;
            this.userId = userId;
            this.password = password;
            this.serviceId = serviceId;
            this.functionCode = functionCode;
            this.inputParams = inputParams;
            this.fileAttachment = fileAttachment;
            this.outputVal = outputVal;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ProcessResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class ProcessResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public string ProcessResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public object[] outputVal;
        
        public ProcessResponse() {
        }
        
        public ProcessResponse(string ProcessResult, object[] outputVal) {
            this.ProcessResult = ProcessResult;
            this.outputVal = outputVal;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class ServicesClient : System.ServiceModel.ClientBase<IServices>, IServices {
        
        public ServicesClient() {
        }
        
        ProcessResponse IServices.Process(ProcessRequest request) {
            return base.Channel.Process(request);
        }
        
        public string Process(string token, string userId, string password, string serviceId, string functionCode, string inputParams, byte[] fileAttachment, ref object[] outputVal) {
            ProcessRequest inValue = new ProcessRequest(token, userId, password, serviceId, functionCode, inputParams, fileAttachment, outputVal);
            ProcessResponse retVal = ((IServices)(this)).Process(inValue);
            outputVal = retVal.outputVal;
            return retVal.ProcessResult;
        }
    }
}

/*
 * Logs incoming service requests for debugging: DebugMessageInspector writes each request body to
 * an XML file in the temp directory, and MessageInspectorAttribute is a contract behavior that
 * registers that inspector on the service side. The reply hook and the client-side and validation
 * members do nothing.
 */
using System;
using System.IO;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace CoreSWTranslator
{


    public class DebugMessageInspector : IDispatchMessageInspector
    {
        #region IDispatchMessageInspector Members

        public object AfterReceiveRequest(
          ref Message request,
          System.ServiceModel.IClientChannel channel,
          System.ServiceModel.InstanceContext instanceContext)
        {
            // Buffering reads the original message, which can be read only once, so one copy from
            // the buffer goes to the log and a second replaces the request.
            MessageBuffer requestBuffer = request.CreateBufferedCopy(31457280); //Set Buffer throttle to 30 MB
            Message requestCopy = requestBuffer.CreateMessage();

            // The file is named after the last segment of the action, so an action ending in
            // "/GetPart" becomes GetPart.xml, and FileMode.Create overwrites it, keeping only the
            // latest request for each action.
            using (var fs = new FileStream(Path.GetTempPath() + Path.DirectorySeparatorChar + requestCopy.Headers.Action.Substring(requestCopy.Headers.Action.LastIndexOf('/') + 1) + ".xml", FileMode.Create))
            {
                XmlWriter logWriter = XmlWriter.Create(fs);
                requestCopy.WriteMessage(logWriter);
                logWriter.Flush();
                logWriter.Close();
            }
            // Without this fresh copy the dispatcher would get a message that buffering has
            // already consumed.
            request = requestBuffer.CreateMessage();
            requestBuffer.Close();

            // The returned value is the correlation state passed to BeforeSendReply, which ignores
            // it.
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {

        }

        #endregion
    }

    /// <summary>
    /// Placed on a service contract, this behavior has WCF call ApplyDispatchBehavior while the
    /// host is built, attaching a new inspector for each endpoint of that contract.
    /// </summary>
    public class MessageInspectorAttribute : Attribute, IContractBehavior
    {
        #region IContractBehavior Members

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }

        public void ApplyDispatchBehavior(
          ContractDescription contractDescription,
          ServiceEndpoint endpoint,
          DispatchRuntime dispatchRuntime)
        {
            dispatchRuntime.MessageInspectors.Add(new DebugMessageInspector());
        }

        public void ApplyClientBehavior(
          ContractDescription contractDescription,
          ServiceEndpoint endpoint,
          System.ServiceModel.Dispatcher.ClientRuntime clientRuntime)
        {
        }

        public void AddBindingParameters(
          ContractDescription contractDescription,
          ServiceEndpoint endpoint,
          System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        #endregion
    }
}

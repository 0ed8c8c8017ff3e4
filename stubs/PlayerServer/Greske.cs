// Stands in for the Player CMS server: turns an exception of an operation into a SOAP fault the
// player's WCF client reads as the answer to its request (Mono's own reply to a thrown exception
// leaves the .NET client with no answer and a closed session).
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace PlayerServer
{
    sealed class Greske : IErrorHandler, IServiceBehavior
    {
        public bool HandleError(Exception error) => true;

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            Console.WriteLine("Greška: " + error.GetType().Name + ": " + error.Message);
            var razlog = new FaultReason(error is FaultException ? error.Message : error.GetType().FullName + ": " + error.Message);
            var mf = MessageFault.CreateFault(new FaultCode("Receiver", "http://www.w3.org/2003/05/soap-envelope"), razlog);
            fault = Message.CreateMessage(version, mf, "http://www.w3.org/2005/08/addressing/soap/fault");
            var id = OperationContext.Current?.IncomingMessageHeaders?.MessageId;
            if (id != null) fault.Headers.RelatesTo = id;
        }

        public void ApplyDispatchBehavior(ServiceDescription opis, ServiceHostBase host)
        {
            foreach (ChannelDispatcher d in host.ChannelDispatchers) d.ErrorHandlers.Add(this);
        }

        public void AddBindingParameters(ServiceDescription opis, ServiceHostBase host, Collection<ServiceEndpoint> krajevi, BindingParameterCollection parametri) { }
        public void Validate(ServiceDescription opis, ServiceHostBase host) { }
    }
}

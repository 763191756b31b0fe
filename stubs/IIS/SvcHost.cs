// Stand-in for IIS: the WCF side. SvcHost opens the service host the .svc's ServiceHost directive
// names, with the endpoints and bindings of the .svc folder's web.config, self-hosted on HttpListener
// in the host's own domain (so it shares the port with the ASP.NET applications).
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text.RegularExpressions;

namespace IISHost
{
    class SvcHost : IServiceBehavior, IDispatchMessageInspector
    {
        public static ServiceHostBase Open(string svcFile, Uri baseAddress)
        {
            ServiceHostBase host;
            var directive = Regex.Matches(File.ReadAllText(svcFile), @"(\w+)\s*=\s*""([^""]*)""").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
            string service = directive["Service"], factory;
            if (directive.TryGetValue("Factory", out factory))
                host = ((ServiceHostFactoryBase)Activator.CreateInstance(FindType(factory))).CreateServiceHost(service, new[] { baseAddress });
            else
                host = new ServiceHost(FindType(service), baseAddress);
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(Path.GetDirectoryName(svcFile), "web.config") }, ConfigurationUserLevel.None);
            var model = ServiceModelSectionGroup.GetSectionGroup(config);
            // From web.config, only each endpoint's address, binding, binding configuration and
            // contract are used. The service and endpoint behaviors configured there are not
            // applied, unlike under IIS, where WCF applies the whole system.serviceModel section.
            foreach (ServiceElement s in model.Services.Services)
                if (s.Name == service)
                    foreach (ServiceEndpointElement e in s.Endpoints)
                    {
                        var bindings = model.Bindings[e.Binding];
                        var binding = (Binding)Activator.CreateInstance(bindings.BindingType);
                        bindings.ConfiguredBindings.FirstOrDefault(b => b.Name == e.BindingConfiguration)?.ApplyConfiguration(binding);
                        // Exact host names keep WCF's listener on loopback, beside the ASP.NET one.
                        var custom = new CustomBinding(binding);
                        custom.Elements.Find<HttpTransportBindingElement>().HostNameComparisonMode = HostNameComparisonMode.Exact;
                        System.ServiceModel.Configuration.ServiceKnownTypes.AddTo(host.AddServiceEndpoint(e.Contract, custom, e.Address).Contract);
                    }
            host.Description.Behaviors.Add(new SvcHost());
            host.Open();
            Console.WriteLine("IISHost serving " + svcFile + " at " + baseAddress);
            return host;
        }

        static Type FindType(string name)
        {
            return Type.GetType(name) ?? Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
                .Select(f => Assembly.LoadFrom(f).GetType(name)).FirstOrDefault(t => t != null)
                ?? throw new TypeLoadException(name + " not found in " + AppDomain.CurrentDomain.BaseDirectory);
        }

        // Logs each request line to stdout.
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} POST {1} {2}", DateTime.Now, request.Headers.To?.AbsolutePath, request.Headers.Action);
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState) { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher cd in serviceHostBase.ChannelDispatchers)
                foreach (EndpointDispatcher ed in cd.Endpoints) ed.DispatchRuntime.MessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
    }
}

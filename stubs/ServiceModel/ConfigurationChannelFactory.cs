// Replacement for System.ServiceModel.Configuration.ConfigurationChannelFactory<TChannel> (.NET 4),
// which Mono's System.ServiceModel lacks: a channel factory built from a named <client><endpoint>
// of a given configuration (not the application's own): its address, binding with its
// bindingConfiguration, and contract.
using System.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace System.ServiceModel.Configuration
{
    public sealed class ConfigurationChannelFactory<TChannel> : ChannelFactory<TChannel>
    {
        public ConfigurationChannelFactory(string endpointConfigurationName, System.Configuration.Configuration configuration, EndpointAddress remoteAddress)
            : this(FindEndpoint(endpointConfigurationName, configuration), configuration, remoteAddress)
        {
        }

        private ConfigurationChannelFactory(ChannelEndpointElement endpoint, System.Configuration.Configuration configuration, EndpointAddress remoteAddress)
            : base(CreateBinding(endpoint, configuration),
                   remoteAddress ?? (endpoint.Address != null && endpoint.Address.OriginalString.Length > 0 ? new EndpointAddress(endpoint.Address) : null))
        {
            ServiceKnownTypes.AddTo(Endpoint.Contract);
        }

        private static ChannelEndpointElement FindEndpoint(string name, System.Configuration.Configuration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");
            ServiceModelSectionGroup group = ServiceModelSectionGroup.GetSectionGroup(configuration);
            string contract = ContractDescription.GetContract(typeof(TChannel)).ConfigurationName;
            if (group != null && group.Client != null)
            {
                foreach (ChannelEndpointElement endpoint in group.Client.Endpoints)
                {
                    // A name of "*" is compared literally here; in WCF it picks the endpoint whose
                    // contract matches.
                    if (endpoint.Name == (name ?? "") && (endpoint.Contract == "*" || endpoint.Contract == contract))
                        return endpoint;
                }
            }
            throw new InvalidOperationException(string.Format("Could not find endpoint element with name '{0}' and contract '{1}' in the configuration '{2}'.", name, contract, configuration.FilePath));
        }

        /// <summary>
        /// Only the binding and its bindingConfiguration are applied; an endpoint's
        /// behaviorConfiguration, identity and headers are not read here as WCF would.
        /// </summary>
        private static Binding CreateBinding(ChannelEndpointElement endpoint, System.Configuration.Configuration configuration)
        {
            BindingCollectionElement collection = ServiceModelSectionGroup.GetSectionGroup(configuration).Bindings[endpoint.Binding];
            if (collection == null)
                throw new ConfigurationErrorsException(string.Format("The binding '{0}' of endpoint '{1}' is not known.", endpoint.Binding, endpoint.Name));
            Binding binding = (Binding)Activator.CreateInstance(collection.BindingType);
            if (!string.IsNullOrEmpty(endpoint.BindingConfiguration))
            {
                IBindingConfigurationElement element = null;
                foreach (IBindingConfigurationElement configured in collection.ConfiguredBindings)
                {
                    if (configured.Name == endpoint.BindingConfiguration)
                        element = configured;
                }
                if (element == null)
                    throw new ConfigurationErrorsException(string.Format("The binding configuration '{0}' of binding '{1}' is not found.", endpoint.BindingConfiguration, endpoint.Binding));
                element.ApplyConfiguration(binding);
            }
            return binding;
        }
    }
}

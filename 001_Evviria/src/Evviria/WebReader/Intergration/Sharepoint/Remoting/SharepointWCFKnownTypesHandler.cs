using System;
using System.Collections.Generic;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Intergration.Sharepoint.Remoting
{
    /// <summary>
    /// The SharePoint document and user types a request carries to the conversion service.
    /// </summary>
    public class SharepointWCFKnownTypesHandler : IWCFKnownTypesHandler
    {
        public List<Type> GetWCFKnownTypes()
        {
            return new List<Type> { typeof(SharepointDocument), typeof(SharepointUser) };
        }
    }
}

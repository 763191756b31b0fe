using System.Reflection;
using System;
using System.Collections.Generic;
using System.Web;
using Evviria.WebReader.Common;
using static Evviria.WebReader.Common.Intergration.ReaderAppContext;
using Evviria.WebReader.Intergration.Sharepoint.Remoting;

namespace Evviria.WebReader.Conversion.Framework.Remoting
{
	/// <summary>
	/// Static class used to automatically detect the types that should be made know to a service endpoint
	/// </summary>
    public static class WCFKnownTypesHelper
    {
        /// <summary>
        /// Filled once by the static constructor, then returned as is to WCF.
        /// </summary>
        private static List<Type> _registeredTypes;

        static WCFKnownTypesHelper()
        {
            _registeredTypes = new List<Type>();
           
            Register();
        }

		
        /// <summary>
        /// Implements a static event handler used by the WCF GetKnownTypesAttribute to identify types to register
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public static IEnumerable<Type> GetKnownTypes(ICustomAttributeProvider provider)
        {
            // The provider is ignored; every caller gets the same list of types.
            return _registeredTypes;
        }

        /// <summary>
        /// Registers Types 
        /// </summary>
        public static void Register()
        {
            // Types are added in order; if one step throws, registration stops there and the types
            // added before it are kept.
            try
            {
                _registeredTypes.Add(typeof(ConversionResponse));
                _registeredTypes.Add(typeof(DocMainfestRequest));
                _registeredTypes.Add(typeof(WatermarkInfo));
                _registeredTypes.Add(typeof(CreateBGImgRequest));
                _registeredTypes.Add(typeof(DocAnnotsRequest));
                _registeredTypes.Add(typeof(PageTextRequest));
                _registeredTypes.Add(typeof(DocBookmarksRequest));
                _registeredTypes.Add(typeof(SourcePDFRequest));
                _registeredTypes.Add(typeof(PDFPasswordVerifyRequest));
                // Adds the types supplied by WCFKnownTypesHandler alongside the request and
                // response types listed here.
                _registeredTypes.AddRange(WCFKnownTypesHandler.GetWCFKnownTypes());
                _registeredTypes.Add(typeof(FormParseRequest));
                _registeredTypes.Add(typeof(FormDataExportRequest));

            }
            catch (Exception) //just catch the exception here
            {
            }
        }
    }
}

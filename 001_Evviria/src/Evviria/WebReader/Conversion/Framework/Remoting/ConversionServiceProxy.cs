/*
 * Wraps a WCF conversion service client, setting its per-call timeout at construction and
 * forwarding conversion requests to it. ProcessRequest turns communication failures into an
 * UnknownError response, so callers get a result instead of an exception, and rethrows any other
 * error after logging it. IsConnected reports whether the underlying channel is still in a usable
 * state.
 */
using System;
using System.ServiceModel;
using Evviria.WebReader.Common;

namespace Evviria.WebReader.Conversion.Framework.Remoting
{
    /// <summary>
    /// This class implements a simple proxy for the conversion web service.
    /// </summary>
    public sealed class ConversionServiceProxy
    {
        //Endpoint.
        private string _endpoint;
        //Service.
        private IConversionService _service = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sevice">Conversion service</param>
        public ConversionServiceProxy(IConversionService sevice, TimeSpan requestTimeout)
        {
            _service = sevice;
            // The service object must also be a WCF channel; otherwise the cast throws
            // InvalidCastException, and a null service fails with NullReferenceException on the
            // next line.
            IContextChannel channel = (IContextChannel)_service;
            channel.OperationTimeout = requestTimeout;

            // The remote URI is kept only for the creation log message below.
            _endpoint = channel.RemoteAddress.Uri.ToString();

            //Trace.
            string message = String.Format("Conversion service proxy has been created.The uri is:{0}", _endpoint);
            Logger.Info(message);
        }

        /// <summary>
        /// Processe the incoming request.
        /// </summary>
        /// <param name="request">Request.</param>
        /// <returns>Response</returns>
        public  ConversionResponse ProcessRequest(AbstractConversionRequest request)
        {
            ConversionResponse response = null;
            if(null == _service)
            {
                //Communication exception.
                throw new CommunicationException();
            }

            if(null == request)
            {
                throw new ArgumentNullException("request");
            }

            try
            {
                response = _service.ProcessRequest(request);
            }
            catch(Exception ex)
            {
                Logger.Error("Unexpected exception while processing request by conversion service proxy.",ex);
                // Communication failures become an UnknownError response instead of an exception;
                // the exception has already been logged above.
                if(Common.Utils.ExceptionUtils.IsCommunicationException(ex))
                {
                    response = new ConversionResponse(ConversionState.UnknownError, FXPDFError.ERROR_UnKnown);
                    return response;
                }
                else
                {
                    // Any other exception is rethrown with its original stack trace.
                    throw;
                }
                
            }
            return response;
        }

        public bool IsConnected
        {
            get
            {
                ICommunicationObject communicationObject = _service as ICommunicationObject;
                // Only the Created, Opening and Opened states count as connected, and a service
                // that is not an ICommunicationObject reports false.
                if (communicationObject != null && communicationObject.State != CommunicationState.Faulted && communicationObject.State != CommunicationState.Closing && communicationObject.State != CommunicationState.Closed)
                {
                    return true;
                }
                return false;
            }
        }
    }
}

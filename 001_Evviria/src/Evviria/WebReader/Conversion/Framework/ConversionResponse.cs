using System.Runtime.Serialization;

namespace Evviria.WebReader.Conversion.Framework
{
	/// <summary>
    /// Class to represent a response to a conversion request 
	/// </summary>
    /// 
    [DataContract]
    public class ConversionResponse
    {
        /// <summary>
        /// The enum values are kept as ints so the data contract carries plain numbers; the
        /// properties cast them back.
        /// </summary>
        public ConversionResponse(ConversionState state, FXPDFError errorCode)
        {
            this._errorCode = (int)errorCode;
            this._state = (int)state;
            this.Data = null;
        }

        public ConversionResponse(ConversionState state, FXPDFError errorCode, byte[] Data)
        {
            this._errorCode = (int)errorCode;
            this._state = (int)state;
            this.Data = Data;
        }

        //the code for this conversion Errror
        [DataMember]
        private int _errorCode;
     

        //the state after this conversion
        [DataMember]
        private int _state;

        // the optional data to be returned
        [DataMember]
        public byte[] Data;

        public FXPDFError ErrorCode
        {
            get
            {
                return (FXPDFError)this._errorCode;
            }
        }

        public ConversionState State
        {
            get
            {
                return (ConversionState)this._state;
            }
        }

        /// <summary>
        /// Every state other than Success counts as an error, whatever the error code is.
        /// </summary>
        public bool IsErrorResponse
        {
            get { 
                return (this.State != ConversionState.Success);
            }
        }
    }
}

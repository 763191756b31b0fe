using System;

namespace Evviria.WebReader.Common.Utils
{
    public static class DataTypeUtils
    {
        /// <summary> 
        ///   Convert a boolean to a interger.
        /// </summary> 
        /// <param name="obj">A Boolean value to convert</param> 
        /// <returns>
        /// 1: if the boolean value is true; 
        /// 0: if the boolean value is false
        /// </returns>
        public static int BoolToInt(Object obj)
        {
            // Convert.ToBoolean maps null to false and non-zero numbers to true; e.g. null gives
            // 0, 5 gives 1, "True" gives 1, and a string such as "yes" throws FormatException.
            if (Convert.ToBoolean(obj))
            {
                return 1;
            }
            return 0;
        }
    }
}

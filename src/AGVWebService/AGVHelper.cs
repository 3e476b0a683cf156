using System;
using System.Xml.Linq;

namespace Bridedex.obroMex.AGVWebService
{
    /// <summary>
    /// Reads the AGV dispatcher's XML replies: &lt;Res ErrCode='0' ErrInfo='...'/&gt;.
    /// </summary>
    public class AGVHelper
    {
        private static readonly AGVHelper instance = new AGVHelper();

        public static AGVHelper Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Returns the ErrCode (0 or 50009 accepted, 604 or 99999 refused) and puts ErrInfo in
        /// result; -1 when the reply is no such XML.
        /// </summary>
        public int AGVXmlResult(string xml, ref string result)
        {
            try
            {
                var root = XElement.Parse(xml);
                result = (string)root.Attribute("ErrInfo") ?? "";
                return int.Parse((string)root.Attribute("ErrCode"));
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return -1;
            }
        }
    }
}

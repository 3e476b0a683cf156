using Bridedex.obroMex.Interface;
using Bridedex.obroMex.JalbeTix;

namespace Bridedex.obroMex.Factroy
{
    /// <summary>
    /// Creates the plug-in's listener and protocol analysis.
    /// </summary>
    public static class DataAccess
    {
        public static IEnentListen CreateEnentListen()
        {
            return new EnentListen();
        }

        public static IProtocolAnalysis CreateProtocolAnalysis()
        {
            return new ProtocolAnalysis();
        }
    }
}

using DraviRix.Dali;

namespace DaliCommunicationModule
{
    internal static class DaliResultHelper
    {
        /// <summary>
        /// Maps a driver result to a communication result. Every failure without its own value is Fail.
        /// </summary>
        internal static CommunicationResult GetResultsEnum(DaliResults result)
        {
            switch (result)
            {
                case DaliResults.OK:
                    return CommunicationResult.Success;
                case DaliResults.NoDataAvail:
                    return CommunicationResult.NoDataAvail;
                case DaliResults.Collision:
                    return CommunicationResult.Collision;
                case DaliResults.NotSupported:
                    return CommunicationResult.Unimplemented;
                default:
                    return CommunicationResult.Fail;
            }
        }
    }
}

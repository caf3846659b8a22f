namespace DaliCommunicationModule
{
    /// <summary>
    /// The bytes a bus transfer gave and how it ended.
    /// </summary>
    public class CommunicationData
    {
        public byte[] Data { get; set; }

        public CommunicationResult Result { get; set; }
    }

    public enum CommunicationResult
    {
        Success = 0,
        Fail = 1,
        Collision = 2,
        NoDataAvail = 3,
        Unimplemented = 4
    }

    internal enum BlockLength
    {
        _1BYTES = 1
    }
}

/*
 * Event data for the module's log, sniffing and discover events. LoggingEventArgs and
 * SniffingEventArgs are filled through settable properties. SniffingEventArgs has the same fields
 * as the host's SniffingDataEventArgs, and all of them are text except ErrorCode.
 * DiscoverEventArgs is fixed at construction.
 */
using System;

namespace DaliCommunicationModule
{
    public class LoggingEventArgs : EventArgs
    {
        public string Message { get; set; }

        public DateTime TimeStamp { get; set; }
    }

    /// <summary>
    /// One frame seen on the bus, as text.
    /// </summary>
    public class SniffingEventArgs : EventArgs
    {
        public string Data { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string TimeStamp { get; set; }
        public string IsAnswer { get; set; }
        public string FrameTimeStamp { get; set; }
        public string CommandId { get; set; }
        public string CommandName { get; set; }
        public string CommandType { get; set; }
        public string CommandAddress { get; set; }
    }

    public class DiscoverEventArgs : EventArgs
    {
        public DiscoverEventArgs(string statusMessage, int numberOfDevicesFound)
        {
            StatusMessage = statusMessage;
            NumberOfDevicesFound = numberOfDevicesFound;
        }

        public string StatusMessage { get; }

        public int NumberOfDevicesFound { get; }
    }
}

/*
 * Reply that ManagementServer and HttpServer serialize to JSON, holding Success or Error plus a
 * free-text Details message.
 */
#region Using Directives


#endregion

namespace OpenSplash.Management
{
    /// <summary>
    ///   Custom management reply object to return status of processing.
    /// </summary>
    public class ManagementRequestStatus
    {
        public enum RequestStatus
        {
            Success,
            Error
        }

        public RequestStatus Status { get; set; }

        public string Details { get; set; }
    }
}

namespace RemoteControlService
{
    using httpserv.Services;

    /// <summary>
    /// Remote Control Service represents an HTTP interface for remote control.
    /// </summary>
    internal class RemoteControlService : Service
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteControlService"/> class.
        /// </summary>
        public RemoteControlService()
        {
        }

        /// <summary>
        /// Exec() is called by the httpserver everytime this service is called.
        /// </summary>
        /// <returns>True, or False if the service is not to be used again</returns>
        public override bool Exec()
        {
            // No work is done here; always returning true keeps this service available to the
            // server for every later request.
            return true;
        }
    }
}

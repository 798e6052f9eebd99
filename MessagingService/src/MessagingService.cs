/*
 * Handles a request by building a MessagingResponse from it and passing that to sendResponse; Exec
 * always returns true.
 */
using httpserv;
using httpserv.Services;
using httpserv.Responses;

namespace MessagingService
{
    internal class MessagingService : Service
    {
        public MessagingService()
        {
        }

        public override bool Exec()
        {
            MessagingResponse messagingResponse=new MessagingResponse(Request);
            sendResponse(messagingResponse);
            
            return true;
            
        }
    }
}

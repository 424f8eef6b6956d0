/*
 * Request listener: lists its subscribed request types and is told of added, removed or finished
 * requests and of completed blockers.
 */
using System;
using System.Collections.Generic;

namespace DrateLix.Requests
{
    public enum RequestChangesType
    {
        Added,
        Removed,
        Finished
    }

    public interface IRequest
    {
        List<Type> subscribedRequestsType { get; set; }

        void RequestHasBeenChanged(Request request, RequestChangesType changeType);
        void BlockersCompleted(Request request);
    }
}

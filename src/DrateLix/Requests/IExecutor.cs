/*
 * Contract for an actor-backed executor of requests: it is asked whether it can take a Request, is
 * started with one, and is told when that request finishes or is cancelled.
 */
using static Actor;

namespace DrateLix.Requests
{
    /// <summary>
    /// 持有请求的物体
    /// </summary>
    public interface IExecutor
    {
        ActorEntity GetExecutorEntity();
        void StartWithRequest(Request request);
        void RequestHasBeenFinished(Request request);
        void RequestHasBeenCancelled(Request request);
        /// <summary>
        /// 是否可接受新请求
        /// </summary>
        bool CanTakeRequest(Request request);
        /// <summary>
        /// 切换到非请求状态
        /// </summary>
        void FreeTime();
    }
}

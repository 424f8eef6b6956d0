/*
 * Groups schedules by the request types they subscribe to and observes request changes through
 * ObserversManager. The constructor registers the instance as an IRequest observer, and the
 * finalizer removes it. Add files a schedule under each of its types and refreshes
 * subscribedRequestsType from the dictionary keys. An Added change calls the virtual
 * RedistributeSchedule with the request's type; the base version does nothing.
 */
using System.Collections.Generic;
using System;
using DrateLix;
using DrateLix.Schedules;
using DrateLix.Requests;
using DrateLix.Utilities;

public class ScheduleRequestDistributor : IRequest
{

    private RequestsManager m_requestManager;
    /// <summary>
    /// RequestsManager is resolved on first access and then reused.
    /// </summary>
    protected RequestsManager requestManager
    {
        get
        {
            if (m_requestManager == null)
            {
                m_requestManager = DependencyResolver.Get<RequestsManager>(true);
            }

            return m_requestManager;
        }
    }

    protected Dictionary<Type, List<Schedule>> m_shedules = new Dictionary<Type, List<Schedule>>();

    public ScheduleRequestDistributor()
    {
        ObserversManager<IRequest>.Add(this);
    }

    ~ScheduleRequestDistributor()
    {
        ObserversManager<IRequest>.Remove(this);
    }

    public virtual void RedistributeSchedule(List<Type> types)
    {

    }

    /// <summary>
    /// A schedule that lists the same type twice is added to that type's list twice.
    /// </summary>
    public virtual void Add(Schedule schedule)
    {
        foreach (var type in schedule.subscribedRequestsType)
        {
            if (!m_shedules.ContainsKey(type))
            {
                m_shedules.Add(type, new List<Schedule>());
            }

            m_shedules[type].Add(schedule);
        }

        // Rebuilding from the keys means the list holds each type once, in dictionary order.
        subscribedRequestsType = new List<Type>(m_shedules.Keys);
    }

    /// <summary>
    /// Each of the schedule's types must already be a key, because the indexer throws
    /// KeyNotFoundException otherwise. Keys stay when their lists become empty, so
    /// subscribedRequestsType does not shrink.
    /// </summary>
    public virtual void Remove(Schedule schedule)
    {
        if (schedule.subscribedRequestsType != null)
        {
            foreach (var type in schedule.subscribedRequestsType)
            {
                m_shedules[type].Remove(schedule);
            }
        }
    }

    public List<Type> subscribedRequestsType
    {
        get; set;
    }

    public virtual void RequestHasBeenChanged(Request request, RequestChangesType changeType)
    {

        switch (changeType)
        {
            // Only additions trigger redistribution, and they pass just the changed request's
            // type.
            case RequestChangesType.Added:
                {
                    RedistributeSchedule(new List<Type> { request.type });
                }
                break;
            case RequestChangesType.Finished:
                break;
            case RequestChangesType.Removed:
                break;
            default:
                break;
        }
    }

    public void BlockersCompleted(Request request)
    {

    }
}

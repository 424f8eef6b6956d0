/*
 * Border-control checkpoint that keeps an officer request in the shared RequestsManager, tied to
 * its entity id, for as long as it is open. Each SetState looks the request up by id. Moving to
 * Closed finishes and removes an existing request. Moving to Free registers one running from now
 * with no end if none exists. Start replays the current state so an open checkpoint gets its
 * request.
 */
using System;
using DrateLix.Requests;
using DrateLix.Time;
using DrateLix.Utilities;

public class CheckPointBorderControl : CheckPointStaff
{
    [Serializable]
    public class CheckPointBorderControlEntity : CheckPointStaffEntity
    {
        public CheckPointBorderControlEntity(State state, string prefabName) : base(state, prefabName) { }
        public CheckPointBorderControlEntity(string prefabName) : base(State.Free, prefabName) { }
    }

    protected override void Awake()
    {
        base.Awake();
        m_type = CheckPoint.Type.BorderControl;
    }

    protected override void Start()
    {
        base.Start();
        // As the security check's posts, the booth's one post asks for an officer while it is open (see SetState); a
        // loaded booth's request comes back with the requests manager.
        if (!Closed())
        {
            SetState(state, false);
        }
    }

    public override void SetState(State state, bool notifyChanges = true)
    {
        base.SetState(state, notifyChanges);
        RequestsManager requests = DependencyResolver.Get<RequestsManager>();
        // Matching by checkpoint entity id lets a request restored by the requests manager be
        // found again instead of being registered twice.
        Request request = requests.Get<RequestBorderControlOfficer>().Find(r => ((RequestOfficer.RequestOfficerEntity)r.entity).checkPointEntity.id == entity.id);
        if (state == State.Closed && request != null)
        {
            request.Done();
            requests.Done(request);
        }
        else if (state == State.Free && request == null)
        {
            requests.Register(RequestBorderControlOfficer.Create(entity, new DrateLix.Structures.Interval(TimeManager.Now, TimeManager.MaxValue)));
        }
    }
}

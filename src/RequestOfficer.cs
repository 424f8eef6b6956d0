/*
 * Serves as the base for requests tied to one checkpoint staff post: the serializable entity keeps
 * the checkpoint's entity, and the live checkpoint is looked up from it on demand.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DrateLix;
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Utilities;

public abstract class RequestOfficer : Request
{
    [System.Serializable]
    public new class RequestOfficerEntity : Request.RequestEntity
    {
        public CheckPointStaff.CheckPointStaffEntity checkPointEntity;

        public RequestOfficerEntity(CheckPointStaff.CheckPointStaffEntity checkPointEntity, Interval interval) : base(interval) {
            this.checkPointEntity = checkPointEntity;
        }
    }

    protected CheckPointStaff m_checkPoint;

    /// <summary>
    /// On first access it resolves the checkpoint by entity id through CheckPointsManager and
    /// caches it. A null result is not cached, so the next read tries again. The cast needs a
    /// RequestOfficerEntity, which the constructor requires.
    /// </summary>
    public CheckPointStaff checkPoint {
        get {
            if (m_checkPoint == null) {
                m_checkPoint = DependencyResolver.Get<CheckPointsManager>().Get<CheckPointStaff>(((RequestOfficerEntity) entity).checkPointEntity.id);
            }

            return m_checkPoint;
        }
    }

    protected RequestOfficer(RequestOfficerEntity entity) : base(entity) { }
}

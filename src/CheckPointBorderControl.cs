using System;

public class CheckPointBorderControl : CheckPointStaff
{
    [Serializable]
    public class CheckPointBorderControlEntity : CheckPointStaffEntity
    {
        public CheckPointBorderControlEntity(State state, string prefabName) : base(state, prefabName) { }
        /// <summary>
        /// A new booth starts Free.
        /// </summary>
        public CheckPointBorderControlEntity(string prefabName) : base(State.Free, prefabName) { }
    }

    protected override void Awake()
    {
        base.Awake();
        // Set after base.Awake so this type overrides whatever the base assigns.
        m_type = CheckPoint.Type.BorderControl;
    }

    protected override void Start()
    {
        base.Start();
    }
}

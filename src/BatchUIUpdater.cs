/*
 * Refreshes registered text objects in bulk: UpdateAll updates every added object each call, while
 * UpdateAllActive updates only objects marked since its last call and then forgets them.
 */
using System.Collections.Generic;

public class BatchUIUpdater {
    public void Add(ITextUpdate obj) {
        m_all.Add(obj);
    }

    public void SetAsActive(ITextUpdate obj) {
        // Duplicates are not filtered, so an object marked twice is updated twice.
        m_active.Add(obj);
    }

    public void UpdateAll() {
        foreach(var obj in m_all) {
            obj.TryUpdate();
        }
    }
    public void UpdateAllActive() {
        if(m_active.Count > 0) {
            foreach(var obj in m_active) {
                obj.TryUpdate();
            }
            m_active.Clear();
        }
    }

    List<ITextUpdate> m_active = new List<ITextUpdate>();
    List<ITextUpdate> m_all    = new List<ITextUpdate>();
}

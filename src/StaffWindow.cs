/*
 * Window for a terminal staff member that shows name, scaled salary and icon, and records the
 * entity id so IsShowingInfoFor can tell whether the same staff member is already shown. Closing
 * the window resets that id to 0.
 */
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StaffWindow : Window, IObjectInfoWindow
{
    [SerializeField] private TMP_Text m_windowName = null;
    [SerializeField] private TMP_Text m_salary = null;
    [SerializeField] private Image m_icon = null;

    /// <summary>
    /// Entity id of the shown staff member; 0 after the window closes.
    /// </summary>
    private ulong m_objectEntityId;

    #region Common State Operations

    public void Abort()
    {
    }
    
    public void Fire()
    {
    }
    
    public void Rest()
    {
    }
    
    public void LocateObject()
    {
    }
    
    public void LocateTarget()
    {
    }
    
    #endregion
    
    public bool isClosed => gameObject.activeSelf == false;

    public bool IsShowingInfoFor(IClickableObject obj)
    {
        var staff = obj as TerminalStaff;
        return staff != null && staff.entity.id == m_objectEntityId;
    }
    
    /// <summary>
    /// Returns false and changes nothing for objects that are not TerminalStaff.
    /// </summary>
    public bool ShowInfoFor(IClickableObject obj)
    {
        var staff = obj as TerminalStaff;
        if(staff == null)
        {
            return false;
        }
        m_objectEntityId = staff.entity.id;
        
        ShowStaff(staff);
        return true;
    }

    private void ShowStaff(TerminalStaff staff)
    {
        m_windowName.text = staff.name;
        TerminalStaffManager manager = DependencyResolver.Get<TerminalStaffManager>();
        // The adjusted salary is multiplied by 24 before display; 12.5 shows as "300", formatted
        // with the current culture.
        m_salary.text = (manager.GetAdjustedSalary(staff.staffSettings) * 24.0f).ToString();
        var icon = ResourceLoader.Load<Sprite>(staff.staffSettings.iconFileName);
        m_icon.sprite = icon;
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowWillBeClosed()
    {
        m_objectEntityId = 0;
    }

    public override void WindowStatusChanged(bool isActive)
    {
    }
}

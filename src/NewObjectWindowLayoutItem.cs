using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DependencyResolver = DrateLix.Utilities.DependencyResolver;

//individual layout with single content - the header icon and title describe what is under
public class NewObjectWindowLayoutItem : MonoBehaviour
{
    [SerializeField]
    private Image m_icon;
    [SerializeField]
    private TMP_Text m_title;

    public void Setup(FacilityWindow.IFacilityInfoPanel facilityInfoPanel)
    {
        m_icon.sprite = facilityInfoPanel.headerSprite;

        // Nothing here reactivates the icon, so each item expects a single Setup on a freshly
        // cloned instance.
        if(facilityInfoPanel.headerSprite == null) m_icon.gameObject.SetActive(false);
        
        //localize here, we need to handle this early, we don't want to localize in lower level of UI (time / performance)
        m_title.text = LocalizationManager.GetLocalized(facilityInfoPanel.headerTitle);
    }
    
}

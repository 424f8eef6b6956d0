/*
 * TaskView is a UI row showing one ITask. Setup binds the task, picks the alternating background,
 * subscribes as a listener and fills the caption, progress and subtasks; TaskUpdated callbacks
 * then refresh progress and collapse the row when the task completes. The subscription follows the
 * component's enabled state once a task is bound, and PrepareToDestroy unsubscribes before
 * removal. Two progress groups cross-fade through expandHorizontally, and the expanded body
 * toggles only while the expanded header is fully shown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TaskView : MonoBehaviour, ITaskListener
{
    [SerializeField]
    private float m_completedAlpha = 0.7f;
	[Header ("Background")]
	[SerializeField]
    private Sprite m_backgroundWhite;
    [SerializeField]
    private Sprite m_backgroundGray;
	[SerializeField]
	private Image m_backgroundImageLeft;
    [SerializeField]
    private Image m_backgroundImage;
	[SerializeField]
	private TaskExpandableView m_expandableView;
	[SerializeField]
	private Vector3 m_expandScale = new Vector3(1, 1, 1);
	[SerializeField]
	private Vector3 m_scale = new Vector3(1, -1, 1);

	[Header ("Header collapsed")]
	[SerializeField]
	private Image m_icon;
    [SerializeField]
    private Image m_progressBarFg1;
    [SerializeField]
    private CanvasGroup progress1Group;

	[Header ("Header expanded")]
	[SerializeField]
	private TextMeshProUGUI m_caption;
	[SerializeField]
	private TaskCheckBox m_сheckbox;
	[SerializeField]
	private TextMeshProUGUI m_progressLabel;
	[SerializeField]
	private Image m_progressBarFg2;	
    [SerializeField]
    private CanvasGroup progress2Group;

    [SerializeField]
    private LayoutElement layout;

    [Header ("Body expanded")]
	[SerializeField]
	private OnHoverShow m_onHoverShow;
	[SerializeField]
    private RectTransform m_hoverIndicator;
    [SerializeField]
	private TextMeshProUGUI m_description;
	[SerializeField]
    private SubTasksView m_subTasksView;
    [SerializeField]
    private Button m_expandButton;
    [SerializeField]
    private Button m_showTutorial;

    private ITask m_task;

    /// <summary>
    /// At 0.3 the collapsed group shows at 0.7 and the expanded group at 0.3, and the body
    /// collapses; only at 1 is it left open.
    /// </summary>
    public float expandHorizontally
    {
        get => progress2Group.alpha;
        set
        {
            progress1Group.alpha = 1 - value;
            progress2Group.alpha = value;
            if (value < 1)
            {
                Expand(false);
            }
        }
    }

    private void Awake()
    {
        // Buttons are optional here, so listeners are added only when assigned.
        if(m_showTutorial != null)
            m_showTutorial.onClick.AddListener(OnTutorial);
        if(m_expandButton != null)
            m_expandButton.onClick.AddListener(OnExpand);
    }

    private void OnTutorial()
    {
        // Opens the tutorial window and jumps to the bound task's tutorialLink label.
        var uicontroller = DrateLix.Utilities.DependencyResolver.Get<UIController>(true);
        var window = uicontroller.windowManager.OpenWindow<TutorialWindow>("TutorialWindow");
        window.GotoLabel(m_task.tutorialLink);
    }

    public void OnEnable()
    {
        if (m_task != null)
        {
            Subscribe();
        }
    }

    public void OnDisable()
	{
		if( m_task != null )
		{
			Unsubscribe();
		}
	}

	public void Setup( ITask task, bool isOdd, float width )
	{
		// Dropping the old task first stops a rebound view from listening to two tasks.
		if( m_task != null )
		{
			Unsubscribe();
		}

		m_onHoverShow?.Setup( true, m_hoverIndicator.gameObject );
		if( layout != null )
        {
            layout.preferredWidth = width;
        }

		m_task = task;
		// isOdd picks the gray sprite, so adjacent rows alternate.
		m_backgroundImage.sprite = isOdd ? m_backgroundGray : m_backgroundWhite;
		m_backgroundImageLeft.sprite = isOdd ? m_backgroundGray : m_backgroundWhite;
		if( !string.IsNullOrEmpty(task.iconPath) )
		{
			m_icon.sprite = SpriteCache.GetSprite(task.iconPath);
		}

		Subscribe();

		m_caption.text = m_task.description;
		UpdateProgress();
		m_subTasksView.Setup(task);
		
		// Incomplete tasks open expanded; completed ones only refresh the tutorial button against
		// their link.
		if(!task.IsCompleted)
		{
			Expand(true);
		}
		else
		{
			m_showTutorial.gameObject.SetActive(!string.IsNullOrEmpty(m_task.tutorialLink));
		}
	}

	private void Subscribe()
	{
		m_task.AddListener( this );
	}

	private void Unsubscribe()
	{
		m_task.RemoveListener(this);
	}

    public void Expand(bool expand)
    {
        if(m_hoverIndicator != null)
		    m_hoverIndicator.localScale = expand ? m_expandScale : m_scale;
        m_expandableView.gameObject.SetActive( expand );
        // The tutorial button shows only when expanded and the task has a non-empty tutorialLink.
        m_showTutorial.gameObject.SetActive(expand && !string.IsNullOrEmpty(m_task.tutorialLink));
    }

    public void OnExpand()
    {
        // Toggling works only when the expanded header is fully shown (alpha exactly 1).
        if(progress2Group.alpha == 1)
            Expand(!m_expandableView.gameObject.activeSelf);
    }

	private void UpdateProgress()
	{
		var color = m_icon.color;

		if( m_task.IsCompleted )
		{
			// OR and AND-NOT change only the strikethrough flag and keep other font styles.
			m_caption.fontStyle |= FontStyles.Strikethrough;
			color.a = m_completedAlpha;
		}
		else
		{
			color.a = 1;
			m_caption.fontStyle &= ~FontStyles.Strikethrough;
		}
		m_icon.color = color;

        m_сheckbox.active = m_task.IsCompleted;

		// Progress is clamped to the total: 7 of 5 shows "5/5" and a full bar.
		float tempProgress = Mathf.Min(m_task.progress, m_task.totalProgress);
        float fill = tempProgress / m_task.totalProgress;
		// Only the progress is rounded; totalProgress is printed as it stands.
		m_progressLabel.text = string.Format("{0}/{1}", Mathf.RoundToInt(tempProgress), m_task.totalProgress);
		m_progressBarFg1.fillAmount = fill;
		m_progressBarFg2.fillAmount = fill;
        m_description.text = m_task.longDescription;
    }

	public void TaskUpdated( ITask task )
	{
		// A completed task collapses before its progress is redrawn.
		if( task.IsCompleted )
		{
			Expand(false);
		}

		UpdateProgress();
	}

	/// <summary>
	/// Detaches from the task and tears down the subtask views; it must be called before this view
	/// is discarded.
	/// </summary>
	public void PrepareToDestroy()
	{
		Unsubscribe();
        m_subTasksView.PrepareToDestroy();
	}

    /// <summary>
    /// Same as Expand; expands unless false is passed.
    /// </summary>
    public void ExpandVertically(bool expand = true)
    {
        Expand(expand);
    }

}

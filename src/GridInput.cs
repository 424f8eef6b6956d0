/*
 * Turns the pointer position over a GridGraphics into a cell index and shows that cell's
 * description as a tooltip. Pointer enter finds the first cell, and Update re-checks every frame
 * while the pointer stays inside. Exit resets the index to -1. Each change goes through HoverOver,
 * which logs in debug mode or when no UIController resolves. A click only raises wasPressed and
 * does not pass the cell index.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(GridGraphics))]
public class GridInput : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
	/// <summary>
	/// Filled in Awake with each cell's index as text. Callers may overwrite entries, and an empty
	/// entry hides the tooltip.
	/// </summary>
	[HideInInspector] public List<string> descriptions = new List<string>();
	[SerializeField] private GridGraphics m_grid;
	[SerializeField] private bool m_debug;

	public System.Action wasPressed;

	private int m_current = -1;
	private Vector2 m_cellSize;
	private RectTransform m_rect;
	/// <summary>
	/// Resolves on first use and keeps trying while the result is null.
	/// </summary>
	private UIController m_controllerLazy;
	private UIController m_controller
	{
		get 
		{
			if(m_controllerLazy == null)
			{
				m_controllerLazy = DependencyResolver.Get<UIController>(true);
			}
			return m_controllerLazy;
		}
	}


	// Use this for initialization
	void Awake ()
	{
		if(m_grid == null)
		{
			m_grid = GetComponent<GridGraphics>();
		}
		if(m_grid == null)
		{
			Debug.LogError("no grid component for grid input " + name);
			return;
		}
		m_rect = transform as RectTransform;
		// Cell size is fixed here as the rect's size at Awake divided by the grid counts.
		m_cellSize = new Vector2(m_rect.rect.width / m_grid.gridWidth, m_rect.rect.height / m_grid.gridHeight);

		int length = m_grid.gridWidth * m_grid.gridHeight;
		for (int i = 0; i < length; ++i) {
			descriptions.Add(string.Format("{0}", i));
		}
	}

	int CalculateState(Vector2 mousePosition){
		Vector2 localPoint;
		RectTransformUtility.ScreenPointToLocalPointInRectangle (m_rect, mousePosition, null, out localPoint);

		// Adding size*pivot moves the origin from the pivot to the bottom-left corner, and rows
		// are then counted from the top. On a 100x200 rect with a 10x20 grid, a point 25 from the
		// left and 5 below the top gives column 2, row 0, index 2.
		localPoint += (m_rect.rect.size * m_rect.pivot);
		var cellX = Mathf.FloorToInt(localPoint.x / m_cellSize.x);
		var cellY = Mathf.FloorToInt((m_rect.rect.height - localPoint.y) / m_cellSize.y);
		return cellX + cellY * m_grid.gridWidth;
	}

	public void Update(){
		// Polls only while the pointer is inside, because enter and exit events alone miss moves
		// from one cell to another.
		if(m_current != -1)
		{
			Vector2 mousePosition;
			if(m_debug)
			{
				mousePosition = Input.mousePosition;
			}
			else
			{
				mousePosition = DependencyResolver.Get<InputsManager>(true).gameInput.mousePosition;
			}
			var isOver = CalculateState(mousePosition);
			if(isOver != m_current)
			{
				m_current = isOver;
				HoverOver(m_current);
			}
		}
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		m_current = CalculateState(eventData.position);
		HoverOver(m_current);
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		m_current = -1;
		HoverOver(m_current);
	}

	public void OnPointerClick(PointerEventData eventData){
		if(wasPressed != null){
			wasPressed.Invoke();
		}
	}

	void HoverOver (int index){
		if(m_debug || m_controller == null)
		{
			if(index >= 0 && index < descriptions.Count)
			{
				Debug.Log("hover " + descriptions[index]);
			}
			else
			{
				Debug.Log("left");
			}
		}
		else
		{
			if(index >= 0 && index < descriptions.Count)
			{
				var desc = descriptions[index];
				if(!string.IsNullOrEmpty(desc))
				{
					m_controller.ShowToolTip(desc);
				}
				else
				{
					m_controller.HideToolTip();
				}
			}
			else
			{
				m_controller.HideToolTip();
			}
		}
	}
}

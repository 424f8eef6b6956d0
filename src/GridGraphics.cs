/*
 * Draws a uniform grid of cells as one UI mesh, coloring, texturing or labeling each cell from an
 * integer array. Callers pass values through SetData, which stores the arrays and marks the
 * graphic dirty. Unity then calls OnPopulateMesh, which works out cell size and origin from the
 * rect, spacing and anchor, and hands them to the fill routine chosen by the mode. Cells are laid
 * out row by row with x changing fastest, so data index i is column i % gridWidth and row i /
 * gridWidth. Gradient and atlas modes build one quad per cell and text mode one per glyph. With no
 * data, each mode draws a preview pattern instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class GridGraphics : MaskableGraphic
{
	/// <summary>
	/// Column and row counts; cell size is divided by them on every rebuild.
	/// </summary>
	[SerializeField] public int gridWidth = 10;
	[SerializeField] public int gridHeight = 20;
	/// <summary>
	/// Gap between neighbouring cells in local units; the outer edges of the rect get no gap.
	/// </summary>
	[SerializeField] private Vector2 m_spacing = Vector2.zero;


	public enum Mode
	{
		Gradient,
		Atlas,
		Text
	}

	/// <summary>
	/// Only UpperLeft changes the layout: the grid then starts at the rect's top-left corner and
	/// fills rows downward. Any other value starts the grid at the pivot and fills upward.
	/// </summary>
	[Tooltip("is not fully supported")]
	[SerializeField] private TextAnchor m_dataAnchor;
	[SerializeField] private Texture	m_texture;
	[SerializeField] private Mode		m_mode	  = Mode.Gradient;

	[Header("Gradient")]
	[SerializeField] private Gradient	m_gradient = null;

	[Header("Atlas")]
	[SerializeField] private int m_atlasWidth;
	[SerializeField] private int m_atlasHeight;

	[Header("text")]
	[SerializeField] private Font		m_font = null;
	/// <summary>
	/// Target text size; PopulateText scales the generated glyphs by font.fontSize / m_fontSize.
	/// </summary>
	[SerializeField] private int		m_fontSize;
	[SerializeField] private TextAnchor m_textAnchor;
	/// <summary>
	/// Composite format for each cell's label: {0} is the value, {1} the column and {2} the row.
	/// </summary>
	[SerializeField] private string		m_dataFormat 	  = "{0}{1}";
	/// <summary>
	/// Created on first use in PopulateText and reused across rebuilds.
	/// </summary>
	private TextGenerator m_cachedTextGenerator;
	public Texture texture {
		get { 
			return m_texture;
		}
		set {
			// Returning on an unchanged texture avoids marking the mesh and material dirty for
			// nothing.
			if(m_texture == value) return;
			m_texture = value;
			SetVerticesDirty();
			SetMaterialDirty();
		}
	}

	/// <summary>
	/// m_data holds one value per cell, and in Atlas mode m_data2 gives the tile row that goes with
	/// m_data's tile column. m_max is the value that maps to the gradient's end.
	/// </summary>
	private int[] m_data;
	private int[] m_data2;
	private float m_max;
	public override Texture mainTexture {
		get { 
			// Falls back to the built-in white texture, so Gradient mode draws plain colors when
			// no texture is set.
			return m_texture == null ? s_WhiteTexture : m_texture;
		}
	}

	public void SetData(int[] data){
		SetData(data, null,int.MaxValue);
	}
	public void SetData(int[] data, int max){
		SetData(data, null, max);
	}
	public void SetData(int[] data, int[] data2){
		SetData(data, data2, int.MaxValue);
	}

	/// <summary>
	/// The arrays are stored by reference, so a caller's later edits appear only when something
	/// marks the graphic dirty again. An omitted max means int.MaxValue.
	/// </summary>
	public void SetData(int[] data, int[] data2, int max = int.MaxValue){
		m_data = data;
		m_data2 = data2;
		m_max = max;
		SetVerticesDirty();
		SetMaterialDirty();
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();

		// Cell size is the rect minus the gaps between cells, divided by the count: a 100-wide
		// rect with 10 columns and spacing.x 2 gives (100 - 2*9) / 10 = 8.2.
		Vector2 cellSize = rectTransform.rect.size;
		cellSize.x -= m_spacing.x * (gridWidth -  1);
		cellSize.y -= m_spacing.y * (gridHeight -  1);
		cellSize.x /= gridWidth;
		cellSize.y /= gridHeight;

		Vector2 startVertex = Vector2.zero;
		Vector2 spacing = m_spacing;
		// In Atlas mode, cells shrink to the aspect ratio of one atlas tile so tiles are not
		// stretched. The trimmed space is added to the spacing, so the step between cell origins
		// stays the same.
		if(m_mode == Mode.Atlas)
		{
			Vector2 cellRatioTexture = new Vector2((float)texture.width / m_atlasWidth, (float)texture.height/ m_atlasHeight);
			float cellRatio = cellSize.x / cellSize.y;
			float textureCellRatio = cellRatioTexture.x / cellRatioTexture.y;
			Vector2 newCellSize;
			Vector2 spaceUnused;
			// A cell relatively taller than a tile keeps its width and loses height. A 10x20 cell
			// with square tiles becomes 10x10, leaving (0,10) unused, and half of that offsets the
			// start so the tile sits in the middle.
			if(cellRatio < textureCellRatio)
			{
				newCellSize = new Vector2(cellSize.x, cellSize.x / textureCellRatio);
				spaceUnused = cellSize - newCellSize;
				startVertex += spaceUnused / 2;
				spacing += spaceUnused;
			}
			else
			{
				// Otherwise the cell keeps its height, and its width becomes the height times the
				// tile ratio.
				newCellSize = new Vector2(cellSize.y * textureCellRatio, cellSize.y);
				spaceUnused = cellSize - newCellSize;
				startVertex -= spaceUnused/ 2;
				spacing += spaceUnused;
			}
			cellSize = newCellSize;
		}

		// Negating the cell height and spacing makes the fill routines step downward. topLeftAdapt
		// is the top-left corner relative to the pivot: a 100x200 rect with pivot (0.5,0.5) gives
		// (-50,100).
		if(m_dataAnchor == TextAnchor.UpperLeft)
		{
			cellSize.y = -cellSize.y;
			spacing.y = -spacing.y;
			Vector2 topLeftAdapt = Text.GetTextAnchorPivot(m_dataAnchor) - rectTransform.pivot;
			topLeftAdapt.Scale(rectTransform.rect.size);
			// The atlas centring offset is subtracted because rows now run downward from the
			// corner.
			startVertex = topLeftAdapt - startVertex;
		}
		switch (m_mode) {
			case Mode.Atlas:
				PopulateAtlas(vh, startVertex, cellSize, spacing);
				break;
			case Mode.Gradient:
				PopulateGradient(vh, startVertex, cellSize, spacing);
				break;
			case Mode.Text:
				PopulateText(vh, startVertex, cellSize, spacing);
				break;
		}
	}

	/// <summary>
	/// Every vertex of a cell's quad gets the same gradient color, so each cell is a flat color.
	/// </summary>
	private void PopulateGradient(VertexHelper vh, Vector2 startVertex, Vector2 cellSize, Vector2 spacing){
		int numCells = gridWidth * gridHeight;

		// An m_max of 0, its value before any SetData call, falls back to the cell count.
		float max = m_max == 0 ? numCells : m_max;
		int n = 0;
		// Each quad's vertices are ordered bottom-left, top-left, top-right, bottom-right, and the
		// indices 0,2,1 and 3,2,0 form its two triangles.
		int[] indices = new int[numCells * 6];
		while(n < numCells*6) 
		{
			indices[n++] = 0;
			indices[n++] = 2;
			indices[n++] = 1;
			indices[n++] = 3;
			indices[n++] = 2;
			indices[n++] = 0;
		}

		// Offsets by the existing index count; after vh.Clear in OnPopulateMesh this is zero, so
		// quad k uses vertices 4k to 4k+3.
		int vertexCount = vh.currentIndexCount;
		n = 0;
		while(n < numCells*6) 
		{
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			vertexCount += 4;
		}
		// UVs span the whole texture in each cell, so a set texture is drawn complete in every
		// cell and tinted by the cell color.
		UIVertex[] vData = new UIVertex[numCells*4];
		n = 0;
		while(n < numCells*4)
		{
			vData[n].uv0.x = 0;
			vData[n++].uv0.y = 0;
			vData[n].uv0.x = 0;
			vData[n++].uv0.y = 1;
			vData[n].uv0.x = 1;
			vData[n++].uv0.y = 1;
			vData[n].uv0.x = 1;
			vData[n++].uv0.y = 0;
		}
		float left = startVertex.x;
		float bottom = startVertex.y;
		float right = left + cellSize.x;
		float top = bottom + cellSize.y;

		// Transparent white, used for negative values and for cells past the end of m_data.
		var grey = (Color32)Color.white;
		grey.a = 0;

		n = 0;
		// With no data, a preview uses (x+1)*(y+1) over max. In a 10x20 grid with max 200, the
		// first cell gets 1/200 and the last 200/200.
		if(m_data == null || m_data.Length == 0)
		{
			for(int y = 0; y < gridHeight; ++y)
			{
				for(int x = 0; x < gridWidth; ++x)
				{
					var color = (Color32)m_gradient.Evaluate(((x+1) * (y+1)) / max);
					vData[n++].color = color;
					vData[n++].color = color;
					vData[n++].color = color;
					vData[n++].color = color;
				}
			}
		}
		else
		{
			int i = 0; 
			for(int y = 0; y < gridHeight; ++y)
			{
				for(int x = 0; x < gridWidth; ++x)
				{
					Color32 color = grey;
					if(i < m_data.Length)
					{
						int val = m_data[i++];
						if(val >= 0)
						{
							// Values at or above max clamp to the gradient's end: with max 50, a
							// value of 80 gives 1.
							color = (Color32)m_gradient.Evaluate(Mathf.Clamp01(val/max));
						}
					}
					vData[n++].color = color;
					vData[n++].color = color;
					vData[n++].color = color;
					vData[n++].color = color;
				}
			}
		}


		// Positions move along each row by cellSize.x + spacing.x. At the end of a row x resets
		// and y steps by cellSize.y + spacing.y, which runs downward when those were negated.
		n = 0;
		for(int y = 0; y < gridHeight; ++y)
		{
			for(int x = 0; x < gridWidth; ++x)
			{
				vData[n].position.x = left;
				vData[n++].position.y = bottom;
				vData[n].position.x = left;
				vData[n++].position.y = top;
				vData[n].position.x = right;
				vData[n++].position.y = top;
				vData[n].position.x = right;
				vData[n++].position.y = bottom;
				left = right + spacing.x;
				right = left + cellSize.x;
			}
			left = startVertex.x;
			right = left + cellSize.x;
			bottom = top + spacing.y;
			top = bottom + cellSize.y;
		}
		vh.AddUIVertexStream(new List<UIVertex>(vData), new List<int>(indices));
	}

	/// <summary>
	/// Each cell shows one atlas tile: its column comes from m_data and its row from m_data2 at the
	/// same index.
	/// </summary>
	private void PopulateAtlas(VertexHelper vh, Vector2 startVertex, Vector2 cellSize, Vector2 spacing){
		int numCells = gridWidth * gridHeight;

		// UV size of one tile: with 4 columns, tile 2 spans u 0.5 to 0.75.
		Vector2 atlasCell = new Vector2(1f/m_atlasWidth, 1f/m_atlasHeight);

		int n = 0;
		int[] indices = new int[numCells * 6];
		while(n < numCells*6) {
			indices[n++] = 0;
			indices[n++] = 2;
			indices[n++] = 1;
			indices[n++] = 3;
			indices[n++] = 2;
			indices[n++] = 0;
		}

		int vertexCount = vh.currentIndexCount;
		n = 0;
		while(n < numCells*6) 
		{
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			vertexCount += 4;
		}
		UIVertex[] vData = new UIVertex[numCells*4];
		float left = startVertex.x;
		float bottom = startVertex.y;
		float right = left + cellSize.x;
		float top = bottom + cellSize.y;
		n = 0;
		Color32 white = Color.white;
		Color32 grey = Color.white;
		// A value of -1, or a cell past the end of m_data, gets the grey color and keeps zero UVs.
		// Any other value also reads m_data2 at the same index, so m_data2 has to be at least as
		// long as the part of m_data in use.
		if(m_data != null && m_data.Length > 0)
		{
			int i = 0; 
			for(int y = 0; y < gridHeight; ++y)
			{
				for(int x = 0; x < gridWidth; ++x)
				{
					int val = -1;
					if(i < m_data.Length)
					{
						val = m_data[i];
					}
					if(val == -1)
					{
						vData[n++].color = grey;
						vData[n++].color = grey;
						vData[n++].color = grey;
						vData[n++].color = grey;
					}
					else
					{
						int fullCellX = val;
						int fullCellY = m_data2 [i];
						float u = fullCellX * atlasCell.x;
						float v = fullCellY * atlasCell.y;
						float endU = u + atlasCell.x;
						float endV = v + atlasCell.y;

						vData[n].color = white;
						vData[n].uv0.x = u;
						vData[n++].uv0.y = v;
						vData[n].color = white;
						vData[n].uv0.x = u;
						vData[n++].uv0.y = endV;
						vData[n].color = white;
						vData[n].uv0.x = endU;
						vData[n++].uv0.y = endV;
						vData[n].color = white;
						vData[n].uv0.x = endU;
						vData[n++].uv0.y = v;
					}
					++i;
				}
			}
		}
		else
		{
			// With no data, cell (x,y) shows tile (x,y), clamped to the last column and row, so a
			// grid larger than the atlas repeats the edge tiles.
			for(int y = 0; y < gridHeight; ++y)
			{
				for(int x = 0; x < gridWidth; ++x)
				{
					int cellX = Math.Min(m_atlasWidth - 1, x);
					int cellY = Math.Min(m_atlasHeight - 1, y);
					float u = cellX * atlasCell.x;
					float v = cellY * atlasCell.y;
					float endU = u + atlasCell.x;
					float endV = v + atlasCell.y;

					vData[n].color = white;
					vData[n].uv0.x = u;
					vData[n++].uv0.y = v;
					vData[n].color = white;
					vData[n].uv0.x = u;
					vData[n++].uv0.y = endV;
					vData[n].color = white;
					vData[n].uv0.x = endU;
					vData[n++].uv0.y = endV;
					vData[n].color = white;
					vData[n].uv0.x = endU;
					vData[n++].uv0.y = v;
				}
			}
		}

		n = 0;
		// When rows run downward the cell height is negative. Top and bottom are then swapped so
		// each quad's first vertex stays at its visual bottom-left, matching the UV order set
		// above.
		if(cellSize.y > 0)
		{

			for(int y = 0; y < gridHeight; ++y)
			{
				for(int x = 0; x < gridWidth; ++x)
				{
					vData[n].position.x = left;
					vData[n++].position.y = bottom;
					vData[n].position.x = left;
					vData[n++].position.y = top;
					vData[n].position.x = right;
					vData[n++].position.y = top;
					vData[n].position.x = right;
					vData[n++].position.y = bottom;
					left = right + spacing.x;
					right = left + cellSize.x;
				}
				left = startVertex.x;
				right = left + cellSize.x;
				bottom = top + spacing.y;
				top = bottom + cellSize.y;
			}
		}
		else
		{
			for(int y = 0; y < gridHeight; ++y)
			{
				for(int x = 0; x < gridWidth; ++x)
				{
					vData[n].position.x = left;
					vData[n++].position.y = top;
					vData[n].position.x = left;
					vData[n++].position.y = bottom;
					vData[n].position.x = right;
					vData[n++].position.y = bottom;
					vData[n].position.x = right;
					vData[n++].position.y = top;
					left = right + spacing.x;
					right = left + cellSize.x;
				}
				left = startVertex.x;
				right = left + cellSize.x;
				bottom = top + spacing.y;
				top = bottom + cellSize.y;
			}
		}
		vh.AddUIVertexStream(new List<UIVertex>(vData), new List<int>(indices));
	}

	/// <summary>
	/// Writes each cell's formatted value as glyph quads centred in the cell.
	/// </summary>
	private void PopulateText(VertexHelper vh, Vector2 startVertex, Vector2 cellSize, Vector2 spacing){
		// The generator gets scaleFactor = font.fontSize / m_fontSize, and its output positions
		// are divided by that factor again. A 32 pt font with m_fontSize 16 gives scale 2, so
		// positions are multiplied by 0.5.
		float scale = m_font.fontSize / (float) m_fontSize;
		float inverseScale = 1/scale;
		var settings = new TextGenerationSettings();

		settings.textAnchor = m_textAnchor;
		settings.color      = Color.white;
		// Uses absolute values because the cell height is negative when rows run downward.
		settings.generationExtents.x = Math.Abs(cellSize.x);
		settings.generationExtents.y = Math.Abs(cellSize.y);
		// A centred pivot places the generated text around the origin, which is why startVertex
		// moves by half a cell below.
		settings.pivot      = Vector2.one * 0.5f;
		settings.richText   = false;
		settings.color      = color;
		settings.font       = m_font;
		settings.fontStyle  = FontStyle.Normal;
		settings.scaleFactor = scale;
		settings.verticalOverflow = VerticalWrapMode.Overflow;
		settings.generateOutOfBounds = false;
		settings.updateBounds = false;
		if(m_cachedTextGenerator == null)
		{
			m_cachedTextGenerator = new TextGenerator();
		}

		// Vertices are cached per value for this rebuild only; later cells with the same value
		// reuse them, shifted to their own centre.
		var cachedVertices = new Dictionary<int, List<UIVertex>>();
		var mesh = new List<UIVertex>();
		startVertex += cellSize /2;
		float left = startVertex.x;
		float bottom = startVertex.y;

		if(m_data == null || m_data.Length == 0)
		{
			// Placeholder data x*10+y is written into m_data (column 3, row 2 shows 32), so it
			// stays there until the next SetData.
			m_data = new int[gridHeight * gridWidth];
			int i = 0;
			for(int y = 0; y < gridHeight; ++y)
			{
				for(int x = 0; x < gridWidth; ++x)
				{
					m_data[i++] = x * 10 + y;
				}
			}
		}

		{
			int i = 0;
			for(int y = 0; y < gridHeight; ++y)
			{
				for(int x = 0; x < gridWidth; ++x)
				{
					// Negative values and cells past the end of the data get no text but still
					// advance the position.
					int val = -1;
					if(i < m_data.Length)
					{
						val = m_data[i++];
					}
					if(val >= 0)
					{
						List<UIVertex> cachedCharacter;
						if(!cachedVertices.TryGetValue(val, out cachedCharacter))
						{
							var charVerts = new List<UICharInfo>();
							m_cachedTextGenerator.PopulateWithErrors(string.Format(m_dataFormat, val, x, y) , settings, gameObject);
					
							var vertsArray = m_cachedTextGenerator.GetVerticesArray();
							m_cachedTextGenerator.GetCharacters(charVerts);
							for(int v = 0; v < vertsArray.Length; ++v)
							{
								vertsArray[v].position *= inverseScale;
							}
							cachedCharacter = new List<UIVertex>(vertsArray);
							cachedVertices.Add(val, cachedCharacter);
						}
						for(int v = 0; v < cachedCharacter.Count; ++v)
						{
							var point = cachedCharacter[v];
							point.position.x += left;
							point.position.y += bottom;
							mesh.Add(point);
						}
					}
					left += cellSize.x + spacing.x;
				}
				left = startVertex.x;
				bottom += cellSize.y + spacing.y;
			}
		}
		// Each glyph has four vertices, so there are six indices per four vertices, in the same
		// pattern as the grid quads.
		var indices = new int[mesh.Count/4*6];
		int n = 0;
			while(n < indices.Length) 
		{
			indices[n++] = 0;
			indices[n++] = 2;
			indices[n++] = 1;
			indices[n++] = 3;
			indices[n++] = 2;
			indices[n++] = 0;
		}
		int vertexCount = vh.currentIndexCount;
		n = 0;
		while(n < indices.Length) 
		{
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			indices[n++] += vertexCount;
			vertexCount += 4;
		}
		vh.AddUIVertexStream(mesh, new List<int>(indices));
	}

	/// <summary>
	/// Cell sizes come from the rect, so any resize rebuilds the mesh and material.
	/// </summary>
	protected override void OnRectTransformDimensionsChange()
	{
		base.OnRectTransformDimensionsChange();
		SetVerticesDirty();
		SetMaterialDirty();
	}

}

/*
 * Inspector attribute that carries EditorListOption flags for a list field; the parameterless form
 * uses ListLabel combined with Buttons.
 */
using UnityEngine;

public class FancyArrayAttribute : PropertyAttribute
{
	private const EditorListOption defaultOptions = EditorListOption.ListLabel | EditorListOption.Buttons;

	public EditorListOption listOptions { get; private set; }

	public FancyArrayAttribute(EditorListOption listOptions)
	{
		this.listOptions = listOptions;
	}

	public FancyArrayAttribute() : this(defaultOptions)
	{

	}
}

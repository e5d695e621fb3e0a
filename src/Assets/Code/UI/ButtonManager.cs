/*
 * Makes a Button act as a toggle: each click flips the clicked state and recolours the button, and
 * Select and Deselect set the state from code through the same recolouring.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonManager : MonoBehaviour
{
    private Button button;

    public Color NotClickedColour;
    public Color ClickedColour;

    private bool clicked;
    public bool Clicked { get { return this.clicked; } }

    private void Awake()
    {
        this.button = this.GetComponent<Button>();
        // Every click flips the state; the colour follows the new value.
        this.button.onClick.AddListener(() =>
        {
            this.clicked = !this.clicked;
            this.DoClick();
        });
    }

    private void DoClick()
    {
        if (this.button != null)
        {
            ColorBlock colours = this.button.colors;

            colours.normalColor = this.clicked ? this.ClickedColour : this.NotClickedColour;
            // Matching the highlight colour to the normal colour means hovering does not hide the
            // toggle state.
            colours.highlightedColor = colours.normalColor;

            this.button.colors = colours;
        }
    }

    /// <summary>
    /// Sets the state without raising onClick. If it is called before Awake, the state is stored
    /// but no colour is applied.
    /// </summary>
    public void Select()
    {
        this.clicked = true;
        this.DoClick();
    }

    public void Deselect()
    {
        this.clicked = false;
        this.DoClick();
    }
}

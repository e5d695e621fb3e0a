namespace Assets.Code.UI.Crafting
{
    /// <summary>
    /// Tooltip shown while the pointer rests over the element (ToolTipText, overideSize, Activate / Deactivate),
    /// as used by the crafting, context menu and quantity panels.
    /// </summary>
    public class TooltipTrigger : SmartTooltip
    {
    }
}

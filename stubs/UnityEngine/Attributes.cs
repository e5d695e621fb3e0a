// Stand-in for Unity's script attributes (SerializeField, Header, Tooltip, Range, RequireComponent...) (Unity engine; not available here).
using System;

namespace UnityEngine
{
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header) { this.header = header; }
    }

    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public sealed class TextAreaAttribute : Attribute
    {
    }

    // AddComponent adds the required components first.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        /// <summary>
        /// Takes one type only; Unity also accepts two or three.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class ExecuteInEditMode : Attribute
    {
    }

    public sealed class AddComponentMenu : Attribute
    {
        /// <summary>
        /// The menu name is dropped; Unity keeps it for the editor's menu.
        /// </summary>
        public AddComponentMenu(string menuName) { }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
    }
}

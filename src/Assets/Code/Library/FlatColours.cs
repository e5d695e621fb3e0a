/*
 * A static palette of UI colours: most are built by FromHex from 24-bit RGB values, and two are
 * given directly with partial alpha.
 */
using UnityEngine;

namespace Assets.Code.Library
{
    /// <summary>
    /// The flat UI palette used by the interface.
    /// </summary>
    public static class FlatColours
    {
        public static readonly Color California = FromHex(0xF89406);
        public static readonly Color Cyan = FromHex(0x00B5CC);
        public static readonly Color DarkEbonyClay = FromHex(0x1B2631);
        public static readonly Color EbonyClay = FromHex(0x22313F);
        public static readonly Color Eucalyptus = FromHex(0x26A65B);
        public static readonly Color Madison = FromHex(0x2C3E50);
        public static readonly Color Saffron = FromHex(0xF4D03F);
        public static readonly Color Thunderbird = FromHex(0xD91E18);
        public static readonly Color WhiteSmoke = FromHex(0xECECEC);
        /// <summary>
        /// Alpha below 1 lets what is behind the panel show through.
        /// </summary>
        public static readonly Color Panel = new Color(0.133f, 0.192f, 0.247f, 0.9f);
        public static readonly Color TaskBarBackground = new Color(0.106f, 0.149f, 0.192f, 0.95f);

        private static Color FromHex(int rgb)
        {
            // Takes the red, green and blue bytes from bits 16-23, 8-15 and 0-7 and scales each to
            // 0..1. For example, 0x00FF80 gives (0, 1, 128/255) with alpha always 1.
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }
    }
}

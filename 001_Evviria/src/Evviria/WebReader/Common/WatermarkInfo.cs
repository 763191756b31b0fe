/*
 * Watermark settings sent as data members: whether to draw a watermark, its text, font name and
 * size, rotation, packed color, scale, kind code and opacity.
 */
using Evviria.WebReader.Common;
using System.Runtime.Serialization;

namespace Evviria.WebReader.Common
{
    public class WatermarkInfo
    {
        [DataMember]
        public bool m_bAddWaterMark;

        [DataMember]
        public string m_szWaterMarkContent;

        [DataMember]
        public int m_nWaterMarkFontSize;

        [DataMember]
        public int m_nWaterMarkRotation;

        /// <summary>
        /// Packed 32-bit color; ColorUtils converts such values between ARGB and RGBA byte order.
        /// </summary>
        [DataMember]
        public uint m_nWaterMarkColor;

        [DataMember]
        public string m_szWaterMarkFontName;

        [DataMember]
        public float m_fWatermarkScale;

        [DataMember]
        public int m_nWatermarkType;

        [DataMember]
        public float m_fWatermarkOpcity;

    }
}

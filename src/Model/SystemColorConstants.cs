/*
 * Defines named int color constants whose values run consecutively upward from int.MinValue
 * (-2147483648) to -2147483624.
 */
namespace VBARuntime.Model {
    public class SystemColorConstants {

        public const int vbScrollBars = -2147483648;
        public const int vbDesktop = -2147483647;
        public const int vbActiveTitleBar = -2147483646;
        public const int vbInactiveTitleBar = -2147483645;
        public const int vbMenuBar = -2147483644;
        public const int vbWindowBackground = -2147483643;
        public const int vbWindowFrame = -2147483642;
        public const int vbMenuText = -2147483641;
        public const int vbWindowText = -2147483640;
        public const int vbTitleBarText = -2147483639;
        public const int vbActiveBorder = -2147483638;
        public const int vbInactiveBorder = -2147483637;
        public const int vbApplicationWorkspace = -2147483636;
        public const int vbHighlight = -2147483635;
        public const int vbHighlightText = -2147483634;
        public const int vbButtonFace = -2147483633;
        public const int vbButtonShadow = -2147483632;
        public const int vbGrayText = -2147483631;
        public const int vbButtonText = -2147483630;
        public const int vbInactiveCaptionText = -2147483629;
        public const int vb3DHighlight = -2147483628;
        /// <summary>
        /// Declaration order does not follow value order here. vb3DLight is one above vb3DDKShadow.
        /// </summary>
        public const int vb3DLight = -2147483626;
        /// <summary>
        /// Four names reuse earlier values. vb3DFace equals vbButtonFace, vb3DShadow equals
        /// vbButtonShadow, vbInfoText equals vbMsgBox and vbInfoBackground equals vbMsgBoxText, so
        /// a switch on the value cannot tell these pairs apart.
        /// </summary>
        public const int vb3DFace = -2147483633;
        public const int vbMsgBox = -2147483625;
        public const int vbMsgBoxText = -2147483624;
        public const int vb3DShadow = -2147483632;
        public const int vb3DDKShadow = -2147483627;
        public const int vbInfoText = -2147483625;
        public const int vbInfoBackground = -2147483624;
    }
}

// Stand-in for UnityEngine enums used by UI styling: ScaleMode (Image.scaleMode) and FontStyle.
namespace UnityEngine
{
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum FontStyle { Normal = 0, Bold = 1 }
}

// Stand-in for the MunGlow mod's MoonSurface component: loads MunGlow's reflected-surface shader
// (non-public LoadShader) and has the Active switch. It draws nothing.
using UnityEngine;

public class MoonSurface : MonoBehaviour
{
    public bool Active = true;

    Shader LoadShader() { return Shader.Register("MunGlow/ReflectedSurface", "_LightTex", "_Brightness", "_FilterColor"); }
}

// MunGlow for the stand-in host: a scene's MUNGLOW node (on, broken, cloudLighting, phaseAdapter, and
// its LAYER nodes: name, body, height, shader, reason, and any other number or KEYWORDS as the EVE
// material's values) makes the MunGlow behaviour (stubs/MunGlow) with a cloud material per layer.
// Every line that touches a MunGlow type is in a method of its own, called only when the scene has a
// MUNGLOW node, so without one the MunGlow assembly stays unloaded and the plug-ins run as when
// MunGlow is absent.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KspHost
{
    public sealed partial class Host
    {
        /// <summary>The scene's MunGlow, held as MonoBehaviour so that Host does not load MunGlow.</summary>
        MonoBehaviour munGlow;

        partial void OpenMunGlow(ConfigNode scene)
        {
            var node = scene.GetNode("MUNGLOW");
            munGlow = node == null ? null : MakeMunGlow(node);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        MonoBehaviour MakeMunGlow(ConfigNode node)
        {
            var mg = new GameObject("MunGlow").AddComponent<MunGlow>();
            mg.on = node.GetValue("on") != "False";
            mg.broken = node.GetValue("broken") == "True";
            mg.cloudLightingEnabled = node.GetValue("cloudLighting") != "False";
            mg.phaseAdapterAvailable = node.GetValue("phaseAdapter") == "True";
            foreach (var l in node.GetNodes("LAYER"))
            {
                var profile = new MunGlow.CloudProfile { Name = l.GetValue("name"), Body = l.GetValue("body") ?? "Kerbin", Reason = l.GetValue("reason"),
                    Height = double.Parse(l.GetValue("height") ?? "2500", CultureInfo.InvariantCulture) };
                var shader = Shader.Register(l.GetValue("shader") ?? "EVE/RaymarchCloud", "_sunColor", "_Sun_WorldSunDir");
                var material = new Material(shader) { name = profile.Name };
                material.SetColor("_sunColor", Color.white);
                material.SetVector("_Sun_WorldSunDir", new Vector4(0, 1, 0, 0));
                foreach (var v in l.values)
                {
                    float f;
                    if (v.name == "KEYWORDS") foreach (var k in v.value.Split(',')) material.EnableKeyword(k.Trim());
                    else if (v.name != "height" && float.TryParse(v.value, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) material.SetFloat(v.name, f);
                }
                mg.Layers.Add(new MunGlow.CloudLayer { profile = profile, material = material });
            }
            return mg;
        }

        partial void MunGlowState(TextWriter w) { if (munGlow != null) MunGlowLines(w); }

        /// <summary>MunGlow's switches, the moons AutoLighting sees and their reflected light, and each cloud layer's last draw.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void MunGlowLines(TextWriter w)
        {
            var mg = (MunGlow)munGlow;
            if (mg == null) return;
            w.WriteLine("munglow status '" + mg.status + "' on " + mg.on + " host '" + mg.hostName + "' rendering " + mg.rendering);
            foreach (var r in mg.Lighting.VisibleBodies)
                w.WriteLine("  visible " + r.Body.Body.bodyName + " cloud colour " + Rgb(r.CloudColour) + " score " + r.CloudScore.ToString("G4", CultureInfo.InvariantCulture));
            foreach (var l in mg.ReflectedLights)
                w.WriteLine("  reflected " + l.Source.bodyName + " colour " + Rgb(l.Colour) + " flux " + l.RawFlux.ToString("G4", CultureInfo.InvariantCulture));
            foreach (var layer in mg.Layers)
            {
                w.WriteLine("  layer '" + layer.profile.Name + "' body " + layer.profile.Body + " shader '" + layer.material.shader.name + "'");
                foreach (var m in new[] { layer.DrawnWith, layer.material })
                    if (m != null)
                        w.WriteLine("    " + (m == layer.material ? "now  " : "drawn") + " _sunColor " + Rgb(m.GetColor("_sunColor")) + " _Sun_WorldSunDir " + Vec(m.GetVector("_Sun_WorldSunDir"))
                            + " keywords " + string.Join(",", m.shaderKeywords) + " " + string.Join(", ", m.Values.Where(p => p.Value is float).Select(p => p.Key + "=" + ((float)p.Value).ToString(CultureInfo.InvariantCulture))));
                if (layer.DrawnWith != null) w.WriteLine("    MunGlow's own _sunColor " + Rgb(layer.OwnColour) + " _Sun_WorldSunDir " + Vec(layer.OwnDirection));
            }
        }

        static string Vec(Vector4 v) { return string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", v.x, v.y, v.z); }
    }
}

/*
 * Computes eclipse colour shifts and small geometric helpers, and can feed the shifts into another
 * assembly's lighting through reflection. MunGlowEclipseBridge.Create finds the AutoLighting type
 * and checks its fields and the Harmony API, then installs postfixes on Tick and
 * ComputeReflectedLights. Both postfixes pass through Run to Apply, which multiplies a stored
 * colour by a RedTransmission from the supplied sampler and scales the matching score by the
 * luminance ratio. Per-target Baseline records keep the untinted values so Dispose can restore
 * them before unpatching. RedTransitionMath.Evaluate models the caster's shadow cone, and
 * ReflectedEclipseMath.Average averages it over a moon's surface.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Pelrovia.InnerMinmus
{
 internal sealed class MunGlowEclipseBridge:IDisposable
 {
  /// <summary>
  /// Harmony owner id; UnpatchAll with this id removes only the patches registered under it.
  /// </summary>
  const string Id="pelrovia.InnerMinmus.RedEclipse.Reflection";
  const BindingFlags Flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
  /// <summary>
  /// The single active bridge, read by the static postfixes; Install refuses a second one, and
  /// Dispose clears it only when it still points at the instance being disposed.
  /// </summary>
  static MunGlowEclipseBridge current;
  readonly Func<CelestialBody,Vector3d,RedTransmission> sample;
  object harmony;
  MethodInfo unpatch;
  /// <summary>
  /// Set by Run after the first exception, so later postfixes return at once.
  /// </summary>
  bool failed;
  /// <summary>
  /// Baselines are keyed weakly by the patched object, and touched keeps the same records in a list
  /// so Dispose can walk them.
  /// </summary>
  readonly ConditionalWeakTable<object,Baseline> baselines=new ConditionalWeakTable<object,Baseline>();
  readonly List<Baseline> touched=new List<Baseline>();
  MunGlowEclipseBridge(Func<CelestialBody,Vector3d,RedTransmission> sampler) {sample=sampler;}
  static Type TypeNamed(string name)
  {
   // The first loaded assembly that defines the type wins; null if none does.
   foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()){Type t=a.GetType(name,false);if(t!=null)return t;}
   return null;
  }
  static FieldInfo Field(Type t,string name){return t.GetField(name,Flags);}
  /// <summary>
  /// Throws instead of returning null, so a missing field surfaces as an exception that Run or
  /// Create handles.
  /// </summary>
  static object Get(object o,string name)
  {
   FieldInfo f=Field(o.GetType(),name);
   if(f==null)throw new MissingFieldException(o.GetType().FullName,name);
   return f.GetValue(o);
  }
  static void Set(object o,string name,object value)
  {
   FieldInfo f=Field(o.GetType(),name);
   if(f==null)throw new MissingFieldException(o.GetType().FullName,name);
   f.SetValue(o,value);
  }
  internal static MunGlowEclipseBridge Create(Func<CelestialBody,Vector3d,RedTransmission> sampler)
  {
   Type autoLighting=TypeNamed("AutoLighting");
   // Returns null with no side effects when AutoLighting is absent or comes from another assembly.
   if(autoLighting==null||autoLighting.Assembly.GetName().Name!="MunGlow")return null;
   MunGlowEclipseBridge b=new MunGlowEclipseBridge(sampler);
   try{b.Install(autoLighting);return b;}
   catch(Exception e){b.Dispose();Debug.LogWarning("[bIM Eclipse Reflection] unavailable; surface eclipses retained: "+e.GetBaseException().Message);return null;}
  }
  void Install(Type autoLighting)
  {
   if(current!=null)throw new InvalidOperationException("duplicate reflection bridge");
   Type harmonyType=TypeNamed("HarmonyLib.Harmony"),harmonyMethodType=TypeNamed("HarmonyLib.HarmonyMethod");
   if(harmonyType==null||harmonyMethodType==null)throw new NotSupportedException("Harmony 2 required for optional MunGlow bridge");
   MethodInfo tick=autoLighting.GetMethod("Tick",Flags,null,Type.EmptyTypes,null);
   MethodInfo reflected=autoLighting.GetMethod("ComputeReflectedLights",Flags);
   Type reflection=autoLighting.GetNestedType("Reflection",Flags),layer=autoLighting.GetNestedType("LayerLight",Flags);
   // Every signature and field check runs before anything is patched, so a mismatch leaves the
   // target methods untouched.
   if(tick==null||reflected==null||reflected.GetParameters().Length!=3||reflection==null||layer==null)
    throw new NotSupportedException("MunGlow reflected-light ABI changed");
   foreach(string name in new[]{"VisibleBodies","Observer"})if(Field(autoLighting,name)==null)throw new MissingFieldException(name);
   foreach(string name in new[]{"Body","CloudColour","CloudScore"})if(Field(reflection,name)==null)throw new MissingFieldException(name);
   foreach(string name in new[]{"Source","Colour","RawFlux"})if(Field(layer,name)==null)throw new MissingFieldException(name);
   // Harmony 2 overload Patch(original, prefix, postfix, transpiler, finalizer); the callers below
   // fill only the postfix slot.
   MethodInfo patch=harmonyType.GetMethod("Patch",new Type[]{typeof(MethodBase),harmonyMethodType,harmonyMethodType,harmonyMethodType,harmonyMethodType});
   unpatch=harmonyType.GetMethod("UnpatchAll",new[]{typeof(string)});
   ConstructorInfo harmonyMethod=harmonyMethodType.GetConstructor(new[]{typeof(MethodInfo)});
   if(patch==null||unpatch==null||harmonyMethod==null)throw new NotSupportedException("Harmony patch ABI changed");
   harmony=Activator.CreateInstance(harmonyType,new object[]{Id});
   // Set before patching so the postfixes find the bridge at once; if a Patch call throws,
   // Create's Dispose resets it.
   current=this;
   patch.Invoke(harmony,new object[]{tick,null,harmonyMethod.Invoke(new object[]{typeof(MunGlowEclipseBridge).GetMethod("AfterTick",Flags)}),null,null});
   patch.Invoke(harmony,new object[]{reflected,null,harmonyMethod.Invoke(new object[]{typeof(MunGlowEclipseBridge).GetMethod("AfterCompute",Flags)}),null,null});
  }
  static void AfterTick(object __instance)
  {
   // Harmony injects the patched instance as __instance; each VisibleBodies entry holds a Body
   // object whose own Body field is the CelestialBody.
   Run(b=>{Vector3d observer=(Vector3d)Get(__instance,"Observer");foreach(object reflection in (System.Collections.IEnumerable)Get(__instance,"VisibleBodies")){
    CelestialBody body=Get(Get(reflection,"Body"),"Body") as CelestialBody;
    b.Apply(reflection,body,observer,"CloudColour","CloudScore");}});
  }
  static void AfterCompute(object[] __args,object __result)
  {
   // __args[0] is the observer position passed to ComputeReflectedLights, and each element of the
   // returned sequence is a layer.
   Run(b=>{if(__result==null)return;Vector3d observer=(Vector3d)__args[0];
    foreach(object layer in (System.Collections.IEnumerable)__result)b.Apply(layer,Get(layer,"Source") as CelestialBody,observer,"Colour","RawFlux");});
  }
  static void Run(Action<MunGlowEclipseBridge> action)
  {
   // A missing or failed bridge makes every postfix a no-op.
   MunGlowEclipseBridge b=current;if(b==null||b.failed)return;
   // Any exception disables the bridge for good: failed is set, and Dispose restores the touched
   // values and removes the patches.
   try{action(b);}
   catch(Exception e){b.failed=true;Debug.LogWarning("[bIM Eclipse Reflection] paused after error; native moonlight retained: "+e.GetBaseException().Message);b.Dispose();}
  }
  void Apply(object target,CelestialBody body,Vector3d observer,string colourField,string scoreField)
  {
   // Only the Mun and Minmus bodies are tinted.
   if(body==null||(body.bodyName!="Mun"&&body.bodyName!="Minmus"))return;
   // The baseline is captured per target and taken again whenever MunGlow has written a value other
   // than the last one written here, so later ticks tint MunGlow's latest colour instead of
   // compounding on the last tinted one.
   Baseline state=baselines.GetValue(target,key=>{
    // Records whose target has been collected are pruned only once the list holds more than 128.
    if(touched.Count>128)touched.RemoveAll(b=>!b.Target.IsAlive);
    Baseline b=new Baseline{Colour=(Color)Get(key,colourField),Score=Convert.ToDouble(Get(key,scoreField)),Target=new WeakReference(key),ColourField=colourField,ScoreField=scoreField};
    touched.Add(b);return b;});
   Color fresh=(Color)Get(target,colourField);double freshScore=Convert.ToDouble(Get(target,scoreField));
   if(!fresh.Equals(state.LastColour))state.Colour=fresh;
   if(freshScore!=state.LastScore)state.Score=freshScore;
   RedTransmission t=sample(body,observer);
   // Per-channel product with alpha kept; colour (1,1,1) with transmission (0.8,0.4,0.2) gives
   // (0.8,0.4,0.2).
   Color c=new Color(state.Colour.r*(float)t.R,state.Colour.g*(float)t.G,state.Colour.b*(float)t.B,state.Colour.a);
   Set(target,colourField,c);
   // Luminance with Rec. 709 weights; for the example above, the original is 1 and the output is
   // 0.2126*0.8+0.7152*0.4+0.0722*0.2 ≈ 0.471, so the score is scaled by about 0.471.
   double original=0.2126*state.Colour.r+0.7152*state.Colour.g+0.0722*state.Colour.b;
   double output=0.2126*c.r+0.7152*c.g+0.0722*c.b;
   // The ratio is clamped to 0..1, and a baseline with zero luminance yields a score of 0.
   state.LastColour=c;state.LastScore=state.Score*(original>1e-15?Math.Max(0,Math.Min(1,output/original)):0);
   Set(target,scoreField,state.LastScore);
  }
  public void Dispose()
  {
   // A value is restored only while it still equals what Apply last wrote, so anything the other
   // code has since rewritten is left alone; the per-target catch keeps one failure from stopping
   // the rest.
   foreach(Baseline b in touched)
   {
    object target=b.Target.Target;if(target==null)continue;
    try{
     if(((Color)Get(target,b.ColourField)).Equals(b.LastColour))Set(target,b.ColourField,b.Colour);
     if(Convert.ToDouble(Get(target,b.ScoreField))==b.LastScore)Set(target,b.ScoreField,b.Score);
    }catch(Exception e){Debug.LogWarning("[bIM Eclipse Reflection] output restore: "+e.GetBaseException().Message);}
   }
   touched.Clear();
   if(harmony!=null&&unpatch!=null)try{unpatch.Invoke(harmony,new object[]{Id});}catch(Exception e){Debug.LogWarning("[bIM Eclipse Reflection] cleanup: "+e.GetBaseException().Message);}
   harmony=null;if(ReferenceEquals(current,this))current=null;
  }
  /// <summary>
  /// Colour and Score hold the untinted baseline; LastColour and LastScore hold what Apply last
  /// wrote.
  /// </summary>
  sealed class Baseline
  {
   public Color Colour,LastColour;
   public double Score,LastScore;
   public WeakReference Target;
   public string ColourField,ScoreField;
  }
 }

 /// <summary>Small private depth bias preventing contact-shadow z-fighting.</summary>
 internal static class OverlayDepthMath
 {
  /// <summary>
  /// Invalid input gives 0; fraction is capped at 0.25 and the result at a quarter of clearance,
  /// e.g. radius 200000, fraction 0.001, clearance 1000 gives min(200,250) = 200.
  /// </summary>
  internal static double Bias(double radius,double fraction,double clearance)
  {
   if(!RedTransitionMath.Finite(radius)||!RedTransitionMath.Finite(fraction)||
    !RedTransitionMath.Finite(clearance)||radius<=0||fraction<=0||clearance<=0)return 0;
   return Math.Min(radius*Math.Min(fraction,0.25),clearance*0.25);
  }
  /// <summary>
  /// The factor stays between 0.75 and 1; distance 1000 with bias 200 gives 0.8, and invalid input
  /// gives 1 (no change).
  /// </summary>
  internal static double Ratio(double distance,double bias)
  {
   if(!RedTransitionMath.Finite(distance)||!RedTransitionMath.Finite(bias)||distance<=0||bias<=0)return 1;
   return 1-Math.Min(bias/distance,0.25);
  }
 }

 public struct RedVector{public double X,Y,Z;public RedVector(double x,double y,double z){X=x;Y=y;Z=z;}public double Length{get{return Math.Sqrt(X*X+Y*Y+Z*Z);}}public static RedVector operator-(RedVector a,RedVector b){return new RedVector(a.X-b.X,a.Y-b.Y,a.Z-b.Z);}}
 /// <summary>
 /// White means no attenuation and no umbra.
 /// </summary>
 public struct RedTransmission{public double R,G,B;public bool FullUmbra;public RedTransmission(double r,double g,double b,bool full){R=r;G=g;B=b;FullUmbra=full;}public static RedTransmission White{get{return new RedTransmission(1,1,1,false);}}}

 public static class RedTransitionMath
 {
  /// <summary>Returns a per-channel transmission factor; the red channel is attenuated least, as with Rayleigh scattering.</summary>
  public static RedTransmission Evaluate(RedVector toSun,RedVector toCaster,double sunRadius,double casterRadius,double atmosphereHeight,double strength,double opticalDepth,double umbraFadeFraction)
  {
   // Uses the umbra fade, so points in full umbra come out black.
   return Evaluate(toSun,toCaster,sunRadius,casterRadius,atmosphereHeight,strength,opticalDepth,umbraFadeFraction,true);
  }

  public static RedTransmission Evaluate(RedVector toSun,RedVector toCaster,double sunRadius,double casterRadius,double atmosphereHeight,double strength,double opticalDepth,double umbraFadeFraction,bool umbraFade)
  {
   double d=toSun.Length,c=toCaster.Length;
   // Returns White when the observer is inside either body, the caster is not nearer than the sun,
   // or any length is non-finite.
   if(!Finite(d)||!Finite(c)||!Finite(sunRadius)||!Finite(casterRadius)||d<=sunRadius||c<=casterRadius||sunRadius<=0||casterRadius<=0||c>=d)return RedTransmission.White;
   // A non-positive dot product means the caster lies away from the sun direction and cannot block
   // it.
   double dot=toSun.X*toCaster.X+toSun.Y*toCaster.Y+toSun.Z*toCaster.Z;if(dot<=0)return RedTransmission.White;
   double cx=toSun.Y*toCaster.Z-toSun.Z*toCaster.Y,cy=toSun.Z*toCaster.X-toSun.X*toCaster.Z,cz=toSun.X*toCaster.Y-toSun.Y*toCaster.X;
   // The atan2 of cross and dot gives the angular separation, which stays accurate at small angles
   // where acos would not.
   double angle=Math.Atan2(Math.Sqrt(cx*cx+cy*cy+cz*cz),dot);
   double sunAngle=Math.Asin(Clamp(sunRadius/d,0,1)),casterAngle=Math.Asin(Clamp(casterRadius/c,0,1));
   // outer is the caster's angular radius including atmosphere plus the sun's, which is the
   // penumbra edge; inner is the caster's radius minus the sun's, which is negative when the
   // caster looks smaller than the sun, so the umbra branch is skipped.
   double outer=Math.Asin(Clamp((casterRadius+Math.Max(0,atmosphereHeight))/c,0,1))+sunAngle;
   double inner=casterAngle-sunAngle;
   if(angle>=outer)return RedTransmission.White;
   if(inner>=0&&angle<=inner+1e-12)
   {
    if(umbraFade)return new RedTransmission(0,0,0,true);
    // Without the fade, full umbra keeps reddened light; with strength 1 and optical depth 2, the
    // factors are exp(-0.3) ≈ 0.74, exp(-1.8) ≈ 0.17 and exp(-3.6) ≈ 0.03.
    double optical=Clamp(opticalDepth,0,12),blend=Clamp(strength,0,1);
    return new RedTransmission(1-blend+blend*Math.Exp(-.15*optical),1-blend+blend*Math.Exp(-.9*optical),1-blend+blend*Math.Exp(-1.8*optical),true);
   }
   // partial goes from 0 at the penumbra edge to 1 at the umbra edge.
   double partial=Clamp((outer-angle)/Math.Max(outer-inner,1e-15),0,1);
   double depth=Clamp(opticalDepth,0,12)*Smooth(partial),blend2=Clamp(strength,0,1);
   // The fade reaches 0 over the last umbraFadeFraction of the band; with 0.2, partial 0.9 gives
   // Smooth(0.5) = 0.5, and partial 0.7 gives 1.
   double fade=umbraFade&&inner>=0?Smooth((1-partial)/Clamp(umbraFadeFraction,.01,1)):1;
   return new RedTransmission(
    fade*(1-blend2+blend2*Math.Exp(-.15*depth)),
    fade*(1-blend2+blend2*Math.Exp(-.9*depth)),
    fade*(1-blend2+blend2*Math.Exp(-1.8*depth)),
    false);
  }
  public static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
  public static double Clamp(double x,double min,double max){return Math.Max(min,Math.Min(max,x));}
  static double Smooth(double x)
  {
   x=Clamp(x,0,1);
   // Quintic Hermite: first and second derivatives vanish at penetration 0 and 1.
   return x*x*x*(x*(x*6-15)+10);
  }
 }

 /// <summary>No load-time dependency on MunGlow's private classes.</summary>
 internal static class ReflectedEclipseMath
 {
  /// <summary>
  /// Samples count points on the moon and weights each by the clamped cosines toward the sun and
  /// toward the observer, then returns the weighted mean transmission. FullUmbra holds only if
  /// every contributing point is in umbra.
  /// </summary>
  internal static RedTransmission Average(RedVector sun,RedVector caster,RedVector observer,double moonRadius,double sunRadius,double casterRadius,double atmosphere,double strength,double opticalDepth,double umbraFade,int count)
  {
   // Fewer than 8 samples, a degenerate moon, or an observer or sun inside its sphere yields
   // White.
   if(sun.Length<=sunRadius||observer.Length<=moonRadius||moonRadius<=0||count<8)return RedTransmission.White;
   double sum=0,r=0,g=0,b=0;bool full=true;
   const double golden=2.399963229728653;
   for(int i=0;i<count;i++)
   {
    // Area-uniform sphere samples avoid the higher phase density at the
    // poles of a latitude-longitude mesh; weighting retains the phase
    // integral without allocating a mesh or sampling point objects.
    double y=1-2*(i+.5)/count,ring=Math.Sqrt(Math.Max(0,1-y*y));
    // Successive points turn by the golden angle, π(3−√5) radians, which spreads them evenly
    // around the axis.
    double theta=i*golden,nx=ring*Math.Cos(theta),nz=ring*Math.Sin(theta);
    RedVector local=new RedVector(nx*moonRadius,y*moonRadius,nz*moonRadius);
    RedVector toSun=sun-local,toObserver=observer-local;double sunDistance=toSun.Length,observerDistance=toObserver.Length;
    double incidence=(nx*toSun.X+y*toSun.Y+nz*toSun.Z)/sunDistance;
    double emission=(nx*toObserver.X+y*toObserver.Y+nz*toObserver.Z)/observerDistance;
    double weight=Math.Max(0,incidence)*Math.Max(0,emission);
    if(weight<=0)continue;
    RedTransmission t=RedTransitionMath.Evaluate(toSun,caster-local,sunRadius,casterRadius,atmosphere,strength,opticalDepth,umbraFade);
    sum+=weight;r+=weight*t.R;g+=weight*t.G;b+=weight*t.B;full&=t.FullUmbra;
   }
   // When no sampled point is both lit and visible, no tint is applied.
   if(sum<=1e-12)return RedTransmission.White;
   return new RedTransmission(r/sum,g/sum,b/sum,full);
  }
 }

 internal static class TerrainOverlayMath
 {
  /// <summary>Finite, non-decreasing offsets from the planet radius.</summary>
  internal static bool ValidRange(double low,double high,double radius)
  {
   // Both offsets must also stay within half the radius.
   return RedTransitionMath.Finite(low)&&RedTransitionMath.Finite(high)&&
    RedTransitionMath.Finite(radius)&&radius>0&&high>=low&&
    Math.Abs(low)<radius*.5&&Math.Abs(high)<radius*.5;
  }

  internal static double Altitude(double sample,double low,double high,bool ocean,double sea)
  {
   if(!RedTransitionMath.Finite(sample))throw new ArgumentException("Nonfinite height sample.");
   // The sample is clamped to 0..1 and interpolated; low -100, high 900 and sample 0.5 give 400,
   // raised to sea level when ocean is set.
   double land=low+(high-low)*Math.Max(0,Math.Min(1,sample));
   return ocean?Math.Max(land,sea):land;
  }

  internal static double SampleInterval(double configured,double warp,double maximumGameSeconds)
  {
   if(!RedTransitionMath.Finite(warp)||warp<1)warp=1;
   // The interval shrinks under time warp; configured 5, maximum 60 and warp 100 give 0.6, and a
   // warp below 1 or non-finite counts as 1.
   return Math.Min(configured,maximumGameSeconds/warp);
  }
 }

 internal static class TransitionInterpolation
 {
  /// <summary>
  /// Non-finite input or a non-positive duration counts as finished; otherwise the result is the
  /// elapsed fraction clamped to 0..1.
  /// </summary>
  internal static double Progress(double elapsed,double duration)
  {
   if(!RedTransitionMath.Finite(elapsed)||!RedTransitionMath.Finite(duration)){return 1;}
   if(duration<=0){return 1;}
   return Math.Max(0,Math.Min(1,elapsed/duration));
  }
 }
}

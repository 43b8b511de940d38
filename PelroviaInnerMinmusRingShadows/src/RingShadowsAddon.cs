/*
 * Rebuilds the mesh of each ring attached to Kerbin so that its second UV coordinate runs around
 * the ring. It then paints two radius-by-angle atlas textures, one sunlit and one backlit, dimmed
 * per pixel by a lighting grid, so the ring shows shadows. A pre-cull hook on the scaled-space
 * camera rescans bodies and rings every two seconds, resynchronizes attached rings on each call,
 * and repaints them at the configured interval. Any exception there disables the feature and
 * releases every ring. Celestial-body data is read by reflection, and Release puts back each
 * ring's original mesh and property block through staged cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Pelrovia.InnerMinmus.RingShadows {
 /// <summary>
 /// Collects objects and destroys each non-null one when this component is destroyed; Own ignores
 /// null and duplicates, so repeated releases can hand the same texture over safely.
 /// </summary>
 public sealed class RingSourceLease:MonoBehaviour {
 List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
 public void Own(UnityEngine.Object texture) {
 if(texture!=null&&!owned.Contains(texture)) owned.Add(texture);
 }
 void OnDestroy() {
 foreach(var texture in owned) if(texture!=null) Destroy(texture);
 owned.Clear();
 }
 }
 /// <summary>
 /// Created in every scene; Start removes it again outside the space center, flight and tracking
 /// station.
 /// </summary>
 [KSPAddon(KSPAddon.Startup.EveryScene,false)]
 public sealed class RingShadowsAddon:MonoBehaviour {
 const string Prefix="[bIM Rings 1.1.2] ";
 const string Main="_MainTex",Back="_BacklitTexture";
 static readonly int MainId=Shader.PropertyToID(Main),BackId=Shader.PropertyToID(Back);
 /// <summary>
 /// Shared by all instances; only successful lookups are cached, so a type that is not loaded is
 /// searched for again on every call.
 /// </summary>
 static Dictionary<string,Type> knownTypes=new Dictionary<string,Type>();
 /// <summary>
 /// original fields hold what Release puts back; attached is set only after Attach has painted, so
 /// Release restores the mesh and block only for fully attached rings, and released makes Release
 /// run once.
 /// </summary>
 internal sealed class RingState {
 public Component component;public MeshFilter filter;public MeshRenderer renderer;public Mesh originalMesh,mesh;public Material originalMaterial;public MaterialPropertyBlock originalBlock,overrides;
 public Texture2D main,back;
 /// <summary>
 /// previousLevels stores the last quantized light level of each atlas pixel, so Paint can skip
 /// unchanged pixels.
 /// </summary>
 public double[] lightRow,radialFractions;public int[] radialIndices;public ushort[] previousLevels;
 public Color32[] mainProfile,backProfile,mainPixels,backPixels;
 public double inner,outer;public double[] cos,sin;
 public Texture2D ownedMainSource,ownedBackSource;public Texture sourceMain,sourceBack;
 public bool attached,released;
 }
 List<RingState> rings=new List<RingState>();
 /// <summary>
 /// Instance IDs of rings already attached; a ring that failed with an IOException is not added and
 /// is retried on the next scan.
 /// </summary>
 HashSet<int> attempted=new HashSet<int>();
 /// <summary>
 /// failure latches after the first exception in BeforeCamera and stops all later shadow work.
 /// </summary>
 object kerbin,sun,mun,minmus;float nextScan,nextUpdate;bool failure;
 bool featureEnabled=true;int width=1024,height=512,lightingSamples=65;float interval=.2f;
 double strength=1,floor=.03,scaleFactor=6000;string assetRoot;RingGlowController glow;
 internal static Type TypeNamed(string name){Type cached;if(knownTypes.TryGetValue(name,out cached))return cached;foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies()){var found=assembly.GetType(name,false);if(found!=null){knownTypes[name]=found;return found;}}
 return null;}
 /// <summary>
 /// Accepts a Type to read static members; fields are tried before properties, and a null object or
 /// a missing member yields null.
 /// </summary>
 internal static object Read(object o,string name){
 if(o==null)return null;var type=o as Type ?? o.GetType();var flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
 var f=type.GetField(name,flags);if(f!=null)return f.GetValue(o is Type?null:o);
 var p=type.GetProperty(name,flags);return p==null?null:p.GetValue(o is Type?null:o,null);
 }
 internal static string BodyName(object o){return Convert.ToString(Read(o,"name")??Read(o,"bodyName"));}
 internal static double Radius(object o){return Convert.ToDouble(Read(o,"Radius"),CultureInfo.InvariantCulture);}
 /// <summary>
 /// Throws rather than returning a zero vector, so a missing position ends shadow work instead of
 /// painting wrong light.
 /// </summary>
 internal static D3 Position(object o){var p=Read(o,"position");if(p==null)throw new InvalidOperationException("CelestialBody.position missing");return new D3(Convert.ToDouble(Read(p,"x")),Convert.ToDouble(Read(p,"y")),Convert.ToDouble(Read(p,"z")));}
 internal static Transform Scaled(object o){var s=Read(o,"scaledBody") as GameObject;return s==null?null:s.transform;}
 /// <summary>
 /// If the scene cannot be read the check is skipped and the addon stays active.
 /// </summary>
 void Start(){object scene=Read(TypeNamed("HighLogic"),"LoadedScene");if(scene!=null){int mode=Convert.ToInt32(scene);if(mode!=(int)GameScenes.SPACECENTER&&mode!=(int)GameScenes.FLIGHT&&mode!=(int)GameScenes.TRACKSTATION){Destroy(this);return;}}
 LoadSettings();if(!featureEnabled){Destroy(this);return;}
 glow=RingGlowController.Create(gameObject,assetRoot);
 Camera.onPreCull+=BeforeCamera;Camera.onPostRender+=AfterCamera;Debug.Log(Prefix+"ring shadows active");
 }
 /// <summary>
 /// assetRoot is two levels above the plugin DLL, e.g. Mod/Plugins/x.dll gives Mod; with no
 /// settings file the defaults stay.
 /// </summary>
 void LoadSettings(){assetRoot=Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));var path=Path.Combine(assetRoot,"RingShadowsSettings.cfg");if(!File.Exists(path))return;
 // Text after // is dropped, lines without = are skipped, and unknown keys are ignored.
 foreach(string raw in File.ReadAllLines(path)){string line=raw.Split(new[]{"//"},2,StringSplitOptions.None)[0].Trim();int equals=line.IndexOf('=');if(equals<0)continue;string key=line.Substring(0,equals).Trim(),value=line.Substring(equals+1).Trim();
 if(key=="enabled"){bool parsedEnabled;if(bool.TryParse(value,out parsedEnabled))featureEnabled=parsedEnabled;continue;}
 double n;if(!double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out n))continue;
 // Values are clamped then truncated, e.g. radialResolution=4000 becomes 2048 and 100.7 becomes
 // 128.
 if(key=="radialResolution")width=(int)Math.Max(128,Math.Min(2048,n));if(key=="angularResolution")height=(int)Math.Max(128,Math.Min(2048,n));
 if(key=="lightingRadialSamples")lightingSamples=(int)Math.Max(2,Math.Min(2049,n));
 if(key=="updateInterval")interval=(float)Math.Max(.05,Math.Min(2,n));if(key=="shadowStrength")strength=Math.Max(0,Math.Min(1,n));if(key=="minimumLight")floor=Math.Max(0,Math.Min(1,n));
 }}
 void LateUpdate(){if(glow!=null)glow.Tick(rings,kerbin,sun,mun,minmus,scaleFactor);}
 void AfterCamera(Camera camera){if(glow!=null)glow.EndCamera(camera);}
 /// <summary>
 /// Keeps the last body seen under each name; returns false until Kerbin, the Sun and Kerbin's
 /// scaled body exist, and keeps the previous scaleFactor if ScaledSpace cannot be read.
 /// </summary>
 bool Bodies(){Type globals=TypeNamed("FlightGlobals");var list=Read(globals,"Bodies") as IEnumerable;if(list==null)return false;
 foreach(var body in list){string n=BodyName(body);if(n=="Kerbin")kerbin=body;else if(n=="Sun")sun=body;else if(n=="Mun")mun=body;else if(n=="Minmus")minmus=body;}
 if(kerbin==null||sun==null||Scaled(kerbin)==null)return false;Type space=TypeNamed("ScaledSpace");object factor=Read(space,"ScaleFactor");if(factor!=null)scaleFactor=Convert.ToDouble(factor);return scaleFactor>0;
 }
 /// <summary>
 /// The glow controller sees every camera; shadow work runs only for the camera named here.
 /// </summary>
 void BeforeCamera(Camera camera){if(glow!=null)glow.BeginCamera(camera);if(failure||camera==null||camera.name!="Camera ScaledSpace")return;
 try{
 if(Time.realtimeSinceStartup>=nextScan){nextScan=Time.realtimeSinceStartup+2;if(!Bodies())return;Discover();}
 if(kerbin==null||sun==null)return;
 // Runs on every call so the atlas mesh and textures are re-applied whenever something else resets
 // the renderer.
 foreach(var r in rings)if(r.component!=null&&r.renderer!=null)Synchronize(r);
 if(Time.realtimeSinceStartup<nextUpdate)return;nextUpdate=Time.realtimeSinceStartup+interval;
 // Iterates backwards so RemoveAt does not skip the next ring; destroyed rings are released before
 // removal.
 for(int i=rings.Count-1;i>=0;i--){var r=rings[i];if(r.component==null||r.renderer==null){Release(r);rings.RemoveAt(i);}else Paint(r);} 
 }catch(Exception exception){failure=true;Debug.LogError(Prefix+"shadows disabled: "+exception);foreach(var r in rings)Release(r);rings.Clear();}
 }
 void Discover(){Type ringType=TypeNamed("Kopernicus.Components.Ring");if(ringType==null)return;
 // Only rings whose referenceBody is Kerbin, not yet attached, active, enabled and parented under
 // Kerbin's scaled body are considered.
 foreach(var found in Resources.FindObjectsOfTypeAll(ringType)){var c=found as Component;if(c==null||BodyName(Read(c,"referenceBody"))!="Kerbin"||attempted.Contains(c.GetInstanceID()))continue;
 var f=c.GetComponent<MeshFilter>();var r=c.GetComponent<MeshRenderer>();if(f==null||f.sharedMesh==null||r==null||r.sharedMaterial==null||!c.gameObject.activeInHierarchy||!r.enabled||!c.transform.IsChildOf(Scaled(kerbin)))continue;
 // This throw escapes to BeforeCamera and disables the whole feature, not just this ring.
 if(Convert.ToInt32(Read(c,"tiles"))!=0)throw new InvalidOperationException("Kerbin ring tiles must be 0; late config patch missing/overridden");
 var state=new RingState{component=c,filter=f,renderer=r,originalMesh=f.sharedMesh,originalMaterial=r.sharedMaterial};
 // FileNotFoundException derives from IOException, so a missing PNG is also treated as waiting and
 // retried.
 try{Attach(state);}catch(IOException exception){Release(state);Debug.LogWarning(Prefix+"waiting for texture: "+exception.Message);continue;}
 catch(Exception){Release(state);throw;}
 rings.Add(state);attempted.Add(c.GetInstanceID());
 }}
 /// <summary>
 /// All checks and texture work happen before the mesh and property block are swapped, so a throw
 /// leaves the renderer untouched.
 /// </summary>
 void Attach(RingState r){
 if(r.originalMaterial.shader==null||r.originalMaterial.shader.name!="Kopernicus/Rings")throw new InvalidOperationException("requires Kopernicus/Rings shader");
 // The original block is captured before any override so Release can restore it exactly.
 r.originalBlock=new MaterialPropertyBlock();r.overrides=new MaterialPropertyBlock();r.renderer.GetPropertyBlock(r.originalBlock);
 Vector3[] vertices=r.originalMesh.vertices;int[] triangles=r.originalMesh.triangles;Vector2[] uvs=r.originalMesh.uv;Vector3[] normals=r.originalMesh.normals;
 // The rebuilt mesh gets one vertex per index, so this also caps its vertex count.
 if(triangles.Length>65000)throw new InvalidOperationException("ring mesh exceeds supported test topology size");
 r.inner=double.MaxValue;r.outer=0;
 foreach(var vertex in vertices){if(Math.Abs(vertex.y)>1e-4)throw new InvalidOperationException("requires flat tiles=0 ring mesh");double radius=Math.Sqrt(vertex.x*vertex.x+vertex.z*vertex.z);r.inner=Math.Min(r.inner,radius);r.outer=Math.Max(r.outer,radius);}
 if(r.outer<=r.inner)throw new InvalidOperationException("ring has no radial width");
 // uv.x must run from 0 at the outer edge to 1 at the inner edge, e.g. inner 1 and outer 2 with
 // uv.x 0.25 expects radius 1.75, and uv.y must equal uv.x.
 for(int i=0;i<vertices.Length;i++){double radius=Math.Sqrt(vertices[i].x*vertices[i].x+vertices[i].z*vertices[i].z);double expected=r.outer-(r.outer-r.inner)*uvs[i].x;if(Math.Abs(radius-expected)>.001*r.outer||Math.Abs(uvs[i].x-uvs[i].y)>.001)throw new InvalidOperationException("non-circular or unsupported ring UV mapping");}
 var vOut=new Vector3[triangles.Length];var nOut=new Vector3[triangles.Length];var uOut=new Vector2[triangles.Length];var index=new int[triangles.Length];
 // Each triangle corner becomes its own vertex with v set to the angle in [0,1); u is moved to
 // texel centres, so uv.x 0 maps to 0.5/width and 1 to (width-0.5)/width.
 for(int i=0;i<triangles.Length;i+=3){float minA=2,maxA=-1;for(int c=0;c<3;c++){int source=triangles[i+c];var v=vertices[source];float a=(float)(Math.Atan2(v.z,v.x)/(2*Math.PI));if(a<0)a+=1;vOut[i+c]=v;nOut[i+c]=normals.Length==vertices.Length?normals[source]:Vector3.up;uOut[i+c]=new Vector2((uvs[source].x*(width-1)+.5f)/width,a);index[i+c]=i+c;minA=Math.Min(minA,a);maxA=Math.Max(maxA,a);}
 // A triangle spanning more than half a turn crosses the seam, so its low angles get +1, e.g. 0.98
 // and 0.01 become 0.98 and 1.01, and Repeat wrap interpolates across; the half-texel offset
 // centres rows.
 for(int c=0;c<3;c++){Vector2 uv=uOut[i+c];if(maxA-minA>.5&&uv.y<.5)uv.y+=1;uv.y+=.5f/height;uOut[i+c]=uv;}}
 r.mesh=new Mesh{name="bIM ring shadow atlas mesh"};r.mesh.vertices=vOut;r.mesh.triangles=index;r.mesh.uv=uOut;r.mesh.normals=nOut;r.mesh.RecalculateBounds();
 var mainSource=ResolveSource(r,false);
 var backSource=ResolveSource(r,true);
 r.mainProfile=ReadProfile(mainSource);r.backProfile=ReadProfile(backSource);r.sourceMain=mainSource;r.sourceBack=backSource;
 // Filling with ushort.MaxValue marks every pixel as not yet painted.
 r.mainPixels=new Color32[width*height];r.backPixels=new Color32[width*height];r.previousLevels=new ushort[width*height];for(int i=0;i<r.previousLevels.Length;i++)r.previousLevels[i]=ushort.MaxValue;
 int samples=Math.Min(width,lightingSamples);r.lightRow=new double[samples];r.radialIndices=new int[width];r.radialFractions=new double[width];
 // Maps each texture column to two neighbouring light samples, e.g. width 1024 and 65 samples:
 // z=512 gives position 32.03, and z=1023 gives low 63 with fraction 1.
 for(int z=0;z<width;z++){double position=(double)z*(samples-1)/(width-1);int low=Math.Min(samples-2,(int)position);r.radialIndices[z]=low;r.radialFractions[z]=position-low;}
 r.main=NewTexture("bIM ring sunlit shadow atlas");r.back=NewTexture("bIM ring backlit shadow atlas");
 r.cos=new double[height];r.sin=new double[height];
 // Row y stands for angle 2πy/height, matching the v coordinate written into the mesh.
 for(int y=0;y<height;y++){double angle=2*Math.PI*y/height;r.cos[y]=Math.Cos(angle);r.sin[y]=Math.Sin(angle);}
 // Painting before the swap means the renderer never shows empty atlas textures.
 Paint(r);r.attached=true;
 r.filter.sharedMesh=r.mesh;ApplyOverrides(r);
 }
 /// <summary>
 /// The current block is read first so properties set elsewhere on the renderer survive.
 /// </summary>
 void ApplyOverrides(RingState r){r.renderer.GetPropertyBlock(r.overrides);r.overrides.SetTexture(MainId,r.main);r.overrides.SetTexture(BackId,r.back);r.renderer.SetPropertyBlock(r.overrides);}
 void Synchronize(RingState r){
 var material=r.renderer.sharedMaterial;if(material==null||material.shader==null||material.shader.name!="Kopernicus/Rings")throw new InvalidOperationException("live ring shader changed; restoring native ring");
 // A mesh put back to the original, or an identical copy, is accepted and replaced; any other
 // geometry aborts.
 if(r.filter.sharedMesh!=r.mesh){var live=r.filter.sharedMesh;if(live!=r.originalMesh&&!SameMesh(live,r.mesh))throw new InvalidOperationException("ring geometry changed; restoring native ring");r.filter.sharedMesh=r.mesh;}
 ApplyOverrides(r);
 }
 /// <summary>
 /// Positions, UVs and triangle indices are compared exactly; normals are not compared.
 /// </summary>
 static bool SameMesh(Mesh a,Mesh b){if(a==null||b==null||a.vertexCount!=b.vertexCount)return false;var av=a.vertices;var bv=b.vertices;var au=a.uv;var bu=b.uv;var at=a.triangles;var bt=b.triangles;if(au.Length!=bu.Length||at.Length!=bt.Length)return false;
 for(int i=0;i<av.Length;i++)if(av[i]!=bv[i]||au[i]!=bu[i])return false;for(int i=0;i<at.Length;i++)if(at[i]!=bt[i])return false;return true;}
 Texture2D NewTexture(string name){var t=new Texture2D(width,height,TextureFormat.RGBA32,false){name=name};t.wrapMode=TextureWrapMode.Repeat;t.filterMode=FilterMode.Bilinear;return t;}
 /// <summary>
 /// Prefers the ring component's live texture; a loaded PNG is stored in RingState before decoding,
 /// so Release destroys it even when LoadImage fails.
 /// </summary>
 Texture ResolveSource(RingState r,bool backlit){Texture live=Read(r.component,backlit?"backlitTexture":"texture") as Texture;if(live!=null)return live;string path=Path.Combine(assetRoot,"Textures/"+(backlit?"KerbinRings_Backlit.png":"KerbinRings.png"));if(!File.Exists(path))throw new FileNotFoundException("bIM source PNG unavailable: "+path);var t=new Texture2D(2,2,TextureFormat.RGBA32,false);if(backlit)r.ownedBackSource=t;else r.ownedMainSource=t;if(!t.LoadImage(File.ReadAllBytes(path)))throw new IOException("could not decode bIM source PNG: "+path);t.name="bIM source copy "+Path.GetFileName(path);t.wrapMode=TextureWrapMode.Clamp;return t;}
 /// <summary>
 /// Blits through a temporary RenderTexture so textures that cannot be read directly can still be
 /// sampled, restoring the previously active target afterwards.
 /// </summary>
 Color32[] ReadProfile(Texture source){if(source==null)throw new InvalidOperationException("missing native ring texture");var previous=RenderTexture.active;var blitted=RenderTexture.GetTemporary(source.width,source.height,0,RenderTextureFormat.ARGB32);Texture2D result=null;
 // Samples the diagonal u=v=fraction once per column, giving one colour per radius.
 try{Graphics.Blit(source,blitted);RenderTexture.active=blitted;result=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false);result.wrapMode=TextureWrapMode.Clamp;result.ReadPixels(new Rect(0,0,source.width,source.height),0,0);result.Apply();var profile=new Color32[width];for(int i=0;i<width;i++){float fraction=(float)i/(width-1);profile[i]=result.GetPixelBilinear(fraction,fraction);}return profile;}
 finally{RenderTexture.active=previous;RenderTexture.ReleaseTemporary(blitted);if(result!=null)Destroy(result);}
 }
 internal static D3 FromV(Vector3 v,double scale){return new D3(v.x*scale,v.y*scale,v.z*scale);}
 void Paint(RingState r){
 D3 k=Position(kerbin),sunDirection=Position(sun)-k;D3 munOffset=mun==null?default(D3):Position(mun)-k,minmusOffset=minmus==null?default(D3):Position(minmus)-k;
 double sunRadius=Radius(sun),munRadius=mun==null?0:Radius(mun),minmusRadius=minmus==null?0:Radius(minmus);
 // The ring centre is taken relative to Kerbin's scaled body, and its local X and Z axes are
 // scaled to world units.
 var t=r.component.transform;D3 center=FromV(t.position-Scaled(kerbin).position,scaleFactor),u=FromV(t.TransformVector(Vector3.right),scaleFactor),v=FromV(t.TransformVector(Vector3.forward),scaleFactor);
 bool dirty=false;
 for(int y=0;y<height;y++){
 // Fills lightRow along the radial line at this row's angle; a missing moon is passed with zero
 // radius.
 LightGrid.BuildRow(r.lightRow,center,u*r.cos[y]+v*r.sin[y],r.inner,r.outer,sunDirection,sunRadius,munOffset,munRadius,minmusOffset,minmusRadius,strength,floor);
 // Light is interpolated between samples and quantized to 1/4096 steps, e.g. level 0.5 becomes
 // 2048.
 for(int z=0;z<width;z++){int low=r.radialIndices[z];double fraction=r.radialFractions[z];double level=r.lightRow[low]+(r.lightRow[low+1]-r.lightRow[low])*fraction;int pixel=y*width+z,quantized=(int)(level*4096+.5);
 // Only pixels whose level changed are recoloured, and only real colour changes mark the textures
 // dirty.
 if(r.previousLevels[pixel]!=quantized){r.previousLevels[pixel]=(ushort)quantized;Color32 main=Dim(r.mainProfile[z],quantized),back=Dim(r.backProfile[z],quantized);if(!SameColor(main,r.mainPixels[pixel])||!SameColor(back,r.backPixels[pixel])){dirty=true;r.mainPixels[pixel]=main;r.backPixels[pixel]=back;}}
 }}
 // Uploads are skipped when no pixel changed.
 if(dirty){r.main.SetPixels32(r.mainPixels);r.main.Apply(false,false);r.back.SetPixels32(r.backPixels);r.back.Apply(false,false);}
 }
 /// <summary>
 /// (c*level+2048)&gt;&gt;12 rounds c*level/4096, e.g. 200 at level 2048 gives 100; alpha is kept.
 /// </summary>
 static Color32 Dim(Color32 c,int level){return new Color32((byte)((c.r*level+2048)>>12),(byte)((c.g*level+2048)>>12),(byte)((c.b*level+2048)>>12),c.a);}    
 static bool SameColor(Color32 a,Color32 b){return a.r==b.r&&a.g==b.g&&a.b==b.b&&a.a==b.a;}
 void Release(RingState r){
 if(r.released)return;
 // Each stage is passed separately so a throw in one is logged through the last callback.
 CleanupPolicy.Run(()=>{if(r.attached&&r.filter!=null&&r.originalMesh!=null)r.filter.sharedMesh=r.originalMesh;},
 ()=>{if(r.attached&&r.renderer!=null)r.renderer.SetPropertyBlock(r.originalBlock);},
 ()=>{
 if(r.mesh!=null)Destroy(r.mesh);if(r.main!=null)Destroy(r.main);if(r.back!=null)Destroy(r.back);
 if(r.ownedMainSource!=null)Destroy(r.ownedMainSource);if(r.ownedBackSource!=null)Destroy(r.ownedBackSource);
 },
 ()=>{
 // Leftover objects are handed to a lease on the ring, which destroys them when the ring is
 // destroyed.
 if(r.component!=null){var lease=r.component.GetComponent<RingSourceLease>();if(lease==null)lease=r.component.gameObject.AddComponent<RingSourceLease>();lease.Own(r.main);lease.Own(r.back);lease.Own(r.mesh);lease.Own(r.ownedMainSource);lease.Own(r.ownedBackSource);}
 Debug.LogWarning(Prefix+"rollback incomplete; resources retained until ring destruction");
 },
 e=>Debug.LogError(Prefix+"rollback stage failed: "+e));
 r.released=true;
 }
 /// <summary>
 /// Hooks are removed first so the camera callbacks stop reaching this destroyed addon.
 /// </summary>
 void OnDestroy(){Camera.onPreCull-=BeforeCamera;Camera.onPostRender-=AfterCamera;if(glow!=null){glow.Dispose();glow=null;}foreach(var r in rings){try{Release(r);}catch(Exception exception){Debug.LogError(Prefix+"teardown error after rollback attempt: "+exception);}}rings.Clear();}
 }
}

/*
 * Darkens the scaled-space views of the Mun and Minmus when other bodies shadow them, and tints
 * the flight scene's sunlight while the current main body is one of those moons. It hooks every
 * camera's pre-cull. On the scaled-space camera it lazily finds the Sun, Kerbin, shaders and
 * targets, then refills one command buffer with a shadow shell per target, a vertex-coloured
 * multiply overlay fitted to the terrain, an additive glow, and a far-depth copy of the
 * pre-eclipse background that repaints empty sky. On the local flight cameras it multiplies the
 * sun light colour by a disc-coverage and red-extinction tint, neutralising a Scatterer sunlight
 * modulator and skipping casters an EVE local shadow already handles. Errors are caught per
 * feature and switch that feature off while the rest keeps running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;


namespace Pelrovia.InnerMinmus
{
	/// <summary>
	/// Created in every scene but removes itself in Start outside the tracking station, flight and
	/// space centre; OnDestroy undoes the camera hook, the command buffer and any sunlight change.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.EveryScene, false)]
	public sealed class ScaledEclipse : MonoBehaviour
	{
		/// <summary>
		/// Real seconds between rescans of the EVE local shadow components in LocalTint.
		/// </summary>
		private const float EveScanInterval = 2f;

		private const string Prefix = "[bIM ScaledEclipse] ";
		private const string EclipseShaderName = "EVE/PlanetLight";
		private const string ScaledCameraName = "Camera ScaledSpace";
		/// <summary>
		/// Shadow shell radius as a multiple of the body's scaled radius; Render also skips a
		/// target when the camera is within this radius plus a 0.1% margin.
		/// </summary>
		private const float NearFieldBoundaryScale = 1.06f;
		/// <summary>
		/// Scaled-space divisor used when Kerbin's scaled transform gives no plausible ratio; see
		/// ScaleFactor.
		/// </summary>
		private const double DefaultScaleFactor = 6000.0;
		// The eclipse draws run after the opaque scaled surfaces are drawn.
		private const CameraEvent BufferEvent = CameraEvent.BeforeForwardAlpha;
		/// <summary>
		/// Peak strength of the additive glow; SampleGlow multiplies it by Kerbin's coverage of the
		/// Sun and the sun-facing cosine.
		/// </summary>
		private const float UmbraGlowScaled = 0.25f;
		/// <summary>
		/// Grey albedo for glow vertices when no readable surface colour texture is found.
		/// </summary>
		private const float FallbackAlbedo = 0.35f;
		/// <summary>
		/// Each row names a receiving body first and its casters after; TryInitialize drops names
		/// it cannot find and keeps at most four casters, matching the four rows of the shader's
		/// caster matrix.
		/// </summary>
		private static readonly string[][] Targets =
		{
			new[] { "Minmus", "Kerbin", "Mun" },
			new[] { "Mun", "Kerbin", "Minmus" }
		};

		/// <summary>
		/// Per receiving body state: its casters and shell material, the cached terrain overlay
		/// with the inputs it was built from, and the colour buffers used to blend between tint
		/// samples.
		/// </summary>
		private sealed class Target
		{
			public CelestialBody body;
			public CelestialBody[] casters;
			public Material shadowMaterial;

			/// <summary>
			/// Inputs the overlay was built from; DrawSurfaceEclipse rebuilds the overlay when any
			/// of these six values differs from the live scaled mesh and material.
			/// </summary>
			public Mesh  tintSource;
			public Mesh tintMesh;
			public Material tintSurface;
			public Texture tintHeight;
			public float tintLow, tintHigh, tintDisable;
			public float tintBlendDuration, tintMaxRadius;
			public bool tintFitted;
			/// <summary>
			/// Overlay vertices in body local space; tintColors holds the latest sample,
			/// tintDisplayed what the mesh shows and tintStart the colours a blend starts from, all
			/// three sized to the vertex count.
			/// </summary>
			public Vector3[] tintVertices;
			public Color[] tintColors, tintDisplayed, tintStart;
			/// <summary>
			/// Real-time stamps of the current blend start and the last overlay draw; a gap of over
			/// one second makes the next sample show at once.
			/// </summary>
			public float tintBlendStart, lastTintDraw;
			public bool tintHasSample, tintBlending;
			public float nextTintUpdate;
			/// <summary>
			/// Set after any overlay error; the target then gets no tint or glow for the rest of
			/// the component's life.
			/// </summary>
			public bool tintUnavailable;
			public Glow glow;
		}

		/// <summary>
		/// Additive glow data for one target: a copy of the overlay mesh, per-vertex surface
		/// albedo, the colours written on the last sample, and whether any is bright enough to
		/// draw.
		/// </summary>
		private sealed class Glow
		{
			public Mesh mesh;
			public Color[] albedo, colours;
			public Texture albedoSource;
			public bool visible;
		}

		/// <summary>
		/// Receiver|caster name pairs that an enabled EVE local shadow component already darkens;
		/// LocalTint skips those casters so their shadow is not applied twice.
		/// </summary>
		private readonly HashSet<string> eveLocalPairs = new HashSet<string>();

		/// <summary>
		/// Bodies whose local tint activation has been logged, so that log line appears once per
		/// body.
		/// </summary>
		private readonly HashSet<CelestialBody> localAnnounced
			= new HashSet<CelestialBody>();

		/// <summary>
		/// Red transition settings; InitializeRedTransition may overwrite the sampling values from
		/// a single BIM_RED_ECLIPSE config node, and redEnabled is cleared for good if setup fails.
		/// </summary>
		bool   redEnabled = true;
		double redStrength = 0.85, redOpticalDepth = 3.0, redUmbraFade = 0.15;
		float  redUpdateInterval = 0.2f, redSmoothingTime = 0.2f;
		double redDepthBiasFraction = 0.01;
		double redMaximumSampleGameSeconds = 5.0;
		int    redTerrainSubdivisions = 1;
		int    redVertexLimit = 100000;

		readonly List<Target> targets = new List<Target>();

		/// <summary>
		/// Corners of the far-depth sky quad in camera space, rewritten on each capture and
		/// uploaded to skyRestoreMesh.
		/// </summary>
		readonly Vector3[]  skyVertices  = new Vector3[4];

		Matrix4x4 skyDrawMatrix = Matrix4x4.identity;

		void Start()
		{
			// Outside these three scenes the component destroys itself before subscribing, so no
			// camera callback is ever added.
			switch (HighLogic.LoadedScene)
			{
				case GameScenes.TRACKSTATION:
				case GameScenes.FLIGHT:
				case GameScenes.SPACECENTER:
					break;
				default:
					Destroy(this);
					return;
			}
			// Static event raised for every camera; OnCameraPreCull filters by camera name, and
			// OnDestroy must unsubscribe it.
			Camera.onPreCull += OnCameraPreCull;
		}

		/// <summary>
		/// Local sunlight state: the light last touched, the colour it would have without our tint,
		/// the colour last written, and whether the light still carries our write.
		/// </summary>
		Light localSun;
		Color localBase, localWritten;
		bool  localOwned, localFailed;
		float nextEveScan;

		/// <summary>
		/// Reflection handles cached across instances; they are refetched whenever the component
		/// type found differs from the one they came from.
		/// </summary>
		static FieldInfo eveBodyField, eveCasterField;

		/// <summary>
		/// Set after the first modulator lookup, so the assembly scan runs at most once per process
		/// even when it failed.
		/// </summary>
		static bool scattererProbed;
		static System.Collections.IDictionary scattererModulators;
		static FieldInfo smOriginal, smModulation, smLast, smApply, smStored;

		double redAtmosphereHeight;
		Material redMaterial;
		Shader eclipseShader;
		Mesh sphereMesh;
		Camera scaledCam;
		CommandBuffer cb;
		CelestialBody sun, kerbin;
		bool initialized, failed;
		MunGlowEclipseBridge moonReflection;
		RenderTexture skyBeforeEclipse;
		Material skyRestoreMaterial;
		Mesh skyRestoreMesh;
		bool skyRestoreFailed, skyBeforeEclipseHDR;
		Material glowMaterial;

		/// <summary>
		/// Only cameras with these two names receive the local sunlight tint.
		/// </summary>
		static bool IsLocalCamera(Camera cam)
		{
			return cam.name == "Camera 00" || cam.name == "Camera 01";
		}

		void TintLocalSunlight(Camera cam)
		{
			// Runs on each local camera pre-cull in flight only; after one exception localFailed
			// stops it for the rest of the component's life.
			if (localFailed || !redEnabled || HighLogic.LoadedScene != GameScenes.FLIGHT || !IsLocalCamera(cam))
				return;
			try
			{
				Light sunLight = Sun.Instance != null ? Sun.Instance.sunLight : null;
				if (sunLight == null)
					return;

				// A new light instance starts unowned, so its current colour becomes the base
				// instead of being compared with a write made to another light.
				if (sunLight != localSun)
				{
					localSun = sunLight;
					localOwned = false;
				}

				Target t = LocalTarget();
				object modulator = t != null ? ScattererModulator(sunLight) : null;

				// When Scatterer has applied its modulation the light shows lastModulationColor;
				// taking its stored original colour as base keeps Scatterer's extinction out of
				// the base so it is not multiplied in twice.
				Color seen = sunLight.color;
				if (modulator != null && (bool)smApply.GetValue(modulator) && (bool)smStored.GetValue(modulator)
					&& seen == (Color)smLast.GetValue(modulator))
					seen = (Color)smOriginal.GetValue(modulator);

				// A colour different from our last write means something else changed the light,
				// so it becomes the new base; otherwise the tint is reapplied to the old base
				// instead of stacking on itself.
				if (!localOwned || seen != localWritten)
					localBase = seen;

				// Forcing the modulator to white each frame switches off its own extinction while
				// a target body is current.
				if (modulator != null)
					smModulation.SetValue(modulator, Color.white);

				Color tint = t != null
					? LocalTint(t, cam.transform.position)
					: Color.white;

				// A neutral tint hands the light back: the base is restored if we had written it,
				// or if the modulator was neutralised and would otherwise leave its modulated
				// colour.
				if (tint == Color.white)
				{
					if (localOwned || modulator != null) sunLight.color = localBase;
					localOwned = false;
					return;
				}

				// Example: base (1, 0.95, 0.9) and tint (0.5, 0.3, 0.2) give (0.5, 0.285, 0.18);
				// alpha keeps the base value.
				localWritten = new Color(
					localBase.r * tint.r, localBase.g * tint.g, localBase.b * tint.b,
					localBase.a);
				sunLight.color = localWritten;
				localOwned = true;
			}
			catch (Exception e)
			{
				// Restoring puts back the base colour only if the light still holds our write.
				localFailed = true;
				RestoreLocalSunlight();
				Debug.LogWarning(Prefix + "local sunlight tint unavailable; "
					+ "scaled eclipses unaffected: " + e.Message);
			}
		}

		Target LocalTarget()
		{
			// Uses the vessel's current main body; null when that is not a target, which makes the
			// tint white.
			CelestialBody b = FlightGlobals.currentMainBody;
			foreach (Target t in targets)
				if (t.body == b) return t;
			return null;
		}

		static object ScattererModulator(Light light)
		{
			// The assembly scan runs once; the modulator dictionary reference is kept and queried
			// per light on every call.
			if (!scattererProbed)
			{
				scattererProbed = true;
				try
				{
					foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
					{
						Type managerType = asm.GetType(
							"Scatterer.SunlightModulatorsManager", false);
						Type modulatorType = asm.GetType(
							"Scatterer.SunlightModulator", false);
						if (managerType == null || modulatorType == null)
							continue;

						FieldInfo dictField = managerType.GetField("modulatorsDictionary",
							BindingFlags.NonPublic | BindingFlags.Static);
						smOriginal = modulatorType.GetField("originalColor",
							BindingFlags.NonPublic | BindingFlags.Instance);
						smModulation = modulatorType.GetField("modulationColor",
							BindingFlags.NonPublic | BindingFlags.Instance);
						smLast = modulatorType.GetField("lastModulationColor",
							BindingFlags.NonPublic | BindingFlags.Instance);
						smApply = modulatorType.GetField("applyModulation",
							BindingFlags.NonPublic | BindingFlags.Instance);
						smStored = modulatorType.GetField("originalColorStored",
							BindingFlags.NonPublic | BindingFlags.Instance);
						// Each field must exist with the expected type, because TintLocalSunlight
						// casts them to Color and bool; otherwise the modulator is left untouched.
						if (dictField == null || smOriginal == null
							|| smModulation == null || smLast == null
							|| smApply == null || smStored == null
							|| smOriginal.FieldType != typeof(Color)
							|| smModulation.FieldType != typeof(Color)
							|| smLast.FieldType != typeof(Color)
							|| smApply.FieldType != typeof(bool)
							|| smStored.FieldType != typeof(bool))
						{
							Debug.LogWarning(Prefix + "Scatterer sunlight "
								+ "modulator layout not recognised; its "
								+ "extinction is left as is");
							break;
						}
						scattererModulators
							= dictField.GetValue(null) as System.Collections.IDictionary;
						if (scattererModulators != null)
							Debug.Log(Prefix + "Scatterer sunlight extinction is "
								+ "replaced by the bIM disc model at Mun/Minmus");
						break;
					}
				}
				catch (Exception e)
				{
					scattererModulators = null;
					Debug.LogWarning(Prefix + "Scatterer modulator lookup failed: "
						+ e.Message);
				}
			}

			// Null when no compatible modulator was found or this light has none, so the sunlight
			// path runs without modulator handling.
			if (scattererModulators == null || !scattererModulators.Contains(light))
				return null;
			return scattererModulators[light];
		}

		Color LocalTint(Target target, Vector3d camera)
		{
			// EVE components are rescanned at most every EveScanInterval real seconds, so
			// eveLocalPairs can lag a change by up to that long.
			if (Time.realtimeSinceStartup >= nextEveScan)
			{
				nextEveScan = Time.realtimeSinceStartup + EveScanInterval;
				ScanEveLocalShadows();
			}

			// Directions to the Sun and Kerbin from the camera, in world units and double
			// precision, feed the red extinction model.
			RedVector toSun = Relative(sun.position, camera);
			RedVector toKerbin = Relative(kerbin.position, camera);
			RedTransmission red = RedTransitionMath.Evaluate(
				toSun, toKerbin, sun.Radius, kerbin.Radius,
				redAtmosphereHeight, redStrength, redOpticalDepth, redUmbraFade,
				false);

			// Extinction multiplies the uncovered fractions of each caster not handled by EVE;
			// coverages 0.5 and 0.2 give 0.5 × 0.8 = 0.4, and no casters leave it at 1.
			double extinction = 1.0;
			bool supplied = false;
			foreach (CelestialBody c in target.casters)
			{
				if (eveLocalPairs.Contains(target.body.bodyName + "|"
					+ c.bodyName))
				{
					supplied = true;
					continue;
				}
				double cov = LocalEclipseMath.Coverage(toSun,
					Relative(c.position, camera), sun.Radius, c.Radius);
				extinction *= 1.0 - cov;
			}

			// Kerbin's own coverage is evaluated separately and passed to Channel with the red
			// transmission and the caster extinction to form each colour channel.
			double direct = LocalEclipseMath.Coverage(toSun, toKerbin,
				sun.Radius, kerbin.Radius);

			Color tint = new Color(
				(float)LocalEclipseMath.Channel(red.R, extinction, direct),
				(float)LocalEclipseMath.Channel(red.G, extinction, direct),
				(float)LocalEclipseMath.Channel(red.B, extinction, direct));

			// HashSet.Add returns false after the first time, so each body is announced once.
			if (tint != Color.white && localAnnounced.Add(target.body))
				Debug.Log(Prefix + "local sunlight eclipse tint active for "
					+ target.body.bodyName + (supplied
					? " (EVE local shadow supplies Kerbin geometry)"
					: " (geometry computed here)"));
			return tint;
		}

		static RedVector Relative(Vector3d p, Vector3d origin)
		{
			Vector3d d = p - origin;
			return new RedVector(d.x, d.y, d.z);
		}

		void ScanEveLocalShadows()
		{
			// The pair set is rebuilt from empty on each scan, so a disabled or removed EVE
			// component drops out at the next scan; without a flight camera the set stays empty.
			eveLocalPairs.Clear();
			Camera main = FlightCamera.fetch != null
				? FlightCamera.fetch.mainCamera : null;
			if (main == null) return;
			foreach (MonoBehaviour mb in main.GetComponents<MonoBehaviour>())
			{
				if (mb == null || !mb.enabled) continue;
				Type t = mb.GetType();
				if (t.FullName != "CelestialShadows.LocalShadowComponent")
					continue;
				// Field handles are fetched on first use and again whenever the found component
				// type differs from the one they came from.
				if (eveBodyField == null || eveBodyField.DeclaringType != t)
				{
					eveBodyField = t.GetField("body",
						BindingFlags.Public | BindingFlags.NonPublic
						| BindingFlags.Instance);
					eveCasterField = t.GetField("shadowList",
						BindingFlags.Public | BindingFlags.NonPublic
						| BindingFlags.Instance);
				}
				// If either field is missing the scan stops, and any caster not yet recorded is
				// computed here instead.
				if (eveBodyField == null || eveCasterField == null)
					break;
				CelestialBody body = eveBodyField.GetValue(mb) as CelestialBody;
				List<CelestialBody> casters
					= eveCasterField.GetValue(mb) as List<CelestialBody>;
				if (body == null || casters == null)
					continue;
				foreach (CelestialBody c in casters)
					if (c != null)
						eveLocalPairs.Add(body.bodyName + "|" + c.bodyName);
			}
		}

		void RestoreLocalSunlight()
		{
			// Only a colour still equal to our last write is restored, so a colour set by other
			// code afterwards is left alone.
			if (localOwned && localSun != null && localSun.color == localWritten)
				localSun.color = localBase;
			localOwned = false;
		}

		void InitializeRedTransition()
		{
			try
			{
				// The height given to the red model is 0.2 × Kerbin's atmosphere depth, applied
				// after config reading; a body without atmosphere gives 0 and disables the red
				// path.
				redAtmosphereHeight = kerbin.atmosphere ? kerbin.atmosphereDepth : 0.0;
				const double kerbinAtmosphereFactor = 0.2;
				ConfigNode[] settings = GameDatabase.Instance.GetConfigNodes("BIM_RED_ECLIPSE");
				// More than one node or any invalid value throws, and the catch below disables the
				// red path instead of picking one.
				if (settings.Length > 1) throw new InvalidOperationException(
					"Multiple BIM_RED_ECLIPSE nodes found.");
				if (settings.Length == 1) {
					ConfigNode node = settings[0];
					redUpdateInterval = (float)Read(node, "updateInterval", redUpdateInterval, .02, 2);
					redSmoothingTime = (float)Read(node, "smoothingTime", redSmoothingTime, 0, 1);
					redMaximumSampleGameSeconds = Read(node, "maximumSampleGameSeconds", redMaximumSampleGameSeconds, .1, 60);
					redTerrainSubdivisions = (int)Read(node, "terrainSubdivisions", redTerrainSubdivisions, 0, 2);
					redDepthBiasFraction = Read(node, "depthBiasRadiusFraction", redDepthBiasFraction, 0, .25);
					redVertexLimit = (int)Read(node, "maximumVertices", redVertexLimit, 100, 1000000);
				}
				redAtmosphereHeight *= kerbinAtmosphereFactor;
				if (!redEnabled || redAtmosphereHeight <= 0) { redEnabled = false; return; }
				Shader shader = FindShaderAnywhere("Hidden/Internal-Colored");
				if (shader == null || !shader.isSupported)
					throw new InvalidOperationException("Vertex-colour shader unavailable.");
				// Blend DstColor/Zero makes the output source × destination, so vertex colours
				// multiply the surface already drawn: white leaves it unchanged and lower channels
				// darken it per channel.
				redMaterial = new Material(shader);
				redMaterial.name = "bIM eclipse red extinction";
				redMaterial.SetColor("_Color", Color.white);
				redMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.DstColor);
				redMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
				redMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
				// No depth write with LessEqual lets the overlay draw over the matching surface
				// without changing depth for later draws.
				redMaterial.SetInt("_ZWrite", 0);
				redMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
				redMaterial.SetFloat("_ZBias", -1);
			}
			catch (Exception e)
			{
				redEnabled = false;
				if (redMaterial != null) { Destroy(redMaterial); redMaterial = null; }
				Debug.LogWarning(Prefix + "red transition unavailable; retaining normal eclipses: " + e.Message);
			}
		}

		void DrawSurfaceEclipse(Target t, double factor, Vector3 sunPos,
			float sunR, Camera camera)
		{
			// Returns early once this target's overlay has failed; the grey shell drawn by Render
			// is not affected.
			if (t.tintUnavailable || t.shadowMaterial == null) return;
			bool red = redEnabled && redMaterial != null;
			try
			{
				Transform bodyTransform = t.body.scaledBody.transform;
				Vector3 center = bodyTransform.position;
				MeshFilter meshFilter = t.body.scaledBody.GetComponent<MeshFilter>();
				// The live scaled mesh and material are read on every call, so any change to them
				// triggers the rebuild below.
				Mesh source = meshFilter != null ? meshFilter.sharedMesh : null;
				if (source == null) return;
				MeshRenderer renderer = t.body.scaledBody.GetComponent<MeshRenderer>();
				Material surface = renderer != null ? renderer.sharedMaterial : null;
				Texture height = surface != null && surface.HasProperty("_HeightMap")
					? surface.GetTexture("_HeightMap") : null;
				float low = surface != null && surface.HasProperty("_MinRadialAltitude")
					? surface.GetFloat("_MinRadialAltitude") : 0;
				float high = surface != null && surface.HasProperty("_MaxRadialAltitude")
					? surface.GetFloat("_MaxRadialAltitude") : 0;
				float disable = surface != null && surface.HasProperty("_DisableDisplacement")
					? surface.GetFloat("_DisableDisplacement") : 0;
				// A rebuild resets blending, the cached radius and the sample timer, so the first
				// frame after it samples at once.
				if (t.tintSource != source || t.tintSurface != surface || t.tintHeight != height
					|| t.tintLow != low || t.tintHigh != high || t.tintDisable != disable)
				{
					// The overlay copies and subdivides the mesh, so an unreadable or oversized
					// source throws and disables this target's overlay.
					if (!source.isReadable || source.vertexCount > redVertexLimit)
						throw new InvalidOperationException(
							"Scaled mesh is unreadable or exceeds maximumVertices.");
					if (t.tintMesh != null) Destroy(t.tintMesh);
					// The glow mesh is a copy of the old overlay, so it is destroyed here and
					// recreated by PrepareGlow from the new one.
					DestroyGlow(t);
					t.tintMesh = MakeTerrainOverlay(source, surface, bodyTransform,
						t.body.Radius / factor, out t.tintFitted);
					t.tintMesh.name = "bIM red transition " + t.body.bodyName;
					t.tintSurface = surface; t.tintHeight = height; t.tintLow = low; t.tintHigh = high; t.tintDisable = disable;
					t.tintMesh.MarkDynamic();
					t.tintSource = source; t.tintVertices = t.tintMesh.vertices;
					t.tintColors = new Color[t.tintVertices.Length];
					t.tintDisplayed = new Color[t.tintVertices.Length];
					t.tintStart = new Color[t.tintVertices.Length];
					t.tintHasSample = false; t.tintBlending = false; t.tintMaxRadius = 0;
					t.nextTintUpdate = 0;
				}
				if (red) PrepareGlow(t, surface);
				Matrix4x4 localToWorld = bodyTransform.localToWorldMatrix;
				float now = Time.realtimeSinceStartup;
				// Sampling interval in real seconds from the configured interval, the warp rate
				// and the game-time cap, computed by TerrainOverlayMath.
				float targetInterval = (float)TerrainOverlayMath.SampleInterval(
					redUpdateInterval, TimeWarp.CurrentRate, redMaximumSampleGameSeconds);
				// The blend advances on every draw, even between samples, and reports whether the
				// displayed colours changed.
				bool displayStateChanged = AdvanceTintBlend(t, now);
				if (red && now >= t.nextTintUpdate)
				{
					// Vectors from the body centre; each vertex offset is the local vertex rotated
					// and scaled without translation, so toSun − rp runs from the vertex to the
					// Sun in scaled units.
					Vector3 sunRaw = sunPos - center;
					Vector3 kerbinRaw = kerbin.scaledBody.transform.position - center;
					RedVector toSun = new RedVector(sunRaw.x, sunRaw.y, sunRaw.z);
					RedVector toKerbin = new RedVector(kerbinRaw.x, kerbinRaw.y, kerbinRaw.z);
					for (int i = 0; i < t.tintVertices.Length; i++)
					{
						Vector3 p = localToWorld.MultiplyVector(t.tintVertices[i]);
						RedVector rp = new RedVector(p.x, p.y, p.z);
						// Kerbin's radius and atmosphere height are divided by the scale factor to
						// match the scaled-space positions.
						RedTransmission tr = RedTransitionMath.Evaluate(
							toSun - rp, toKerbin - rp, sunR,
							kerbin.Radius / factor, redAtmosphereHeight / factor,
							redStrength, redOpticalDepth, redUmbraFade);
						t.tintColors[i] = new Color((float)tr.R, (float)tr.G, (float)tr.B);
					}
					SampleGlow(t, localToWorld, toSun, toKerbin, sunR, factor);
					// A new sample shows at once when there is no earlier one, the overlay was not
					// drawn for over a second, smoothing is off, or the interval is no longer than
					// the last frame; otherwise the display blends from its current colours.
					bool immediate = !t.tintHasSample || now - t.lastTintDraw > 1f
						|| redSmoothingTime <= 0 || targetInterval <= Time.unscaledDeltaTime;
					if (immediate)
					{
						Array.Copy(t.tintColors, t.tintDisplayed, t.tintColors.Length);
						t.tintBlending = false;
					}
					else
					{
						Array.Copy(t.tintDisplayed, t.tintStart, t.tintDisplayed.Length);
						// Blend length is the shorter of smoothing time and interval, so a blend
						// ends before the next sample; smoothing 0.2 with interval 0.1 gives 0.1
						// s.
						t.tintBlendStart = now; t.tintBlendDuration = Math.Min(
							redSmoothingTime, targetInterval); t.tintBlending = true;
					}
					t.tintHasSample = true; displayStateChanged = true;
					t.nextTintUpdate = now + targetInterval;
				}
				// Colours are uploaded only when a sample or blend step changed them, so idle
				// frames skip the mesh update.
				if (displayStateChanged) t.tintMesh.colors = t.tintDisplayed;
				t.lastTintDraw = now; float meshRadius = (float)(t.body.Radius / factor);
				Vector3 cameraPosition = camera.transform.position;
				float centerDistance = (center - cameraPosition).magnitude;
				// The largest local vertex radius is computed once after each rebuild, which reset
				// it to 0.
				if (t.tintMaxRadius <= 0)
				{
					for (int i = 0; i < t.tintVertices.Length; i++)
						t.tintMaxRadius = Mathf.Max(t.tintMaxRadius, t.tintVertices[i].magnitude);
				}
				Vector3 lossyScale = bodyTransform.lossyScale;
				float scaleMagnitude = Mathf.Max(Mathf.Abs(lossyScale.x),
					Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z)));
				// Using the largest absolute scale axis keeps this a bounding radius in world
				// units even under nonuniform scale.
				float worldMeshRadius = t.tintMaxRadius * scaleMagnitude;
				// Distance from the near plane to the nearest point of the bounding sphere,
				// floored at 0 when the camera is close; OverlayDepthMath turns it and the mesh
				// radius into a bias.
				double limbDistance = Math.Max(0, centerDistance - worldMeshRadius
					- camera.nearClipPlane);
				float bias = (float)OverlayDepthMath.Bias(meshRadius,
					redDepthBiasFraction, limbDistance);
				Matrix4x4 drawMatrix = localToWorld;
				if (bias > 0)
				{
					if (camera.orthographic)
					{
						// Orthographic depth is distance along the optical axis.
						// Pulling by a constant world-space vector moves every
						// pixel by exactly that amount; scaling the perspective
						// fraction around the camera would otherwise change the
						// size of the bIM eclipse overlay.
						Vector3 awayFromCamera = -camera.transform.forward * bias;
						drawMatrix = Matrix4x4.Translate(awayFromCamera) * localToWorld;
					}
					else
					{
						// Scaling about the camera keeps each vertex on its own view ray, so the
						// overlay keeps its screen size and only its depth changes by the ratio.
						float depthScale = (float)OverlayDepthMath.Ratio(centerDistance, bias);
						drawMatrix = Matrix4x4.TRS(cameraPosition, Quaternion.identity,
							Vector3.one * depthScale) * Matrix4x4.Translate(-cameraPosition)
							* localToWorld;
					}
				}
				// One draw per submesh so every material slot of the scaled mesh is covered.
				for (int sub = 0; sub < t.tintMesh.subMeshCount; sub++)
					if (red)
						cb.DrawMesh(t.tintMesh, drawMatrix, redMaterial, sub, 0);
				// The glow uses the same matrix so it lines up with the tint overlay.
				if (red) DrawGlow(t, drawMatrix);
			}
			catch (Exception e)
			{
				// Any error marks the target unavailable for good and frees its meshes; the shell
				// draw in Render continues.
				t.tintUnavailable = true;
				if (t.tintMesh != null) { Destroy(t.tintMesh); t.tintMesh = null; }
				DestroyGlow(t);
				Debug.LogWarning(Prefix + "RGB pass unavailable for " + t.body.bodyName
					+ "; restored grey shell remains separately controlled: " + e.Message);
			}
		}

		bool AdvanceTintBlend(Target t, float now)
		{
			// No work unless a blend is running; the return tells the caller whether tintDisplayed
			// changed.
			if (!t.tintHasSample || !t.tintBlending) return false;
			float progress = (float)TransitionInterpolation.Progress(
				now - t.tintBlendStart, t.tintBlendDuration);
			if (progress >= 1)
			{
				// Copy the exact terminal colours so the cut-over is
				// independent of interpolation rounding.
				Array.Copy(t.tintColors, t.tintDisplayed, t.tintColors.Length);
				t.tintBlending = false;
			}
			else
			{
				// Linear per-channel mix from start colours to the latest sample; progress 0.25
				// with start 1 and sample 0.2 gives 0.8. Alpha becomes 1.
				for (int i = 0; i < t.tintColors.Length; i++)
				{
					Color a = t.tintStart[i], b = t.tintColors[i];
					t.tintDisplayed[i] = new Color(
						a.r + (b.r - a.r) * progress, a.g + (b.g - a.g) * progress,
						a.b + (b.b - a.b) * progress);
				}
			}
			return true;
		}

		static double Read(ConfigNode node, string key, double fallback,
			double minimum, double maximum)
		{
			// A missing key keeps the fallback; a present but unparsable, non-finite or
			// out-of-range value throws, for example smoothingTime 2 against the range 0 to 1.
			string text = node.GetValue(key);
			if (text == null) return fallback;
			double value;
			// Invariant culture so a decimal point parses the same under any system locale.
			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
				|| !RedTransitionMath.Finite(value) || value < minimum || value > maximum)
				throw new InvalidOperationException("Invalid " + key + "; expected "
					+ minimum + " to " + maximum);
			return value;
		}

		// UV sphere; lat rows x lon segments, triangles wound outward.
		static Mesh BuildSphereMesh(int lat, int lon)
		{
			// Rows 0 to lat run from +Y to −Y and column lon repeats the first meridian, so 32 ×
			// 64 gives 33 × 65 = 2145 vertices.
			Vector3[] v = new Vector3[(lat + 1) * (lon + 1)];
			for (int i = 0; i <= lat; i++)
			{
				double th = Math.PI * i / lat;
				for (int j = 0; j <= lon; j++)
				{
					double ph = 2.0 * Math.PI * j / lon;
					v[i * (lon + 1) + j] = new Vector3(
						(float)(Math.Sin(th) * Math.Cos(ph)),
						(float)Math.Cos(th),
						(float)(Math.Sin(th) * Math.Sin(ph)));
				}
			}
			List<int> tris = new List<int>();
			for (int i = 0; i < lat; i++)
				for (int j = 0; j < lon; j++)
				{
					// Each grid cell yields two triangles; at each pole one of them has two
					// coincident vertices and is dropped, leaving 32 × 64 × 2 − 128 = 3968
					// triangles for the 32 × 64 call.
					int a = i * (lon + 1) + j;
					int b = a + lon + 1;
					int c = a + 1;
					int d = b + 1;
					AddOutwardTri(tris, v, a, b, c);
					AddOutwardTri(tris, v, c, b, d);
				}
			Mesh m = new Mesh();
			m.name = "InnerMinmus Eclipse Shell";
			m.vertices = v;
			m.triangles = tris.ToArray();
			// Bounds of a unit sphere; the draw matrix scales it to the shell radius.
			m.bounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 2f));
			return m;
		}

		// Winds a sphere triangle so its geometric normal points outward at
		// its own midpoint.
		static void AddOutwardTri(List<int> tris, Vector3[] v, int a, int b, int c)
		{
			// Orientation is chosen per triangle from the sign of its cross product against its
			// centroid, which points outward on a sphere centred at the origin.
			Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
			if (n.magnitude < 1e-9f) return; // pole sliver
			Vector3 mid = (v[a] + v[b] + v[c]) * (1f / 3f);
			if (Vector3.Dot(n, mid) >= 0)
			{
				tris.Add(a); tris.Add(b); tris.Add(c);
			}
			else
			{
				tris.Add(a); tris.Add(c); tris.Add(b);
			}
		}

		bool TryInitialize()
		{
			// Returns false until bodies are loaded; OnCameraPreCull retries on every scaled
			// camera frame until it succeeds.
			if (FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
				return false;

			sun = FindBody("Sun");
			kerbin = FindBody("Kerbin");
			if (sun == null || kerbin == null
				|| sun.scaledBody == null || kerbin.scaledBody == null)
				return false;

			// A missing shell shader sets failed, which stops every later pre-cull, local sunlight
			// included.
			eclipseShader = FindShaderAnywhere(EclipseShaderName);
			if (eclipseShader == null)
			{
				Debug.LogWarning(Prefix + "EVE/PlanetLight unavailable; scaled eclipses disabled");
				failed = true;
				return false;
			}

			// The red path is set up first because the glow is skipped when redEnabled was cleared
			// and the moon bridge is created only when it is on.
			InitializeRedTransition();
			InitializeUmbraGlow();

			// One shared unit sphere is scaled per target in Render.
			sphereMesh = BuildSphereMesh(32, 64);
			if (redEnabled) moonReflection = MunGlowEclipseBridge.Create(SampleReflectedMoon);
			foreach (string[] spec in Targets)
			{
				CelestialBody body = FindBody(spec[0]);
				if (body == null || body.scaledBody == null)
					continue;

				List<CelestialBody> casters = new List<CelestialBody>();
				// At most four casters, matching the four rows filled in SetShadowParams; casters
				// without a scaled body are skipped.
				for (int i = 1; i < spec.Length && casters.Count < 4; i++)
				{
					CelestialBody caster = FindBody(spec[i]);
					if (caster != null && caster.scaledBody != null)
						casters.Add(caster);
				}
				// A body with no usable caster gets no target.
				if (casters.Count == 0)
					continue;

				Target t = new Target();
				t.body = body;
				t.casters = casters.ToArray();
				// One material per overlay: the shells have different radii
				// and scaled positions.
				t.shadowMaterial = new Material(eclipseShader);
				t.shadowMaterial.name = "InnerMinmus Terrain Eclipse " + spec[0];
				targets.Add(t);
			}
			// One command buffer, refilled on each scaled camera pre-cull and attached in
			// OnCameraPreCull.
			cb = new CommandBuffer();
			cb.name = "InnerMinmus Scaled Eclipse";
			return true;
		}

		RedTransmission SampleReflectedMoon(CelestialBody body, Vector3d observer)
		{
			// Returns white until the Sun and Kerbin are known; vectors are relative to the
			// reflecting body's centre in world units.
			if (sun == null || kerbin == null) return RedTransmission.White;
			Vector3d toSun = sun.position - body.position, toKerbin = kerbin.position - body.position;
			Vector3d toObserver = observer - body.position;
			return ReflectedEclipseMath.Average(new RedVector(toSun.x,toSun.y,toSun.z),
				new RedVector(toKerbin.x,toKerbin.y,toKerbin.z), new RedVector(toObserver.x,toObserver.y,toObserver.z),
				body.Radius, sun.Radius, kerbin.Radius, redAtmosphereHeight,
				redStrength, redOpticalDepth, redUmbraFade, 96);
		}

		void OnCameraPreCull(Camera cam)
		{
			// Once failed is set nothing runs again, including the local tint.
			if (failed || cam == null)
				return;
			if (cam.name != ScaledCameraName)
			{
				// Local cameras get the sunlight tint only after the scaled camera has initialised
				// the bodies and targets.
				if (initialized) TintLocalSunlight(cam);
				return;
			}
			try
			{
				if (!initialized) initialized = TryInitialize();
				if (!initialized) return;
				// If the scaled camera instance changes, the buffer moves to the new camera so it
				// stays attached to one camera.
				if (scaledCam != cam)
				{
					if (scaledCam != null)
						scaledCam.RemoveCommandBuffer(BufferEvent, cb);
					scaledCam = cam;
					scaledCam.AddCommandBuffer(BufferEvent, cb);
				}
				Render(cam);
			}
			catch (Exception e)
			{
				// Any error disables all drawing and empties the buffer so a half-recorded frame
				// is never rendered.
				failed = true;
				if (cb != null) cb.Clear();
				Debug.LogWarning(Prefix + "disabled after error: " + e);
			}
		}

		void Render(Camera cam)
		{
			// The buffer is rebuilt from empty each frame, so a skipped target draws nothing.
			cb.Clear();
			// The factor is recomputed each frame from Kerbin's current scale.
			double factor = ScaleFactor();
			bool skyCaptured = false;
			Vector3 sunPos = sun.scaledBody.transform.position;
			Vector3 camPos = cam.transform.position;
			float sunR = (float)(sun.Radius / factor);
			foreach (Target t in targets)
			{
				MeshRenderer r = t.body.scaledBody.GetComponent<MeshRenderer>();
				Vector3 pos = t.body.scaledBody.transform.position;
				float bodyR = (float)(t.body.Radius / factor);
				// A target is drawn only when its scaled renderer is enabled and active and some
				// caster's penumbra can reach it.
				if (r == null || !r.enabled
					|| !t.body.scaledBody.activeInHierarchy
					|| !InAnyPenumbra(t, pos, bodyR, sunPos, sunR, factor)
					|| t.shadowMaterial == null)
					continue;
				// Camera inside the shell: skip this overlay.
				if ((pos - camPos).magnitude <= bodyR * NearFieldBoundaryScale * 1.001f)
					continue;
				SetShadowParams(t.shadowMaterial, t, sunPos, sunR, factor);
				// The background is copied once per frame, just before the first shell draw, so
				// the copy holds no eclipse shading.
				if (!skyCaptured) skyCaptured = CaptureSkyBackground(cam);
				// Example: a body of scaled radius 100 draws its shell at 106, and is skipped when
				// the camera is within 106.106.
				float drawRadius = bodyR * NearFieldBoundaryScale;
				cb.DrawMesh(sphereMesh,
					Matrix4x4.TRS(pos, Quaternion.identity,
						Vector3.one * drawRadius),
					t.shadowMaterial, 0, 0);
				DrawSurfaceEclipse(t, factor, sunPos, sunR, cam);
			}
			// The far-depth restore is recorded after every shell and overlay draw so it can
			// repaint sky any shell darkened.
			if (skyCaptured) RestoreSkyBackground(cam);
		}

		static void SetShadowParams(Material mat, Target t, Vector3 sunPos,
			float sunR, double factor)
		{
			// Unused tails stay all-zero; an inactive slot carries radius 0
			// and contributes no extinction in the shader.
			Matrix4x4 shadowBodies = Matrix4x4.zero;
			// Caster i fills row i with its scaled position and scaled radius.
			for (int i = 0; i < t.casters.Length && i < 4; i++)
			{
				Vector3 cp = t.casters[i].scaledBody.transform.position;
				shadowBodies.SetRow(i, new Vector4(cp.x, cp.y, cp.z,
					(float)(t.casters[i].Radius / factor)));
			}
			// Sun position and radius are in the same scaled units as the caster rows.
			mat.SetVector("_SunPos",
				new Vector4(sunPos.x, sunPos.y, sunPos.z, 0f));
			mat.SetFloat("_SunRadius", sunR);
			mat.SetMatrix("_ShadowBodies", shadowBodies);
		}

		// Per-overlay gate: is the body within any caster's shadow cone?
		bool InAnyPenumbra(Target t, Vector3 pos, float r,
			Vector3 sunPos, float sunR, double factor)
		{
			// Direction to the Sun from the receiving body; a caster on the far side (along ≤ 0)
			// cannot shadow it.
			Vector3 toSun = sunPos - pos;
			float distance = toSun.magnitude;
			Vector3 dir = toSun * (1f / distance);
			foreach (CelestialBody caster in t.casters)
			{
				Vector3 toCaster = caster.scaledBody.transform.position - pos;
				// With red on, Kerbin counts with its scaled atmosphere height added, so the gate
				// opens as soon as the red fringe can reach the body.
				double atmosphere = redEnabled && caster == kerbin ? redAtmosphereHeight : 0.0;
				float casterR = (float)((caster.Radius + atmosphere) / factor);
				float along = Vector3.Dot(toCaster, dir);
				if (along <= 0) continue;
				float perpendicular = (toCaster - dir * along).magnitude;
				// This is the penumbra's outer radius at the body. It widens by (sunR + casterR) per
				// unit of caster-to-sun distance, approximated here by distance − along. The
				// divisor is floored at 1 to avoid dividing by zero or a negative value.
				float shadowCone = casterR + along * (sunR + casterR)
					/ Math.Max(distance - along, 1f);
				// The 1.1 × r margin passes the test while the body, enlarged by a tenth, touches
				// the cone; distance 100, along 10, sunR 5 and casterR 1 give a cone of 1 + 10 × 6
				// / 90 ≈ 1.67.
				if (perpendicular < shadowCone + r * 1.1f)
					return true;
			}
			return false;
		}

		static Shader FindShaderAnywhere(string name)
		{
			// Tries Shader.Find, then every loaded Shader object by name, then a static
			// FindShader(string) on a ShaderLoaderClass type found by reflection; null if all
			// fail.
			Shader shader = Shader.Find(name);
			if (shader != null)
				return shader;

			Shader[] loaded = Resources.FindObjectsOfTypeAll<Shader>();
			if (loaded != null)
				foreach (Shader s in loaded)
					if (s != null && s.name == name) return s;

			try
			{
				foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
				{
					Type t = asm.GetType("ShaderLoader.ShaderLoaderClass");
					if (t == null) continue;
					MethodInfo method = t.GetMethod("FindShader",
						BindingFlags.Public | BindingFlags.Static,
						null, new Type[] { typeof(string) }, null);
					if (method == null) continue;
					Shader s = method.Invoke(null, new object[] { name }) as Shader;
					if (s != null) return s;
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning(Prefix + "ShaderLoader lookup failed: " + e.Message);
			}
			return null;
		}

		double ScaleFactor()
		{
			// Kerbin's scaled localScale.x sets the ratio: radius 600000 and scale 0.1 give 600000
			// / (1000 × 0.1) = 6000; a non-positive scale or a result outside 100 to 1000000 uses
			// the default.
			float kerbinScale = kerbin.scaledBody.transform.localScale.x;
			if (kerbinScale > 0f)
			{
				double factor = kerbin.Radius / (1000.0 * kerbinScale);
				if (factor > 100.0 && factor < 1000000.0)
					return factor;
			}
			return DefaultScaleFactor;
		}

		static CelestialBody FindBody(string bodyName)
		{
			// Linear search by exact body name; the first match wins.
			List<CelestialBody> bodies = FlightGlobals.Bodies;
			if (bodies == null)
				return null;
			for (int i = 0; i < bodies.Count; i++)
			{
				CelestialBody body = bodies[i];
				if (body != null && body.bodyName == bodyName)
					return body;
			}
			return null;
		}

		void OnDestroy()
		{
			// Teardown order: stop callbacks, hand the sunlight back, detach and release the
			// buffer, then free every texture, material and mesh created here.
			if (moonReflection != null) { moonReflection.Dispose(); moonReflection = null; }
			Camera.onPreCull -= OnCameraPreCull;
			RestoreLocalSunlight();
			if (scaledCam != null && cb != null)
				scaledCam.RemoveCommandBuffer(BufferEvent, cb);
			if (cb != null) cb.Release();
			DisposeSkyBackground();
			foreach (Target t in targets)
			{
				if (t.shadowMaterial != null) Destroy(t.shadowMaterial);
				if (t.tintMesh != null) Destroy(t.tintMesh);
				DestroyGlow(t);
			}
			if (redMaterial != null) Destroy(redMaterial);
			if (glowMaterial != null) Destroy(glowMaterial);
			if (sphereMesh != null) Destroy(sphereMesh);
			targets.Clear();
		}

		// Copies the camera colour before the eclipse pass so the background
		// can be drawn back at far depth afterwards.
		bool CaptureSkyBackground(Camera camera)
		{
			// Once capture fails it stays off, and shells draw without the background repair.
			if (skyRestoreFailed) return false;
			try
			{
				if (skyRestoreMaterial == null)
				{
					// Built once from the default canvas material; stencil always passes without
					// writing and colour writes cover RGB only, so the restore never touches alpha
					// or stencil.
					Material source = Canvas.GetDefaultCanvasMaterial();
					if (source == null || source.shader == null || !source.shader.isSupported)
						throw new InvalidOperationException("Default Canvas material unavailable");
					skyRestoreMaterial = new Material(source);
					if (!skyRestoreMaterial.HasProperty("_MainTex")
						|| !skyRestoreMaterial.HasProperty("_ColorMask")
						|| !skyRestoreMaterial.HasProperty("_StencilComp"))
						throw new InvalidOperationException("Unsupported Canvas material: " + source.shader.name);
					skyRestoreMaterial.name = "bIM far-depth pre-eclipse background copy";
					skyRestoreMaterial.SetColor("_Color", Color.white);
					skyRestoreMaterial.SetInt("_StencilComp", (int)CompareFunction.Always);
					skyRestoreMaterial.SetInt("_StencilOp", (int)StencilOp.Keep);
					skyRestoreMaterial.SetInt("_StencilWriteMask", 0);
					skyRestoreMaterial.SetInt("_ColorMask", (int)(ColorWriteMask.Red | ColorWriteMask.Green | ColorWriteMask.Blue));
					skyRestoreMaterial.DisableKeyword("UNITY_UI_CLIP_RECT");
					skyRestoreMaterial.DisableKeyword("UNITY_UI_ALPHACLIP");
				}

				int width = camera.pixelWidth, height = camera.pixelHeight;
				// Returns false without error for an empty viewport or a far plane no more than
				// twice the near plane.
				if (width < 1 || height < 1 || camera.farClipPlane <= camera.nearClipPlane * 2f)
					return false;
				RenderTextureFormat format = RenderTextureFormat.RGB111110Float;
				if (!SystemInfo.SupportsRenderTextureFormat(format))
					throw new InvalidOperationException("RGB111110Float colour copy unsupported");
				// The copy texture is reallocated when the viewport size or the camera's HDR
				// setting changes.
				if (skyBeforeEclipse == null || skyBeforeEclipse.width != width || skyBeforeEclipse.height != height
					|| skyBeforeEclipseHDR != camera.allowHDR)
				{
					if (skyBeforeEclipse != null) { skyBeforeEclipse.Release(); Destroy(skyBeforeEclipse); }
					skyBeforeEclipse = new RenderTexture(width, height, 0, format, RenderTextureReadWrite.Linear);
					skyBeforeEclipse.name = "bIM pre-eclipse camera colour (no depth)";
					skyBeforeEclipse.filterMode = FilterMode.Point;
					skyBeforeEclipse.wrapMode = TextureWrapMode.Clamp;
					skyBeforeEclipse.antiAliasing = 1;
					if (!skyBeforeEclipse.Create())
						throw new InvalidOperationException("Background colour allocation failed");
					skyBeforeEclipseHDR = camera.allowHDR;
					skyRestoreMaterial.SetTexture("_MainTex", skyBeforeEclipse);
				}
				// Reassert _MainTex before each camera pass.
				skyRestoreMaterial.SetTexture("_MainTex", skyBeforeEclipse);

				if (skyRestoreMesh == null)
				{
					skyRestoreMesh = new Mesh();
					skyRestoreMesh.name = "bIM far-depth background quad";
					skyRestoreMesh.vertices = skyVertices;
					skyRestoreMesh.uv = new[] {
						new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
					skyRestoreMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
					skyRestoreMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
					skyRestoreMesh.MarkDynamic();
				}
				// The quad lies at 0.9999 of the far plane and exactly fills the view frustum
				// there; camera space looks down −Z, hence the negative depth.
				float depth = camera.farClipPlane * .9999f;
				float halfHeight = depth * Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad);
				float halfWidth = halfHeight * camera.aspect;
				skyVertices[0] = new Vector3(-halfWidth, -halfHeight, -depth);
				skyVertices[1] = new Vector3(-halfWidth, halfHeight, -depth);
				skyVertices[2] = new Vector3(halfWidth, halfHeight, -depth);
				skyVertices[3] = new Vector3(halfWidth, -halfHeight, -depth);
				skyRestoreMesh.vertices = skyVertices; skyRestoreMesh.RecalculateBounds();
				skyDrawMatrix = camera.cameraToWorldMatrix;

				// Copies the current colour before any eclipse draw, then rebinds the camera
				// target because the blit changes the active target.
				cb.Blit(BuiltinRenderTextureType.CameraTarget, skyBeforeEclipse);
				cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
				return true;
			}
			catch (Exception e)
			{
				skyRestoreFailed = true;
				Debug.LogWarning(Prefix + "background restore unavailable; retaining "
					+ "eclipse shading: " + e.Message);
				return false;
			}
		}

		// Sets the Canvas shader's globals through the command buffer for the
		// restore draw and puts the current values back afterwards.
		void RestoreSkyBackground(Camera camera)
		{
			// Current global values are read on the CPU while recording and set back in the buffer
			// after the draw; LessEqual lets the quad show only where the depth buffer holds no
			// nearer surface.
			float guiZTest = Shader.GetGlobalFloat("unity_GUIZTestMode");
			Vector4 textureSampleAdd = Shader.GetGlobalVector("_TextureSampleAdd");
			cb.SetGlobalFloat("unity_GUIZTestMode", (float)CompareFunction.LessEqual);
			cb.SetGlobalVector("_TextureSampleAdd", Vector4.zero);
			cb.DrawMesh(skyRestoreMesh, skyDrawMatrix, skyRestoreMaterial, 0, 0);
			cb.SetGlobalVector("_TextureSampleAdd", textureSampleAdd);
			cb.SetGlobalFloat("unity_GUIZTestMode", guiZTest);
		}

		void DisposeSkyBackground()
		{
			if (skyBeforeEclipse != null) { skyBeforeEclipse.Release(); Destroy(skyBeforeEclipse); }
			if (skyRestoreMaterial != null) Destroy(skyRestoreMaterial);
			if (skyRestoreMesh != null) Destroy(skyRestoreMesh);
		}

		Mesh MakeTerrainOverlay(Mesh source, Material material, Transform transform,
			double radius, out bool fitted)
		{
			// Starts from a plain copy of the source; when the material is not a displacing
			// ParallaxScaled one that copy is returned with fitted false.
			fitted = false; Mesh overlay = Instantiate(source);
			try
			{
				if (material == null || material.shader == null
					|| material.shader.name.IndexOf("ParallaxScaled", StringComparison.OrdinalIgnoreCase) < 0
					|| !material.HasProperty("_HeightMap")
					|| !material.HasProperty("_MinRadialAltitude")
					|| !material.HasProperty("_MaxRadialAltitude")
					|| material.HasProperty("_DisableDisplacement")
						&& material.GetFloat("_DisableDisplacement") != 0)
					return overlay;
				Texture height = material.GetTexture("_HeightMap");
				if (height == null || height.width <= 4 || height.height <= 4)
					return overlay;
				double low = material.GetFloat("_MinRadialAltitude");
				double high = material.GetFloat("_MaxRadialAltitude");
				// The altitude range must be valid against the scaled radius, otherwise fitting
				// throws and a plain copy is used.
				if (!TerrainOverlayMath.ValidRange(low, high, radius))
					throw new InvalidOperationException("Unrecognised scaled altitude units/range.");
				Vector3 lossy = transform.lossyScale;
				float largest = Mathf.Max(Mathf.Abs(lossy.x),
					Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
				float smallest = Mathf.Min(Mathf.Abs(lossy.x), Mathf.Min(
					Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
				// Displacement is computed in world space and mapped back through the transform,
				// so scale must be uniform within a 1.001 ratio.
				if (smallest <= 0 || largest / smallest > 1.001f)
					throw new InvalidOperationException("Nonuniform scaled transform.");

				List<Vector3> points = new List<Vector3>(source.vertices);
				List<Vector3> normals = new List<Vector3>(source.normals);
				List<Vector2> coords = new List<Vector2>(source.uv);
				if (normals.Count != points.Count || coords.Count != points.Count)
					throw new InvalidOperationException("Missing native normals/UVs.");
				List<int[]> submeshes = new List<int[]>();
				for (int sub = 0; sub < source.subMeshCount; sub++)
				{
					if (source.GetTopology(sub) != MeshTopology.Triangles)
						throw new InvalidOperationException("Nontriangle native mesh.");
					submeshes.Add(source.GetTriangles(sub));
				}
				// Each pass splits every triangle into four, adding one vertex per unique edge; a
				// closed mesh of 2000 triangles has 3000 edges, so 1002 vertices grow to 4002.
				for (int pass = 0; pass < redTerrainSubdivisions; pass++)
				{
					HashSet<long> edges = new HashSet<long>();
					foreach (int[] indexes in submeshes)
						for (int i = 0; i < indexes.Length; i += 3) {
							edges.Add(EdgeKey(indexes[i], indexes[i + 1]));
							edges.Add(EdgeKey(indexes[i + 1], indexes[i + 2]));
							edges.Add(EdgeKey(indexes[i + 2], indexes[i]));
						}
					// Counted edges equal the vertices the pass would add; once that passes
					// maximumVertices subdivision stops, since later passes would only be larger.
					if (points.Count + edges.Count > redVertexLimit) break;
					// The midpoint cache spans all submeshes, so an edge on a submesh border gets
					// one shared vertex.
					Dictionary<long, int> midpoints = new Dictionary<long, int>();
					for (int sub = 0; sub < submeshes.Count; sub++)
					{
						int[] old = submeshes[sub]; int[] expanded = new int[old.Length * 4];
						int destination = 0;
						for (int i = 0; i < old.Length; i += 3)
						{
							int a = old[i], b = old[i + 1], c = old[i + 2];
							int ab = Midpoint(a, b, points, normals, coords, midpoints);
							int bc = Midpoint(b, c, points, normals, coords, midpoints);
							int ca = Midpoint(c, a, points, normals, coords, midpoints);
							// Three corner triangles keep the original winding, plus the central
							// ab-bc-ca triangle.
							int[] split = { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca };
							Array.Copy(split, 0, expanded, destination, 12);
							destination += 12;
						}
						submeshes[sub] = expanded;
					}
				}
				Texture2D readable = null;
				try
				{
					Texture2D direct = height as Texture2D;
					// A non-readable or non-Texture2D height map is copied into a temporary
					// readable texture that the finally block destroys.
					if (direct == null || !direct.isReadable) { readable = ReadHeightTexture(height); direct = readable; }
					Matrix4x4 localToWorld = transform.localToWorldMatrix;
					Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
					bool oceanActive = material.IsKeywordEnabled("OCEAN") || material.IsKeywordEnabled("OCEAN_FROM_COLORMAP");
					float oceanAltitude = oceanActive && material.HasProperty("_OceanAltitude")
						? material.GetFloat("_OceanAltitude") : 0;
					float[] values = new float[points.Count];
					// Each vertex starts with its own height sample, then is raised to the highest
					// height found inside any triangle it belongs to, so the overlay does not dip
					// below terrain peaks between vertices.
					for (int i = 0; i < values.Length; i++)
						values[i] = direct.GetPixelBilinear(coords[i].x, coords[i].y).r;
					foreach (int[] indexes in submeshes)
						for (int i = 0; i < indexes.Length; i += 3) {
							int a = indexes[i], b = indexes[i + 1], c = indexes[i + 2];
							float peak = FootprintPeak(direct, coords[a], coords[b], coords[c]);
							if (peak > values[a]) values[a] = peak;
							if (peak > values[b]) values[b] = peak;
							if (peak > values[c]) values[c] = peak;
						}
					for (int i = 0; i < points.Count; i++)
					{
						// Altitude comes from TerrainOverlayMath with the ocean settings and is
						// applied along the world-space unit normal, then mapped back to local
						// space.
						double altitude = TerrainOverlayMath.Altitude(values[i], low,
							high, oceanActive, oceanAltitude);
						Vector3 worldNormal = localToWorld.MultiplyVector(normals[i]);
						// Normalising after the transform also restores unit length to averaged
						// midpoint normals, which are shorter than 1.
						Vector3 localNormal = worldNormal.normalized;
						points[i] += worldToLocal.MultiplyVector(
							localNormal * (float)altitude);
					}
				}
				finally { if (readable != null) Destroy(readable); }
				// Clearing drops the source's normals and other channels; only positions, UVs and
				// triangles are written back.
				overlay.Clear();
				// 32-bit indices once the vertex count exceeds the 16-bit index range.
				overlay.indexFormat = points.Count > 65535
					? IndexFormat.UInt32 : IndexFormat.UInt16;
				overlay.SetVertices(points);
				overlay.SetUVs(0, coords);
				overlay.subMeshCount = submeshes.Count;
				for (int sub = 0; sub < submeshes.Count; sub++)
					overlay.SetTriangles(submeshes[sub], sub);
				overlay.RecalculateBounds();
				fitted = true;
				return overlay;
			}
			catch (Exception e)
			{
				// On any error the partial overlay is destroyed and a fresh plain copy returned
				// with fitted still false.
				Destroy(overlay);
				Debug.LogWarning(Prefix + "terrain overlay fitting unavailable; "
					+ "original-mesh fallback: " + e.Message);
				return Instantiate(source);
			}
		}

		static Texture2D ReadHeightTexture(Texture height)
		{
			// Readback is capped at 2048 × 1024; samples use normalised UVs, so the smaller copy
			// still lines up.
			int width = Math.Min(height.width, 2048), size = Math.Min(height.height, 1024);
			RenderTexture oldTarget = RenderTexture.active;
			RenderTexture converted = null; Texture2D result = null;
			// sRGB writing is off during the blit so heights copy as linear values; the finally
			// block restores it and the previous active target.
			bool sRGB = GL.sRGBWrite;
			try
			{
				// Prefers single-channel float, falls back to four-channel float, and throws if
				// neither works.
				bool floatRead = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RFloat)
					&& SystemInfo.SupportsTextureFormat(TextureFormat.RFloat);
				RenderTextureFormat convertedFormat = floatRead ? RenderTextureFormat.RFloat : RenderTextureFormat.ARGBFloat;
				TextureFormat readback = floatRead ? TextureFormat.RFloat : TextureFormat.RGBAFloat;
				if (!SystemInfo.SupportsRenderTextureFormat(convertedFormat)
					|| !SystemInfo.SupportsTextureFormat(readback))
					throw new InvalidOperationException("Float height readback unavailable.");
				converted = RenderTexture.GetTemporary(width, size, 0, convertedFormat,
					RenderTextureReadWrite.Linear);
				GL.sRGBWrite = false; Graphics.Blit(height, converted);
				RenderTexture.active = converted;
				result = new Texture2D(width, size, readback, false, true);
				result.wrapModeU = height.wrapModeU; result.wrapModeV = height.wrapModeV;
				result.ReadPixels(new Rect(0, 0, width, size), 0, 0, false); result.Apply(false, false);
				return result;
			}
			catch { if (result != null) Destroy(result); throw; }
			finally
			{
				RenderTexture.active = oldTarget; GL.sRGBWrite = sRGB;
				if (converted != null) RenderTexture.ReleaseTemporary(converted);
			}
		}

		static float FootprintPeak(Texture2D texture, Vector2 a, Vector2 b, Vector2 c)
		{
			// Samples a triangular grid across the triangle in UV space and returns the highest
			// red value.
			Vector2 ab = b - a, ac = c - a;
			// A triangle crossing the UV seam has vertices on opposite sides
			// of the wrapped coordinate domain and would otherwise request
			// nearly every height pixel.
			float spanX = Mathf.Max(Mathf.Abs(ab.x), Mathf.Max(Mathf.Abs(ac.x),
				Mathf.Abs(b.x - c.x)));
			float spanY = Mathf.Max(Mathf.Abs(ab.y), Mathf.Max(Mathf.Abs(ac.y),
				Mathf.Abs(b.y - c.y)));
			// Negative infinity never beats a vertex's own sample, so seam triangles leave heights
			// unchanged.
			if (spanX > .25f || spanY > .25f) return float.NegativeInfinity;
			// Grid density follows the texel span, clamped to 2 to 12 steps; a span of 0.01 on a
			// 1024-wide texture gives 11 steps and 78 samples.
			int row = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(spanX * texture.width,
				spanY * texture.height)), 2, 12);
			float peak = float.NegativeInfinity;
			for (int i = 0; i <= row; i++) for (int j = 0; i + j <= row; j++)
			{
				Vector2 s = a + ab * (i / (float)row) + ac * (j / (float)row);
				float value = texture.GetPixelBilinear(s.x, s.y).r;
				if (value > peak) peak = value;
			}
			return peak;
		}

		/// <summary>
		/// Orders the pair so both edge directions share a key; the uint cast keeps the low half
		/// from sign-extending over the high index.
		/// </summary>
		static long EdgeKey(int a, int b) { return ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b); }
		static int Midpoint(int a, int b, List<Vector3> vertices, List<Vector3> normals,
			List<Vector2> uvs, Dictionary<long, int> cache)
		{
			// Returns the cached vertex for an edge already split; otherwise appends averaged
			// position, normal and UV.
			long key = EdgeKey(a, b); int index;
			if (cache.TryGetValue(key, out index)) return index;
			index = vertices.Count; cache.Add(key, index);
			vertices.Add((vertices[a] + vertices[b]) * .5f);
			normals.Add((normals[a] + normals[b]) * .5f);
			uvs.Add((uvs[a] + uvs[b]) * .5f);
			return index;
		}

		void InitializeUmbraGlow()
		{
			// Skipped when the red path is off, leaving glowMaterial null so no glow is prepared
			// or drawn.
			if (!redEnabled) return;
			try
			{
				Shader shader = FindShaderAnywhere("Hidden/Internal-Colored");
				if (shader == null || !shader.isSupported)
					throw new InvalidOperationException("Vertex-colour shader unavailable.");
				glowMaterial = new Material(shader);
				glowMaterial.name = "bIM eclipse umbra glow";
				glowMaterial.SetColor("_Color", Color.white);
				// One/One blending adds the glow colour to the surface, so black vertices leave it
				// unchanged.
				glowMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
				glowMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
				glowMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
				glowMaterial.SetInt("_ZWrite", 0);
				glowMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
				glowMaterial.SetFloat("_ZBias", -1);
			}
			catch (Exception e)
			{
				if (glowMaterial != null) { Destroy(glowMaterial); glowMaterial = null; }
				Debug.LogWarning(Prefix + "umbra glow unavailable; eclipses unchanged: " + e.Message);
			}
		}

		static Texture SurfaceColour(Material surface)
		{
			if (surface == null) return null;
			// A set _ColorMap wins over _MainTex; a material with neither gives null and grey
			// albedo.
			if (surface.HasProperty("_ColorMap") && surface.GetTexture("_ColorMap") != null)
				return surface.GetTexture("_ColorMap");
			if (surface.HasProperty("_MainTex")) return surface.GetTexture("_MainTex");
			return null;
		}

		void PrepareGlow(Target t, Material surface)
		{
			// The glow mesh is cloned from the overlay once per rebuild; albedo is resampled only
			// when the colour texture changes.
			if (glowMaterial == null || t.tintMesh == null) return;
			if (t.glow == null) t.glow = new Glow();
			Glow g = t.glow;
			if (g.mesh == null)
			{
				g.mesh = UnityEngine.Object.Instantiate(t.tintMesh);
				g.mesh.name = "bIM umbra glow " + t.body.bodyName;
				g.mesh.MarkDynamic();
				g.colours = new Color[t.tintVertices.Length];
				g.albedo = null;
			}
			Texture source = SurfaceColour(surface);
			if (g.albedo != null && g.albedoSource == source) return;
			g.albedoSource = source;
			g.albedo = new Color[t.tintVertices.Length];
			Vector2[] uv = t.tintMesh.uv;
			Texture2D readable = null;
			try
			{
				// A UV count differing from the vertex count or an unreadable texture falls back
				// to grey; read errors are logged, not thrown.
				if (source != null && uv != null && uv.Length == g.albedo.Length)
					readable = ReadColourTexture(source);
			}
			catch (Exception e)
			{
				Debug.LogWarning(Prefix + "umbra glow surface colour unreadable for "
					+ t.body.bodyName + "; using grey: " + e.Message);
			}
			try
			{
				for (int i = 0; i < g.albedo.Length; i++)
					g.albedo[i] = readable != null
						? readable.GetPixelBilinear(uv[i].x, uv[i].y)
						: new Color(FallbackAlbedo, FallbackAlbedo, FallbackAlbedo, 1f);
			}
			finally { if (readable != null) Destroy(readable); }
		}

		static Texture2D ReadColourTexture(Texture source)
		{
			// Capped at 1024 × 512 into an 8-bit target; the returned texture belongs to the
			// caller.
			int width = Math.Min(source.width, 1024), size = Math.Min(source.height, 512);
			RenderTexture oldTarget = RenderTexture.active;
			RenderTexture converted = null; Texture2D result = null;
			try
			{
				converted = RenderTexture.GetTemporary(width, size, 0,
					RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
				Graphics.Blit(source, converted);
				RenderTexture.active = converted;
				result = new Texture2D(width, size, TextureFormat.RGBA32, false);
				result.wrapModeU = source.wrapModeU; result.wrapModeV = source.wrapModeV;
				result.ReadPixels(new Rect(0, 0, width, size), 0, 0, false);
				result.Apply(false, false);
				return result;
			}
			catch { if (result != null) Destroy(result); throw; }
			finally
			{
				RenderTexture.active = oldTarget;
				if (converted != null) RenderTexture.ReleaseTemporary(converted);
			}
		}

		void SampleGlow(Target t, Matrix4x4 matrix, RedVector toSun,
			RedVector toCaster, float sunR, double factor)
		{
			Glow g = t.glow;
			if (g == null || g.mesh == null || g.albedo == null) return;
			// Only Kerbin acts as the glow's caster, at its scaled radius.
			double casterR = kerbin.Radius / factor;
			float maximum = 0;
			for (int i = 0; i < t.tintVertices.Length; i++)
			{
				Color value = new Color(0, 0, 0, 1);
				Vector3 p = matrix.MultiplyVector(t.tintVertices[i]);
				RedVector rp = new RedVector(p.x, p.y, p.z);
				RedVector rs = toSun - rp, rc = toCaster - rp;
				// A vertex glows only while Kerbin covers part of the Sun and the vertex faces the
				// Sun, measured by the cosine between its outward offset and the direction to the
				// Sun.
				double coverage = LocalEclipseMath.Coverage(rs, rc, sunR, casterR);
				if (coverage > 0)
				{
					double distanceSun = rs.Length, distance = rp.Length;
					double cosine = distance > 0 && distanceSun > 0
						? Math.Max(0, (rp.X * rs.X + rp.Y * rs.Y + rp.Z * rs.Z)
							/ (distance * distanceSun)) : 0;
					if (cosine > 0)
					{
						RedTransmission tr = RedTransitionMath.Evaluate(rs, rc, sunR,
							casterR, redAtmosphereHeight / factor,
							redStrength, redOpticalDepth, redUmbraFade, false);
						// Example: coverage 0.8 and cosine 0.5 give intensity 0.25 × 0.8 × 0.5 =
						// 0.1; albedo red 0.35 with transmission 0.9 makes the red channel 0.0315.
						float intensity = (float)(UmbraGlowScaled * coverage * cosine);
						Color albedo = g.albedo[i];
						value = new Color(albedo.r * (float)tr.R * intensity,
							albedo.g * (float)tr.G * intensity,
							albedo.b * (float)tr.B * intensity);
						maximum = Mathf.Max(maximum, value.r);
					}
				}
				g.colours[i] = value;
			}
			g.mesh.colors = g.colours;
			// Visibility tests only the red channel peak against half of one 8-bit step; dimmer
			// glow is not drawn.
			g.visible = maximum > .5f / 256f;
		}

		void DrawGlow(Target t, Matrix4x4 drawMatrix)
		{
			Glow g = t.glow;
			// Nothing is drawn until a sample has found red above the threshold.
			if (glowMaterial == null || g == null || !g.visible || g.mesh == null) return;
			for (int i = 0; i < g.mesh.subMeshCount; i++)
				cb.DrawMesh(g.mesh, drawMatrix, glowMaterial, i, 0);
		}

		void DestroyGlow(Target t)
		{
			// Clearing the reference makes PrepareGlow build a new glow from the current overlay.
			if (t.glow == null) return;
			if (t.glow.mesh != null) Destroy(t.glow.mesh);
			t.glow = null;
		}
	}
}

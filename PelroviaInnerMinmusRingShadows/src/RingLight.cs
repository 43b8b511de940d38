using System;

namespace Pelrovia.InnerMinmus.RingShadows {

// A sphere that can block light travelling between two points.
public struct GlowOccluder { public D3 Point; public double Radius; public GlowOccluder(D3 p, double r) { Point = p; Radius = r; } }

public static class RingRadiance {
	// outer and inner are the band radii, angular the slices per ring, scale a factor applied to the area.
	public static double SectorArea(double inner, double outer, int angular, double scale) => Math.PI * (outer * outer - inner * inner) / angular * scale;

	// Phase factor of a diffuse sphere for the given cosine of the phase angle, clamped to [-1, 1].
	public static double Lambert(double cosine) {
		double mu = Math.Max(-1.0, Math.Min(1.0, cosine));
		double acosine = Math.Acos(mu);
		// cosine 1 gives 1, 0 gives 1/π, -1 gives 0.
		return (Math.Sin(acosine) + (Math.PI - acosine) * mu) / Math.PI;
	}

	// True when a sphere stands between these two points.
	public static bool Blocked(D3 a, D3 b, GlowOccluder blocker) {
		if (blocker.Radius <= 0.0) return false;
		D3 d = b - a;
		double distance = d.Length;
		if (distance < 1e-3) return false;
		D3 direction = d * (1.0 / distance);
		D3 m = a - blocker.Point;
		double along = -D3.Dot(m, direction);
		// k is the squared radius minus the squared distance from the line to the sphere centre;
		// no positive k means the line misses.
		double k = blocker.Radius * blocker.Radius - D3.Dot(m, m) + along * along;
		if (k <= 0.0) return false;
		double root = Math.Sqrt(k);
		double margin = Math.Max(1e-1, distance * 1e-8);
		// The sphere's hit span [along-root, along+root] must overlap the open segment shrunk by
		// margin at both ends, so a sphere merely touching either endpoint does not count as
		// blocking.
		return (along + root > margin) && (along - root < distance - margin);
	}

	// Radiance arriving at a receiver from every source, summed. normal is ignored unless surface.
	public static D3 Sample(RingEmitter[] emitters, D3 receiver, D3 normal, bool surface,
		GlowOccluder[] blockers, int skip) {
		D3 total = default;
		foreach (var emitter in emitters) total = total + Contribution(emitter, receiver, normal, surface, blockers, skip);
		return total;
	}

	public static D3 Contribution(RingEmitter emitter, D3 receiver, D3 normal, bool surface,
		GlowOccluder[] blockers, int skip) {
		if (emitter.Radiance.x <= 0.0 && emitter.Radiance.y <= 0.0 && emitter.Radiance.z <= 0.0) return default;
		D3 direction = emitter.Point - receiver;
		double squared = D3.Dot(direction, direction);
		// Sources closer than one unit contribute nothing, which keeps the inverse-square factor
		// from exceeding one.
		if (squared < 1.0) return default;
		direction = direction * (1.0 / Math.Sqrt(squared));
		double towards = surface ? Math.Max(0.0, D3.Dot(normal, direction)) : 1.0;
		if (towards <= 0.0) return default;
		for (int i = 0; i < blockers.Length; i++) {
			// The blocker at index skip is never tested; a skip outside the array tests every
			// blocker.
			if (i != skip && Blocked(receiver, emitter.Point, blockers[i])) return default;
		}
		double wrap = Lambert(D3.Dot(emitter.ToSun, direction * -1.0));
		return emitter.Radiance * (wrap * towards / squared);
	}
}

}

// Stand-in for the Kopernicus mod's ring component (Kopernicus.Components.Ring): a ring around its
// reference body, built on its own game object (a child of the body's scaled body) as a flat mesh
// in the local xz-plane with a MeshFilter and a MeshRenderer drawing the shader "Kopernicus/Rings".
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kopernicus.Components
{
    public class Ring : MonoBehaviour
    {
        public CelestialBody referenceBody;
        /// <summary>0: one untiled mesh whose uv runs from the outer edge (0) to the inner edge (1); n &gt; 0: the texture repeats n times around.</summary>
        public int tiles;
        public Texture2D texture, backlitTexture;
        public Color color = Color.white;
        /// <summary>In the local units of the game object (its parent's scaled-mesh units).</summary>
        public float innerRadius, outerRadius;
        const int steps = 128;

        /// <summary>Builds the mesh and material from the fields.</summary>
        void Start()
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var normals = new List<Vector3>(); var triangles = new List<int>();
            for (int i = 0; i <= steps; i++)
            {
                double a = 2 * Math.PI * i / steps; var d = new Vector3((float)Math.Cos(a), 0, (float)Math.Sin(a));
                float along = tiles == 0 ? 0 : (float)i / steps * tiles;
                vertices.Add(d * outerRadius); uv.Add(new Vector2(0, tiles == 0 ? 0 : along)); normals.Add(Vector3.up);
                vertices.Add(d * innerRadius); uv.Add(new Vector2(1, tiles == 0 ? 1 : along)); normals.Add(Vector3.up);
                if (i == steps) break;
                int o = 2 * i;
                triangles.AddRange(new[] { o, o + 2, o + 1, o + 1, o + 2, o + 3 });
            }
            var mesh = new Mesh { name = "Kopernicus ring" };
            mesh.vertices = vertices.ToArray(); mesh.uv = uv.ToArray(); mesh.normals = normals.ToArray(); mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            var filter = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var shader = Shader.Find("Kopernicus/Rings") ?? Shader.Register("Kopernicus/Rings", "_MainTex", "_BacklitTexture", "_Color");
            var material = new Material(shader) { name = "Kopernicus ring" };
            material.SetTexture("_MainTex", texture);
            material.SetTexture("_BacklitTexture", backlitTexture);
            material.SetColor("_Color", color);
            var renderer = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
        }
    }
}

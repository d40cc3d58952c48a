/*
 * Copies a mesh's triangles into a new mesh where every triangle corner gets its own vertex. Each
 * copy is pushed outward along its face normal, and its UVs come from its world position projected
 * onto the axis plane the face most nearly faces. When the source mesh is readable, positions and
 * indices come through the Mesh API; otherwise they are read from its GPU vertex and index
 * buffers. Submeshes keep their order, and normals, tangents and bounds are recalculated for the
 * unwelded result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakStalker;

/// <summary>Ordinary renderable clone of world mesh topology with world-space planar projection UVs chosen per triangle.</summary>
internal static class ProjectedTissueMesh
{
    internal static Mesh Build(Mesh source, Transform transform)
    {
        Vector3[] vertices;
        if (source.isReadable) vertices = source.vertices;
        else
        {
            // Raw bytes are decoded as three 4-byte floats, so only float32 positions with three
            // components can be read this way.
            if (source.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32 ||
                source.GetVertexAttributeDimension(VertexAttribute.Position) != 3)
                throw new Exception("Unsupported compressed vertex positions");
            int stream = source.GetVertexAttributeStream(VertexAttribute.Position);
            int offset = source.GetVertexAttributeOffset(VertexAttribute.Position);
            int stride = source.GetVertexBufferStride(stream);
            byte[] raw;
            using (GraphicsBuffer buffer = source.GetVertexBuffer(stream))
            {
                raw = new byte[buffer.count * buffer.stride];
                buffer.GetData(raw);
            }
            vertices = new Vector3[source.vertexCount];
            for (int i = 0; i < vertices.Length; i++)
            {
                // Each vertex's position starts stride bytes after the previous one, e.g. with
                // stride 32 and offset 0, vertex 2 reads bytes 64 to 75.
                int p = i * stride + offset;
                vertices[i] = new Vector3(BitConverter.ToSingle(raw, p),
                    BitConverter.ToSingle(raw, p + 4), BitConverter.ToSingle(raw, p + 8));
            }
        }
        // The index buffer is read once and shared by every submesh below.
        byte[] indexBytes = null;
        if (!source.isReadable)
            using (GraphicsBuffer indices = source.GetIndexBuffer())
            {
                indexBytes = new byte[indices.count * indices.stride];
                indices.GetData(indexBytes);
            }

        List<Vector3> outVertices = new List<Vector3>();
        List<Vector2> outUv = new List<Vector2>();
        List<int[]> outIndices = new List<int[]>();
        for (int m = 0; m < source.subMeshCount; m++)
        {
            SubMeshDescriptor descriptor = source.GetSubMesh(m);
            if (descriptor.topology != MeshTopology.Triangles) throw new Exception("Non-triangle world mesh");
            int[] src;
            if (source.isReadable) src = source.GetIndices(m);
            else
            {
                src = new int[descriptor.indexCount];
                bool thirtyTwo = source.indexFormat == IndexFormat.UInt32;
                for (int i = 0; i < src.Length; i++)
                {
                    // indexStart counts indices, not bytes, so it is scaled by 2 or 4. baseVertex
                    // is added so the indices address the whole vertex array.
                    int p = (descriptor.indexStart + i) * (thirtyTwo ? 4 : 2);
                    src[i] = (thirtyTwo ? BitConverter.ToInt32(indexBytes, p) : BitConverter.ToUInt16(indexBytes, p)) + descriptor.baseVertex;
                }
            }
            // The limit counts indices per submesh, i.e. 100,000 triangles.
            if (src.Length > 300000) throw new Exception("Oversized world mesh");
            int[] clone = new int[src.Length];
            for (int t = 0; t < src.Length; t += 3)
            {
                Vector3 p0 = vertices[src[t]], p1 = vertices[src[t + 1]], p2 = vertices[src[t + 2]];
                Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                // Offset this copy about 3 mm in world space along the source
                // triangle's normal.
                Vector3 worldNormal = transform.TransformDirection(normal);
                Vector3 direction = new Vector3(Mathf.Abs(worldNormal.x), Mathf.Abs(worldNormal.y), Mathf.Abs(worldNormal.z));
                // TransformVector gives the world length of one local unit along the normal, so
                // dividing keeps the world shift at 0.003. With a uniform scale of 2 the local
                // offset is 0.0015. The floor of 0.001 avoids dividing by zero.
                float offset = 0.003f / Mathf.Max(0.001f, transform.TransformVector(normal).magnitude);
                for (int corner = 0; corner < 3; corner++)
                {
                    Vector3 local = vertices[src[t + corner]] + normal * offset, world = transform.TransformPoint(local);
                    // Every corner becomes a new vertex, so the output has one vertex per source
                    // index and no vertex is shared.
                    clone[t + corner] = outVertices.Count;
                    outVertices.Add(local);
                    // A face that mostly faces up or down projects to (x, z), one that faces x
                    // projects to (z, y), and otherwise it projects to (x, y). Ties go to y and
                    // then x, and one UV unit equals one world unit.
                    outUv.Add(direction.y >= direction.x && direction.y >= direction.z ? new Vector2(world.x, world.z) :
                        direction.x >= direction.z ? new Vector2(world.z, world.y) : new Vector2(world.x, world.y));
                }
            }
            outIndices.Add(clone);
        }
        // UInt32 indices are required because the unshared vertex count can pass 65535.
        Mesh mesh = new Mesh { name = "PeakStalker_ProjectableTissue", indexFormat = IndexFormat.UInt32, vertices = outVertices.ToArray(), uv = outUv.ToArray(), subMeshCount = outIndices.Count };
        for (int m = 0; m < outIndices.Count; m++) mesh.SetTriangles(outIndices[m], m);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}

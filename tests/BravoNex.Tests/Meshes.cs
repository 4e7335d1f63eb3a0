using Rhino.Geometry;

namespace BravoNex.Tests
{
    internal static class Meshes
    {
        // A closed box from (x0,y0,z0) to (x1,y1,z1): 8 vertices, 6 quads facing outwards.
        public static Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var mesh = new Mesh();
            // Vertices 0–3 form the z0 ring and 4–7 the z1 ring, each counter-clockwise seen from
            // +Z.
            foreach (var z in new[] { z0, z1 })
            {
                mesh.Vertices.Add(x0, y0, z);
                mesh.Vertices.Add(x1, y0, z);
                mesh.Vertices.Add(x1, y1, z);
                mesh.Vertices.Add(x0, y1, z);
            }
            // The bottom face is wound the opposite way to its ring, so that its normal points
            // down and out.
            mesh.Faces.AddFace(0, 3, 2, 1); // -Z
            mesh.Faces.AddFace(4, 5, 6, 7); // +Z
            mesh.Faces.AddFace(0, 1, 5, 4); // -Y
            mesh.Faces.AddFace(1, 2, 6, 5); // +X
            mesh.Faces.AddFace(2, 3, 7, 6); // +Y
            mesh.Faces.AddFace(3, 0, 4, 7); // -X
            return mesh;
        }
    }
}

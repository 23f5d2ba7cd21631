// Stand-in for the host game: the Dyson sphere types and helpers that the plug-in reads, writes
// and patches. Methods the plug-in patches are kept out of line so the patches always apply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Plain data types for a Dyson sphere. A sphere holds up to ten layers by id, from slot 1. Each
/// layer holds node, frame and shell pools indexed by id, and a shell links nodes and frames from
/// its own layer's pools. A paste runs from DysonBlueprintData.Import into the layer's import,
/// which is empty here, so nodes, frames and shells are filled only by code that reads the bytes
/// itself. The geometry, model and drawing methods the plug-in patches do nothing or little here.
/// </summary>
public struct VectorLF3
{
    public double x;
    public double y;
    public double z;

    public VectorLF3(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public VectorLF3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static VectorLF3 zero => new VectorLF3(0.0, 0.0, 0.0);

    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public VectorLF3 normalized => this / magnitude;

    public static VectorLF3 Cross(VectorLF3 a, VectorLF3 b)
    {
        return new VectorLF3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);

    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);

    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);

    public static VectorLF3 operator /(VectorLF3 a, double d) => new VectorLF3(a.x / d, a.y / d, a.z / d);

    public static implicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public static implicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
}

public static class RandomTable
{
    // A linear congruential step; returns a draw in [0, n).
    public static int Integer(ref int seed, int n)
    {
        seed = unchecked(seed * 1103515245 + 12345);
        return (int)(((uint)seed >> 8) % (uint)n);
    }
}

public enum ESaveDataEntry
{
    DysonSphere_Nodes,
    DysonSphere_Frames,
    DysonSphere_Shells,
}

public static class PerformanceMonitor
{
    public static void BeginData(ESaveDataEntry entry)
    {
    }

    public static void EndData(ESaveDataEntry entry)
    {
    }
}

public class DysonNode
{
    public int id;
    public int layerId;
    public Vector3 pos;

    public void ImportAsBlueprint(BinaryReader r, DysonSphere sphere, int layerId)
    {
        this.layerId = layerId;
        id = r.ReadInt32();
        pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    public void RecalcSpReq()
    {
    }

    public void RecalcCpReq()
    {
    }
}

public class DysonFrame
{
    public int id;
    public int layerId;
    public DysonNode nodeA;
    public DysonNode nodeB;

    public void ImportFromBlueprint(BinaryReader r, DysonSphere sphere, int layerId)
    {
        this.layerId = layerId;
        id = r.ReadInt32();
        DysonNode[] nodePool = sphere.layersIdBased[layerId].nodePool;
        nodeA = nodePool[r.ReadInt32()];
        nodeB = nodePool[r.ReadInt32()];
    }
}

public struct DysonNodeRData
{
    public int layerId;
    public int id;
    public Vector3 pos;
}

public class DysonShell
{
    public int id;
    public int layerId;
    public int protoId;
    public int randSeed;
    public Color32 color;
    public List<DysonNode> nodes = new List<DysonNode>();
    public Dictionary<int, int> nodeIndexMap = new Dictionary<int, int>();
    public List<DysonFrame> frames = new List<DysonFrame>();
    public List<VectorLF3> polygon = new List<VectorLF3>();
    public int[] nodecps;
    public int[] vertsqOffset;
    public int vertexCount;
    public int cpPerVertex;
    public float gridSize;
    public int gridScale;
    public Vector3[] verts;
    public Vector2[] uvs;
    public Vector2[] uv2s;
    public int[] vkeys;
    public int[] indices;
    public short[] vAdjs;
    public int[] vertAttr;
    public short[] vertsq;
    public Mesh mesh;
    public Material material;

    // Read and written by the plug-in through field refs.
#pragma warning disable CS0169, CS0414
    private double radius;
    private VectorLF3 center;
    private VectorLF3 xaxis;
    private VectorLF3 yaxis;
    private VectorLF3 w0axis;
    private VectorLF3 w1axis;
    private VectorLF3 w2axis;
    private VectorLF3 t0axis;
    private VectorLF3 t1axis;
    private VectorLF3 t2axis;
    private VectorLF3 raydir;
    private VectorLF3[] polyn;
    private double[] polynu;
    private bool clockwise;
#pragma warning restore CS0169, CS0414

    public DysonShell(DysonSphereLayer layer)
    {
    }

    // Reads the shell and its node and frame ids, links them from the layer's pools, then builds
    // its geometry and model as the game does.
    public void ImportFromBlueprint(BinaryReader r, DysonSphere sphere, int layerId)
    {
        DysonSphereLayer layer = sphere.layersIdBased[layerId];
        this.layerId = layerId;
        id = r.ReadInt32();
        protoId = r.ReadInt32();
        randSeed = r.ReadInt32();
        color = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
        int nodeCount = r.ReadInt32();
        for (int i = 0; i < nodeCount; i++)
        {
            DysonNode node = layer.nodePool[r.ReadInt32()];
            nodeIndexMap[node.id] = nodes.Count;
            nodes.Add(node);
            polygon.Add(node.pos);
        }

        int frameCount = r.ReadInt32();
        for (int i = 0; i < frameCount; i++)
        {
            frames.Add(layer.framePool[r.ReadInt32()]);
        }

        nodecps = new int[nodeCount + 1];
        GenerateGeometry();
        GenerateModelObjects();
    }

    // The game's own generation is not rebuilt here: the shell is left as it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateGeometry()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateModelObjects()
    {
        mesh = new Mesh { vertices = verts };
        material = new Material();
    }

    public void SetEmpty()
    {
        id = layerId = protoId = randSeed = 0;
        color = default;
        nodecps = vertsqOffset = null;
        vertexCount = cpPerVertex = gridScale = 0;
        gridSize = 0f;
        verts = null;
        uvs = uv2s = null;
        vkeys = indices = vertAttr = null;
        vAdjs = vertsq = null;
        polyn = null;
        polynu = null;
        UnityEngine.Object.Destroy(mesh);
        UnityEngine.Object.Destroy(material);
        mesh = null;
        material = null;
        nodes.Clear();
        frames.Clear();
        polygon.Clear();
        nodeIndexMap.Clear();
    }
}

public class DysonSphereLayer
{
    public int id;
    public float orbitRadius;
    public Quaternion orbitRotation;
    public float orbitAngularSpeed;
    public float currentAngle;
    public Quaternion currentRotation;
    public Quaternion nextRotation;

    public DysonNode[] nodePool;
    public DysonFrame[] framePool;
    public DysonShell[] shellPool;
    public int[] nodeRecycle;
    public int[] frameRecycle;
    public int[] shellRecycle;
    public int nodeCursor;
    public int nodeRecycleCursor;
    public int frameCursor;
    public int frameRecycleCursor;
    public int shellCursor;
    public int shellRecycleCursor;

    public int paintingGridMode;
    public Color32[] paintingData;

    public DysonSphereLayer(int id, float orbitRadius, Quaternion orbitRotation, float orbitAngularSpeed)
    {
        this.id = id;
        this.orbitRadius = orbitRadius;
        this.orbitRotation = orbitRotation;
        this.orbitAngularSpeed = orbitAngularSpeed;
        ResetNew();
    }

    public void ResetNew()
    {
        SetNodeCapacity(8);
        SetFrameCapacity(8);
        SetShellCapacity(8);
        nodeCursor = frameCursor = shellCursor = 1;
        nodeRecycleCursor = frameRecycleCursor = shellRecycleCursor = 0;
    }

    public void SetPaintingData(Color32[] colors)
    {
        paintingData = colors;
    }

    // True when the live nodes are exactly the slots in use that are not waiting for reuse.
    public bool CheckLayerNodeCount()
    {
        int live = 0;
        for (int i = 1; i < nodeCursor; i++)
        {
            if (nodePool[i] != null && nodePool[i].id == i)
            {
                live++;
            }
        }

        return live == nodeCursor - 1 - nodeRecycleCursor;
    }

    // The game's own import is not rebuilt here: it reads and builds nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImportFromBlueprint(BinaryReader r, DysonSphere sphere)
    {
    }

    private void SetNodeCapacity(int capacity)
    {
        nodePool = new DysonNode[capacity];
        nodeRecycle = new int[capacity];
    }

    private void SetFrameCapacity(int capacity)
    {
        framePool = new DysonFrame[capacity];
        frameRecycle = new int[capacity];
    }

    private void SetShellCapacity(int capacity)
    {
        shellPool = new DysonShell[capacity];
        shellRecycle = new int[capacity];
    }
}

public class DysonSphere
{
    // Slot 0 is unused; layer ids start at 1.
    public DysonSphereLayer[] layersIdBased = new DysonSphereLayer[11];
    public int inEditorRenderMaskL;
    public int inGameRenderMaskL;

    private DysonNodeRData[] nrdPool = new DysonNodeRData[64];
    private int nrdCursor;
    private ComputeBuffer nrdBuffer = new ComputeBuffer();

    public DysonSphereLayer AddLayer(float orbitRadius, Quaternion orbitRotation, float orbitAngularSpeed)
    {
        int id = Array.IndexOf(layersIdBased, null, 1);
        layersIdBased[id] = new DysonSphereLayer(id, orbitRadius, orbitRotation, orbitAngularSpeed);
        return layersIdBased[id];
    }

    // Puts the node's render data into the pool; the pool goes to the buffer only on upload.
    public void AddDysonNodeRData(DysonNode node, bool upload)
    {
        if (nrdCursor == nrdPool.Length)
        {
            Array.Resize(ref nrdPool, nrdPool.Length * 2);
        }

        nrdPool[nrdCursor++] = new DysonNodeRData { layerId = node.layerId, id = node.id, pos = node.pos };
        if (upload)
        {
            nrdBuffer.SetData(nrdPool);
        }
    }
}

public class DysonBlueprintData
{
    private readonly int layerId;
    private readonly byte[] data;

    // One layer's blueprint bytes and the id of the layer they go to.
    public DysonBlueprintData(int layerId, byte[] data)
    {
        this.layerId = layerId;
        this.data = data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(DysonSphere sphere)
    {
        using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
        {
            sphere.layersIdBased[layerId].ImportFromBlueprint(r, sphere);
        }
    }
}

public class DysonSphereSegmentRenderer
{
    public DysonSphere dysonSphere;

    public DysonSphereSegmentRenderer(DysonSphere dysonSphere)
    {
        this.dysonSphere = dysonSphere;
    }

    // Drawing itself is not rebuilt here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawModels()
    {
    }
}

// Plain stand-in for the Microsoft.DirectX.Direct3D renderer: it keeps what the program sets, checks the ranges
// of each draw and draws nothing.
// Only the members that the program calls.
using System;
using System.Drawing;

namespace Microsoft.DirectX.Direct3D
{
    public enum DeviceType { Hardware, Reference }
    [Flags]
    public enum CreateFlags { FpuPreserve = 1, HardwareVertexProcessing = 2, SoftwareVertexProcessing = 4 }
    public enum SwapEffect { Flip }
    public enum Format { X8R8G8B8 }
    public enum DepthFormat { D16 }
    public enum Compare { LessEqual }
    public enum LightType { Directional }
    public enum Cull { None }
    public enum TransformType { World, View, Projection }
    public enum BackBufferType { Mono }
    public enum TextureFilter { None }
    public enum ClearFlags { ZBuffer }
    public enum PrimitiveType { TriangleList }
    public enum Usage { None, WriteOnly }
    public enum Pool { Managed }
    public enum LockFlags { None }
    public enum VertexFormats { PositionNormalTexture1 }

    public class PresentParameters
    {
        public bool Windowed, EnableAutoDepthStencil;
        public SwapEffect SwapEffect;
        public Format BackBufferFormat;
        public int BackBufferCount;
        public DepthFormat AutoDepthStencilFormat;
    }

    public class CustomVertex
    {
        public struct PositionNormalTextured
        {
            public const VertexFormats Format = VertexFormats.PositionNormalTexture1;
            public Vector3 Position, Normal;
            public float Tu, Tv;
        }
    }

    public struct Material
    {
        public Color Diffuse, Ambient, Specular;
        public float SpecularSharpness;
    }

    public class Viewport
    {
        public int X, Y, Width, Height;
        public float MaxZ;
    }

    public class RenderStates
    {
        public bool ZBufferEnable, Lighting;
        public Compare ZBufferFunction;
        public Color Ambient;
        public Cull CullMode;
    }

    public class Light
    {
        public LightType Type;
        public Color Ambient, Diffuse;
        public Vector3 Direction;
        public bool Enabled;
    }

    public class Transforms
    {
        public Matrix World, View, Projection;
    }

    public class Surface : IDisposable
    {
        public byte[] Pixels;

        public void Dispose() { }
    }

    public class Texture { }

    public static class TextureLoader
    {
        // The picture is read, so a missing or broken file fails here as it would on a real device.
        public static Texture FromFile(Device device, string srcFile)
        {
            using (new Bitmap(srcFile)) { }
            return new Texture();
        }
    }

    // What the program writes into a locked buffer is kept as the buffer's contents.
    public class GraphicsStream : IDisposable
    {
        private readonly Resource owner;

        internal GraphicsStream(Resource owner) { this.owner = owner; }

        /// <summary>
        /// Unlike a real stream, which writes at its position inside the locked range, this
        /// replaces the whole buffer with a copy of the array, so Lock's offset and size are
        /// ignored.
        /// </summary>
        public void Write(Array data) { owner.Data = (Array)data.Clone(); }

        public void Dispose() { }
    }

    public class Resource : IDisposable
    {
        public Array Data;

        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) { return new GraphicsStream(this); }

        public void Unlock() { }

        /// <summary>
        /// Dispose frees nothing here, unlike Direct3D objects, which release their device
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class VertexBuffer : Resource
    {
        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool) { }
    }

    public class IndexBuffer : Resource
    {
        public IndexBuffer(Device device, int sizeOfBufferInBytes, Usage usage, Pool pool, bool sixteenBitIndices) { }
    }

    public class Device : IDisposable
    {
        public readonly RenderStates RenderState = new RenderStates();
        public readonly Light[] Lights = { new Light() };
        public readonly Transforms Transform = new Transforms();
        public Viewport Viewport;
        public VertexFormats VertexFormat;
        public IndexBuffer Indices;
        public Material Material;
        private readonly Surface backBuffer = new Surface();

        /// <summary>
        /// This stub ignores every argument and never fails, whereas a real Device creates a device
        /// on the window and throws when it cannot.
        /// </summary>
        public Device(int adapter, DeviceType deviceType, IntPtr renderWindowHandle, CreateFlags behaviorFlags, PresentParameters presentationParameters) { }

        public Matrix GetTransform(TransformType state)
        {
            return state == TransformType.World ? Transform.World : state == TransformType.View ? Transform.View : Transform.Projection;
        }

        public void SetTransform(TransformType state, Matrix matrix)
        {
            if (state == TransformType.World) { Transform.World = matrix; }
            else if (state == TransformType.View) { Transform.View = matrix; }
            else { Transform.Projection = matrix; }
        }

        public Surface GetBackBuffer(int swapChain, int backBuffer, BackBufferType type) { return this.backBuffer; }

        public void StretchRectangle(Surface sourceSurface, Rectangle sourceRectangle, Surface destSurface, Rectangle destRectangle, TextureFilter filter)
        {
            // The rectangles and filter are ignored and the destination just shares the source's
            // array, where the real call copies and scales pixels between the rectangles.
            destSurface.Pixels = sourceSurface.Pixels;
        }

        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes) { }
        public void SetTexture(int stage, Texture texture) { }
        public void BeginScene() { }
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) { }
        // As a checking device does, a draw that reads past the index buffer or outside its vertex range fails.
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primCount)
        {
            short[] indices = (short[])Indices.Data;
            for (int i = startIndex; i < startIndex + primCount * 3; i++)
            {
                if (i >= indices.Length || indices[i] < minVertexIndex || indices[i] >= minVertexIndex + numVertices)
                {
                    throw new InvalidOperationException("The draw reads outside the index buffer or the vertex range.");
                }
            }
        }
        public void EndScene() { }
        public void Present() { }
        public void Dispose() { }
    }
}

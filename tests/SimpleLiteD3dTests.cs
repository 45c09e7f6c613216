/*
 * Exercises the program on its sample model and on camera pictures. Each test loads the model from
 * the build folder. Most then set the program up as Main does and let the capture device deliver
 * one picture frame. They then check the model data, the expressions, the marker pose or the
 * transforms the Device keeps. Private fields are read by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using NyARToolkitCSUtils.Capture;
using PMDMikuDirect3d;
using Xunit;

public class SimpleLiteD3dTests
{
    /// <summary>
    /// Four folders up from the test assembly's folder, taken as the folder that holds src, stubs
    /// and tests, since every path below is built on it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));

    // Hands each camera frame to the program and says when the first has been taken.
    class Relay : CaptureListener
    {
        public SimpleLiteD3d App;
        public ManualResetEvent Taken = new ManualResetEvent(false);

        public void OnBuffer(CaptureDevice i_sender, double i_sample_time, IntPtr i_buffer, int i_buffer_len)
        {
            App.OnBuffer(i_sender, i_sample_time, i_buffer, i_buffer_len);
            // Set only after the program's OnBuffer returns, so a wait on it ends with the frame
            // already handled.
            Taken.Set();
        }
    }

    static SimpleLiteD3d Loaded()
    {
        Environment.CurrentDirectory = Root + "src/bin/Debug";
        SimpleLiteD3d app = new SimpleLiteD3d();
        app.Pmd_LoadPmdModel("sample.pmd");
        return app;
    }

    // The program prepared as Main does, after the camera's first frame of the picture.
    static SimpleLiteD3d AfterFirstFrame(string picture)
    {
        SimpleLiteD3d app = Loaded();
        // The capture device reads the picture named by this variable when it is prepared.
        Environment.SetEnvironmentVariable("CAPTURE_IMAGE", Root + picture);
        CaptureDevice cap = new CaptureDevice();
        Assert.True(app.InitializeApplication(new Form1(), cap));
        Relay relay = new Relay { App = app };
        // The capture device keeps one listener, so this replaces any set before; Relay still
        // passes each frame to the program.
        cap.SetCaptureListener(relay);
        app.StartCap();
        Assert.True(relay.Taken.WaitOne(10000));
        app.StopCap();
        return app;
    }

    static T Field<T>(SimpleLiteD3d app, string name)
    {
        return (T)typeof(SimpleLiteD3d).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
    }

    static float[] Cells(Matrix m)
    {
        return new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
    }

    static void AssertClose(Matrix expected, Matrix actual)
    {
        foreach (var pair in Cells(expected).Zip(Cells(actual), Tuple.Create))
        {
            // Compared to three decimal places: each value is rounded first, so 0.1234 and 0.1231
            // agree while 0.1234 and 0.1236 do not.
            Assert.Equal(pair.Item1, pair.Item2, 3);
        }
    }

    static float[] Positions(SimpleLiteD3d app)
    {
        // Three floats per vertex, X then Y then Z, so vertex n starts at 3n; vertex 2 is taken by
        // Skip(6).Take(3).
        return app.PMDv.OriginalVertex.SelectMany(v => new[] { v.Position.X, v.Position.Y, v.Position.Z }).ToArray();
    }

    [Fact]
    public void MainOpensTheWindowRunsFramesAndStopsWhenItCloses()
    {
        Environment.CurrentDirectory = Root + "src/bin/Debug";
        Environment.SetEnvironmentVariable("CAPTURE_IMAGE", Root + "stubs/sample.png");
        System.Drawing.Size size = System.Drawing.Size.Empty;
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 })
        {
            // A Windows Forms timer ticks only while messages are pumped, here by Main's DoEvents;
            // it records the size and closes the window, ending Main's loop.
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                size = Application.OpenForms[0].ClientSize;
                Application.OpenForms[0].Close();
            };
            timer.Start();
            Program.Main();
        }
        Assert.Equal(new System.Drawing.Size(640, 480), size);
        Assert.Empty(Application.OpenForms.Cast<Form>());
    }

    [Fact]
    public void LoadsTheSampleModelScaledToMillimetres()
    {
        SimpleLiteD3d app = Loaded();
        Assert.Equal(new object[] { "Pmd", "サンプル", 12, 18, 6, 3, (short)2, (short)1, (short)5 },
            new object[] { app.PMDh.ID, app.PMDh.ModelName, app.PMDv.nPoints, app.PMDi.nIndex, app.PMDi.nPolygons, app.PMDm.nMaterial, app.PMDb.nBone, app.PMDIKb.nIKBone, app.PMDs.nSkin });
        Assert.Equal(new[] { "base", "にこり", "笑い", "あ", "まばたき" }, app.PMDs.SkinName);
        Assert.Equal(new[] { "センター", "頭" }, app.PMDb.BoneName);
        Assert.Equal(new[] { "", "../../PMD/body.bmp", "../../PMD/shine.sph" }, app.PMDm.TextureFileName);
        Assert.Equal(new[] { false, false, true }, app.PMDm.SphereMap);
        Assert.True(app.PMDm.SphereFlag);
        // Of the 18 indices, those from 12 on are the last two triangles, 8 9 10 and 8 10 11.
        Assert.Equal(new short[] { 8, 9, 10, 8, 10, 11 }, app.PMDi.IndexBuffer.Skip(12));
        Assert.Equal(new[] { 40f, 400f, 0f }, Positions(app).Skip(6).Take(3));
        Assert.Equal(320f, app.PMDb.BoneHead[1].Y);
        Assert.Equal(new short[] { 0 }, app.PMDIKb.IKChildBoneIndex[0].Index);
        Assert.Equal(-20f, app.PMDs.SkinPointVector[3].Position[0].Y);
        Assert.Equal(new[] { 0, 1, 2, 3 }, app.PMDs.SkinSetData.Index);
    }

    [Fact]
    public void ExpressionsMoveTheBaseVerticesByTheirOffsetsTimesTheEffect()
    {
        SimpleLiteD3d app = Loaded();
        float[] loaded = Positions(app);
        app.InitializeFacialExpression();
        app.SetFacialExpression("にこり", 0.5f);
        app.SetFacialExpression(3, 1.0f);
        app.TransferFacialExpression();
        Assert.Equal(new[] { 260f, 280f, 395f, 395f }, app.PMDv.OriginalVertex.Take(4).Select(v => v.Position.Y));

        // Number 0 is the base, numbers at or past the skin count and unknown names are ignored, and the
        // reset undoes what was set before.
        app.InitializeFacialExpression();
        app.SetFacialExpression(0, 1.0f);
        app.SetFacialExpression(5, 1.0f);
        app.SetFacialExpression("base", 1.0f);
        app.SetFacialExpression("unknown", 1.0f);
        app.TransferFacialExpression();
        Assert.Equal(loaded, Positions(app));
    }

    [Fact]
    public void MainLoopRunsEachExpressionInTurnThenSpinsWithASmile()
    {
        SimpleLiteD3d app = AfterFirstFrame("stubs/sample.png");
        for (int frame = 1; frame <= 45; frame++) { app.MainLoop(); }
        Assert.Equal(new[] { 280f, 280f, 395f, 395f }, app.PMDv.OriginalVertex.Take(4).Select(v => v.Position.Y));

        for (int frame = 46; frame <= 720; frame++) { app.MainLoop(); }
        Assert.Equal(new[] { 278f, 285f, 396f, 396f }, app.PMDv.OriginalVertex.Take(4).Select(v => (float)Math.Round(v.Position.Y, 3)));
        // With row vectors the model is moved down 250, turned about y, then placed by the marker
        // pose; 358 degrees is turned into radians.
        Matrix spun = Matrix.Translation(0, -250, 0) * Matrix.RotationYawPitchRoll(358 / 180.0f * 3.141592f, 0, 0) * Field<Matrix>(app, "_trans_mat");
        AssertClose(spun, Field<Device>(app, "_device").GetTransform(TransformType.World));
    }

    [Fact]
    public void TracksTheMarkerCornersOntoThePicture()
    {
        SimpleLiteD3d app = AfterFirstFrame("stubs/sample.png");
        Assert.True(Field<bool>(app, "_is_marker_enable"));
        Assert.True(Field<jp.nyatla.nyartoolkit.cs.detector.NyARSingleDetectMarker>(app, "_ar").getConfidence() > 0.4);
        Device device = Field<Device>(app, "_device");
        Matrix toScreen = Field<Matrix>(app, "_trans_mat") * device.Transform.View * device.Transform.Projection;
        // Top left, top right, bottom right, bottom left of the 80 mm marker, where the picture shows them.
        float[,] corners = { { -40, 40, 387.02f, 375.18f }, { 40, 40, 334.74f, 280.09f }, { 40, -40, 435.64f, 218.78f }, { -40, -40, 497.85f, 309.01f } };
        for (int i = 0; i < 4; i++)
        {
            // With row vectors the fourth row of Translation(x, y, 0) times a matrix is (x, y, 0,
            // 1) times it, so M41 to M44 hold the clip-space corner.
            Matrix clip = Matrix.Translation(corners[i, 0], corners[i, 1], 0) * toScreen;
            // Clip x over w runs from -1 to 1 across the viewport: with X 0 and Width 640, 0 lands
            // on pixel 320.
            float x = device.Viewport.X + (clip.M41 / clip.M44 + 1) / 2 * device.Viewport.Width;
            // Clip y points up and pixel rows down, hence 1 minus the value.
            float y = device.Viewport.Y + (1 - clip.M42 / clip.M44) / 2 * device.Viewport.Height;
            Assert.InRange(Math.Sqrt(Math.Pow(x - corners[i, 2], 2) + Math.Pow(y - corners[i, 3], 2)), 0, 2);
        }
    }

    [Fact]
    public void FindsNoMarkerWithoutASquareAndDrawsNoModelForAnotherPattern()
    {
        Assert.False(Field<bool>(AfterFirstFrame("tests/nomarker.png"), "_is_marker_enable"));

        SimpleLiteD3d app = AfterFirstFrame("tests/other.png");
        Assert.True(Field<bool>(app, "_is_marker_enable"));
        // Confidence is a normalised correlation, so it lies between -1 and 1; here it must be at
        // most 0.4.
        Assert.InRange(Field<jp.nyatla.nyartoolkit.cs.detector.NyARSingleDetectMarker>(app, "_ar").getConfidence(), -1, 0.4);
        app.MainLoop();
        // The Device's world transform starts as the all-zero Matrix, so M44 of 0 shows the loop
        // set none.
        Assert.Equal(0f, Field<Device>(app, "_device").GetTransform(TransformType.World).M44);
    }

    [Fact]
    public void DrawsTheModelOnTheMarkerWithSphereUVsOnTheSphereMaterialsVertices()
    {
        SimpleLiteD3d app = AfterFirstFrame("stubs/sample.png");
        app.MainLoop();
        Device device = Field<Device>(app, "_device");
        Matrix world = device.GetTransform(TransformType.World);
        AssertClose(Matrix.Translation(0, -250, 0) * Field<Matrix>(app, "_trans_mat"), world);

        Matrix view = world * device.GetTransform(TransformType.View);
        int mapped = 0;
        foreach (int v in app.PMDi.IndexBuffer.Skip(12))
        {
            Microsoft.DirectX.Vector3 n = app.PMDv.OriginalVertex[v].Normal;
            // Only the fourth row is set and M44 is 0, so the row times view is the normal turned
            // by world and view with no translation added.
            Matrix turned = new Matrix { M41 = n.X, M42 = n.Y, M43 = n.Z } * view;
            // Only normals turned to positive z are checked; there Tu is (1 + x) / 2 and Tv is (1
            // - y) / 2, so (0, 0, 1) gives 0.5, 0.5.
            if (turned.M43 > 0)
            {
                mapped++;
                Assert.Equal(0.5f * (1 + turned.M41), app.PMDv.UserVertex2[v].Tu, 4);
                Assert.Equal(0.5f * (1 - turned.M42), app.PMDv.UserVertex2[v].Tv, 4);
            }
        }
        Assert.True(mapped > 0);
        // Vertices 0 to 7 appear in none of the indices from 12 on, so their UVs must stay as
        // loaded.
        for (int v = 0; v < 8; v++)
        {
            Assert.Equal(app.PMDv.OriginalVertex[v].Tu, app.PMDv.UserVertex2[v].Tu);
            Assert.Equal(app.PMDv.OriginalVertex[v].Tv, app.PMDv.UserVertex2[v].Tv);
        }

        // Without sphere materials every material is drawn from the shared vertices.
        app.PMDm.SphereFlag = false;
        // The Device throws on a draw outside the index buffer or its vertex range, so this passes
        // only if every draw stays inside both.
        app.MainLoop();
    }
}

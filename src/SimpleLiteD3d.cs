/*
 * Loads a PMD model from a little-endian binary file into public structs, then draws it in
 * Direct3D over live camera video wherever a single marker is found. Pmd_LoadPmdModel has to run
 * before InitializeApplication, because the vertex buffer, index buffer and texture array are
 * sized and filled from the loaded counts. InitializeApplication registers this object as the
 * capture listener, so each camera frame reaches OnBuffer. OnBuffer updates the video surface, the
 * found flag and the marker pose. MainLoop reads those same four fields to draw a frame, and both
 * methods hold lock(this) so the fields change together. Each frame reshapes the face through a
 * fixed order: InitializeFacialExpression, then any SetFacialExpression calls, then
 * TransferFacialExpression.
 */
#define DEBUG

using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using jp.nyatla.nyartoolkit.cs.core;
using jp.nyatla.nyartoolkit.cs.detector;
using NyARToolkitCSUtils.NyAR;
using NyARToolkitCSUtils.Direct3d;
using NyARToolkitCSUtils.Capture;

namespace PMDMikuDirect3d
{
    /// <summary>
    /// Passes itself to SetCaptureListener in InitializeApplication, and that registration is how
    /// frames arrive at OnBuffer.
    /// </summary>
    public class SimpleLiteD3d : IDisposable, NyARToolkitCSUtils.Capture.CaptureListener
    {
        /// <summary>
        /// Every position read from the file is multiplied by this: vertex positions, bone heads
        /// and morph offsets. For example, a vertex at x = 1.5 becomes x = 30. Normals and texture
        /// coordinates are not scaled.
        /// </summary>
        public const float Zoom = 20.0f;

        /// <summary>
        /// Relative path put in front of both the model file name and every non-empty texture name,
        /// so it resolves against the working directory.
        /// </summary>
        public const string PMDPath = "../../PMD/";      // PMDファイルへのパス
        /* PMD用フレームワーク変数 ----------------------------*/
        public struct PMD_Header                       // Pmdファイルヘッダー Pmd_LoadPmdModel で確保
        {
            /// <summary>
            /// Read as a 3-byte field, with anything from the first zero byte on removed.
            /// </summary>
            public string ID;       // ファイル識別子 "Pmd"
            public float vNum;  // バージョン
            public string ModelName;
            public string CopyRight;
        }
        public PMD_Header PMDh;

        /// <summary>
        /// Parallel arrays, nPoints entries each. OriginalVertex starts as file data, and
        /// TransferFacialExpression overwrites the base-morph positions in it. UserVertex is copied
        /// from it every frame. UserVertex2 is the copy whose texture coordinates are
        /// sphere-mapped.
        /// </summary>
        public struct PMD_vertex                       // Pmdファイル頂点リスト Pmd_LoadPmdModel で確保
        {
            public int nPoints;
            public CustomVertex.PositionNormalTextured[] OriginalVertex;
            public CustomVertex.PositionNormalTextured[] UserVertex;
            public CustomVertex.PositionNormalTextured[] UserVertex2;
            public short[] Bone1Num;
            public short[] Bone2Num;
            public byte[] BoneWeight;
            public byte[] EdgeFlag;
        }
        public PMD_vertex PMDv;

        /// <summary>
        /// nIndex counts 16-bit vertex indices, and nPolygons is nIndex / 3, the number of
        /// triangles in the list.
        /// </summary>
        public struct PMD_index                        // Pmdファイルインデックス Pmd_LoadPmdModel で確保
        {
            public int nIndex;
            public int nPolygons;
            public short[] IndexBuffer;
        }
        public PMD_index PMDi;

        /// <summary>
        /// Parallel arrays, one entry per material. Each material draws the next nPoints[i] entries
        /// of the index buffer, in file order, so the materials cover the index buffer back to
        /// back.
        /// </summary>
        public struct PMD_material
        {
            public int nMaterial;                       // 材質数
            public Material[] Material;                 // マテリアルリスト
            public byte[] ToonIndex;                    // toon??.bmp    0.bmp:0xFF, 1(01).bmp:0x00 , 2.bmp:0x01 ...
            public byte[] EdgeFlag;                     // 輪郭線、影フラグ
            public int[] nPoints;                       // この材質を割り当てられる面頂点数
            /// <summary>
            /// Holds either "" or PMDPath plus the name. "" means the material is untextured, and
            /// its Texture entry stays null.
            /// </summary>
            public string[] TextureFileName;            // テクスチャファイル名
            /// <summary>
            /// Filled by InitializeApplication, not by the loader, because loading a texture needs
            /// the device.
            /// </summary>
            public Texture[] Texture;                   // テクスチャ
            public bool[] SphereMap;                    // 0:map  1:sph
            /// <summary>
            /// The OR of all SphereMap entries. When it is set, MainLoop takes the path that
            /// uploads vertices once per material.
            /// </summary>
            public bool SphereFlag;                     // 0:not 1:sph
        }
        public PMD_material PMDm;

        /// <summary>
        /// BoneHead values are scaled by Zoom, the same as vertex positions.
        /// </summary>
        public struct PMD_bone
        {
            public short nBone;
            public string[] BoneName;
            public short[] ParentBoneIndex;
            public short[] ChildBoneIndex;
            public byte[] BoneType;
            public short[] Dummy;
            public Microsoft.DirectX.Vector3[] BoneHead;
        }
        public PMD_bone PMDb;

        /// <summary>
        /// For entry i, IKChildBoneIndex[i].Index holds IKChainLength[i] bone numbers.
        /// </summary>
        public struct PMD_IKbone
        {
            public short nIKBone;
            public short[] IKBoneIndex;
            public short[] IKTargetBoneIndex;
            public byte[] IKChainLength;
            public short[] Iterations;
            public float[] ControlWeight;
            public PMD_IKChain[] IKChildBoneIndex;
        }
        public PMD_IKbone PMDIKb;

        /// <summary>
        /// Wraps the array so that each IK entry can have a chain of its own length.
        /// </summary>
        public struct PMD_IKChain
        {
            public short[] Index;
        }

        /// <summary>
        /// Entry 0 is the base and holds absolute positions for nSkinPoints[0] vertices, each named
        /// by its vertex number. In later entries, Index[i] addresses a slot of the base list,
        /// because SetFacialExpression uses it as a position in SkinSetData, which is sized by the
        /// base count. SkinSetData is the working copy rebuilt every frame.
        /// </summary>
        public struct PMD_Skin
        {
            public short nSkin;
            public string[] SkinName;
            public int[] nSkinPoints;
            public byte[] SkinType;
            public PMD_Vectors[] SkinPointVector;
            public PMD_Vectors SkinSetData;
            public float[] SkinEffect;
        }
        public PMD_Skin PMDs;

        /// <summary>
        /// Index[i] and Position[i] form one pair, and both arrays have the same length.
        /// </summary>
        public struct PMD_Vectors
        {
            public int[] Index;
            public Microsoft.DirectX.Vector3[] Position;
        }

        // PMDファイルの読み込み（PMDPath内のファイル名、リトルエンディアン）。位置はZoom倍してマーカーのmm単位にする。
        public void Pmd_LoadPmdModel(string FileName)
        {
            // All fixed-width names in the file are decoded as Shift_JIS.
            Encoding sjis = Encoding.GetEncoding("shift_jis");
            // BinaryReader reads little-endian. The using block closes the file even when a read
            // throws partway, and in that case the structs stay filled only up to that point.
            using (BinaryReader br = new BinaryReader(File.OpenRead(PMDPath + FileName)))
            {
                // Always consumes exactly n bytes so the next field stays aligned, and decodes
                // only up to the first zero byte. A 20-byte field holding "abc" followed by zeros
                // gives "abc". With no zero byte, all n bytes are decoded.
                Func<int, string> ReadName = n =>
                {
                    byte[] b = br.ReadBytes(n);
                    int end = Array.IndexOf(b, (byte)0);
                    return sjis.GetString(b, 0, end < 0 ? n : end);
                };
                // C# evaluates arguments left to right, so the three floats become x, y and z in
                // file order.
                Func<Microsoft.DirectX.Vector3> ReadVector = () => new Microsoft.DirectX.Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // Scales three 0–1 floats by 255 and truncates them, so 0.8 gives 204, and alpha
                // is 255. A component above 1, such as 1.01 giving 257, makes Color.FromArgb throw
                // ArgumentException.
                Func<Color> ReadColor = () => Color.FromArgb((int)(br.ReadSingle() * 255), (int)(br.ReadSingle() * 255), (int)(br.ReadSingle() * 255));
                int i, j;

                //ヘッダー
                PMDh.ID = ReadName(3);
                // The version value is stored but never checked, so a file in any layout is read
                // as this one.
                PMDh.vNum = br.ReadSingle();
                PMDh.ModelName = ReadName(20);
                PMDh.CopyRight = ReadName(256);

                //頂点
                PMDv.nPoints = (int)br.ReadUInt32();
                // The count is read as unsigned and cast to int. Every vertex array below is sized
                // from it.
                PMDv.OriginalVertex = new CustomVertex.PositionNormalTextured[PMDv.nPoints];
                PMDv.UserVertex = new CustomVertex.PositionNormalTextured[PMDv.nPoints];
                PMDv.UserVertex2 = new CustomVertex.PositionNormalTextured[PMDv.nPoints];
                PMDv.Bone1Num = new short[PMDv.nPoints];
                PMDv.Bone2Num = new short[PMDv.nPoints];
                PMDv.BoneWeight = new byte[PMDv.nPoints];
                PMDv.EdgeFlag = new byte[PMDv.nPoints];
                for (i = 0; i < PMDv.nPoints; i++)
                {
                    // Fields are read in record order: position, normal, u, v, two bone numbers,
                    // weight, edge flag. Only the position is scaled.
                    PMDv.OriginalVertex[i].Position = Zoom * ReadVector();
                    PMDv.OriginalVertex[i].Normal = ReadVector();
                    PMDv.OriginalVertex[i].Tu = br.ReadSingle();
                    PMDv.OriginalVertex[i].Tv = br.ReadSingle();
                    PMDv.Bone1Num[i] = br.ReadInt16();
                    PMDv.Bone2Num[i] = br.ReadInt16();
                    PMDv.BoneWeight[i] = br.ReadByte();
                    PMDv.EdgeFlag[i] = br.ReadByte();
                }

                //インデックス
                PMDi.nIndex = (int)br.ReadUInt32();
                // Integer division, so 300 indices give 100 triangles.
                PMDi.nPolygons = PMDi.nIndex / 3;
                PMDi.IndexBuffer = new short[PMDi.nIndex];
                for (i = 0; i < PMDi.nIndex; i++)
                {
                    PMDi.IndexBuffer[i] = br.ReadInt16();
                }

                //材質
                PMDm.nMaterial = (int)br.ReadUInt32();
                // Each material record holds diffuse RGB, alpha, specular power, specular RGB,
                // ambient RGB, toon byte, edge byte, index count and a 20-byte texture name.
                PMDm.Material = new Material[PMDm.nMaterial];
                PMDm.ToonIndex = new byte[PMDm.nMaterial];
                PMDm.EdgeFlag = new byte[PMDm.nMaterial];
                PMDm.nPoints = new int[PMDm.nMaterial];
                PMDm.TextureFileName = new string[PMDm.nMaterial];
                PMDm.SphereMap = new bool[PMDm.nMaterial];
                PMDm.SphereFlag = false;
                for (i = 0; i < PMDm.nMaterial; i++)
                {
                    Color diffuse = ReadColor();
                    // ReadColor takes only the RGB part, so the next float is the alpha.
                    // FromArgb(alpha, diffuse) replaces the alpha: 1.0 gives 255 and 0.5 gives
                    // 127.
                    PMDm.Material[i].Diffuse = Color.FromArgb((int)(br.ReadSingle() * 255), diffuse);
                    PMDm.Material[i].SpecularSharpness = br.ReadSingle();
                    PMDm.Material[i].Specular = ReadColor();
                    PMDm.Material[i].Ambient = ReadColor();
                    PMDm.ToonIndex[i] = br.ReadByte();
                    PMDm.EdgeFlag[i] = br.ReadByte();
                    PMDm.nPoints[i] = (int)br.ReadUInt32();
                    string name = ReadName(20);
                    // An empty name stays "" so it can still mark the material as untextured.
                    PMDm.TextureFileName[i] = (name == "") ? "" : PMDPath + name;
                    // Chosen by file extension only, and an empty name gives false.
                    PMDm.SphereMap[i] = name.EndsWith(".sph");
                    PMDm.SphereFlag |= PMDm.SphereMap[i];
                }

                //ボーン
                PMDb.nBone = br.ReadInt16();
                // The bone count is signed 16-bit. A negative count makes these allocations throw
                // OverflowException.
                PMDb.BoneName = new string[PMDb.nBone];
                PMDb.ParentBoneIndex = new short[PMDb.nBone];
                PMDb.ChildBoneIndex = new short[PMDb.nBone];
                PMDb.BoneType = new byte[PMDb.nBone];
                PMDb.Dummy = new short[PMDb.nBone];
                PMDb.BoneHead = new Microsoft.DirectX.Vector3[PMDb.nBone];
                for (i = 0; i < PMDb.nBone; i++)
                {
                    PMDb.BoneName[i] = ReadName(20);
                    PMDb.ParentBoneIndex[i] = br.ReadInt16();
                    PMDb.ChildBoneIndex[i] = br.ReadInt16();
                    PMDb.BoneType[i] = br.ReadByte();
                    // Read only to keep the following fields aligned.
                    PMDb.Dummy[i] = br.ReadInt16();
                    PMDb.BoneHead[i] = Zoom * ReadVector();
                }

                //IKボーン
                PMDIKb.nIKBone = br.ReadInt16();
                PMDIKb.IKBoneIndex = new short[PMDIKb.nIKBone];
                PMDIKb.IKTargetBoneIndex = new short[PMDIKb.nIKBone];
                PMDIKb.IKChainLength = new byte[PMDIKb.nIKBone];
                PMDIKb.Iterations = new short[PMDIKb.nIKBone];
                PMDIKb.ControlWeight = new float[PMDIKb.nIKBone];
                PMDIKb.IKChildBoneIndex = new PMD_IKChain[PMDIKb.nIKBone];
                for (i = 0; i < PMDIKb.nIKBone; i++)
                {
                    PMDIKb.IKBoneIndex[i] = br.ReadInt16();
                    PMDIKb.IKTargetBoneIndex[i] = br.ReadInt16();
                    PMDIKb.IKChainLength[i] = br.ReadByte();
                    PMDIKb.Iterations[i] = br.ReadInt16();
                    PMDIKb.ControlWeight[i] = br.ReadSingle();
                    // The chain array is sized from the byte just read, so a chain holds 0 to 255
                    // bone numbers.
                    PMDIKb.IKChildBoneIndex[i].Index = new short[PMDIKb.IKChainLength[i]];
                    for (j = 0; j < PMDIKb.IKChainLength[i]; j++)
                    {
                        PMDIKb.IKChildBoneIndex[i].Index[j] = br.ReadInt16();
                    }
                }

                //表情（0番はbase）
                PMDs.nSkin = br.ReadInt16();
                // Entry 0 is the base morph. Each entry holds a name, a point count, a type byte,
                // then pairs of a 32-bit index and a scaled vector.
                PMDs.SkinName = new string[PMDs.nSkin];
                PMDs.nSkinPoints = new int[PMDs.nSkin];
                PMDs.SkinType = new byte[PMDs.nSkin];
                PMDs.SkinPointVector = new PMD_Vectors[PMDs.nSkin];
                PMDs.SkinEffect = new float[PMDs.nSkin];
                for (i = 0; i < PMDs.nSkin; i++)
                {
                    PMDs.SkinName[i] = ReadName(20);
                    PMDs.nSkinPoints[i] = (int)br.ReadUInt32();
                    PMDs.SkinType[i] = br.ReadByte();
                    PMDs.SkinPointVector[i].Index = new int[PMDs.nSkinPoints[i]];
                    PMDs.SkinPointVector[i].Position = new Microsoft.DirectX.Vector3[PMDs.nSkinPoints[i]];
                    for (j = 0; j < PMDs.nSkinPoints[i]; j++)
                    {
                        PMDs.SkinPointVector[i].Index[j] = (int)br.ReadUInt32();
                        PMDs.SkinPointVector[i].Position[j] = Zoom * ReadVector();
                    }
                }
                // The working set gets its own copy of the base's vertex numbers, and a
                // zero-filled position array that InitializeFacialExpression fills. The model
                // needs at least the base entry: when nSkin is 0, this line throws
                // IndexOutOfRangeException.
                PMDs.SkinSetData.Index = (int[])PMDs.SkinPointVector[0].Index.Clone();
                PMDs.SkinSetData.Position = new Microsoft.DirectX.Vector3[PMDs.nSkinPoints[0]];
            }
        }

        public string TextBuffer;

        //表情アニメーション（強度0～1）
        public void InitializeFacialExpression()
        {
            for (int i = 0; i < PMDs.nSkinPoints[0]; i++)
            {
                PMDs.SkinSetData.Position[i] = PMDs.SkinPointVector[0].Position[i];
            }
        }

        /// <summary>
        /// Searches names from entry 1 on, so "base" is never matched. When several entries share a
        /// name, the last one wins. An unknown name leaves n at 0, and nothing changes.
        /// </summary>
        public void SetFacialExpression(String SkinName, float SkinEffect)
        {
            int n = 0;
            //表情番号探し（配列0="base", そので1～からスタート）
            for (int x = 1; x < PMDs.nSkin; x++)
            {
                if (PMDs.SkinName[x] == SkinName)
                {
                    n = x;  //表情番号
                }
            }
            //頂点番号の探索とセット（表情0はbaseなので番号1~からスタート）
            if (n != 0)
            {
                for (int i = 0; i < PMDs.nSkinPoints[n]; i++)
                {
                    // Offsets are added, so several morphs stack. An effect of 0.4 on an offset of
                    // (0, 2, 0) adds (0, 0.8, 0) to that slot.
                    PMDs.SkinSetData.Position[PMDs.SkinPointVector[n].Index[i]] += SkinEffect * PMDs.SkinPointVector[n].Position[i];
                }
            }
        }
        public void SetFacialExpression(int SkinNumber, float SkinEffect)
        {
            int i;
            // Numbers of 0 or below, and numbers of nSkin or above, do nothing. MainLoop depends
            // on this when SkinNumber equals nSkin.
            if ((SkinNumber > 0) && (SkinNumber < PMDs.nSkin))
            {
                for (i = 0; i < PMDs.nSkinPoints[SkinNumber]; i++)
                {
                    PMDs.SkinSetData.Position[PMDs.SkinPointVector[SkinNumber].Index[i]] += SkinEffect * PMDs.SkinPointVector[SkinNumber].Position[i];
                }
            }
        }
        /// <summary>
        /// Writes the working positions into OriginalVertex at the base's vertex numbers. Only
        /// those vertices change, and MainLoop's per-frame copy then carries them to the GPU.
        /// </summary>
        public void TransferFacialExpression()
        {
            for (int i = 0; i < PMDs.nSkinPoints[0]; i++)
            {
                // SkinSetData.Index holds vertex numbers, while the loop counter addresses slots
                // of the working set.
                PMDv.OriginalVertex[PMDs.SkinSetData.Index[i]].Position = PMDs.SkinSetData.Position[i];
            }
        }
        /*-------------------------------------------------------*/

        // キャプチャした際のハンドル関数
        public void OnBuffer(CaptureDevice i_sender, double i_sample_time, IntPtr i_buffer, int i_buffer_len)
        {
            // Reuses one result object each frame instead of allocating, and it is written only
            // inside the lock below.
            NyARTransMatResult nyar_transmat = __OnBuffer_nyar_transmat;
            bool is_marker_enable;
            // Shares this lock with MainLoop and Dispose, so the surface, the found flag and the
            // pose are updated as one set.
            lock (this)
            {
                // Points the raster at the capture buffer, using the device's vertical-flip
                // setting.
                _raster.setBuffer(i_buffer, i_sender.video_vertical_flip);
                //クリップエリア付きで解析
                is_marker_enable = _ar.detectMarkerLite(_raster, 120);
                if (is_marker_enable)
                {
                    //取れた値をd3d用に変更
                    _ar.getTransmationMatrix(nyar_transmat);
                    // The pose changes only on detection, so a lost marker keeps the last pose.
                    // MainLoop checks the flag before using it.
                    _utils.toD3dMatrix(nyar_transmat, ref _trans_mat);
                }
                //ラスタをサーフェイスに焼く
                _is_marker_enable = is_marker_enable;
                // Copies this frame into the surface, which MainLoop stretches onto the back
                // buffer as the background.
                _surface.CopyFromXRGB32(_raster);
            }
            return;
        }

        // キャプチャ開始
        public void StartCap()
        {
            // _cap is assigned in InitializeApplication, so this needs InitializeApplication to
            // have run first.
            _cap.StartCapture();
        }
        // キャプチャ終了処理
        public void StopCap()
        {
            _cap.StopCapture();
        }

        private Device _device = null;
        private NyARToolkitCSUtils.Capture.CaptureDevice _cap;
        private NyARSingleDetectMarker _ar;
        /// <summary>
        /// Preallocated for OnBuffer.
        /// </summary>
        private NyARTransMatResult __OnBuffer_nyar_transmat = new NyARTransMatResult();
        private DsBGRX32Raster _raster;
        private NyARD3dUtil _utils;

        //d3d用データ
        private NyARSurface_XRGB32 _surface;
        /// <summary>
        /// Written by OnBuffer and read by MainLoop, always under lock(this).
        /// </summary>
        private bool _is_marker_enable;
        /// <summary>
        /// Marker pose in Direct3D form. MainLoop uses it as the last factor of the world matrix.
        /// </summary>
        private Matrix _trans_mat;

        private VertexBuffer _vertexBuffer = null;
        private IndexBuffer _indexBuffer = null;
        /// <summary>
        /// In degrees, and goes up by 2 per drawn frame, so one full turn takes 180 frames.
        /// </summary>
        private float angle = 0.0f;
        private float SkinEffect = 0.0f;
        /// <summary>
        /// Starts at 1 to skip the base morph, and goes up by one each full turn.
        /// </summary>
        private int SkinNumber = 1;

        /// <summary>
        /// Sets the window size, the requested capture size, the camera-parameter rescale and the
        /// video surface size.
        /// </summary>
        const int SCREEN_WIDTH = 640;
        const int SCREEN_HEIGHT = 480;
        const string AR_CODE_FILE = "../../AR_Data/patt.hiro";     // AR識別コードファイルへのパス
        const string AR_CAMERA_FILE = "../../AR_Data/camera_para.dat";   //パラメータファイルへのパス

        /// <summary>
        /// Tries three device types in turn: hardware with hardware vertex processing, hardware
        /// with software vertex processing, then the reference rasterizer. Each failure is written
        /// with Debug.WriteLine, and the exception from the last try propagates to the caller.
        /// </summary>
        private Device PrepareD3dDevice(System.Windows.Forms.Control i_window)
        {
            //パラメータに環境値を設定
            PresentParameters pp = new PresentParameters();
            pp.Windowed = true;
            pp.SwapEffect = SwapEffect.Flip;
            // X8R8G8B8 is the same XRGB layout as the video surface that gets stretched onto the
            // back buffer.
            pp.BackBufferFormat = Format.X8R8G8B8;
            pp.BackBufferCount = 1;
            // The depth buffer is created automatically because MainLoop enables Z testing and
            // clears the Z buffer every frame.
            pp.EnableAutoDepthStencil = true;
            pp.AutoDepthStencilFormat = DepthFormat.D16;

            // FpuPreserve stops Direct3D from lowering floating-point precision, which the .NET
            // math in this process relies on.
            CreateFlags cf = CreateFlags.FpuPreserve;
            try
            {
                //HAL(hardware TnL)で初期化
                return new Device(0, DeviceType.Hardware, i_window.Handle, cf | CreateFlags.HardwareVertexProcessing, pp);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
                try
                {
                    //HAL(software TnL)で初期化
                    return new Device(0, DeviceType.Hardware, i_window.Handle, cf | CreateFlags.SoftwareVertexProcessing, pp);
                }
                catch (Exception e2)
                {
                    System.Diagnostics.Debug.WriteLine(e2.ToString());
                    try
                    {
                        //REFで初期化（デバックだけ）
                        return new Device(0, DeviceType.Reference, i_window.Handle, cf | CreateFlags.SoftwareVertexProcessing, pp);
                    }
                    catch (Exception e3)
                    {
                        //全部ダメならあきらめる。
                        throw e3;
                    }
                }
            }
        }
        /* ---------------------------------------------------------------- */
        //生成処理

        public bool InitializeApplication(Form1 topLevelForm, CaptureDevice i_cap_device)
        {
            //ウィンドウサイズを設定した後に、キャプチャを用意する。
            topLevelForm.ClientSize = new Size(SCREEN_WIDTH, SCREEN_HEIGHT);

            //キャプチャ準備
            i_cap_device.SetCaptureListener(this);
            // The listener is registered before capture is prepared, so no frame can arrive
            // without a handler.
            i_cap_device.PrepareCapture(SCREEN_WIDTH, SCREEN_HEIGHT, 15);
            // Keeps the device for StartCap and StopCap. The raster below uses the device's actual
            // video size, with a row stride of width × bits / 8 bytes, for example 640 × 32 / 8 =
            // 2560.
            _cap = i_cap_device;
            //マーカー取得用ラスタ

            _raster = new DsBGRX32Raster(
                i_cap_device.video_width,
                i_cap_device.video_height,
                i_cap_device.video_width * i_cap_device.video_bit_count / 8);


            //ARToolkitパラメータの初期化
            NyARParam ar_param = new NyARParam();
            // Camera parameters are rescaled to 640×480, so the projection and viewport below both
            // match the screen.
            ar_param.loadARParamFromFile(AR_CAMERA_FILE);
            ar_param.changeScreenSize(SCREEN_WIDTH, SCREEN_HEIGHT);
            // The pattern file is loaded into a 16×16 code.
            NyARCode ar_code = new NyARCode(16, 16);
            ar_code.loadARPattFromFile(AR_CODE_FILE);



            //判定オブジェクトの作成
            _ar = new NyARSingleDetectMarker(ar_param, ar_code, 80.0, _raster.getBufferType(), 2);
            // Converts NyAR matrices into Direct3D matrices, both for the per-frame pose and for
            // the projection.
            _utils = new NyARD3dUtil();


            _ar.setContinueMode(true);

            //描画環境の作成

            _device = PrepareD3dDevice(topLevelForm);


            //Direct3Dの環境を設定

            _device.RenderState.ZBufferEnable = true;                                                                                  // デプスポリゴンする?（する=有効)
            // LessEqual lets a fragment at equal depth pass, and depth is cleared to 1 every
            // frame.
            _device.RenderState.ZBufferFunction = Microsoft.DirectX.Direct3D.Compare.LessEqual;            // Zバッファリングのアルゴリズムを指示。
            _device.RenderState.Lighting = true;                                                                                       // 光源処理する?（する=有効)

            _device.Lights[0].Type = LightType.Directional;
            _device.Lights[0].Ambient = Color.FromArgb(255, 200, 200, 200);
            _device.Lights[0].Diffuse = Color.White;
            // Equal components make a vector of unit length, since 3 × 0.57735² ≈ 1.
            _device.Lights[0].Direction = new Microsoft.DirectX.Vector3(-0.57735f, -0.57735f, -0.57735f);
            _device.Lights[0].Enabled = true;
            // The int overload reads this as RGB 32, 32, 32.
            _device.RenderState.Ambient = Color.FromArgb(0x202020);

            // モデルビュー変換行列の設定
            _device.Transform.View = Matrix.LookAtLH(new Microsoft.DirectX.Vector3(0.0f, 0.0f, 0.0f),        //カメラの視点の位置       
                                                  new Microsoft.DirectX.Vector3(0.0f, 0.0f, 1.0f),        //カメラの視線の方向（観察対象）
                                                  new Microsoft.DirectX.Vector3(0.0f, 1.0f, 0.0f));       //カメラの上方向ベクトル
            //Projection matrixを設定
            Matrix mat = new Matrix();
            // LookAtLH from the origin toward +Z with +Y up gives the identity view. The marker
            // pose used as the world matrix therefore maps the model straight into camera space
            // for this camera-derived projection.
            _utils.toCameraFrustumRH(ar_param, ref mat);
            _device.Transform.Projection = mat;

            //Viewportを設定
            Viewport viewport = new Viewport();
            viewport.X = 0;
            viewport.Y = 0;
            // Taken from the rescaled parameters, so it is 640×480. MaxZ of 1 matches the depth
            // clear value.
            viewport.Height = ar_param.getScreenSize().h;
            viewport.Width = ar_param.getScreenSize().w;
            viewport.MaxZ = 1.0f;
            _device.Viewport = viewport;

            //PMD周りの初期化

            //頂点バッファ作成
            _vertexBuffer = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), PMDv.nPoints,       //バッファサイズ
                                            _device, Usage.None,
                                            CustomVertex.PositionNormalTextured.Format, Pool.Managed);

            //インデックスバッファ
            _indexBuffer = new IndexBuffer(_device, PMDi.nPolygons * 3 * 2, Usage.WriteOnly, Pool.Managed, true);
            // Holds nPolygons × 3 indices of two bytes each, so 300 indices take 600 bytes. The
            // index data never changes, so it is written once here. Pool.Managed keeps a copy that
            // Direct3D can restore.
            using (GraphicsStream gs1 = _indexBuffer.Lock(0, 0, 0))
            {
                gs1.Write(PMDi.IndexBuffer);          // 値を書き込みます
                _indexBuffer.Unlock();
            }

            // Parallel to the materials. A texture that fails to load throws, which aborts
            // initialization.
            PMDm.Texture = new Texture[PMDm.nMaterial];
            for (int i = 0; i < PMDm.nMaterial; i++)
            {
                if (PMDm.TextureFileName[i] != "")
                {
                    PMDm.Texture[i] = TextureLoader.FromFile(_device, PMDm.TextureFileName[i]);
                }
                else
                {
                    PMDm.Texture[i] = null;
                }
            }


            // Same size as the screen rectangle that MainLoop stretches from it.
            _surface = new NyARSurface_XRGB32(_device, SCREEN_WIDTH, SCREEN_HEIGHT);
            // MainLoop shows only the video until the first frame in which a marker is found.
            _is_marker_enable = false;

            // The only return, so failures reach the caller as exceptions.
            return true;
        }


        /// <summary>
        /// Draws one frame with the whole body under the lock, so OnBuffer cannot change the
        /// surface or pose in the middle of drawing.
        /// </summary>
        public void MainLoop()
        {
            lock (this)
            {
                //再描画用のサーフェイスを作る。
                Surface back_buffer = _device.GetBackBuffer(0, 0, BackBufferType.Mono);

                Rectangle screen = new Rectangle(0, 0, SCREEN_WIDTH, SCREEN_HEIGHT);
                // Done before BeginScene. Clear below touches only the Z buffer, so this video
                // stays as the background and the DarkBlue color is never applied.
                _device.StretchRectangle(_surface.d3d_surface, screen, back_buffer, screen, TextureFilter.None);
                _device.BeginScene();
                _device.Clear(ClearFlags.ZBuffer, Color.DarkBlue, 1, 0);


                // The model is drawn only when this frame found the marker and the detector's
                // confidence is above 0.4.
                if (_is_marker_enable && _ar.getConfidence() > 0.4)
                {
                    _device.SetStreamSource(0, _vertexBuffer, 0);
                    _device.VertexFormat = CustomVertex.PositionNormalTextured.Format;
                    _device.Indices = _indexBuffer;
                    //レンダリングステートの設定

                    //ここから照明をオン
                    _device.RenderState.Lighting = true;
                    _device.Lights[0].Enabled = true;
                    // With culling off, both sides of every triangle are drawn.
                    _device.RenderState.CullMode = Cull.None;


                    //描画（ループ）

                    int i, j, k, l;
                    Matrix move, rotate;

                    // Moves the model 250 units down Y in model space, before the rotation and
                    // pose are applied.
                    move = Matrix.Translation(0.00f, -250.0f, 0.00f);
                    // Turns degrees into radians for a yaw about Y, so angle 90 gives about
                    // 1.5708.
                    rotate = Matrix.RotationYawPitchRoll(angle / 180.0f * 3.141592f, 0, 0);
                    angle += 2.0f;
                    if (angle >= 360)
                    {
                        angle = 0.0f;
                        SkinNumber++;
                        // The clamp stops SkinNumber at nSkin. With nSkin = 5, morphs 1 to 4 each
                        // show for one turn, and from then on the else branch runs every frame.
                        if (SkinNumber >= PMDs.nSkin)
                        { SkinNumber = PMDs.nSkin; }
                    }
                    // The integer modulo is taken before the division, so the effect ramps 0 to
                    // about 0.99 while angle runs 0 to 178. For example, angle = 90 gives 0.5. At
                    // 180 it drops back to 0, it holds 0 through 270, and it holds 1 after that
                    // until the turn restarts.
                    SkinEffect = (int)angle % 180 / 180.0f;
                    if ((angle > 180) && (angle <= 270))
                    { SkinEffect = 0.0f; }
                    if ((angle > 270) && (angle <= 360))
                    { SkinEffect = 1.0f; }
                    // Resets the working positions, so only this frame's morphs are applied.
                    InitializeFacialExpression();
                    if (SkinNumber < PMDs.nSkin)
                    {
                        // Direct3D multiplies row vectors, so the move is applied first and the
                        // marker pose last. In this branch the model does not turn, and one morph
                        // plays at SkinEffect.
                        move = move * _trans_mat;
                        SetFacialExpression(SkinNumber, SkinEffect);
                    }
                    else
                    {
                        // The translation runs only along Y, so rotating about Y after it has the
                        // same effect as rotating before it.
                        move = move * rotate * _trans_mat;

                        SkinEffect = 0.4f;
                        // The three morphs stack with fixed weights. A name missing from the file
                        // adds nothing.
                        SetFacialExpression("にこり", SkinEffect);
                        SkinEffect = 1.0f;
                        SetFacialExpression("笑い", SkinEffect);
                        SkinEffect = 0.35f;
                        SetFacialExpression("あ", SkinEffect);

                    }
                    TransferFacialExpression();

                    // Copies all four vertex fields, so UserVertex gets the morphed positions
                    // every frame.
                    for (i = 0; i < PMDv.nPoints; i++)
                    {
                        PMDv.UserVertex[i].Position = PMDv.OriginalVertex[i].Position;
                        PMDv.UserVertex[i].Normal = PMDv.OriginalVertex[i].Normal;
                        PMDv.UserVertex[i].Tu = PMDv.OriginalVertex[i].Tu;
                        PMDv.UserVertex[i].Tv = PMDv.OriginalVertex[i].Tv;
                    }

                    // Set before the branch because case 2 reads the world matrix back with
                    // GetTransform.
                    _device.SetTransform(TransformType.World, move);

                    if (PMDm.SphereFlag)
                    {
                        for (i = 0; i < PMDv.nPoints; i++)
                        {
                            // Starts as a full copy, so vertices that sphere mapping doesn't touch
                            // keep their file texture coordinates.
                            PMDv.UserVertex2[i] = PMDv.UserVertex[i];
                        }


                        // j is the first index of the current material in the index buffer, and l
                        // is its index count.
                        j = 0;
                        for (i = 0; i < PMDm.nMaterial; i++)
                        {
                            _device.Material = PMDm.Material[i];
                            l = PMDm.nPoints[i];

                            _device.SetTexture(0, null);
                            // k picks the case: 0 for no texture, 1 for an ordinary texture, 2 for
                            // a sphere texture.
                            k = 0;
                            if (PMDm.TextureFileName[i] != "")
                            {
                                k = 1;
                                if (PMDm.SphereMap[i])
                                {
                                    k = 2;
                                }
                            }
                            switch (k)
                            {
                                case 0:
                                    _device.SetTexture(0, null);
                                    using (GraphicsStream gs2 = _vertexBuffer.Lock(0, 0, 0))
                                    {
                                        // Non-sphere materials upload UserVertex again, which
                                        // undoes the sphere coordinates an earlier material put in
                                        // the buffer.
                                        gs2.Write(PMDv.UserVertex);
                                        _vertexBuffer.Unlock();
                                    }
                                    break;
                                case 1:
                                    _device.SetTexture(0, PMDm.Texture[i]);
                                    using (GraphicsStream gs2 = _vertexBuffer.Lock(0, 0, 0))
                                    {
                                        gs2.Write(PMDv.UserVertex);
                                        _vertexBuffer.Unlock();
                                    }
                                    break;
                                case 2:
                                    _device.SetTexture(0, PMDm.Texture[i]);
                                    Matrix view = _device.GetTransform(TransformType.View);
                                    Matrix world = _device.GetTransform(TransformType.World);
                                    Matrix worldView = world * view;
                                    // Each group is one column of the upper 3×3 of worldView. The
                                    // dot products below give the normal's transformed x, y and z
                                    // as a row vector times the matrix.
                                    float m0 = worldView.M11, m3 = worldView.M21, m6 = worldView.M31;
                                    float m1 = worldView.M12, m4 = worldView.M22, m7 = worldView.M32;
                                    float m2 = worldView.M13, m5 = worldView.M23, m8 = worldView.M33;

                                    // Only the vertices of this material's triangles are sphere-mapped;
                                    // its index range runs from j for l positions, and the index buffer
                                    // gives the vertex number kk at each position.
                                    for (k = j; k < j + l; k++)
                                    {
                                        int kk = PMDi.IndexBuffer[k];
                                        float nx = PMDv.UserVertex[kk].Normal.X;
                                        float ny = PMDv.UserVertex[kk].Normal.Y;
                                        float nz = PMDv.UserVertex[kk].Normal.Z;
                                        // New coordinates are written only when the transformed
                                        // normal's z is positive. All other vertices keep the
                                        // coordinates copied from UserVertex.
                                        if ((nx * m2 + ny * m5 + nz * m8) > 0.0f)
                                        {
                                            // Maps transformed x and y from −1..1 onto 0..1, with
                                            // v flipped. A normal turned to (0, 0, 1) gives (0.5,
                                            // 0.5), and one turned to (1, 0, 0) gives (1, 0.5).
                                            PMDv.UserVertex2[kk].Tu = 0.5f * (1.0f + (nx * m0 + ny * m3 + nz * m6));
                                            PMDv.UserVertex2[kk].Tv = 0.5f * (1.0f - (nx * m1 + ny * m4 + nz * m7));
                                        }
                                    }
                                    using (GraphicsStream gs2 = _vertexBuffer.Lock(0, 0, 0))
                                    {
                                        gs2.Write(PMDv.UserVertex2);
                                        _vertexBuffer.Unlock();
                                    }
                                    break;

                            }
                            // Draws l / 3 triangles starting at index j, and lets each call use
                            // the whole vertex range. For l = 600, that is 200 triangles, and j
                            // then moves forward 600.
                            _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, PMDv.nPoints, j, l / 3);
                            j += l;
                        }

                    }
                    else
                    {
                        // With no sphere material, the vertices are uploaded once and every
                        // material draws from the same buffer.
                        using (GraphicsStream gs2 = _vertexBuffer.Lock(0, 0, 0))
                        {
                            gs2.Write(PMDv.UserVertex);
                            _vertexBuffer.Unlock();
                        }
                        j = 0;
                        for (i = 0; i < PMDm.nMaterial; i++)
                        {
                            _device.Material = PMDm.Material[i];
                            l = PMDm.nPoints[i];

                            if (PMDm.TextureFileName[i] != "")
                            {
                                _device.SetTexture(0, PMDm.Texture[i]);
                            }
                            else
                            {
                                // Clearing the texture stops an untextured material from using the
                                // previous material's texture.
                                _device.SetTexture(0, null);
                            }
                            _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, PMDv.nPoints, j, l / 3);
                            j += l;
                        }
                    }
                }

                // EndScene and Present run even when no model was drawn, so the video is still
                // shown.
                _device.EndScene();
                _device.Present();

            }
            return;
        }

        /* 終了処理    */
        public void Dispose()
        {
            // Takes the same lock as OnBuffer and MainLoop, so resources are not freed while
            // either one is inside. The buffers and surface are freed before the device they were
            // created on.
            lock (this)
            {
                if (_vertexBuffer != null) { _vertexBuffer.Dispose(); }
                if (_indexBuffer != null) { _indexBuffer.Dispose(); }
                if (_surface != null) { _surface.Dispose(); }
                if (_device != null) { _device.Dispose(); }
            }

        }

    }
}

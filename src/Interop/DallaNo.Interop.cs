using Microsoft.Xna.Framework;
using System;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DallaNo.Interop
{
    /// <summary>
    /// Values are stored as bytes; keep each below 256 so it still fits.
    /// </summary>
    public enum eSourceFilter : byte
    {
        Default = 0,
        MouseInput = 1,
        Printing = 2,
    }
    /// <summary>
    /// Backed by a byte, so any value kept here must stay within 0..255.
    /// </summary>
    public enum eSourceComponent : byte
    {
        Native = 0,
        Managed = 1,
        Printer = 2,
    }
    enum eModelColors
    {
        Normal = 0,
        MouseHover,
        Selected,
    }
    /// <summary>
    /// Marshalled as a byte; the numeric values are part of the native contract, so existing
    /// members must keep their numbers.
    /// </summary>
    enum eMeshUnits : byte
    {
        Unknown = 0,
        Mm = 1,
        Cm = 2,
        m = 3,
        Inch = 4,
    }
    /// <summary>
    /// Values are returned across the interop boundary, so the numbers must not be renumbered.
    /// </summary>
    enum ePickResult
    {
        PickedNothing = 0,
        PickedModel = 1,
        PickedSupport = 2,
    }

    /// <summary>
    /// The GUID and IUnknown layout must match the native object; methods are called by vtable
    /// slot, so their order here must not change.
    /// </summary>
    [Guid("3f501f82-68dd-4092-b907-a2bd1f6db312"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface iWELLEVIOApp
    {
        void getModelConfig(out ModelConfig cfg);

        /// <summary>
        /// Updates colors of the base model
        /// </summary>
        void updateModelColors(IStreamForRead baseStl);

        /// <summary>
        /// With PreserveSig the HRESULT comes back as the return value instead of being thrown, so
        /// callers must check it themselves.
        /// </summary>
        [PreserveSig]
        int loadBaseModelImpl(IStreamForRead baseStl);

        /// <param name="hwnd">Any window that has correct physical-to-virtual pixel ratio at the moment of a call; is used to create the D3D swap chain, and in some cases is used to sort out surface dpi setting</param>
        iRenderView createRenderView(IntPtr hwnd);

        /// <summary>
        /// The flags enum is marshalled as a single unsigned byte, so its values must fit in
        /// 0..255.
        /// </summary>
        [PreserveSig]
        int loadModel([MarshalAs(UnmanagedType.LPWStr), In] string path, [MarshalAs(UnmanagedType.U1), In] eLoadModelFlags flags, [MarshalAs(UnmanagedType.FunctionPtr), In] ProgressDelegate progress, out iModel model);

        /// <summary>
        /// The callback is passed as a raw function pointer, so the delegate must stay referenced
        /// for as long as native code may call it.
        /// </summary>
        [PreserveSig]
        int loadRawModel(IStreamForRead stm, [MarshalAs(UnmanagedType.LPWStr), In] string path, [MarshalAs(UnmanagedType.FunctionPtr), In] ProgressDelegate progress, out iModel model);
    }

    /// <summary>
    /// Vtable order is fixed by the native side; add new methods only at the end.
    /// </summary>
    [Guid("f799bd31-5be0-43d3-8f3e-af62d71a0b2e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface iModel
    {

        void GetFullPath([MarshalAs(UnmanagedType.BStr)] out string path);

        void GetStlProperties(out double pAutoScale, out eMeshUnits units);

        void GetCenterOfMass(out Vector3 pCenter);

        void GetLowestPoint([In] ref Matrix mRotate, out Vector3 pLowestPoint);

        void GetWorldTransform(out Matrix mat);

        void GetTransform(out Matrix mat);

        /// <summary>
        /// The returned HRESULT reports whether the transform was accepted, which matters when
        /// rejectIfOOB is true.
        /// </summary>
        [PreserveSig]
        int SetTransform([In] ref Matrix mat, [MarshalAs(UnmanagedType.Bool), In] bool rejectIfOOB);

        /// <summary>
        /// A bounding box of the mesh without transformations applied, i.e. a 3D model with non-random origin and not normalized.
        /// </summary>
        void GetRawBounds(out BoundingBox bbox);

        /// <summary>
        /// A bounding box of the mesh after all the transformations applied, i.e. a 3D model being moved/rotated around the scene. The origin (0, 0) for the X and Y axes of the model is its Center-of-Mass XY projection.
        /// </summary>
        void GetTransformedBounds(out BoundingBox bbox);

        void SetColors(eModelColors colors);

        void DropOnBasePlate();

        /// <summary>
        /// The progress delegate is passed as a function pointer and must be kept alive by the
        /// caller until the save returns.
        /// </summary>
        void SaveMesh(IStreamForWrite dest, [MarshalAs(UnmanagedType.FunctionPtr), In] ProgressDelegate progress);

        byte GetStencilValue();

        void GetInfo(out sModelInfo info);

        void Preview();

        void GenerateSupports();

        void RemoveSupports();
    }

    /// <summary>
    /// Vtable order must match the native render view; do not reorder or insert methods.
    /// </summary>
    [Guid("47c1c720-aa7b-48db-bc47-cd98b6c5c99e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface iRenderView
    {
        void SetPixelSize(int x, int y);

        /// <summary>
        /// Returns an HRESULT instead of throwing, so a failure is visible only through the return
        /// value.
        /// </summary>
        [PreserveSig]
        int SetFrontBufferAvailable([MarshalAs(UnmanagedType.Bool)] bool available);

        /// <summary>
        /// The surface pointer is only meaningful when the returned HRESULT indicates success.
        /// </summary>
        [PreserveSig]
        int GetBackBuffer(out IntPtr pSurface);

        [PreserveSig]
        int BeginRender();

        void GetFrame(out eFrameResult result);

        void GetViewTransforms(out Matrix world, out Matrix view, out Matrix proj);

        void SetViewTransforms([In] ref Matrix world, [In] ref Matrix view, [In] ref Matrix proj);

        /// <summary>
        /// Enumerates models in the current scene.
        /// </summary>
        void ListModels([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)] out iModel[] models);

        void AddModel(iModel model);

        void RemoveModel(iModel model);

        /// <summary>
        /// Places a model into a 3D scene in such a way, that it's lowest point's xy projection is in the center of the print area, and that the lowest point is up from the build plate at a given distance.
        /// </summary>
        /// <param name="model">The model to place</param>
        /// <param name="transform">New transformation matrix for the model</param>
        /// <param name="mmClearance">Distance from the model to the build plate</param>
        [PreserveSig]
        int AutoPositionModel(iModel model, out Matrix transform, float mmClearance);

        /// <summary>
        /// The size is passed by reference, so the struct layout must match what the native side
        /// expects.
        /// </summary>
        void SetWorkAreaSize([In] ref Vector3D vaSize);

        void GetModelsBounds(eBoundsFlags flags, out BoundingBox bbox);

        /// <summary>
        /// Desired lift height above build plate, in millimeters
        /// </summary>
        void GetHeightFromBuildPlate(out float mmHeight);

        void ShowSlice(float height, [MarshalAs(UnmanagedType.Bool)] bool cutBottomHalf, IStreamForWrite debugDump);

        void PickInitialize([MarshalAs(UnmanagedType.FunctionPtr), In] PickerDelegate sink);

        void PickSetPoint([In] ref CPoint pt);

        /// <summary>
        /// The parameters struct uses Pack = 1, so its field order and sizes must match the native
        /// definition byte for byte.
        /// </summary>
        void StartSlicing([In] ref sSlicingParams parameters, [MarshalAs(UnmanagedType.FunctionPtr), In] ProgressDelegate progress, IAwaiter awaiter, out ITask ppNewTask);

        [PreserveSig]
        int loadLayers(iLayersArchive archive, out iLayers ppRes);

        void FindUnsupportedAsync([In] ref sSupportParams parameters, [MarshalAs(UnmanagedType.BStr), In] string dbgDumpFolder, [MarshalAs(UnmanagedType.FunctionPtr), In] ProgressDelegate progress, IAwaiter awaiter, out ITask ppNewTask);

        void ShowUnsupported(iUnsupportedSet us);

        /// <summary>
        /// SizeParamIndex = 2 means the third argument, nSkipSupports, gives the number of bytes
        /// marshalled from pSkipSupports, so it must not exceed the array length.
        /// </summary>
        void BuildSupportsAsync(iUnsupportedSet us, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2), In] byte[] pSkipSupports, int nSkipSupports, [MarshalAs(UnmanagedType.FunctionPtr), In] ProgressDelegate progress, IAwaiter awaiter, out ITask ppNewTask);

        void ShowSupports();

        void FlushSupports();

        /// <summary>
        /// Tries to add or remove a manual support point.
        /// </summary>
        [PreserveSig]
        int ManualSupport([In] ref CPoint pt, eManualSupportAction action, [In] ref sSupportParams parameters, out eManualSupportResult result);

        [PreserveSig]
        int RingSupports([In] ref CPoint pt, [In] ref sRingSupportParams parameters, [MarshalAs(UnmanagedType.BStr), In] string dbgDumpFolder);

        [PreserveSig]
        int BasePlateLattice([In] ref sBaseLatticeParams parameters);

        iSupportsSet getSupports();

        /// <summary>
        /// SizeParamIndex = 2 tells the marshaller to take the element count of idRemap from
        /// idRemapLength.
        /// </summary>
        [PreserveSig]
        int loadSupportPoints(IStreamForRead stm, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2), In] UInt16[] idRemap, int idRemapLength, eLoadSupportFlags flags);
    }

    [Guid("dede8b05-2846-4187-ad3d-ed05b0e23a86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface iSupportsSet
    {
        /// <summary>
        /// skipModelId is a byte, so model ids on this path are limited to 0..255.
        /// </summary>
        void savePoints(IStreamForWrite stm, byte skipModelId, [MarshalAs(UnmanagedType.Bool)] out bool any);

        /// <summary>
        /// The third argument gives the number of bytes marshalled from modelsToRetainAll.
        /// </summary>
        void saveManualPoints(IStreamForWrite stm, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2), In] byte[] modelsToRetainAll, int nModelsToRetainAll, [MarshalAs(UnmanagedType.Bool)] out bool any);

        /// <summary>
        /// The ranges are returned as a raw pointer together with a count; the caller reads nRanges
        /// entries from pRanges.
        /// </summary>
        void getSupportTipsLayers(out int nRanges, out IntPtr pRanges);

        void getParameters(out sSupportParams parameters);
    }

    /// <summary>
    /// Pack = 4 and the field order set the binary layout shared with native code; cbStruct carries
    /// the struct size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct sLayersMetadata
    {
        public int cbStruct;
        public int width;
        public int height;
        public int totalLayers;
        public CPoint beginXy;
        public CPoint endXy;
        public int startLayer;
        public int endLayer;
        public Vector3D resolution;
        public Vector3D workAreaSize;
        public int nominalLayerMicrons;
        public int antiAliasing;
        public sVector3iScalar zeroVoxel;
    }

    /// <summary>
    /// Has no explicit layout, so the default sequential layout of three ints is used when
    /// marshalling.
    /// </summary>
    public struct sVector3iScalar
    {
        public int x;
        public int y;
        public int z;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct sFloatRange
    {
        public float from;
        public float to;
    }

    struct sModelInfo
    {
        public uint nTriangles;
    }

    enum eSupportTipSlicing : byte
    {
        OnlyTips = 0,
        IncludeBodies = 1,
    }

    /// <summary>
    /// Pack = 1 removes padding, so every field's size and order must match the native definition
    /// exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct sSlicingParams
    {
        /// <summary>
        /// Voxel XY, original Z, voxel Z
        /// </summary>
        public Vector3D resolution;

        /// <summary>
        /// From 1 to 1.7
        /// </summary>
        public double zScaleCompensation;

        /// <summary>
        /// Anti-aliasing sub-steps
        /// </summary>
        public byte aa;

        public eSupportTipSlicing supportTipSlicing;

        public sEdgeColors edges;

        public DistortionParams distortion;
    }

    /// <summary>
    /// Describes a span of count layers starting at first.
    /// </summary>
    struct sLayersRange
    {
        public int first;
        public int count;
    }

    /// <summary>
    /// Pack = 4 must match the native layout, and the two Vector4 fields follow the 4-byte
    /// constantColor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct sProjectorConfig
    {
        public uint constantColor;
        public Vector4 gradientDark;
        public Vector4 gradientLight;
    }

    /// <summary>
    /// Vtable order must match the native layers object.
    /// </summary>
    [Guid("e697525c-eb45-45cf-a75a-8bc01bdfae1a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface iLayers
    {

        void getMetadata(ref sLayersMetadata meta);

        iLayersView getView(bool forProjector);

        void setupProjector([In] ref sProjectorConfig config);

        void kompress([MarshalAs(UnmanagedType.FunctionPtr), In] ProgressDelegate progress);

        void save(iLayersArchive archive);
    }

    /// <summary>
    /// Vtable order must match the native archive object.
    /// </summary>
    [Guid("bd8b3590-f32d-4369-bf54-a5848e0ecada"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface iLayersArchive
    {
        void writeMetadata([In] ref sLayersMetadata metadata);

        /// <summary>
        /// SizeParamIndex = 3 takes the byte count of pData from cbData; kind is marshalled as one
        /// byte.
        /// </summary>
        void writeLayer(int nLayer, [MarshalAs(UnmanagedType.U1)] eFrameKind kind, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3), In] byte[] pData, int cbData);

        void readMetadata(ref sLayersMetadata metadata);

        /// <summary>
        /// Call this to size the buffer before readLayer; readLayer fills pData with cbData bytes,
        /// taking its size from the fourth argument.
        /// </summary>
        void readLayerSize(int nLayer, [MarshalAs(UnmanagedType.U1)] eFrameKind kind, out int pSize);

        void readLayer(int nLayer, [MarshalAs(UnmanagedType.U1)] eFrameKind kind, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3), Out] byte[] pData, int cbData);
    }

    interface iLayersReadProgress
    {
        void haveMetadata(ref sLayersMetadata metadata);

        void haveLayer(int nLayer, eFrameKind kind);
    }

    /// <summary>
    /// results of the slicing or layers preview
    /// </summary>
    [Guid("4691bad4-7ea1-443b-a088-169d54630418"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface iLayersView
    {
        void SetFrontBufferAvailable([MarshalAs(UnmanagedType.Bool)] bool available);

        /// <summary>
        /// may block if there is a render wip
        /// </summary>
        [PreserveSig]
        int GetBackBuffer(out IntPtr pSurface);

        [PreserveSig]
        int previewLayer(int layer, bool onlySupportTips);
    }

    interface iRenderViewThread
    {
        void setPixelSizeImpl(int x, int y);

        void setFrontBufferAvailableImpl(bool available);

        int GetBackBuffer(out IntPtr pSurface);

        int BeginRender();

        eFrameResult GetFrame();

        void PickSetPoint(CPoint pt);

        bool manualSupport(CPoint cp, eManualSupportAction act);

        void slicePreview(float height, bool cutBottomHalf, IStreamForWrite debugDump);
    }

    /// <summary>
    /// Vtable order must match the native serial port object.
    /// </summary>
    [Guid("2aee1342-d34c-4018-b469-c8388694b667"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface iSerialPort
    {
        void Close();

        /// <summary>
        /// Both strings cross the boundary as BSTRs; the reply is returned through recieve.
        /// </summary>
        void Command([MarshalAs(UnmanagedType.BStr)] string send, [MarshalAs(UnmanagedType.BStr)] out string recieve);
    }
}

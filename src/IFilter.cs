using System;
using System.Runtime.InteropServices;

namespace SolroNor.IFilter
{
    /// <summary>
    /// The Windows IFilter interface, up to the last member the program calls
    /// </summary>
    [ComImport]
    [Guid("89BCB740-6119-101A-BCB7-00DD010655AF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFilter
    {
        [PreserveSig]
        IFilterReturnCodes Init(UInt32 grfFlags, UInt32 cAttributes, IntPtr aAttributes, out UInt32 pFlags);

        [PreserveSig]
        IFilterReturnCodes GetChunk(out STAT_CHUNK pStat);

        [PreserveSig]
        IFilterReturnCodes GetText(ref UInt32 pcwcBuffer, IntPtr awcBuffer);
    }

    /// <summary>
    /// The chunk GetChunk describes
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct STAT_CHUNK
    {
        public UInt32 idChunk;
        public Int32 breakType;
        public CHUNKSTATE flags;
        public UInt32 locale;
        public Guid attributeGuidPropSet;
        public UInt32 attributeKind;
        public IntPtr attributePropIdOrName;
        public UInt32 idChunkSource;
        public UInt32 cwcStartSource;
        public UInt32 cwcLenSource;
    }

    /// <summary>
    /// What a chunk holds
    /// </summary>
    [Flags]
    public enum CHUNKSTATE
    {
        CHUNK_TEXT = 1
    }

    /// <summary>
    /// The HRESULTs an IFilter answers with
    /// </summary>
    public enum IFilterReturnCodes : uint
    {
        FILTER_E_END_OF_CHUNKS = 0x80041700,
        FILTER_E_NO_MORE_TEXT = 0x80041701,
        FILTER_S_LAST_TEXT = 0x00041709
    }
}

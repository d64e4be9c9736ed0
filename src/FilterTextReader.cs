using System;
using System.Runtime.InteropServices;
using System.IO;
using SolroNor;
using SolroNor.IFilter;

/// <summary>
/// This class allows you to read text contents from any type of file for which an IFilter exists
/// </summary>
[ComVisible(false)]
public sealed class FilterTextReader : TextReader
{
    private SolroNor.IFilter.IFilter ifilter;
    private bool finished = false;
    /// <summary>
    /// Describes the current chunk, from the last GetChunk call.
    /// </summary>
    private STAT_CHUNK chunkInfo;
    /// <summary>
    /// True while the current chunk is a text chunk that may still hold text.
    /// </summary>
    private bool gotTextLastTime = false;
    /// <summary>
    /// Characters fetched beyond the caller's count; the next Read returns them first.
    /// </summary>
    private char[] extraBuffer = null;

    /// <summary>
    /// Initializes a new instance of the class
    /// </summary>
    /// <param name="path">The path to the file to be loaded; should have extension which determines file type</param>
    public FilterTextReader(string path)
    {
        ifilter = FilterRegistry.LoadIFilter(path);
        if (ifilter == null)
        {
            throw new ArgumentException("IFILTER doesn't exist for file type of '" + path);
        }
    }

    /// <summary>
    /// Closes teh reader
    /// </summary>
    public override void Close()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Finalize the instance
    /// </summary>
    ~FilterTextReader()
    {
        Dispose(false);
    }

    /// <summary>
    /// The finalizer also calls this, so the COM filter is released even when the reader is never
    /// closed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (ifilter != null)
        {
            // Release all unmanaged resources.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(ifilter);
        }
    }

    /// <summary>
    /// Reads characters from the specified file into the given buffer
    /// </summary>
    /// <param name="text">Array of Char containing the characters read</param>
    /// <param name="index">The character position after which the characters are being read</param>
    /// <param name="count">The number of characters to be read</param>
    /// <returns>The number of characters read into the array</returns>
    public override int Read(Char[] text, int index, int count)
    {
        // Counts end-of-chunks results within this call only; reading ends at the second one, and
        // after that every Read returns 0.
        int notGettingText = 0;
        int totalRead = 0;
        //fill buffer 
        while (!finished && totalRead < count)
        {
            if (extraBuffer != null)
            {
                // Leftover text is served first. With 200 left over and room for 50, 50 are copied
                // and the last 150 are kept.
                int myCopied = (extraBuffer.Length < count - totalRead ? extraBuffer.Length : count - totalRead);
                System.Array.Copy(extraBuffer, 0, text, index + totalRead, myCopied);
                totalRead += myCopied;

                if (myCopied < extraBuffer.Length)
                {
                    char[] extraRemaining = new char[(extraBuffer.Length - myCopied)];
                    System.Array.Copy(extraBuffer, myCopied, extraRemaining, 0, extraRemaining.Length);
                    extraBuffer = extraRemaining;
                }
                else
                {
                    extraBuffer = null;
                }
            }
            else
            {
                if (!gotTextLastTime)
                {
                    UInt32 chunkResult = (UInt32)ifilter.GetChunk(out chunkInfo);
                    // A chunk counts only when GetChunk returns zero and the chunk is flagged as
                    // text; other chunks are skipped on the next loop pass.
                    gotTextLastTime = (0 == chunkResult &&
                        (chunkInfo.flags & CHUNKSTATE.CHUNK_TEXT) != 0);
                    if (chunkResult == (UInt32)IFilterReturnCodes.FILTER_E_END_OF_CHUNKS)
                        notGettingText++;
                    if (notGettingText > 1)
                        finished = true;
                }

                if (gotTextLastTime)
                {
                    // The buffer holds at least 8192 characters even for small requests. With
                    // count 100 and nothing read, 8192 are offered, and text beyond 100 goes to
                    // extraBuffer.
                    uint maxChars = (uint)(count - totalRead);
                    if (maxChars < 8192)
                        maxChars = 8192;
                    Char[] extendedBuffer = new Char[maxChars];
                    GCHandle pinnedBuffer = GCHandle.Alloc(extendedBuffer, GCHandleType.Pinned);
                    // On input maxChars is the buffer capacity; on return it is the number of
                    // characters written.
                    UInt32 textResult = (UInt32)(ifilter.GetText(ref maxChars, pinnedBuffer.AddrOfPinnedObject()));
                    // The buffer stays pinned only for the GetText call.
                    pinnedBuffer.Free();
                    switch (textResult)
                    {
                        //fill buffer 
                        case 0:
                        case (UInt32)IFilterReturnCodes.FILTER_S_LAST_TEXT:
                            int nowFillCount = (int)maxChars;
                            if (nowFillCount + totalRead > count)
                            {
                                // With 40 already read, count 100 and 300 returned, extraSize is
                                // 240: 60 go to the caller and 240 are kept.
                                int extraSize = (nowFillCount + totalRead) - count;
                                extraBuffer = new Char[extraSize];
                                System.Array.Copy(extendedBuffer, (nowFillCount - extraSize), extraBuffer, 0, extraSize);
                                nowFillCount -= extraSize;
                            }
                            else
                            {
                                extraBuffer = null;
                            }
                            System.Array.Copy(extendedBuffer, 0, text, index + totalRead, nowFillCount);
                            totalRead += nowFillCount;
                            break;
                    }

                    // Any result other than zero, including errors, ends the current chunk so the
                    // next pass calls GetChunk.
                    switch (textResult)
                    {
                        case 0:
                            break;
                        case (UInt32)IFilterReturnCodes.FILTER_S_LAST_TEXT:
                        case (UInt32)IFilterReturnCodes.FILTER_E_NO_MORE_TEXT:
                        default:
                            gotTextLastTime = false;
                            break;
                    }
                }
            }
        }

        return totalRead;
    }
}

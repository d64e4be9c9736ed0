/*
 * Exposes an empty class to COM under a fixed ProgId.
 */
using System.Runtime.InteropServices;
using SolroNor;

[ProgId("SolroNor.IFilterTool")]
[ComVisible(true)]
public sealed class FilterTool
{
    public FilterTool()
    {
    }

}

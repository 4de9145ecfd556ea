/*
 * Prints the metadata of a COM type library to the console without creating any object. The
 * library is loaded through oleaut32, and each type whose name passes the filter is printed with
 * its kind, member counts and GUID. A coclass also lists the interfaces it implements, and every
 * type lists its functions with their parameter names and its variables with any constant values.
 * Each native descriptor taken from ITypeInfo is released in a finally block.
 */
namespace SageConnector.Service;

/// <summary>
/// Diagnostic: dump a COM TYPELIB's members via raw ITypeLib/ITypeInfo —
/// no instantiation, no data access, just metadata.
/// </summary>
public static class TlbDumper
{
    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, so Dump never checks return
    /// codes and a bad path throws before anything is printed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("oleaut32.dll", EntryPoint = "LoadTypeLib", CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = false)]
    private static extern void LoadTypeLib(string fileName, out System.Runtime.InteropServices.ComTypes.ITypeLib typeLib);

    public static void Dump(string path, string filter)
    {
        LoadTypeLib(path, out var lib);
        var count = lib.GetTypeInfoCount();
        Console.WriteLine($"=== TypeLib {path}: {count} types (filter='{filter}') ===");
        for (var i = 0; i < count; i++)
        {
            lib.GetTypeInfo(i, out var ti);
            lib.GetDocumentation(i, out var name, out _, out _, out _);
            if (name == null) continue;
            // A null or empty filter keeps every type; otherwise the match is a case-insensitive
            // substring test, so "led" keeps "LedgerItem".
            if (!string.IsNullOrEmpty(filter) && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;

            // The TYPEATTR pointer belongs to the type info and must go back through
            // ReleaseTypeAttr, which the outer finally does even if printing throws.
            ti.GetTypeAttr(out var attrPtr);
            try
            {
                var attr = System.Runtime.InteropServices.Marshal.PtrToStructure<System.Runtime.InteropServices.ComTypes.TYPEATTR>(attrPtr);
                Console.WriteLine($"\n### {attr.typekind} {name}  (funcs={attr.cFuncs} vars={attr.cVars} impls={attr.cImplTypes})  guid={attr.guid:B}");

                if (attr.typekind == System.Runtime.InteropServices.ComTypes.TYPEKIND.TKIND_COCLASS)
                {
                    for (var k = 0; k < attr.cImplTypes; k++)
                    {
                        // Each implemented interface is resolved on its own, so one that fails to
                        // resolve drops only its line.
                        try
                        {
                            ti.GetRefTypeOfImplType(k, out var hRef);
                            ti.GetRefTypeInfo(hRef, out var ri);
                            // Index -1 asks for the documentation of the referenced type itself
                            // rather than one of its members.
                            ri.GetDocumentation(-1, out var implName, out _, out _, out _);
                            ti.GetImplTypeFlags(k, out var flags);
                            Console.WriteLine($"   implements {implName}  [{flags}]");
                        }
                        catch { }
                    }
                }

                for (var f = 0; f < attr.cFuncs; f++)
                {
                    ti.GetFuncDesc(f, out var fdPtr);
                    try
                    {
                        var fd = System.Runtime.InteropServices.Marshal.PtrToStructure<System.Runtime.InteropServices.ComTypes.FUNCDESC>(fdPtr);
                        // GetNames returns the function name first and then the parameter names,
                        // so cParams = 2 needs three slots.
                        var names = new string[1 + fd.cParams];
                        ti.GetNames(fd.memid, names, names.Length, out var nameCount);
                        var funcName = names[0];
                        var args = new List<string>();
                        // nameCount can be smaller than the array when names are missing, so the
                        // loop stops at the smaller of the two bounds.
                        for (var p = 1; p < nameCount && p < names.Length; p++)
                            args.Add(names[p]);
                        Console.WriteLine($"   [{fd.invkind}] {funcName}({string.Join(", ", args)})");
                    }
                    finally { ti.ReleaseFuncDesc(fdPtr); }
                }

                for (var v = 0; v < attr.cVars; v++)
                {
                    ti.GetVarDesc(v, out var vdPtr);
                    try
                    {
                        var vd = System.Runtime.InteropServices.Marshal.PtrToStructure<System.Runtime.InteropServices.ComTypes.VARDESC>(vdPtr);
                        // Only the variable's own name is requested, so one slot is enough.
                        var names = new string[1];
                        ti.GetNames(vd.memid, names, 1, out _);
                        var val = "";
                        try
                        {
                            // Only a constant carries a value pointer; for any other variable the
                            // same field holds its offset. A non-zero pointer is converted, and a
                            // conversion failure leaves the value blank.
                            if (vd.varkind == System.Runtime.InteropServices.ComTypes.VARKIND.VAR_CONST && vd.desc.lpvarValue != IntPtr.Zero)
                            {
                                var constValue = System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(vd.desc.lpvarValue);
                                if (constValue != null) val = " = " + constValue;
                            }
                        }
                        catch { }
                        Console.WriteLine($"   var {names[0]}{val}");
                    }
                    finally { ti.ReleaseVarDesc(vdPtr); }
                }
            }
            finally { ti.ReleaseTypeAttr(attrPtr); }
        }
        // Printed only when every type has been walked, because exceptions from the unguarded
        // calls propagate out of Dump.
        Console.WriteLine("=== TLB DUMP COMPLETE ===");
    }
}

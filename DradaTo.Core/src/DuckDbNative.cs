/*
 * Declares P/Invoke bindings to the DuckDB C library for a query session. The calls run in order:
 * Open, then Connect, then Query, which fills a DuckDbResult that the read calls take by
 * reference. Values are read by column and row index. Strings from ValueVarchar are released with
 * Free, and the result, connection and database are released last with DestroyResult, Disconnect
 * and Close.
 */
using System.Runtime.InteropServices;

namespace DradaTo.Core;

/// <summary>
/// The C duckdb_result struct; its fields are read only through the duckdb_* calls.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DuckDbResult
{
    /// <summary>
    /// Sequential layout works only while these six fields keep the C order and sizes; reordering
    /// them would misalign InternalData, which the native calls rely on.
    /// </summary>
    public ulong DeprecatedColumnCount;
    public ulong DeprecatedRowCount;
    public ulong DeprecatedRowsChanged;
    public IntPtr DeprecatedColumns;
    public IntPtr DeprecatedErrorMessage;
    public IntPtr InternalData;
}

internal static class DuckDbNative
{
    private const string Library = "duckdb";

    /// <summary>
    /// Returns the C API state code, where zero means success; path points to a UTF-8 C string, or
    /// is zero for an in-memory database.
    /// </summary>
    [DllImport(Library, EntryPoint = "duckdb_open")]
    public static extern int Open(IntPtr path, out IntPtr database);

    [DllImport(Library, EntryPoint = "duckdb_connect")]
    public static extern int Connect(IntPtr database, out IntPtr connection);

    [DllImport(Library, EntryPoint = "duckdb_close")]
    public static extern void Close(ref IntPtr database);

    [DllImport(Library, EntryPoint = "duckdb_disconnect")]
    public static extern void Disconnect(ref IntPtr connection);

    /// <summary>
    /// The SQL is marshalled as UTF-8, and the native side fills result; a nonzero return means
    /// ResultError holds the message.
    /// </summary>
    [DllImport(Library, EntryPoint = "duckdb_query")]
    public static extern int Query(IntPtr connection, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, ref DuckDbResult result);

    [DllImport(Library, EntryPoint = "duckdb_result_error")]
    public static extern IntPtr ResultError(ref DuckDbResult result);

    [DllImport(Library, EntryPoint = "duckdb_column_count")]
    public static extern UIntPtr ColumnCount(ref DuckDbResult result);

    [DllImport(Library, EntryPoint = "duckdb_row_count")]
    public static extern UIntPtr RowCount(ref DuckDbResult result);

    [DllImport(Library, EntryPoint = "duckdb_column_name")]
    public static extern IntPtr ColumnName(ref DuckDbResult result, ulong column);

    /// <summary>
    /// I1 marshals the one-byte C bool; the default four-byte marshalling would read the wrong
    /// width.
    /// </summary>
    [DllImport(Library, EntryPoint = "duckdb_value_is_null")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ValueIsNull(ref DuckDbResult result, ulong column, ulong row);

    /// <summary>
    /// The returned string is allocated by DuckDB and must be released with Free after it is
    /// copied.
    /// </summary>
    [DllImport(Library, EntryPoint = "duckdb_value_varchar")]
    public static extern IntPtr ValueVarchar(ref DuckDbResult result, ulong column, ulong row);

    [DllImport(Library, EntryPoint = "duckdb_free")]
    public static extern void Free(IntPtr pointer);

    [DllImport(Library, EntryPoint = "duckdb_destroy_result")]
    public static extern void DestroyResult(ref DuckDbResult result);
}

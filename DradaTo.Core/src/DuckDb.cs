/*
 * Runs SQL against a private in-memory DuckDB database through the DuckDbNative calls and returns
 * each result as a text table. The constructor opens the database and connection, Materialize
 * loads one file into a table named data, and Query turns each result into column names plus
 * string rows before freeing it. Dispose releases the connection before the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
namespace DradaTo.Core;

internal sealed class DuckDbNativeSession : IDisposable
{
    private IntPtr _database;
    private IntPtr _connection;

    public DuckDbNativeSession()
    {
        if (DuckDbNative.Open(IntPtr.Zero, out _database) != 0 || _database == IntPtr.Zero)
            throw new ArgumentException("DuckDB could not create the local in-memory database.");
        if (DuckDbNative.Connect(_database, out _connection) != 0 || _connection == IntPtr.Zero)
        {
            // The database is closed here because Dispose never runs when the constructor throws.
            DuckDbNative.Close(ref _database);
            throw new ArgumentException("DuckDB could not open a local query connection.");
        }
        // Caps memory at 512MB and work at four threads for every later query.
        Execute("SET memory_limit='512MB'; SET threads=4;");
    }

    public void Materialize(string path, string extension)
    {
        // Single quotes are doubled so the path stays one SQL string literal, so O'Neil.csv
        // becomes O''Neil.csv.
        var quoted = path.Replace("'", "''", StringComparison.Ordinal);
        var reader = extension switch
        {
            "parquet" => $"read_parquet('{quoted}')",
            "json" or "ndjson" or "jsonl" => $"read_json_auto('{quoted}', maximum_object_size=16777216)",
            "tsv" => $"read_csv_auto('{quoted}', delim='\\t', all_varchar=false)",
            "txt" or "csv" => $"read_csv_auto('{quoted}', all_varchar=false)",
            _ => throw new ArgumentException($"Unsupported Data Lab file type: .{extension}"),
        };
        // CREATE TABLE fails if data already exists, so a session holds one materialized file.
        Execute($"CREATE TABLE data AS SELECT * FROM {reader};");
    }

    public void Execute(string sql) => Query(sql);

    public DuckDbTable Query(string sql)
    {
        var result = new DuckDbResult();
        try
        {
            if (DuckDbNative.Query(_connection, sql, ref result) != 0)
            {
                var err = DuckDbNative.ResultError(ref result);
                throw new ArgumentException(err == IntPtr.Zero ? "DuckDB query failed." : Marshal.PtrToStringUTF8(err));
            }
            // Counts above int.MaxValue throw OverflowException rather than wrapping.
            var columns = checked((int)DuckDbNative.ColumnCount(ref result).ToUInt64());
            var rows = checked((int)DuckDbNative.RowCount(ref result).ToUInt64());
            var names = Enumerable.Range(0, columns)
                .Select(column =>
                {
                    var name = DuckDbNative.ColumnName(ref result, (ulong)column);
                    // Missing names fall back to one-based labels, so the third column becomes
                    // column_3.
                    return name == IntPtr.Zero ? $"column_{column + 1}" : Marshal.PtrToStringUTF8(name) ?? $"column_{column + 1}";
                })
                .ToArray();
            var output = new List<string[]>(rows);
            for (var row = 0; row < rows; row++)
            {
                var values = new string[columns];
                for (var column = 0; column < columns; column++)
                {
                    // NULL cells are left as null in the row array, unlike empty text, which
                    // becomes "".
                    if (DuckDbNative.ValueIsNull(ref result, (ulong)column, (ulong)row)) continue;
                    var text = DuckDbNative.ValueVarchar(ref result, (ulong)column, (ulong)row);
                    if (text == IntPtr.Zero) values[column] = "";
                    else
                    {
                        // Each value string is copied to managed memory and then freed, even when
                        // copying throws.
                        try { values[column] = Marshal.PtrToStringUTF8(text) ?? ""; }
                        finally { DuckDbNative.Free(text); }
                    }
                }
                output.Add(values);
            }
            return new DuckDbTable(names, output);
        }
        finally
        {
            // The result is destroyed on success and on failure, after any error text has been
            // read.
            DuckDbNative.DestroyResult(ref result);
        }
    }

    public void Dispose()
    {
        if (_connection != IntPtr.Zero) DuckDbNative.Disconnect(ref _connection);
        if (_database != IntPtr.Zero) DuckDbNative.Close(ref _database);
        GC.SuppressFinalize(this);
    }
}

internal sealed record DuckDbTable(IReadOnlyList<string> Columns, IReadOnlyList<string[]> Rows);

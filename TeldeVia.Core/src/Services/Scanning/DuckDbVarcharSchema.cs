using DuckDB.NET.Data;
using System.Data;

namespace TeldeVia.Core.Services.Scanning;

/// <summary>
/// Catalog queries shared by the schema-driven DuckDB passes — the VARCHAR column pass
/// for row content and the base-table/column pass for schema text. Reads DuckDB
/// catalog metadata only; table contents are never scanned here.
/// </summary>
internal static class DuckDbVarcharSchema
{
    /// <summary>
    /// Holds only plain VARCHAR columns; parameterized VARCHAR and other text-bearing types are
    /// reported through GetUnreviewedTextBearingColumnsAsync instead.
    /// </summary>
    internal sealed record TableVarcharColumns(
        string Schema,
        string Table,
        IReadOnlyList<string> Columns)
    {
        /// <summary>Double-quoted "schema"."table" reference, safe for any identifier.</summary>
        public string QualifiedName => QuoteIdentifier(Schema) + "." + QuoteIdentifier(Table);

        /// <summary>Finding label: schema-qualified only for tables outside main.</summary>
        public string DisplayName =>
            string.Equals(Schema, "main", StringComparison.Ordinal)
                ? Table
                : Schema + "." + Table;
    }

    /// <summary>
    /// Same shape as TableVarcharColumns, but Columns holds every stored column of any type except
    /// generated ones.
    /// </summary>
    internal sealed record TableColumns(
        string Schema,
        string Table,
        IReadOnlyList<string> Columns)
    {
        /// <summary>Double-quoted "schema"."table" reference, safe for any identifier.</summary>
        public string QualifiedName => QuoteIdentifier(Schema) + "." + QuoteIdentifier(Table);

        /// <summary>Finding label: schema-qualified only for tables outside main.</summary>
        public string DisplayName =>
            string.Equals(Schema, "main", StringComparison.Ordinal)
                ? Table
                : Schema + "." + Table;
    }

    /// <summary>
    /// Base tables and columns, parents before their referencing
    /// tables (depth-first order over declared foreign keys), for the schema-text pass.
    /// Views and generated columns are left out — generated values are computed, not stored.
    /// </summary>
    internal static async Task<IReadOnlyList<TableColumns>> GetTableColumnsAsync(
        DuckDBConnection connection,
        CancellationToken ct)
    {
        // createSql: table -> its CREATE TABLE SQL, so IsGeneratedColumn can check the declared context.
        var createSql = new Dictionary<(string Schema, string Table), string>();
        // Every table from the first query gets an entry here, so a table with no kept columns
        // still appears in the result with an empty list.
        var columns = new Dictionary<(string Schema, string Table), List<string>>();
        // Catalog order (schema, then table) is the order the depth-first walk starts from, so
        // output is stable between runs.
        var order = new List<(string Schema, string Table)>();

        await using (var tableCommand = connection.CreateCommand())
        {
            tableCommand.CommandText = """
                SELECT schema_name, table_name, sql
                FROM duckdb_tables()
                WHERE NOT internal AND database_name = current_database()
                ORDER BY schema_name, table_name
                """;
            await using var reader = await tableCommand.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var key = (Schema: reader.GetString(0), Table: reader.GetString(1));
                // A null sql becomes empty text, which makes IsGeneratedColumn false for every
                // column of that table, so all its columns are kept.
                createSql[key] = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                columns[key] = [];
                order.Add(key);
            }
        }

        await using (var columnCommand = connection.CreateCommand())
        {
            columnCommand.CommandText = """
                SELECT c.schema_name, c.table_name, c.column_name, c.column_default IS NOT NULL, c.data_type
                FROM duckdb_columns() c
                JOIN duckdb_tables() t ON c.table_oid = t.table_oid
                WHERE NOT t.internal AND c.database_name = current_database()
                ORDER BY c.schema_name, c.table_name, c.column_index
                """;
            await using var reader = await columnCommand.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var key = (Schema: reader.GetString(0), Table: reader.GetString(1));
                var column = reader.GetString(2);
                // Columns of tables the first query did not return are ignored, so every list here
                // belongs to a key already in createSql.
                if (!columns.TryGetValue(key, out var list))
                {
                    continue;
                }

                // Skip GENERATED columns by declared context: they're computed from other columns.
                // Plain DEFAULT columns are kept. DuckDB declares generated columns as `<name> <TYPE> GENERATED ALWAYS AS`.
                if (reader.GetBoolean(3) && IsGeneratedColumn(createSql[key], column, reader.GetString(4)))
                {
                    continue;
                }

                list.Add(column);
            }
        }

        // Each table starts with an empty parent list, so the visit below can index parents[key]
        // without a missing-key check.
        var parents = order.ToDictionary(key => key, _ => new List<(string Schema, string Table)>());
        await using (var constraintCommand = connection.CreateCommand())
        {
            constraintCommand.CommandText = """
                SELECT DISTINCT schema_name, table_name, referenced_table
                FROM duckdb_constraints()
                WHERE database_name = current_database() AND constraint_type = 'FOREIGN KEY'
                """;
            await using var reader = await constraintCommand.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var child = (Schema: reader.GetString(0), Table: reader.GetString(1));
                // The parent is looked up in the child's own schema, because the query returns
                // only a table name for the referenced table. A null referenced_table becomes an
                // empty name that matches no known table.
                var parent = (Schema: reader.GetString(0), Table: reader.IsDBNull(2) ? string.Empty : reader.GetString(2));
                // Edges to tables outside the scanned set and self-references are dropped, which
                // leaves only edges between known tables.
                if (parents.TryGetValue(child, out var parentList)
                    && parents.ContainsKey(parent)
                    && !parent.Equals(child))
                {
                    parentList.Add(parent);
                }
            }
        }

        var ordered = new List<TableColumns>(order.Count);
        var visited = new HashSet<(string Schema, string Table)>();

        void visit((string Schema, string Table) key)
        {
            // Marking a table before its parents are walked ends cycles. For A→B→A, the walk
            // reaches A again, returns, and A is still added after B, so each table appears
            // exactly once.
            if (!visited.Add(key))
            {
                return;
            }

            foreach (var parent in parents[key])
            {
                visit(parent);
            }

            // A table is added only after all of its parents, so it comes after every referenced
            // table that is not part of a cycle.
            ordered.Add(new TableColumns(key.Schema, key.Table, columns[key]));
        }

        foreach (var key in order)
        {
            visit(key);
        }

        return ordered;
    }

    /// <summary>
    /// The VARCHAR columns of every non-internal table in the current
    /// database, grouped per table in catalog order.
    /// </summary>
    internal static async Task<IReadOnlyList<TableVarcharColumns>> GetVarcharColumnsByTableAsync(
        DuckDBConnection connection,
        CancellationToken ct)
    {
        var tables = new List<TableVarcharColumns>();
        string? currentSchema = null;
        string? currentTable = null;
        List<string>? currentColumns = null;

        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT c.schema_name, c.table_name, c.column_name
            FROM duckdb_columns() c
            JOIN duckdb_tables() t ON c.table_oid = t.table_oid
            WHERE NOT t.internal AND c.data_type = 'VARCHAR' AND c.database_name = current_database()
            ORDER BY c.schema_name, c.table_name, c.column_index
            """;
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var schema = reader.GetString(0);
            var table = reader.GetString(1);
            var column = reader.GetString(2);
            // This relies on the ORDER BY keeping each table's rows contiguous. A change of schema
            // or table starts a new group, so a table whose name repeats in another schema still
            // gets its own entry.
            if (currentColumns is null
                || !string.Equals(schema, currentSchema, StringComparison.Ordinal)
                || !string.Equals(table, currentTable, StringComparison.Ordinal))
            {
                currentSchema = schema;
                currentTable = table;
                currentColumns = [];
                // The list is added to the result before it is filled, and later Add calls fill
                // that same list. A table with no VARCHAR columns never appears.
                tables.Add(new TableVarcharColumns(schema, table, currentColumns));
            }

            currentColumns.Add(column);
        }

        return tables;
    }

    /// <summary>
    /// Names every column whose type is not plain VARCHAR but can still hold text
    /// (parameterized VARCHAR, JSON, BLOB, STRUCT, MAP, UNION) and is therefore outside
    /// the VARCHAR pass's coverage, as "table.column (type)".
    /// </summary>
    internal static async Task<IReadOnlyList<string>> GetUnreviewedTextBearingColumnsAsync(
        DuckDBConnection connection,
        CancellationToken ct)
    {
        var columns = new List<string>();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT c.schema_name, c.table_name, c.column_name, c.data_type
            FROM duckdb_columns() c
            JOIN duckdb_tables() t ON c.table_oid = t.table_oid
            WHERE NOT t.internal
              AND c.database_name = current_database()
              AND c.data_type <> 'VARCHAR'
              AND (c.data_type LIKE '%VARCHAR%'
                   OR c.data_type = 'JSON'
                   OR c.data_type = 'BLOB'
                   OR c.data_type LIKE 'STRUCT%'
                   OR c.data_type LIKE 'MAP%'
                   OR c.data_type LIKE 'UNION%')
            ORDER BY c.schema_name, c.table_name, c.column_index
            """;
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var schema = reader.GetString(0);
            // The label follows the same "main omitted" rule as DisplayName, so findings from both
            // paths read alike.
            var displayTable = string.Equals(schema, "main", StringComparison.Ordinal)
                ? reader.GetString(1)
                : schema + "." + reader.GetString(1);
            columns.Add($"{displayTable}.{reader.GetString(2)} ({reader.GetString(3)})");
        }

        return columns;
    }

    /// <summary>
    /// Substring-scans table and column definitions, view definitions, macro
    /// definitions, index definitions, and sequence names for candidate values — the
    /// schema-side sibling of the value scan. Returns one "N object" bullet per kind,
    /// sorted by kind, for the generic schema finding's evidence lines.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> FindValuesInSchemaTextAsync(
        DuckDBConnection connection,
        IReadOnlyCollection<string> values,
        CancellationToken ct)
    {
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 'table definition', table_name || ' ' || coalesce(sql, '') FROM duckdb_tables() WHERE NOT internal AND database_name = current_database()
            UNION ALL
            SELECT 'column name', c.column_name FROM duckdb_columns() c JOIN duckdb_tables() t ON c.table_oid = t.table_oid
                WHERE NOT t.internal AND c.database_name = current_database()
            UNION ALL
            SELECT 'view definition', view_name || ' ' || coalesce(sql, '') FROM duckdb_views() WHERE NOT internal AND database_name = current_database()
            UNION ALL
            SELECT 'macro definition', function_name || ' ' || coalesce(macro_definition, '') FROM duckdb_functions()
                WHERE NOT internal AND database_name = current_database() AND function_type IN ('macro', 'table_macro')
            UNION ALL
            SELECT 'index definition', index_name || ' ' || coalesce(sql, '') FROM duckdb_indexes() WHERE database_name = current_database()
            UNION ALL
            SELECT 'sequence name', sequence_name FROM duckdb_sequences() WHERE NOT temporary AND database_name = current_database()
            """;
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var text = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            // Values are matched as case-sensitive substrings. An object whose text holds several
            // values, or one value several times, still counts once for its kind.
            if (values.Any(value => text.Contains(value, StringComparison.Ordinal)))
            {
                var kind = reader.GetString(0);
                counts[kind] = counts.GetValueOrDefault(kind) + 1;
            }
        }

        // The SortedDictionary gives the bullets in ordinal order of kind. Only kinds with at
        // least one match appear, for example "1 view definition" or "3 column names".
        return counts.Select(c => $"{c.Value} {c.Key}{(c.Value == 1 ? string.Empty : "s")}").ToList();
    }

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    internal static string QuoteIdentifier(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>True when the table's DDL declares the column as GENERATED ALWAYS AS (a computed column).</summary>
    internal static bool IsGeneratedColumn(string createTableSql, string column, string dataType)
    {
        // This matches a single space on each side of the type only, so other spacing or a
        // differently written type in the DDL does not match, and the column is kept.
        var marker = " " + dataType + " GENERATED ALWAYS AS";
        // The three forms cover a quoted name, the first column after "(", and a later column
        // after ", ". Matching ignores case.
        return createTableSql.Contains(QuoteIdentifier(column) + marker, StringComparison.OrdinalIgnoreCase)
            || createTableSql.Contains("(" + column + marker, StringComparison.OrdinalIgnoreCase)
            || createTableSql.Contains(", " + column + marker, StringComparison.OrdinalIgnoreCase);
    }
}

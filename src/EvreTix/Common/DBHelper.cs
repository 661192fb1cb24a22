/*
 * PostgreSQL data access through Npgsql. Each call opens its own connection from the configured
 * string, runs one command and closes it. Values are bound by position as @p0, @p1 and so on.
 * Reflection maps models to data: Fill and FillXml copy by property name. Insert and Update write
 * only the properties whose names match columns read from information_schema and cached per table.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Xml;
using Npgsql;

namespace EvreTix.Common
{
    /// <summary>
    /// 数据访问：连接串取 web.config 的 Connection（可含 %环境变量%），值一律作参数 @p0, @p1 ...
    /// </summary>
    public static class DBHelper
    {
        /// <summary>
        /// Column names are cached per table on first use and not refreshed while the process runs.
        /// The cache is shared across requests, hence the lock in Columns.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> columns = new Dictionary<string, HashSet<string>>();

        static NpgsqlCommand Command(NpgsqlConnection conn, string sql, object[] args)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
            {
                // Parameters are named p0, p1 and so on to match @p0 in the SQL, and a null value
                // is sent as DBNull.
                cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        static NpgsqlConnection Open()
        {
            // %VAR% references in the connection string are expanded from the environment.
            string cs = Environment.ExpandEnvironmentVariables(ConfigurationManager.ConnectionStrings["Connection"].ConnectionString);
            NpgsqlConnection conn = new NpgsqlConnection(cs);
            conn.Open();
            return conn;
        }

        public static DataTable Query(string sql, params object[] args)
        {
            using (NpgsqlConnection conn = Open())
            using (NpgsqlCommand cmd = Command(conn, sql, args))
            {
                DataTable dt = new DataTable();
                // Load reads all rows while the connection is still open.
                dt.Load(cmd.ExecuteReader());
                return dt;
            }
        }

        public static int Exec(string sql, params object[] args)
        {
            using (NpgsqlConnection conn = Open())
            using (NpgsqlCommand cmd = Command(conn, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (NpgsqlConnection conn = Open())
            using (NpgsqlCommand cmd = Command(conn, sql, args))
            {
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// 表 where 条件（调用方给出的 SQL 片段原样执行）
        /// </summary>
        public static DataTable Select_Where(string table, string where, string fields, string order)
        {
            // Empty fields become "*", and an empty where or order is left out. For
            // ("T","A=1","","ID desc") this gives "select * from T where A=1 order by ID desc".
            string sql = "select " + (string.IsNullOrEmpty(fields) ? "*" : fields) + " from " + table;
            if (!string.IsNullOrEmpty(where))
            {
                sql += " where " + where;
            }
            if (!string.IsNullOrEmpty(order))
            {
                sql += " order by " + order;
            }
            return Query(sql);
        }

        /// <summary>
        /// 首行按列名填入模型；无行时为新模型
        /// </summary>
        public static T Get<T>(string sql, params object[] args) where T : new()
        {
            DataTable dt = Query(sql, args);
            // Only the first row is used. With no rows, the result is a new T with default values.
            return dt.Rows.Count > 0 ? Fill<T>(dt.Rows[0]) : new T();
        }

        public static List<T> List<T>(string sql, params object[] args) where T : new()
        {
            return Query(sql, args).Rows.Cast<DataRow>().Select(Fill<T>).ToList();
        }

        public static T Fill<T>(DataRow row) where T : new()
        {
            T model = new T();
            foreach (PropertyInfo p in Props(typeof(T)))
            {
                // Missing columns and NULL values leave the property at its default.
                if (row.Table.Columns.Contains(p.Name) && row[p.Name] != DBNull.Value)
                {
                    // ChangeType converts, for example, an Int64 column into an int property.
                    // Incompatible types throw.
                    p.SetValue(model, Convert.ChangeType(row[p.Name], p.PropertyType));
                }
            }
            return model;
        }

        /// <summary>
        /// XML 节点的子元素按名称填入模型
        /// </summary>
        public static T FillXml<T>(XmlNode node) where T : new()
        {
            T model = new T();
            foreach (PropertyInfo p in Props(typeof(T)))
            {
                XmlNode n = node.SelectSingleNode(p.Name);
                // A missing or empty element leaves the property at its default.
                if (n != null && n.InnerText != "")
                {
                    // bool goes through CBool so that "1" maps to true, which ChangeType would
                    // reject.
                    p.SetValue(model, p.PropertyType == typeof(bool) ? DataConverter.CBool(n.InnerText) : Convert.ChangeType(n.InnerText, p.PropertyType));
                }
            }
            return model;
        }

        /// <summary>
        /// 模型写成 XML 元素
        /// </summary>
        public static string ToXml(object model)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (PropertyInfo p in Props(model.GetType()))
            {
                // Values are XML-escaped, and null becomes an empty element.
                sb.Append("<" + p.Name + ">" + System.Security.SecurityElement.Escape(Convert.ToString(p.GetValue(model))) + "</" + p.Name + ">");
            }
            return sb.ToString();
        }

        static IEnumerable<PropertyInfo> Props(Type t)
        {
            // Only writable properties of primitive type, string, DateTime or decimal are mapped,
            // so nullable and complex properties are skipped.
            return t.GetProperties().Where(p => p.CanWrite && (p.PropertyType.IsPrimitive || p.PropertyType == typeof(string) || p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(decimal)));
        }

        static HashSet<string> Columns(string table)
        {
            lock (columns)
            {
                if (!columns.ContainsKey(table))
                {
                    // The table name is lowercased for the information_schema lookup, while the
                    // cache key keeps the caller's spelling.
                    DataTable dt = Query("select column_name from information_schema.columns where table_name=@p0", table.ToLower());
                    columns[table] = new HashSet<string>(dt.Rows.Cast<DataRow>().Select(r => r[0].ToString()));
                }
                return columns[table];
            }
        }

        static List<PropertyInfo> TableProps(string table, object model)
        {
            HashSet<string> cols = Columns(table);
            // Property names are lowercased before being checked against the column set.
            return Props(model.GetType()).Where(p => cols.Contains(p.Name.ToLower())).ToList();
        }

        /// <summary>
        /// 插入模型中与表同名的字段，返回新主键（keepKey 为 false 时主键由库生成）
        /// </summary>
        public static int Insert(string table, object model, string key, bool keepKey = false)
        {
            // The key column is left out unless keepKey is set, so the database generates it.
            List<PropertyInfo> ps = TableProps(table, model).Where(p => keepKey || !p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            string sql = "insert into " + table + " (" + string.Join(",", ps.Select(p => p.Name)) + ") values ("
                + string.Join(",", ps.Select((p, i) => "@p" + i)) + ") returning " + key;
            // Values are passed in the same order as the columns, and RETURNING supplies the key.
            int id = Convert.ToInt32(Scalar(sql, ps.Select(p => p.GetValue(model)).ToArray()));
            if (keepKey)
            {
                // 自带主键插入后，序列移过最大主键（同 SQL Server 的标识列）
                Scalar("select setval(pg_get_serial_sequence(@p0, @p1), (select max(" + key + ") from " + table + "))", table.ToLower(), key.ToLower());
            }
            return id;
        }

        /// <summary>
        /// 按主键更新模型中与表同名的字段
        /// </summary>
        public static bool Update(string table, object model, string key)
        {
            List<PropertyInfo> ps = TableProps(table, model).Where(p => !p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            // The key parameter comes after the set columns. With columns A and B this is "update
            // T set A=@p0,B=@p1 where Id=@p2".
            string sql = "update " + table + " set " + string.Join(",", ps.Select((p, i) => p.Name + "=@p" + i)) + " where " + key + "=@p" + ps.Count;
            List<object> args = ps.Select(p => p.GetValue(model)).ToList();
            // GetProperty is case-sensitive, so the model needs a property spelled exactly like
            // key.
            args.Add(model.GetType().GetProperty(key).GetValue(model));
            // The result is false when no row has that key.
            return Exec(sql, args.ToArray()) > 0;
        }
    }
}

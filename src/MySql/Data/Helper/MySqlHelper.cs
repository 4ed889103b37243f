/*
 * Runs inserts, updates and selects through one shared MySqlCommand, and every call overwrites its
 * text and clears its parameters first, so calls must not overlap. BeginTransaction attaches a
 * transaction from the command's connection, and Commit or Rollback need it to have run first.
 * LastInsertRowId reads the id of the last insert made on that same connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;

namespace MySql.Data.Helper
{
    public class MySqlHelper
    {
        MySqlCommand cmd = null;

        public MySqlHelper(MySqlCommand command)
        {
            cmd = command;
        }

        public void BeginTransaction()
        {
            cmd.Transaction = cmd.Connection.BeginTransaction();
        }

        public void Commit()
        {
            cmd.Transaction.Commit();
        }

        public void Rollback()
        {
            cmd.Transaction.Rollback();
        }

        public DataTable Select(string sql)
        {
            cmd.CommandText = sql;
            // Clears parameters left by an earlier Insert or Update so they don't bind to this
            // query.
            cmd.Parameters.Clear();
            DataTable dt = new DataTable();
            using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
            {
                da.Fill(dt);
            }
            return dt;
        }

        public void Insert(string tableName, Dictionary<string, object> dic)
        {
            cmd.Parameters.Clear();
            List<string> values = AddParameters(dic, "v");
            cmd.CommandText = "insert into `" + tableName + "`(" + string.Join(",", dic.Keys.Select(k => "`" + k + "`")) + ") values(" + string.Join(",", values) + ");";
            cmd.ExecuteNonQuery();
        }

        public void Update(string tableName, Dictionary<string, object> data, Dictionary<string, object> condition)
        {
            cmd.Parameters.Clear();
            // The v and c prefixes keep the two sets of names apart. For example, data {a, b} and
            // condition {id} give set `a`=@v0,`b`=@v1 where `id`=@c0, pairing keys with values in
            // the dictionary's enumeration order.
            IEnumerable<string> sets = data.Keys.Zip(AddParameters(data, "v"), (k, p) => "`" + k + "`=" + p);
            IEnumerable<string> wheres = condition.Keys.Zip(AddParameters(condition, "c"), (k, p) => "`" + k + "`=" + p);
            cmd.CommandText = "update `" + tableName + "` set " + string.Join(",", sets) + " where " + string.Join(" and ", wheres) + ";";
            cmd.ExecuteNonQuery();
        }

        /// <summary>Adds a parameter for each value, named prefix and its position; returns their names.</summary>
        List<string> AddParameters(Dictionary<string, object> dic, string prefix)
        {
            List<string> names = new List<string>();
            foreach (object value in dic.Values)
            {
                // The count before adding is the value's position, so the first value becomes @v0
                // (or @c0).
                names.Add("@" + prefix + names.Count);
                cmd.Parameters.AddWithValue(names[names.Count - 1], value);
            }
            return names;
        }

        public long LastInsertRowId()
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "select LAST_INSERT_ID();";
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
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
            List<string> columns = new List<string>();
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, object> kv in dic)
            {
                columns.Add("`" + kv.Key + "`");
                values.Add("@v" + values.Count);
                cmd.Parameters.AddWithValue(values[values.Count - 1], kv.Value);
            }
            cmd.CommandText = "insert into `" + tableName + "`(" + string.Join(",", columns) + ") values(" + string.Join(",", values) + ");";
            cmd.ExecuteNonQuery();
        }

        public void Update(string tableName, Dictionary<string, object> data, Dictionary<string, object> condition)
        {
            cmd.Parameters.Clear();
            List<string> sets = new List<string>();
            List<string> wheres = new List<string>();
            foreach (KeyValuePair<string, object> kv in data)
            {
                sets.Add("`" + kv.Key + "`=@v" + sets.Count);
                cmd.Parameters.AddWithValue("@v" + (sets.Count - 1), kv.Value);
            }
            foreach (KeyValuePair<string, object> kv in condition)
            {
                wheres.Add("`" + kv.Key + "`=@c" + wheres.Count);
                cmd.Parameters.AddWithValue("@c" + (wheres.Count - 1), kv.Value);
            }
            cmd.CommandText = "update `" + tableName + "` set " + string.Join(",", sets) + " where " + string.Join(" and ", wheres) + ";";
            cmd.ExecuteNonQuery();
        }

        public long LastInsertRowId()
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "select LAST_INSERT_ID();";
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
    }
}

// Stand-in for the maker's RCF library (not served by any registry): the station's SQL database,
// handed on to Microsoft.Data.Sqlite with one SQLite file.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace RCF
{
    public class Database
    {
        public const string SelectAll = "*";

        private string connectionString;

        public Database(string file)
        {
            connectionString = "Data Source=" + file;
        }

        /// <summary>
        /// The value of the named row of the settings table, or "" when there is none.
        /// </summary>
        public string GetSetting(string name)
        {
            using (SqliteConnection connection = Open())
            {
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT value FROM settings WHERE name=$name";
                command.Parameters.AddWithValue("$name", name);
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public SortedDictionary<int, string[]> Select(string columns, string table)
        {
            return Query("SELECT " + columns + " FROM " + table);
        }

        /// <summary>
        /// Rows are numbered from 0; each value is given as text, and NULL as "".
        /// </summary>
        public SortedDictionary<int, string[]> Select(string columns, string table, string where)
        {
            return Query("SELECT " + columns + " FROM " + table + " WHERE " + where);
        }

        public void Update(string table, string[] fields, string[] values, string where)
        {
            using (SqliteConnection connection = Open())
            {
                SqliteCommand command = connection.CreateCommand();
                string set = "";
                for (int i = 0; i < fields.Length; i++)
                {
                    if (i > 0) set += ",";
                    set += fields[i] + "=$p" + i;
                    command.Parameters.AddWithValue("$p" + i, values[i]);
                }
                command.CommandText = "UPDATE " + table + " SET " + set + " WHERE " + where;
                command.ExecuteNonQuery();
            }
        }

        public bool StrToBool(string text)
        {
            return Numeric.ToBool(text);
        }

        private SortedDictionary<int, string[]> Query(string sql)
        {
            SortedDictionary<int, string[]> rows = new SortedDictionary<int, string[]>();
            using (SqliteConnection connection = Open())
            {
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string[] row = new string[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                        rows.Add(rows.Count, row);
                    }
                }
            }
            return rows;
        }

        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
